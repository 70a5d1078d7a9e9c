/*
 * Result records pairing each line or charge input with its computed amount and tax split.
 */
namespace BrineZo.Domain.Engines;

public record CalcLineResult(
    BrineZo.Domain.Engines.CalcLineInput Input,
    decimal Amount,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal DiscountAmount = 0m);

/// <summary>
/// Unlike line results, all three tax amounts here default to zero.
/// </summary>
public record CalcChargeResult(
    BrineZo.Domain.Engines.CalcChargeInput Input,
    decimal Amount,
    decimal CgstAmount   = 0m,
    decimal SgstAmount   = 0m,
    decimal IgstAmount   = 0m);

public record TaxSummaryRow(TaxType TaxType, decimal Rate, decimal TaxableValue, decimal Amount);
