using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    public static async Task BuildTotalsAsync(DocTypeConfig cfg, DocumentInput input, BrineZoDbContext db,
        Dictionary<string, string> settings, SupplyType supplyType, RoundingMode roundingMode,
        Document doc, ISystemAccountResolver resolver)
    {
        // A document with no lines is rejected before any database work.
        if (input.Lines.Count == 0)
            throw new InvalidOperationException($"Enter at least one line for {cfg.Name}.");

        // Every charge type is loaded, since lookups by id below throw KeyNotFoundException for an
        // unknown id.
        var chargeTypes = await db.ChargeTypes.ToDictionaryAsync(c => c.Id);
        var itemIds = input.Lines.Select(l => l.ItemId).Distinct().ToList();
        // Only the items on the lines are loaded. A line whose ItemId has no row makes items[...]
        // throw.
        var items = await db.Items.Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        var purchaseSide = cfg.GoodsTag == "PURCHASES";
        var mr = await db.ItemChargeRules.AsNoTracking().Where(r => itemIds.Contains(r.ItemId) && r.Enabled).ToListAsync();
        // This gives item id, then charge type id, then rule. Two enabled rows for the same item
        // and charge type make ToDictionary throw.
        var masterRules = mr.GroupBy(r => r.ItemId)
                            .ToDictionary(g => g.Key,
                                          g => g.ToDictionary(r => r.ChargeTypeId,
                                                              r => new ChargeRule(r.Enabled, r.Mode, r.Pct, r.Upto, r.PerQtl, r.PerUnit, r.PerQty, r.Fixed)));
        var headId = chargeTypes.Values
                            .Where(c => c.Code is "MARKET_FEE" or "HRDF" or "LABOUR")
                            .ToDictionary(c => c.Code, c => c.Id);

        // decimal.Parse throws FormatException if the stored rate is not a number. A missing key
        // counts as zero, and so does a document type or input that does not opt in.
        decimal tcsRate = cfg.TcsApplies && input.ApplyTcs
            ? decimal.Parse(settings.GetValueOrDefault("tcs.rate", "0")) : 0m;
        decimal tdsRate = cfg.TdsApplies && input.ApplyTds
            ? decimal.Parse(settings.GetValueOrDefault("tds.rate.purchase_194q", "0")) : 0m;
        var tds = cfg.SupportsExpenseTds ? TdsConfig.FromSettings(settings) : null;
        var applyTax = cfg.AllowsTax;

        CommissionInput? commission = null;
        if (input.DocGst != null && !input.SelfStock && !cfg.ChargesReduceParty
            && cfg.GoodsTag is "SALES" or "PURCHASES"
            && cfg.Code is not ("FORM_I_CR" or "FORM_I_DR" or "SALE_MEMO" or "PURCHASE_MEMO")
            && settings.GetValueOrDefault("opt.commission.enabled") == "1")
        {
            // A per-document commission rate wins over the setting. An unparsable setting falls
            // back to 0, and a rate of 0 or less leaves commission null, so none is computed.
            var rate = input.CommissionRate
                   ?? (decimal.TryParse(settings.GetValueOrDefault("opt.commission.rate", "0"), out var r) ? r : 0m);
            if (rate > 0)
            {
                // Commission on expenses is on unless the setting is exactly "0", so a missing key
                // turns it on.
                var onExp = input.CommissionOnExpenses
                            ?? settings.GetValueOrDefault("opt.commission.with_expenses") != "0";
                commission = new CommissionInput(rate, onExp);
            }
        }

        var lineInputs = input.Lines.Select(l => new CalcLineInput(
            l.Qty, l.Rate, l.DiscountPct, l.Bags, l.PackPct,
            purchaseSide && l.QtyPacks > 0 ? l.QtyPacks : l.ItemId,
            purchaseSide && l.QtyPacks > 0 ? l.QtyExtra : l.ItemId,
            items[l.ItemId].HsnCode,
            applyTax ? items[l.ItemId].CgstRate : 0m,
            applyTax ? items[l.ItemId].SgstRate : 0m,
            applyTax ? items[l.ItemId].IgstRate : 0m,
            cfg.ChargesReduceParty,
            Qty2: l.Qty2, IsOutput: l.IsOutput ?? false,
            FarmerPartyId: l.FarmerPartyId,
            BuyerPartyId: l.BuyerPartyId,
            MarketFeeSlab: ApplySlab(l.MarketFeeSlabPct ?? items[l.ItemId].MarketFeeSlabPct,
                                     l.MarketFeeSlabUpto ?? items[l.ItemId].MarketFeeSlabUpto,
                                     l.MarketFeeSlabPerQtl ?? items[l.ItemId].MarketFeeSlabPerQtl),
            HrdfSlab: ApplySlab(l.HrdfSlabPct ?? items[l.ItemId].HrdfSlabPct,
                                l.HrdfSlabUpto ?? items[l.ItemId].HrdfSlabUpto,
                                l.HrdfSlabPerQtl ?? items[l.ItemId].HrdfSlabPerQtl),
            MarketFeeRule: ItemRule(items[l.ItemId].MarketFeeOverride, l.MarketFeeModeOverride,
                l.MarketFeePctOverride ?? items[l.ItemId].MarketFeePct, l.MarketFeeUptoOverride ?? items[l.ItemId].MarketFeeUpto,
                l.MarketFeePerQtlOverride ?? items[l.ItemId].MarketFeePerQtl, l.MarketFeePerUnitOverride ?? items[l.ItemId].MarketFeePerUnit,
                l.MarketFeePerQtyOverride ?? items[l.ItemId].MarketFeePerQty, l.MarketFeeFixedOverride ?? items[l.ItemId].MarketFeeFixed),
            HrdfRule: ItemRule(items[l.ItemId].HrdfOverride, l.HrdfModeOverride,
                l.HrdfPctOverride ?? items[l.ItemId].HrdfPct, l.HrdfUptoOverride ?? items[l.ItemId].HrdfUpto,
                l.HrdfPerQtlOverride ?? items[l.ItemId].HrdfPerQtl, l.HrdfPerUnitOverride ?? items[l.ItemId].HrdfPerUnit,
                l.HrdfPerQtyOverride ?? items[l.ItemId].HrdfPerQty, l.HrdfFixedOverride ?? items[l.ItemId].HrdfFixed),
            LabourRule: ItemRule(items[l.ItemId].LabourOverride, l.LabourModeOverride,
                l.LabourPctOverride ?? items[l.ItemId].LabourPct, l.LabourUptoOverride ?? items[l.ItemId].LabourUpto,
                l.LabourPerQtlOverride ?? items[l.ItemId].LabourPerQtl, l.LabourPerUnitOverride ?? items[l.ItemId].LabourPerUnit,
                l.LabourPerQtyOverride ?? items[l.ItemId].LabourPerQty, l.LabourFixedOverride ?? items[l.ItemId].LabourFixed),
            ChargeRules: MergedRules(masterRules, input.ItemRules, l.ItemId)
        ));
        // Only charges whose item has an enabled master rule for that charge type are kept. This
        // Select is lazy and runs when Compute enumerates it.
        var chargeInputs = input.Charges.Where(c =>
                masterRules.TryGetValue(c.ItemId, out var rules)
                && rules.TryGetValue(c.ChargeTypeId, out var rule) && rule.Enabled)
            .Select(c =>
        {
            var ct = chargeTypes[c.ChargeTypeId];
            // An inclusive amount already contains GST, so it is divided by 1 plus the combined
            // rate. With 118 and CGST 9 + SGST 9, the factor is 1.18 and the net charge is 100.
            // The rate becomes 1 and the net figure goes into the amount slot.
            if (c.Inclusive && c.Amount is > 0)
            {
                var rate = c.CgstRate + c.SgstRate + c.IgstRate;
                var factor = 1 + rate / 100m;
                // Every charge must carry a CalcBasis, because the null-forgiving access throws
                // otherwise.
                var basis = c.CalcBasis!.Value;
                // The quantity or bag total across all lines is passed only for the matching
                // basis, and the other one stays 0.
                var qty = basis == ChargeCalcBasis.Qty ? lineInputs.Sum(l => l.Qty) : 0m;
                var bags = basis == ChargeCalcBasis.Bags ? lineInputs.Sum(l => l.Bags) : 0m;
                var r = ChargeApportioner.Resolve(c.Amount!.Value, false, basis, qty, bags);
                // Amount2, when present, is resolved on the same basis and added before the tax is
                // taken out.
                r += ChargeApportioner.Resolve(c.Amount2 ?? 0m, false, basis, qty, bags);
                return new CalcChargeInput(c.ChargeTypeId, r / factor, c.CalcBasis!.Value, 1,
                    c.CgstRate / 100m, c.SgstRate / 100m, c.IgstRate / 100m);
            }
            // For a non-inclusive charge, a given Amount is used as both amount and rate.
            // Otherwise the Rate is used for both.
            return new CalcChargeInput(
                c.ChargeTypeId, c.Amount ?? c.Rate, c.CalcBasis!.Value, c.Amount ?? c.Rate,
                c.CgstRate / 100m, c.SgstRate / 100m, c.IgstRate / 100m);
        });

        // The GST block goes to the engine only when the type allows tax and the document is not
        // self stock, so self stock gets no document-level GST.
        var totals = DocumentCalculator.Compute(
            lineInputs, chargeInputs, supplyType, roundingMode, tcsRate, tdsRate,
            cfg.ChargesReduceParty, applyTax && !input.SelfStock ? input.DocGst : null,
            tds, commission, await ExpenseTdsPriorAsync(db, tds, input.PartyId, doc.DocDate, doc.Id));

        doc.GoodsTotal = totals.GoodsTotal;
        doc.ChargesTotal = totals.ChargesTotal;
        // With no commission, the rate is stored as 0 and the with-expenses flag as null.
        doc.CommissionRate = commission?.Rate ?? 0m;
        doc.CommissionAmount = totals.CommissionAmount;
        doc.CommissionOnExpenses = commission?.OnExpenses;
        doc.TaxTotal = totals.TaxTotal;
        doc.TcsAmount = totals.TcsAmount;
        doc.TdsAmount = totals.TdsAmount;
        doc.RoundOff = totals.RoundOff;
        // A self-stock document's grand total is only its charges, because the goods do not become
        // a party amount.
        doc.GrandTotal = input.SelfStock ? totals.ChargesTotal : totals.GrandTotal;
        doc.TotalQty = totals.TotalQty;
        doc.TotalBags = totals.TotalBags;
        doc.PrintCalcDetail = input.PrintCalcDetail;

        // Line numbers start at 1 and follow the engine's line order. The loop relies on
        // totals.Lines matching input.Lines index for index, which it uses to read the description
        // and other text fields.
        int n = 0;
        for (var i = 0; i < totals.Lines.Count; i++)
        {
            var lr = totals.Lines[i];
            doc.Lines.Add(new DocumentLine
            {
                LineNo = ++n,
                ItemId = lr.Input.ItemId,
                Bags = lr.Input.Bags,
                PackQty = lr.Input.PackQty,
                ExtraQty = lr.Input.ExtraQty,
                Qty = lr.Input.Qty,
                Rate = lr.Input.Rate,
                Amount = lr.Amount,
                Description = Clean(input.Lines[i].Description),
                DiscountPct = lr.Input.DiscountPct,
                DiscountAmount = lr.DiscountAmount,
                LossGain = input.Lines[i].LossGain,
                Moisture = input.Lines[i].Moisture,
                HsnCode = lr.Input.HsnCode,
                CgstRate = lr.Input.CgstRate,
                CgstAmount = lr.CgstAmount,
                SgstRate = lr.Input.SgstRate,
                SgstAmount = lr.SgstAmount,
                IgstRate = lr.Input.IgstRate,
                IgstAmount = lr.IgstAmount,
                FarmerPartyId = lr.Input.FarmerPartyId,
                BuyerPartyId = lr.Input.BuyerPartyId,
                IsOutput = lr.Input.IsOutput,
                GatePassNo = Clean(input.Lines[i].GatePassNo),
                Remark = Clean(input.Lines[i].Remark),
                SourceLineId = input.Lines[i].SourceLineId,
                CouponNo = Clean(input.Lines[i].CouponNo),
                CommissionAgent = Clean(input.Lines[i].CommissionAgent),
                FormINo = Clean(input.Lines[i].FormINo),
                StackNo = Clean(input.Lines[i].StackNo),
                BatchNo = Clean(input.Lines[i].BatchNo),
                ExpiryDate = input.Lines[i].ExpiryDate,
                MarketFeeSlabOn = lr.Input.MarketFeeSlab?.Enabled ?? false,
                MarketFeeSlabPct = lr.Input.MarketFeeSlab?.Pct ?? 0m,
                MarketFeeSlabUpto = lr.Input.MarketFeeSlab?.Upto ?? 0m,
                MarketFeeSlabPerQtl = lr.Input.MarketFeeSlab?.PerQtl ?? 0m,
                HrdfSlabOn = lr.Input.HrdfSlab?.Enabled ?? false,
                HrdfSlabPct = lr.Input.HrdfSlab?.Pct ?? 0m,
                HrdfSlabUpto = lr.Input.HrdfSlab?.Upto ?? 0m,
                HrdfSlabPerQtl = lr.Input.HrdfSlab?.PerQtl ?? 0m,
                LabourOn = lr.Input.Labour?.Enabled ?? false,
                LabourPerBag = lr.Input.Labour?.PerBag ?? 0m,
                LabourPerQty = lr.Input.Labour?.PerQty ?? 0m,
                LabourFixed = lr.Input.Labour?.Fixed ?? 0m,
                ChargeRules = (lr.Input.ChargeRules ?? new()).Where(r => r.Value.Enabled)
                    .Select(r => new DocumentLineChargeRule {
                        ChargeTypeId = r.Key, Mode = r.Value.Mode, Pct = r.Value.Pct,
                        Upto = r.Value.Upto, PerQtl = r.Value.PerQtl, PerUnit = r.Value.PerUnit,
                        PerQty = r.Value.PerQty, Fixed = r.Value.Fixed }).ToList()
            });
        }
        // Self stock, or input-tax and journal documents whose charges do not reduce the party,
        // post charges to the expense account. All other charges post to income.
        var skipCharges = input.SelfStock || (!cfg.ChargesReduceParty &&
                        (cfg.TaxIsInput || cfg.Kind == DocKind.JournalVoucher));
        int m = 0;
        foreach (var cr in totals.Charges)
        {
            var ct = chargeTypes[cr.Input.ChargeTypeId];
            doc.Charges.Add(new DocumentCharge
            {
                LineNo = ++m,
                ChargeTypeId = ct.Id,
                Rate = cr.Input.Rate,
                Amount = cr.Amount,
                CalcBasis = cr.Input.CalcBasis,
                CgstRate = cr.Input.CgstRate,
                CgstAmount = cr.CgstAmount,
                SgstRate = cr.Input.SgstRate,
                SgstAmount = cr.SgstAmount,
                IgstRate = cr.Input.IgstRate,
                IgstAmount = cr.IgstAmount,
                AccountId = skipCharges ? ct.ExpenseAccountId : ct.IncomeAccountId
            });
        }

        foreach (var t in totals.Taxes)
        {
            doc.Taxes.Add(new DocumentTax
            {
                TaxType = t.TaxType,
                Rate = t.Rate,
                TaxableValue = t.TaxableValue,
                Amount = t.Amount,
                IsInput = cfg.TaxIsInput,
                AccountId = resolver.Resolve(t.TaxType switch
                {
                    TaxType.Cgst => cfg.TaxIsInput ? "GST_IN_CGST" : "GST_OUT_CGST",
                    TaxType.Sgst => cfg.TaxIsInput ? "GST_IN_SGST" : "GST_OUT_SGST",
                    _            => cfg.TaxIsInput ? "GST_IN_IGST" : "GST_OUT_IGST",
                })
            });
        }
        // A TCS row is added only when TCS was computed. Its taxable value is goods plus charges
        // plus tax, rounded to 2 places. For example, 1000 + 50 + 52.50 gives 1102.50.
        if (totals.TcsAmount > 0)
            doc.Taxes.Add(new DocumentTax
            {
                TaxType = TaxType.Tcs, Rate = tcsRate,
                TaxableValue = MoneyMath.Round2(
                    totals.GoodsTotal + totals.ChargesTotal + totals.TaxTotal),
                Amount = totals.TcsAmount, AccountId = resolver.Resolve("TCS_PAYABLE"),
                Section = "206C(1H)"
            });
        // The payable account is resolved once, and only when there are TDS rows to post.
        var tdsPayable = totals.TdsLines.Count > 0 ? resolver.Resolve("TDS_PAYABLE") : 0L;
        foreach (var tl in totals.TdsLines)
            doc.Taxes.Add(new DocumentTax
            {
                TaxType = TaxType.Tds, Rate = tl.Rate,
                TaxableValue = tl.TaxableValue, Amount = tl.Amount,
                AccountId = tdsPayable, Section = tl.Section
            });
    }

    /// <summary>
    /// Blank or whitespace text is stored as null, and anything else is trimmed.
    /// </summary>
    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
