using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui;

/// <summary>
/// Builds the expandable Calculation Details panel shown from a saved bill. It MIRRORS
/// the engines and is not a second calculation. Every figure here is copied from what is
/// already stored on DocumentLine, DocumentCharge or DocumentTax.
///
/// Read-only: nothing here changes an entity, a total or what is saved.
///
/// Each formula appears ONCE, attached to the row that shows the result, so the how
/// sits with the figure it explains.
/// </summary>
public static class CalcDetailBuilder
{
    /// <summary>The generic case: any bill with goods.</summary>
    public static List<CalcDetailRow> FromDocument(Document doc)
    {
        var rows = new List<CalcDetailRow>();
        var cfg = DocTypes.Get(doc.DocTypeCode);

        // --- Goods: one row per line. Rate × Qty = Amount. ---
        rows.Add(CalcDetailRow.Banner("Goods"));
        foreach (var l in doc.Lines.OrderBy(l => l.LineNo))
            rows.Add(CalcDetailRow.Row(
                l.Item?.Name ?? "",
                $"{CalcDetailRow.Qty(l.Qty)} × {CalcDetailRow.Money(l.Rate)}",
                l.Amount));

        // The subtotal the levies are computed on — and NOT the grand total.
        rows.Add(CalcDetailRow.Total("Goods Total", doc.GoodsTotal));

        // --- Charges: for each one, how it was computed. ----------
        if (doc.Charges.Count > 0)
        {
            rows.Add(CalcDetailRow.Banner("Expenses"));
            foreach (var ch in doc.Charges.OrderBy(c => c.LineNo))
            {
                // The bill's own charge carries its basis.
                var basis = ch.CalcBasis;
                rows.Add(CalcDetailRow.Row(ch.ChargeType.Name,
                    Working(basis, ch.Rate, doc.GoodsTotal, doc.TotalQty, doc.TotalBags, ch.Amount),
                    ch.Amount));

                // The one basis the generic row above cannot explain - each line
                // charges itself on its own condition - is expanded line by line.
                if (basis == ChargeCalcBasis.CommoditySlab)
                    foreach (var l in doc.Lines.OrderBy(l => l.LineNo))
                        rows.Add(RuleRow(l, ch.ChargeTypeId, ch.ChargeType.Code, ch.Rate));
            }
            rows.Add(CalcDetailRow.Total(
                cfg.ChargesReduceParty ? "Total Expenses (deducted)" : "Total Expenses",
                doc.ChargesTotal));
        }

        // --- Commission — added to the bill, not deducted from it. --------------------------
        if (doc.CommissionAmount != 0)
        {
            rows.Add(CalcDetailRow.Banner("Commission"));
            // CommissionOnExpenses is nullable; only an explicit true widens the basis, so null
            // reads as goods only.
            var onExpenses = doc.CommissionOnExpenses == true;
            // The basis is rebuilt here only to be shown; the amount is the stored
            // CommissionAmount. E.g. goods 10,000 + expenses 500 at 2% shows "2% of Goods +
            // Expenses 10,500" beside the saved 210.00.
            var basis = onExpenses ? doc.GoodsTotal + doc.ChargesTotal : doc.GoodsTotal;
            rows.Add(CalcDetailRow.Row(
                "Commission @ " + CalcDetailRow.Pct(doc.CommissionRate) + "%",
                $"{CalcDetailRow.Pct(doc.CommissionRate)}% of " +
                $"{(onExpenses ? "Goods + Expenses" : "Goods")} {CalcDetailRow.Money(basis)}",
                doc.CommissionAmount));
        }

        // --- GST: one row per tax line, basis = its own taxable value. ---------------
        var gst = doc.Taxes.Where(t => t.TaxType is TaxType.Cgst or TaxType.Sgst or TaxType.Igst).ToList();
        // No GST banner or total when the bill holds no CGST, SGST or IGST line, so a tax-free
        // bill shows no empty section.
        if (gst.Count > 0)
        {
            rows.Add(CalcDetailRow.Banner("GST"));
            foreach (var t in gst)
                rows.Add(CalcDetailRow.Row(
                    $"{t.TaxType.ToString().ToUpper()} @ {CalcDetailRow.Pct(t.Rate)}%",
                    $"{CalcDetailRow.Pct(t.Rate)}% of {CalcDetailRow.Money(t.TaxableValue)}",
                    t.Amount));
            rows.Add(CalcDetailRow.Total("Total GST", doc.TaxTotal));
        }

        // --- TCS — collected from the party, so ADDED, never subtracted. --
        foreach (var t in doc.Taxes.Where(t => t.TaxType == TaxType.Tcs))
        {
            // A banner per TCS line, unlike GST, since each TCS entry stands alone under its own
            // section.
            rows.Add(CalcDetailRow.Banner("TCS"));
            rows.Add(CalcDetailRow.Row(
                $"TCS {t.Section} @ {CalcDetailRow.Pct(t.Rate)}%",
                $"{CalcDetailRow.Pct(t.Rate)}% of {CalcDetailRow.Money(t.TaxableValue)}",
                t.Amount));
        }

        // --- TDS — WITHHELD from the party's amount, so SUBTRACTED, never added.
        // Shown separately so the net is not a mystery.
        var tds = doc.Taxes.Where(t => t.TaxType == TaxType.Tds).ToList();
        if (tds.Count > 0)
        {
            rows.Add(CalcDetailRow.Banner("TDS (withheld from the party)"));
            foreach (var t in tds)
                rows.Add(CalcDetailRow.Row(
                    $"TDS {t.Section} @ {CalcDetailRow.Pct(t.Rate)}%",
                    $"{CalcDetailRow.Pct(t.Rate)}% of {CalcDetailRow.Money(t.TaxableValue)}",
                    t.Amount));
            // The total is the stored TdsAmount, not a sum of the rows above, so any difference
            // from the rows shows up rather than being hidden.
            rows.Add(CalcDetailRow.Total("Total TDS", doc.TdsAmount));
        }

        // --- Net: the sum that produced Grand Total.
        rows.AddRange(Net(cfg.ChargesReduceParty, doc.GoodsTotal, doc.ChargesTotal,
            doc.CommissionAmount, doc.TaxTotal, doc.TcsAmount, doc.RoundOff, doc.GrandTotal,
            doc.TdsAmount, selfForm: false));

        return rows;
    }

    /// <summary>How one charge figure was reached, from its basis and the numbers on the form.</summary>
    public static string Working(ChargeCalcBasis basis, decimal rate, decimal goodsTotal,
        decimal totalQty, decimal totalBags, decimal amount)
    {
        // A charge with no rate but an amount cannot explain itself as a rate — say what it was.
        if (rate == 0 && basis != ChargeCalcBasis.CommoditySlab && amount != 0)
            return "entered as a fixed amount";

        // PerBag shows "units" because TotalBags counts units; any basis not listed reads as a
        // fixed amount.
        return basis switch
        {
            ChargeCalcBasis.PercentOfGoods      => $"{CalcDetailRow.Pct(rate)}% of Goods {CalcDetailRow.Money(goodsTotal)}",
            ChargeCalcBasis.PerQty    => $"{CalcDetailRow.Money(rate)} × {CalcDetailRow.Qty(totalQty)} qty",
            ChargeCalcBasis.PerBag         => $"{CalcDetailRow.Money(rate)} × {CalcDetailRow.Qty(totalBags)} units",
            ChargeCalcBasis.CommoditySlab    => "as per each commodity's own condition -",
            _                              => "fixed amount",
        };
    }

    /// <summary>
    /// One line's slab for Market Fee or HRDF, read off the values STORED on the line.
    /// HRDF reads the HRDF slab; any other code reads the market fee slab.
    /// </summary>
    public static LevySlab? SlabOf(DocumentLine l, string chargeCode)
    {
        // Only the exact code "HRDF" selects the HRDF slab; every other code, including an unknown
        // one, reads the market fee slab.
        if (chargeCode == "HRDF")
            return l.HrdfSlabOn
                ? new LevySlab(true, l.HrdfSlabPct, l.HrdfSlabUpto, l.HrdfSlabPerQtl)
                : null;
        if (!l.MarketFeeSlabOn)
            return null;
        return new LevySlab(true, l.MarketFeeSlabPct, l.MarketFeeSlabUpto, l.MarketFeeSlabPerQtl);
    }

    /// <summary>
    /// How one slab row explains itself: a percentage of the goods value while the
    /// rate is up to the cap, a per-quintal amount × quantity once it is above it.
    /// Without a slab the fallback percentage of the line amount is shown.
    /// </summary>
    public static CalcDetailRow LevyRow(string itemName, LevySlab? slab,
        decimal lineRate, decimal lineAmount, decimal lineQty, decimal fallbackRate)
    {
        // The slab's own On decides; when it returns null the row falls back to the percentage
        // below, as if no slab were set.
        if (slab is { } s && s.On(lineRate, lineAmount, lineQty) is { } amt)
        {
            // The cap applies only when Upto is positive; Upto of zero means the slab is always a
            // percentage. E.g. rate 2,500 over cap 2,000 at 30 per quintal × 12 qtl shows 360.00.
            var why = s.Upto > 0 && lineRate > s.Upto
                ? $"rate {CalcDetailRow.Money(lineRate)} is over the {CalcDetailRow.Money(s.Upto)} cap → " +
                  $"{CalcDetailRow.Money(s.PerQtl)} × {CalcDetailRow.Qty(lineQty)}"
                : $"{CalcDetailRow.Pct(s.Pct)}% of {CalcDetailRow.Money(lineAmount)}";
            return CalcDetailRow.Sub(itemName, why, amt);
        }
        return CalcDetailRow.Sub(itemName,
            $"no condition set on the commodity → {CalcDetailRow.Pct(fallbackRate)}% of {CalcDetailRow.Money(lineAmount)}",
            MoneyMath.Round2(lineAmount * fallbackRate / 100m));
    }

    /// <summary>
    /// The Net section: goods, the signed expenses (minus where the form deducts
    /// them from the party), commission, GST, TCS and round off, then the total,
    /// and TDS withheld after it.
    /// </summary>
    public static List<CalcDetailRow> Net(bool chargesReduceParty,
        decimal goods, decimal charges, decimal commission, decimal tax, decimal tcs,
        decimal roundOff, decimal grand, decimal tds, bool selfForm)
    {
        var rows = new List<CalcDetailRow>
        {
            CalcDetailRow.Banner("Net"),
            CalcDetailRow.Row("Goods", "", goods),
        };
        // The bill's own signed charges row.
        if (charges != 0)
            rows.Add(CalcDetailRow.Row(
                chargesReduceParty ? "less Expenses" : "add Expenses", "",
                chargesReduceParty ? -charges : charges));
        if (commission != 0)
            rows.Add(CalcDetailRow.Row("add Commission", "", commission));
        if (tax != 0)
            rows.Add(CalcDetailRow.Row("add GST", "", tax));
        if (tcs != 0)
            rows.Add(CalcDetailRow.Row("add TCS", "", tcs));
        if (roundOff != 0)
            rows.Add(CalcDetailRow.Row("Round Off", "", roundOff));
        // A self-entry form has no party total, so its closing figure is the expenses themselves
        // rather than Grand Total.
        rows.Add(CalcDetailRow.Total(
            selfForm ? "Expenses (self entry)" : "Grand Total",
            selfForm ? charges : grand));
        // TDS is withheld from what is PAID to the party, so it sits after the
        // Grand Total.
        if (tds != 0)
            rows.Add(CalcDetailRow.Row("less TDS withheld", "paid to the party after deduction", -tds));
        return rows;
    }

    /// <summary>
    /// A line's labour charge, explained with the rates because a bill holds more
    /// than one line. Every part that applies is shown.
    /// </summary>
    public static CalcDetailRow LabourRow(string itemName, LabourRate? labour,
        decimal bags, decimal qty, decimal fallbackRate)
    {
        // Same rule as LevyRow: a null from On means the fallback per-unit rate is shown instead.
        if (labour is { } lb && lb.On(bags, qty) is { } amt)
        {
            var parts = new List<string>();
            if (lb.PerBag != 0) parts.Add($"{CalcDetailRow.Money(lb.PerBag)} × {CalcDetailRow.Qty(bags)} units");
            if (lb.PerQty != 0) parts.Add($"{CalcDetailRow.Money(lb.PerQty)} × {CalcDetailRow.Qty(qty)} qty");
            if (lb.Fixed  != 0) parts.Add($"fixed {CalcDetailRow.Money(lb.Fixed)}");
            return CalcDetailRow.Sub(itemName,
                parts.Count == 0 ? "condition set, but every rate is zero" : string.Join("  +  ", parts),
                amt);
        }
        return CalcDetailRow.Sub(itemName,
            $"no condition set on the commodity → {CalcDetailRow.Money(fallbackRate)} × {CalcDetailRow.Qty(bags)} units",
            MoneyMath.Round2(bags * fallbackRate));
    }

    /// <summary>
    /// One line's figure for one per-line expense. A rule stored on the line for the
    /// charge wins; otherwise labour reads the line's labour rates and any other
    /// charge its slab.
    /// </summary>
    public static CalcDetailRow RuleRow(DocumentLine l, long chargeTypeId, string code, decimal fallbackRate)
    {
        var name = l.Item?.Name ?? "";
        // Only the first rule for this charge type is used; any duplicates on the line are
        // ignored.
        var dcr = l.ChargeRules.FirstOrDefault(r => r.ChargeTypeId == chargeTypeId);
        if (dcr != null)
        {
            var rule = ChargeRuleSet.Of(dcr);
            // PerUnit rules are shown as labour and every other mode as a slab, whatever the
            // charge code is.
            var row = rule.Mode == ChargeRuleMode.AddUp
                ? LabourRow(name, new LabourRate(true, rule.PerUnit, rule.PerQty, rule.Fixed),
                    l.Bags, l.Qty, fallbackRate)
                : LevyRow(name, new LevySlab(true, rule.Pct, rule.Upto, rule.PerQtl),
                    l.Rate, l.Amount, l.Qty, fallbackRate);
            return row;
        }

        // Only the exact code "LABOUR" reads the line's labour rates; other codes go to SlabOf.
        return code == "LABOUR"
            ? LabourRow(name, LabourOf(l), l.Bags, l.Qty, fallbackRate)
            : LevyRow(name, SlabOf(l, code), l.Rate, l.Amount, l.Qty, fallbackRate);
    }

    public static LabourRate? LabourOf(DocumentLine l) =>
        l.LabourOn ? new LabourRate(true, l.LabourPerBag, l.LabourPerQty, l.LabourFixed) : null;
}
