/*
 * Builds a document's totals and child rows from its input. It loads all charge types, the lines'
 * items and their enabled item charge rules from the database. It fills line defaults from the
 * item master, picks TCS, TDS and commission settings from the document config and the settings
 * map, and runs DocumentCalculator.Compute. It then copies the results onto doc and appends
 * numbered lines, charges and tax rows with their posting accounts. doc must already carry
 * DocDate, PartyId and Id, which feed the prior expense TDS base, and rows are added to doc's
 * collections without clearing them first.
 */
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
        // The empty-input check runs before any database query, so a document with no lines never
        // reaches the calculator.
        if (input.Lines.Count == 0)
            throw new InvalidOperationException($"Enter at least one line for {cfg.Name}.");

        // Every charge type is loaded and keyed by id. A charge whose ChargeTypeId is not in this
        // table makes the indexer lookups below throw.
        var chargeTypes = await db.ChargeTypes.ToDictionaryAsync(c => c.Id);
        var itemIds = input.Lines.Select(l => l.ItemId).Distinct().ToList();
        // Only the items used on the lines are fetched. items[l.ItemId] below throws if a line
        // names an item that is not in the database.
        var items = await db.Items.Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        // Only a GoodsTag of exactly "PURCHASES" selects the purchase side of the item charge
        // rules. Any other tag gets the sale side.
        var purchaseSide = cfg.GoodsTag == "PURCHASES";
        var mr = await db.ItemChargeRules.AsNoTracking().Where(r => itemIds.Contains(r.ItemId) && r.Enabled).ToListAsync();
        // This gives item id, then charge type id, then rule, for this document's side.
        var masterRules = mr.GroupBy(r => r.ItemId)
                            .ToDictionary(g => g.Key, g => ChargeRuleSet.For(g, purchaseSide));
        var headId = chargeTypes.Values
                            .Where(c => c.Code is "MARKET_FEE" or "HRDF" or "LABOUR")
                            .ToDictionary(c => c.Code, c => c.Id);

        // Both the config flag and the input flag must be set. A missing setting yields 0, but a
        // value decimal.Parse cannot read throws.
        decimal tcsRate = cfg.TcsApplies && input.ApplyTcs
            ? decimal.Parse(settings.GetValueOrDefault("tcs.rate", "0")) : 0m;
        decimal tdsRate = cfg.TdsApplies && input.ApplyTds
            ? decimal.Parse(settings.GetValueOrDefault("tds.rate.purchase_194q", "0")) : 0m;
        // tds stays null when the document type has no expense TDS, and that null goes to both the
        // calculator and the prior-base query.
        var tds = cfg.SupportsExpenseTds ? TdsConfig.FromSettings(settings) : null;
        var applyTax = cfg.AllowsTax;

        CommissionInput? commission = null;
        if (input.DocGst != null && !input.SelfStock && !cfg.ChargesReduceParty
            && cfg.GoodsTag is "SALES" or "PURCHASES"
            && cfg.Code is not ("FORM_I_CR" or "FORM_I_DR" or "SALE_MEMO" or "PURCHASE_MEMO" or "SALE_VOUCHER" or "PURCHASE_VOUCHER")
            && settings.GetValueOrDefault("opt.commission.enabled") == "1")
        {
            // A rate on the input wins. Otherwise the setting is parsed with TryParse, so an
            // unreadable or missing value gives 0 and no commission. For example, a null input
            // rate and a setting of "2.5" give 2.5.
            var rate = input.CommissionRate
                   ?? (decimal.TryParse(settings.GetValueOrDefault("opt.commission.rate", "0"), out var r) ? r : 0m);
            if (rate > 0)
            {
                // The expenses flag defaults to true unless the setting is exactly "0". A missing
                // setting gives null, which is not "0", so it is true.
                var onExp = input.CommissionOnExpenses
                            ?? settings.GetValueOrDefault("opt.commission.with_expenses") != "0";
                commission = new CommissionInput(rate, onExp);
            }
        }

        // A line's own slabs and charge rules win; unset ones come from the item master.
        var lineInputs = input.Lines.Select(l => new CalcLineInput(
            l.ItemId, l.Bags, l.PackQty, l.ExtraQty, l.Qty, l.Rate,
            applyTax ? l.CgstRate : 0m,
            applyTax ? l.SgstRate : 0m,
            applyTax ? l.IgstRate : 0m,
            l.HsnCode ?? items[l.ItemId].HsnCode,
            FarmerPartyId: l.FarmerPartyId,
            BuyerPartyId: l.BuyerPartyId,
            IsOutput: l.IsOutput,
            MarketFeeSlab: l.MarketFeeSlab ?? MarketFeeSlabOf(items[l.ItemId]),
            HrdfSlab: l.HrdfSlab ?? HrdfSlabOf(items[l.ItemId]),
            Labour: l.Labour ?? LabourOf(items[l.ItemId]),
            DiscountPct: l.DiscountPct,
            ChargeRules: l.ChargeRules ?? masterRules.GetValueOrDefault(l.ItemId)
        )).ToList();
        // Each charge carries its head's code, which picks the slab a commodity-slab charge reads.
        var chargeInputs = input.Charges.Select(c => new CalcChargeInput(
            c.ChargeTypeId, c.CalcBasis, c.Rate, c.FixedAmount,
            applyTax ? c.CgstRate : 0m,
            applyTax ? c.SgstRate : 0m,
            applyTax ? c.IgstRate : 0m,
            chargeTypes[c.ChargeTypeId].Code)).ToList();

        // Document-level GST is passed only when tax is allowed and the stock is not self stock.
        // The prior expense TDS base is awaited from the database before Compute runs.
        var totals = DocumentCalculator.Compute(
            lineInputs, chargeInputs, supplyType, roundingMode, tcsRate, tdsRate,
            cfg.ChargesReduceParty, applyTax && !input.SelfStock ? input.DocGst : null,
            tds, commission, await ComputePriorExpenseTdsBaseAsync(db, doc.DocDate, input.PartyId, doc.Id, tds));

        doc.GoodsTotal = totals.GoodsTotal;
        doc.ChargesTotal = totals.ChargesTotal;
        doc.CommissionRate = commission?.Rate ?? 0m;
        doc.CommissionAmount = totals.CommissionAmount;
        doc.CommissionOnExpenses = commission?.OnExpenses;
        doc.TaxTotal = totals.TaxTotal;
        doc.TcsAmount = totals.TcsAmount;
        doc.TdsAmount = totals.TdsAmount;
        doc.RoundOff = totals.RoundOff;
        // For self stock the stored grand total is only the charges total, not the calculator's
        // grand total.
        doc.GrandTotal = input.SelfStock ? totals.ChargesTotal : totals.GrandTotal;
        doc.TotalQty = totals.TotalQty;
        doc.TotalBags = totals.TotalBags;
        doc.PrintCalcDetail = input.PrintCalcDetail;

        // totals.Lines[i] is paired with input.Lines[i] by position. Calculated fields come from
        // the result, while text fields like Description come from the raw input through Clean.
        // LineNo counts from 1.
        int n = 0;
        for (var i = 0; i < totals.Lines.Count; i++)
        {
            var lr = totals.Lines[i];
            // A null slab or labour setting is stored as switched off with zero amounts. Only
            // enabled charge rules are saved, and null rules become an empty list.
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
                ChargeRules = (lr.Input.ChargeRules ?? new Dictionary<long, ChargeRule>()).Where(r => r.Value.Enabled)
                    .Select(r => new DocumentLineChargeRule {
                        ChargeTypeId = r.Key, Mode = r.Value.Mode, Pct = r.Value.Pct,
                        Upto = r.Value.Upto, PerQtl = r.Value.PerQtl, PerUnit = r.Value.PerUnit,
                        PerQty = r.Value.PerQty, Fixed = r.Value.Fixed }).ToList()
            });
        }
        // Charges post to the charge type's expense account for self stock, or when charges do not
        // reduce the party and the tax is input or the document is a journal. Otherwise they post
        // to its income account.
        var skipCharges = input.SelfStock || (!cfg.ChargesReduceParty &&
                        (cfg.TaxIsInput || cfg.Kind == DocKind.Journal));
        int m = 0;
        foreach (var cr in totals.Charges)
        {
            // Charges are numbered from 1 in calculator order, each looked up again in the charge
            // type table to take its account ids.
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

        // Each calculator tax becomes a row whose account depends on input versus output tax. Any
        // tax type other than CGST or SGST falls to the IGST accounts.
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
        // The TCS row is written only for a positive amount. Its taxable value is rebuilt as goods
        // plus charges plus tax, rounded to two places. For example, 10000 + 250 + 512.5 gives
        // 10762.50.
        if (totals.TcsAmount > 0)
            doc.Taxes.Add(new DocumentTax
            {
                TaxType = TaxType.Tcs, Rate = tcsRate,
                TaxableValue = MoneyMath.Round2(
                    totals.GoodsTotal + totals.ChargesTotal + totals.TaxTotal),
                Amount = totals.TcsAmount, AccountId = resolver.Resolve("TCS_PAYABLE"),
                Section = "206C(1H)"
            });
        // The payable account is resolved once, and only when TDS lines exist. The 0 placeholder
        // is never written, because the loop then has nothing to add.
        var tdsPayable = totals.TdsLines.Count > 0 ? resolver.Resolve("TDS_PAYABLE") : 0L;
        foreach (var tl in totals.TdsLines)
            doc.Taxes.Add(new DocumentTax
            {
                TaxType = TaxType.Tds, Rate = tl.Rate,
                TaxableValue = tl.TaxableValue, Amount = tl.Amount,
                AccountId = tdsPayable, Section = tl.Section
            });
    }
}
