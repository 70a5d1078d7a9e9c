using System.Collections.Generic;

namespace BrineZo.Domain.Engines;

/// <summary>
/// Inputs for one purchase or sales line, plus the per-company charge rates
/// and the selected levy / labour ruleset rows.
/// </summary>
/// <param name="ChargeRules">
/// one method value per built-in charge key (`fee`/`hrdf`/`labour`), `Off`
/// when that key's method is unset or disabled. Null means no such binding
/// at all.
/// </param>
public record CalcLineInput(
    long ItemId,
    decimal Bags,
    decimal PackQty,
    decimal ExtraQty,
    decimal Qty,
    decimal Rate,
    decimal CgstRate,
    decimal SgstRate,
    decimal IgstRate,
    string? HsnCode = null,
    long? FarmerPartyId = null,
    long? BuyerPartyId = null,
    bool IsOutput = false,
    LevySlab? MarketFeeSlab = null,
    LevySlab? HrdfSlab = null,
    LabourRate? Labour = null,
    decimal DiscountPct = 0m,
    IReadOnlyDictionary<long, ChargeRule>? ChargeRules = null);

/// <summary>
/// Inputs for one bill-level charge: its type, how it is based, its rate or
/// fixed amount and the tax rates that apply to it.
/// </summary>
public record CalcChargeInput(
    long ChargeTypeId,
    ChargeCalcBasis CalcBasis,
    decimal Rate,
    decimal FixedAmount,
    decimal CgstRate = 0m,
    decimal SgstRate = 0m,
    decimal IgstRate = 0m,
    string ChargeCode = "");
