namespace BrineZo.Domain.Engines;

public static class DocumentCalculator
{
    public static decimal ComputeQty(decimal bags, decimal packQty, ConversionOp op, decimal factor, decimal extraQty)
        => MoneyMath.Round3((op == ConversionOp.Divide && factor != 0 ? bags * packQty / factor : bags * packQty * factor) + extraQty);

    public static decimal ComputeBags(decimal qty, decimal packQty, ConversionOp op, decimal factor)
    {
        var bag = op == ConversionOp.Divide && factor != 0 ? packQty / factor : packQty * factor;
        // A zero bag size, from a zero pack quantity or a zero multiply factor, returns 0 bags
        // rather than dividing by zero.
        return bag == 0 ? 0m : MoneyMath.Round3(qty / bag);
    }

    // The levy on one charge, summed over the lines. The commodity's own rule for this charge type
    // wins, then the line's slab for the charge code (market fee, HRDF, labour); a line with
    // neither falls through to the charge's flat rate (per bag for labour, percent of amount else).
    private static decimal LevyTotal(List<CalcLineResult> lines, CalcChargeInput charge)
    {
        var isLab = charge.ChargeCode == "LABOUR";
        var tot = 0m;
        foreach (var l in lines)
        {
            // Only a commodity rule that yields a value blocks the slab. If the rule returns null,
            // the code still falls through to the slab and then to the flat rate.
            var tariff = l.Input.ChargeRules?.TryGetValue(charge.ChargeTypeId, out var r) == true
                ? r.On(l.Input.Rate, l.Amount, l.Input.Qty, l.Input.Bags)
                : null;
            var onSlab = tariff ?? charge.ChargeCode switch
            {
                "MARKET_FEE" => l.Input.MarketFeeSlab?.On(l.Input.Rate, l.Amount, l.Input.Qty),
                "HRDF" => l.Input.HrdfSlab?.On(l.Input.Rate, l.Amount, l.Input.Qty),
                "LABOUR" => l.Input.Labour?.On(l.Input.Bags, l.Input.Qty),
                _ => null
            };
            // Each line's levy is added unrounded, and only the sum is rounded, so per-line
            // rounding is never applied.
            tot += onSlab ?? (isLab ? l.Input.Bags * charge.Rate : l.Amount * charge.Rate / 100m);
        }
        return MoneyMath.Round2(tot);
    }

    public static CalcTotals Compute(
        IEnumerable<CalcLineInput> lines,
        IEnumerable<CalcChargeInput> charges,
        SupplyType supplyType,
        RoundingMode roundingMode,
        decimal tcsRate = 0,
        decimal tdsRate = 0,
        bool chargesReduceParty = false,
        DocGstRates? docGst = null,
        TdsConfig? tdsConfig = null,
        CommissionInput? commission = null,
        TdsBase? tdsPrior = null)
    {
        var lineResults = new List<CalcLineResult>();
        foreach (var l in lines)
        {
            var gross  = MoneyMath.Round2(l.Qty * l.Rate);
            // The discount is rounded on its own and then subtracted. For example, 12.5 qty ×
            // 80.25 = 1003.125, which rounds to 1003.13 gross; a 2% discount is 20.06, giving an
            // amount of 983.07.
            var disc   = l.DiscountPct != 0 ? MoneyMath.Round2(gross * l.DiscountPct / 100m) : 0m;
            var amount = gross - disc;
            decimal cgst = 0, sgst = 0, igst = 0;
            if (supplyType == SupplyType.Intra)
            {
                cgst = MoneyMath.Round2(amount * l.CgstRate / 100m);
                sgst = MoneyMath.Round2(amount * l.SgstRate / 100m);
            }
            else
            {
                // An IGST rate of zero falls back to CGST + SGST. For example, 9 + 9 gives 18% on
                // 1000.00, which is 180.00.
                var rate = l.IgstRate > 0 ? l.IgstRate : l.CgstRate + l.SgstRate;
                igst = MoneyMath.Round2(amount * rate / 100m);
            }
            lineResults.Add(new CalcLineResult(l, amount, cgst, sgst, igst, disc));
        }

        var goodsTotal = MoneyMath.Round2(lineResults.Sum(l => l.Amount));
        var totalQty   = MoneyMath.Round3(lineResults.Sum(l => l.Input.Qty));
        var totalBags  = lineResults.Sum(l => l.Input.Bags);

        var chargeResults = charges.Select(c =>
        {
            // A fixed amount with no rate stands as it is; otherwise the charge's basis decides.
            decimal chargeAmt;
            // A zero rate with a fixed amount takes the fixed amount whatever the basis. An
            // unknown basis also falls back to the fixed amount, so a zero rate with a zero fixed
            // amount yields zero.
            if (c.Rate == 0 && c.FixedAmount != 0)
                chargeAmt = MoneyMath.Round2(c.FixedAmount);
            else
                chargeAmt = c.CalcBasis switch
                {
                    ChargeCalcBasis.PercentOfGoods  => MoneyMath.Round2(goodsTotal * c.Rate / 100m),
                    ChargeCalcBasis.PerQty          => MoneyMath.Round2(totalQty * c.Rate),
                    ChargeCalcBasis.PerBag          => MoneyMath.Round2(totalBags * c.Rate),
                    ChargeCalcBasis.CommoditySlab   => LevyTotal(lineResults, c),
                    _                               => MoneyMath.Round2(c.FixedAmount)
                };
            var a = chargeAmt;
            decimal chCgst = 0, chSgst = 0, chIgst = 0;
            if (supplyType == SupplyType.Intra)
            {
                // Independent, as for lines — a charge with no tax rates draws nothing here.
                chCgst = MoneyMath.Round2(a * c.CgstRate / 100m);
                chSgst = MoneyMath.Round2(a * c.SgstRate / 100m);
            }
            else
            {
                var rate = c.IgstRate > 0 ? c.IgstRate : c.CgstRate + c.SgstRate;
                chIgst = MoneyMath.Round2(a * rate / 100m);
            }
            return new CalcChargeResult(c, a, chCgst, chSgst, chIgst);
        }).ToList();

        var chargesTotal = MoneyMath.Round2(chargeResults.Sum(c => c.Amount));

        // Agent commission — on the goods, or on goods + charges when the terms say so.
        // Zero with no terms attached.
        var commissionTotal = commission is { Rate: > 0 }
            ? MoneyMath.Round2((commission.OnExpenses ? goodsTotal + chargesTotal : goodsTotal) * commission.Rate / 100m)
            : 0m;

        var taxes = new List<TaxSummaryRow>();
        // A document-level tax group decides GST for the whole document (line-driven only when absent), on the goods + charges + commission taxable base.
        if (docGst is not null)
        {
            // The single base is used for every row. Its tax is rounded once on the base, not
            // summed per line, so it can differ by paise from the line-driven figures.
            var taxBase = MoneyMath.Round2(goodsTotal + chargesTotal + commissionTotal);
            void Add(TaxType type, decimal rate)
            {
                if (rate > 0)
                    taxes.Add(new TaxSummaryRow(type, rate, taxBase, MoneyMath.Round2(taxBase * rate / 100m)));
            }
            if (supplyType == SupplyType.Intra) { Add(TaxType.Cgst, docGst.CgstRate); Add(TaxType.Sgst, docGst.SgstRate); }
            else Add(TaxType.Igst, docGst.IgstRate);
        }
        else
        {
        // Totals per rate group (CGST/SGST/IGST), lines first then charges, each rate summed on its own base.
        void AddTax(
            TaxType type,
            Func<CalcLineResult, decimal> lineRate,
            Func<CalcLineResult, decimal> lineAmt,
            Func<CalcChargeResult, decimal> chargeRate,
            Func<CalcChargeResult, decimal> chargeAmt)
        {
            // Entries whose tax is exactly zero are left out, so a rate group appears only when it
            // has tax. The same line can show up under both CGST and SGST with the same base.
            var groups = lineResults.Where(l => lineAmt(l) != 0)
                .Select(l => (Rate: lineRate(l), Base: l.Amount, Tax: lineAmt(l)))
                .Concat(chargeResults.Where(c => chargeAmt(c) != 0)
                    .Select(c => (Rate: chargeRate(c), Base: c.Amount, Tax: chargeAmt(c))))
                .GroupBy(x => x.Rate);
            foreach (var g in groups)
                taxes.Add(new TaxSummaryRow(
                    type, g.Key, MoneyMath.Round2(g.Sum(x => x.Base)), MoneyMath.Round2(g.Sum(x => x.Tax))));
        }
        AddTax(TaxType.Cgst, l => l.Input.CgstRate, l => l.CgstAmount, c => c.Input.CgstRate, c => c.CgstAmount);
        AddTax(TaxType.Sgst, l => l.Input.SgstRate, l => l.SgstAmount, c => c.Input.SgstRate, c => c.SgstAmount);
        AddTax(TaxType.Igst,
            l => l.Input.IgstRate > 0 ? l.Input.IgstRate : l.Input.CgstRate + l.Input.SgstRate, l => l.IgstAmount,
            c => c.Input.IgstRate > 0 ? c.Input.IgstRate : c.Input.CgstRate + c.Input.SgstRate, c => c.IgstAmount);
        } // end line-driven tax groups

        var taxTotal = MoneyMath.Round2(taxes.Sum(t => t.Amount));
        // TCS is collected on the buyer's final invoice amount (goods + commission + TAX), expenses included.
        var tcs      = tcsRate > 0 ? MoneyMath.Round2((goodsTotal + chargesTotal + commissionTotal + taxTotal) * tcsRate / 100m) : 0m;

        // TDS lines — 194Q on the value of goods at the flat rate, and/or the expense sections the
        // TDS configuration computes on the charges and commission of this document.
        var tdsLines = new List<TdsLine>();
        // Section 194Q is added only when there is a positive goods total. An empty or
        // all-discount document adds no line.
        if (tdsRate > 0 && goodsTotal > 0)
            tdsLines.Add(new TdsLine("194Q", goodsTotal, tdsRate, MoneyMath.Round2(goodsTotal * tdsRate / 100m)));
        if (tdsConfig is { Enabled: true })
        {
            // Items = charges by their charge code, plus commission as its own item.
            var items = chargeResults
                .Select(c => (Code: c.Input.ChargeCode, Amount: c.Amount)).ToList();
            // Commission is added as an item only when it is nonzero. Charges are always passed
            // on, including zero-amount ones.
            if (commissionTotal != 0) items.Add(("COMMISSION", commissionTotal));
            // With no prior base given, the expense TDS is computed from zero.
            tdsLines.AddRange(tdsConfig.ComputeExpenseTds(items, tdsPrior ?? TdsBase.Zero));
        }
        var tdsTotal = MoneyMath.Round2(tdsLines.Sum(t => t.Amount));
        // Grand total: in agri bills the charges (mandi fee, commission, labour…) come out of the
        // price — the grower nets `price − charges` (goodsTotal − charges + tax). Otherwise charges add.
        var stdExpense   = chargesReduceParty
            ? goodsTotal - chargesTotal + taxTotal + tcs
            : goodsTotal + chargesTotal + commissionTotal + taxTotal + tcs;
        // The rounding adjustment is applied to the unrounded sum. Both the rounded total and the
        // difference are returned.
        var (grand, round) = TaxEngine.ApplyRounding(stdExpense, roundingMode);

        return new CalcTotals(lineResults, chargeResults, taxes, goodsTotal, chargesTotal, commissionTotal, taxTotal, tcs, tdsTotal, round, grand, totalQty, totalBags, tdsLines);
    }
}
