using System.Text.Json;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Read-only registers / ledgers computed from live data. Each returns a generic
/// <see cref="ReportResult"/> so the UI renders all of them identically.
/// </summary>
public partial class ReportService
{
    /// <summary>Depreciation worksheet: fixed-asset balances (WDV) as on a date,
    /// with their total.</summary>
    public async Task<ReportResult> DepreciationChartAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        // These are balances as on the date, so the chart shows the written-down value of what has
        // been posted so far.
        var a = await AccountNetBalancesAsync(db, asOn);
        var rows = new ReportResult
        {
            Title = "Depreciation Chart (Fixed Assets)",
            SubTitle = $"As on {Date(asOn)}   ·   Enter rates and post depreciation via Journal",
            Columns = new List<ReportColumn>
            {
                new("name", "Fixed Asset"),
                new("wdv", "Balance (WDV)", IsAmount: true)
            }
        };
        decimal total = 0;
        // Only accounts in the "Fixed Assets" group are listed, matched ignoring case. Zero
        // balances are skipped and the rest are sorted by name.
        foreach (var x in a.Where(x => x.Group.Equals("Fixed Assets", StringComparison.OrdinalIgnoreCase) && x.Net != 0)
                           .OrderBy(x => x.Name))
        {
            total += x.Net;
            rows.Rows.Add(new Dictionary<string, string> { ["name"] = x.Name, ["wdv"] = MoneyZ(x.Net) });
        }
        rows.Totals["name"] = "TOTAL";
        rows.Totals["wdv"] = MoneyZ(total);
        return rows;
    }

    /// <summary>TDS on commission: one row per posted deduction.</summary>
    public Task<ReportResult> TdsStatementAsync(DateOnly from, DateOnly to) =>
        WithholdingStatementAsync("TDS on Commission", TaxType.Tds, from, to);

    /// <summary>TCS collected at sale.</summary>
    public Task<ReportResult> TcsStatementAsync(DateOnly from, DateOnly to) =>
        WithholdingStatementAsync("TCS Statement", TaxType.Tcs, from, to);

    // Rate, threshold and charge-code filter for one withholding head; the
    // commission head follows the configured per-code flags. A head switched off (or TDS
    // off) has rate 0, as its bills carry no TDS.
    private static (decimal Rate, decimal Threshold, Func<string, bool> Applies) HeadSpec(
        string head, BrineZo.Domain.Engines.TdsConfig cfg) => head.ToUpperInvariant() switch
    {
        "INTEREST" => (cfg.Enabled && cfg.InterestEnabled ? cfg.InterestRate : 0m, cfg.InterestThreshold,
            c => NormalizeCode(c) == "INTEREST"),
        "LABOUR" => (cfg.Enabled && cfg.LabourEnabled ? cfg.LabourRate : 0m, cfg.LabourThreshold,
            c => { var n = NormalizeCode(c); return n == "LABOUR" || n == "PALLEDARI" || n == "LOADING"; }),
        "FREIGHT" => (cfg.Enabled && cfg.FreightEnabled ? cfg.FreightRate : 0m, cfg.FreightThreshold,
            c => { var n = NormalizeCode(c); return n == "FREIGHT" || n == "CARTAGE"; }),
        "OTHERS" or "OTHER" => (cfg.Enabled && cfg.OtherEnabled ? cfg.OtherRate : 0m, cfg.OtherThreshold,
            c => { var n = NormalizeCode(c); return n is not ("COMMISSION" or "MARKET_FEE" or "DAMI" or "HRDF"
                or "DALALI" or "LABOUR" or "AUCTION" or "LOADING" or "FREIGHT" or "CARTAGE"
                or "BARDANA" or "AUCTION_FEE" or "INTEREST" or "PALLEDARI" or "BONUS"); }),
        _ => (cfg.Enabled && cfg.CommissionEnabled ? cfg.CommissionRate : 0m, cfg.CommissionThreshold,
            c => NormalizeCode(c) switch
            {
                "COMMISSION" => cfg.OnCommission,
                "DAMI" => cfg.OnDami,
                "DALALI" => cfg.OnDalali,
                "AUCTION" or "AUCTION_FEE" => cfg.OnAuction,
                _ => false
            })
    };

    // Statement over ledger rows: one row per posted withholding entry.
    private async Task<ReportResult> WithholdingStatementAsync(string title, TaxType kind, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var tag = "WITHHOLDING:" + kind.ToString().ToUpperInvariant();
        // Only system-posted entries of this tax kind with a positive credit count as deductions.
        // Debit-side reversals are not listed.
        var rows = await Entries(db).Where(l => l.SourceTag == tag
                     && l.EntryDate >= from && l.EntryDate <= to && l.Credit > 0)
                    .Join(db.Documents, l => l.DocumentId, d => d.Id, (l, d) => new { Date = l.EntryDate, DocType = d.DocTypeCode, d.DocNo, CreditAmount = l.Credit })
                    .OrderBy(l => l.Date).ThenBy(l => l.DocNo)
                    .ToListAsync();
        var res = new ReportResult
        {
            Title = title, SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new List<ReportColumn>
            {
                new("date", "Date", Width: 1.1),
                new("type", "Type", Width: 1.7),
                new("docno", "#", Width: 0.7),
                new("amount", "Deducted", IsAmount: true)
            }
        };
        decimal total = 0;
        foreach (var r in rows)
        {
            // Totals are summed in the same pass as the rows, so the total always matches the
            // listed amounts.
            total += r.CreditAmount;
            res.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(r.Date), ["type"] = r.DocType, ["docno"] = AnyNoZ(r.DocNo),
                ["amount"] = MoneyZ(r.CreditAmount)
            });
        }
        // The document-number column's total shows the row count, for example "12 x".
        res.Totals["docno"] = rows.Count + " x"; res.Totals["amount"] = MoneyZ(total);
        return res;
    }

    /// <summary>GSTR-1 (outward): one row per sales document with taxable +
    /// CGST + SGST + IGST.</summary>
    public Task<ReportResult> Gstr1Async(DateOnly from, DateOnly to, bool billByBill = false,
        IReadOnlyCollection<string>? docTypeCodes = null) =>
        GstReturnAsync("GSTR-1 (Outward Supplies)", "B2C / Unregistered",
            new[] { "SALE_BILL", "SALE_MULTITAX", "SALE_BILL_GST", "SALE_MEMO", "SALE_VOUCHER",
                    "FORM_I_DR", "TRANSFER_CHALLAN", "CREDIT_NOTE" },
            from, to, billByBill, docTypeCodes);

    /// <summary>GSTR-2 (inward), same engine over purchase documents.</summary>
    public Task<ReportResult> Gstr2Async(DateOnly from, DateOnly to, bool billByBill = false,
        IReadOnlyCollection<string>? docTypeCodes = null) =>
        GstReturnAsync("GSTR-2 (Inward Supplies)", "Unregistered supplier",
            new[] { "PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_BILL_GST", "PURCHASE_MEMO",
                    "PURCHASE_VOUCHER", "FORM_I_CR", "RECEIVE_TRANSFER", "DEBIT_NOTE" },
            from, to, billByBill, docTypeCodes);

    private async Task<ReportResult> GstReturnAsync(string title, string unregisteredLabel,
        string[] defaultTypes, DateOnly from, DateOnly to, bool billByBill,
        IReadOnlyCollection<string>? docTypeCodes)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A null or empty selection falls back to the register's default document types.
        var types = docTypeCodes is { Count: > 0 } ? docTypeCodes.ToArray() : defaultTypes;
        // Both ends of the date range are inclusive. Cancelled documents stay in this register
        // and are marked in the party column.
        var docs = await Docs(db).AsNoTracking()
            .Include(d => d.Party).Include(d => d.Taxes)
            .Where(d => types.Contains(d.DocTypeCode) && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.DocNo)
            .ToListAsync();

        var res = new ReportResult
        {
            Title = title, SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new List<ReportColumn>
            {
                new("date", "Date", Width: 1.1),
                new("type", "Type", Width: 1.7),
                new("docno", "#", Width: 0.7),
                new("refno", "Ref No", Width: 1.0),
                new("party", "Party", Width: 2.3),
                new("gstin", "GSTIN", Width: 1.7),
                new("gsttype", "GST Type", Width: 0.95),
                new("taxable", "Taxable", IsAmount: true),
                new("igstrate", "IGST %", IsAmount: true),
                new("igst", "IGST", IsAmount: true),
                new("cgstrate", "CGST %", IsAmount: true),
                new("cgst", "CGST", IsAmount: true),
                new("sgstrate", "SGST %", IsAmount: true),
                new("sgst", "SGST", IsAmount: true),
                new("total", "Total", IsAmount: true)
            }
        };

        if (billByBill)
        {
            // Ledger balances are taken as on the end date, not the start.
            var a = await AccountNetBalancesAsync(db, to);
            decimal outstanding = 0;
            var counted = new HashSet<long?>();
            foreach (var d in docs)
            {
                var taxable = GstTaxableValue(d);
                // The party ledger's closing balance is added once per ledger, at that party's
                // first document, so a party with several bills counts its balance once.
                if (counted.Add(d.PartyAccountId))
                    outstanding += a.FirstOrDefault(x => x.AccountId == d.PartyAccountId)?.Net ?? 0;
                res.Rows.Add(new Dictionary<string, string>
                {
                    ["date"] = Date(d.DocDate), ["type"] = d.DocTypeCode, ["docno"] = AnyNoZ(d.DocNo),
                    ["refno"] = AnyNoZ(d.PiNo),
                    ["party"] = (d.Status == DocumentStatus.Cancelled) ? "(cancelled) " + (d.Party?.Name ?? "") : d.Party?.Name ?? "",
                    ["gstin"] = d.Party?.Gstin ?? "", ["gsttype"] = GstTypeOf(d),
                    ["taxable"] = MoneyZ(taxable),
                    ["igstrate"] = string.Empty, ["igst"] = MoneyZ(Tax(d, TaxType.Igst)),
                    ["cgstrate"] = string.Empty, ["cgst"] = MoneyZ(Tax(d, TaxType.Cgst)),
                    ["sgstrate"] = string.Empty, ["sgst"] = MoneyZ(Tax(d, TaxType.Sgst)),
                    ["total"] = MoneyZ(d.GrandTotal)
                });
            }
            res.Totals["docno"] = docs.Count + " bills";
            res.Totals["taxable"] = MoneyZ(docs.Sum(d => TotalSign(d) * GstTaxableValue(d)));
            res.Totals["igst"] = MoneyZ(docs.Sum(d => TotalSign(d) * Tax(d, TaxType.Igst)));
            res.Totals["cgst"] = MoneyZ(docs.Sum(d => TotalSign(d) * Tax(d, TaxType.Cgst)));
            res.Totals["sgst"] = MoneyZ(docs.Sum(d => TotalSign(d) * Tax(d, TaxType.Sgst)));
            // In bill-by-bill mode the total column holds the outstanding sum, not the sum of
            // grand totals, and the "(o/s)" suffix marks this.
            res.Totals["total"] = MoneyZ(outstanding) + " (o/s)";
            return res;
        }

        decimal taxTotal = 0, cgstTotal = 0, sgstTotal = 0, igstTotal = 0;
        foreach (var d in docs)
        {
            var taxable = GstTaxableValue(d);
            var igstRate = TaxRate(d, TaxType.Igst) > 0 ? TaxRate(d, TaxType.Igst) : 0m;
            // Each rate column shows its own head's rate (2.5 and 2.5 on a 5% bill); a zero rate
            // prints blank.
            var sign = TotalSign(d);
            taxTotal += sign * taxable; cgstTotal += sign * Tax(d, TaxType.Cgst); sgstTotal += sign * Tax(d, TaxType.Sgst); igstTotal += sign * Tax(d, TaxType.Igst);
            res.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(d.DocDate), ["type"] = d.DocTypeCode, ["docno"] = AnyNoZ(d.DocNo),
                ["refno"] = AnyNoZ(d.PiNo),
                ["party"] = (d.Status == DocumentStatus.Cancelled) ? "(cancelled) " + (d.Party?.Name ?? "") : d.Party?.Name ?? "",
                ["gstin"] = d.Party?.Gstin ?? "", ["gsttype"] = GstTypeOf(d),
                ["taxable"] = MoneyZ((d.Status == DocumentStatus.Cancelled) ? 0 : taxable),
                ["igstrate"] = Money(igstRate), ["igst"] = Money(Tax(d, TaxType.Igst)),
                ["cgstrate"] = Money(TaxRate(d, TaxType.Cgst)), ["cgst"] = Money(Tax(d, TaxType.Cgst)),
                ["sgstrate"] = Money(TaxRate(d, TaxType.Sgst)), ["sgst"] = Money(Tax(d, TaxType.Sgst)),
                ["total"] = MoneyZ((d.Status == DocumentStatus.Cancelled) ? 0 : d.GrandTotal)
            });
        }
        res.Totals["docno"] = docs.Count + " bills";
        res.Totals["taxable"] = MoneyZ(taxTotal);
        res.Totals["cgst"] = MoneyZ(cgstTotal);
        res.Totals["sgst"] = MoneyZ(sgstTotal);
        res.Totals["igst"] = MoneyZ(igstTotal);
        return res;
    }

    /// <summary>How a listed document counts in a GST register's totals: a cancelled one not at
    /// all, a credit / debit note against the bills of its side.</summary>
    private static decimal TotalSign(Document d) => d.Status == DocumentStatus.Cancelled ? 0m : NoteSign(d);

    /// <summary>Taxable value = goods ± (charges + commission), the sign taken
    /// from the document type's ChargesReduceParty setting.</summary>
    private static decimal GstTaxableValue(Document d)
    {
        // A document type missing from DocTypes is treated as not reducing, so charges and
        // commission are added. For example, goods of 1000 with charges of 50 and commission of 20
        // give 1070, or 930 when ChargesReduceParty is set.
        var reduce = DocTypes.All.GetValueOrDefault(d.DocTypeCode)?.ChargesReduceParty == true;
        var plus = d.ChargesTotal + d.CommissionAmount;
        return reduce ? d.GoodsTotal - plus : d.GoodsTotal + plus;
    }

    /// <summary>A document's tax of one GST head, summed over its tax rows.</summary>
    private static decimal Tax(Document d, TaxType t) => d.Taxes.Where(x => x.TaxType == t).Sum(x => x.Amount);

    /// <summary>The highest rate of one GST head on a document; 0 when it has none.</summary>
    private static decimal TaxRate(Document d, TaxType t) => d.Taxes.Where(x => x.TaxType == t).Select(x => x.Rate).DefaultIfEmpty(0m).Max();

    /// <summary>The party's GST registration as the registers show it; no GSTIN reads Unregistered.</summary>
    private static string GstTypeOf(Document d)
        => string.IsNullOrWhiteSpace(d.Party?.Gstin) ? "Unregistered" : string.IsNullOrWhiteSpace(d.Party.GstRegType) ? "Regular" : d.Party.GstRegType;

    /// <summary>A document or reference number as printed; blank, or "0" for none, shows empty.</summary>
    private static string AnyNoZ(string? no) => string.IsNullOrWhiteSpace(no) || no.Trim() == "0" ? "" : no.Trim();

    /// <summary>GSTR-1 working sheets over the outward documents.</summary>
    public async Task<Gstr1Return> Gstr1BuildAsync(DateOnly from, DateOnly to,
        string companyGstin, string companyStateCode)
        => await GstrBuildAsync(from, to, companyGstin, companyStateCode, Gstr1SaleTypes, inward: false);

    /// <summary>Mirror of <see cref="Gstr1BuildAsync"/> for the purchase side.</summary>
    public async Task<Gstr1Return> Gstr2BuildAsync(DateOnly from, DateOnly to,
        string companyGstin, string companyStateCode)
        => await GstrBuildAsync(from, to, companyGstin, companyStateCode, Gstr2PurchaseTypes, inward: true);

    /// <summary>Splits a bill's taxable value into nil/exempt/non-GST/taxable in
    /// proportion to each line's amount, by the item's GST nature. Anything
    /// left unexplained stays taxable.</summary>
    private static (decimal NilRated, decimal Taxable, decimal Exempt, decimal NonGst) SplitNilByNature(
        Document d, decimal taxable)
    {
        decimal nil = 0, taxed = 0, exempt = 0, nonGst = 0;
        var gross = d.Lines.Sum(l => l.Amount);
        // A document with no lines, or with line amounts summing to zero or less, cannot be
        // apportioned. The whole value is returned as taxable, which also avoids a division by
        // zero.
        if (gross <= 0) return (0, taxable, 0, 0);
        foreach (var l in d.Lines)
        {
            // Each line takes the share of the bill's taxable value given by its amount. For
            // example, with taxable 1000, a 300 line out of a gross of 600 gets 500.00.
            var v = MoneyMath.Round2(taxable * l.Amount / gross);
            // An item that is missing, or has no GST nature or any other nature, falls to the
            // default branch and counts as taxable.
            switch (l.Item?.GstNature)
            {
                case "Non-GST": nonGst += v; break;
                case "Exempt": exempt += v; break;
                case "Nil-Rated": nil += v; break;
                default: taxed += v; break;
            }
        }
        // Worked example: a taxable value of 100 over three equal lines gives 33.33 each, which
        // sums to 99.99. The 0.01 left over lands in taxed, so the three parts always add back to
        // exactly the taxable value.
        taxed += taxable - (nil + taxed + exempt + nonGst); // rounding remainder stays taxable
        return (nil, taxed, exempt, nonGst);
    }

    private async Task<Gstr1Return> GstrBuildAsync(DateOnly from, DateOnly to, string companyGstin,
        string companyStateCode, string[] types, bool inward)
    {
        await using var db = await factory.CreateDbContextAsync();
        var all = await Docs(db).AsNoTracking()
            .Include(d => d.Party)
            .Include(d => d.Lines).ThenInclude(l => l.Item).ThenInclude(i => i!.Unit)
            .Include(d => d.Taxes)
            .Where(d => types.Contains(d.DocTypeCode) && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id)
            .ToListAsync();
        var docs = all.Where(d => d.Status != DocumentStatus.Cancelled).ToList();

        var b = new Gstr1Builder(companyGstin, companyStateCode);
        foreach (var d in docs) b.Add(d);
        var ret = b.Build();
        ret.From = from; ret.To = to; ret.Fp = to.ToString("MMyyyy");
        BuildGstr1Hsn(docs, ret, inward);
        BuildGstr1Docs(docs, all.Where(d => d.Status == DocumentStatus.Cancelled).ToList(), inward, ret);
        return ret;
    }

    /// <summary>Item-level HSN summary grouped by (hsn, rate); notes count
    /// negative and self-invoices are skipped.</summary>
    private static void BuildGstr1Hsn(List<Document> docs, Gstr1Return ret, bool inward)
    {
        var map = new Dictionary<(string, decimal), Gstr1Hsn>();
        foreach (var d in docs)
        {
            if (d.DocTypeCode == "FORM_J") continue; // self-invoices are not supplies
            // Credit and debit notes reduce the summary, while every other type adds to it.
            var sign = d.DocTypeCode is "CREDIT_NOTE" or "DEBIT_NOTE" ? -1 : 1;
            var siTax = d.Taxes.Where(t => t.IsInput == inward);
            var cgst = siTax.Where(t => t.TaxType == TaxType.Cgst).Sum(t => t.Amount);
            var sgst = siTax.Where(t => t.TaxType == TaxType.Sgst).Sum(t => t.Amount);
            var igst = siTax.Where(t => t.TaxType == TaxType.Igst).Sum(t => t.Amount);
            // Combined rate = IGST rate (interstate) or CGST+SGST rates (intra).
            var rate = igst != 0
                ? siTax.Where(t => t.TaxType == TaxType.Igst).Select(t => t.Rate).DefaultIfEmpty(0).Max()
                : siTax.Where(t => t.TaxType == TaxType.Cgst).Select(t => t.Rate).DefaultIfEmpty(0).Max()
                  + siTax.Where(t => t.TaxType == TaxType.Sgst).Select(t => t.Rate).DefaultIfEmpty(0).Max();
            var gross = d.Lines.Sum(l => l.Amount);
            // If any line carries its own tax amount, every line of the document takes its tax
            // from its own fields. Lines with zero tax then contribute zero rather than a share of
            // the invoice tax.
            var invLevel = d.Lines.Any(l => l.CgstAmount != 0 || l.SgstAmount != 0 || l.IgstAmount != 0);

            foreach (var l in d.Lines)
            {
                // Lines without an item are left out, so their amount and tax never reach the HSN
                // summary.
                if (l.Item == null) continue;
                // A code set on the line wins over the item's code. Lines with neither are grouped
                // together under "-".
                var hsn = l.HsnCode ?? l.Item.HsnCode ?? "-";
                decimal lc, ls, li, lRate;
                if (invLevel)
                {
                    // Mixed-rate invoice: the tax was computed per line, so
                    // its own rate's tax is exact.
                    lc = l.CgstAmount; ls = l.SgstAmount; li = l.IgstAmount;
                    // An IGST rate above zero is used on its own. Otherwise the CGST and SGST
                    // rates are added, so an intra-state 9+9 line is keyed at 18.
                    lRate = l.IgstRate > 0 ? l.IgstRate : l.CgstRate + l.SgstRate;
                }
                else
                {
                    // Single-rate invoice: apportion the invoice tax by line
                    // taxable share on that one rate.
                    if (gross == 0 || (cgst == 0 && sgst == 0 && igst == 0))
                    { li = 0; lc = ls = 0; lRate = 0; }
                    else
                    {
                        // Tax is apportioned by line amount. For example, CGST of 90 on a 1000
                        // gross gives a 400 line 36.00. Each share is rounded separately, so line
                        // taxes can differ from the invoice tax by a paisa.
                        var share = l.Amount / gross;
                        lc = MoneyMath.Round2(cgst * share);
                        ls = MoneyMath.Round2(sgst * share);
                        li = MoneyMath.Round2(igst * share);
                        lRate = rate;
                    }
                }
                // The key is (HSN, rate), so the same HSN sold at two rates produces two summary
                // rows.
                var key = (hsn, lRate);
                if (!map.TryGetValue(key, out var row))
                    map[key] = row = new Gstr1Hsn { Hsn = hsn, Rate = lRate, Description = l.Item.Name, Uqc = l.Item.Unit?.UqcCode ?? "" };
                // The sign flips note quantities, values and taxes negative, so notes net against
                // invoices in the same row.
                row.Qty += l.Qty * sign; row.Taxable += l.Amount * sign;
                row.Igst += li * sign; row.Cgst += lc * sign; row.Sgst += ls * sign;
            }
        }
        // Rows whose value and taxes all net to zero are dropped, for example an invoice fully
        // reversed by a note. The rest are ordered by HSN, then by rate.
        ret.Hsn.AddRange(map.Values.Where(h => h.Taxable != 0 || h.Igst != 0 || h.Cgst != 0 || h.Sgst != 0)
                                 .OrderBy(h => h.Hsn).ThenBy(h => h.Rate));
    }

    /// <summary>GSTN Table-13 nature codes: invoices, notes and delivery
    /// challans, with the inward mirrors.</summary>
    private static (int Cat, string Group) DocCategory(string typeCode, bool inward) => typeCode switch
    {
        "DEBIT_NOTE" => (4, "Debit Note"),
        "CREDIT_NOTE" => (5, "Credit Note"),
        "TRANSFER_CHALLAN" or "RECEIVE_TRANSFER" => (12, "Delivery Challan (other than by way of supply)"),
        "FORM_J" => (2, "Invoices for Inward Supply from Unregistered Person"),
        _ => inward ? (2, "Invoices for Inward Supply") : (1, "Invoices for Outward Supply")
    };

    private static void BuildGstr1Docs(List<Document> docs, List<Document> cancelled, bool inward, Gstr1Return ret)
    {
        // Every number in a series is listed — cancelled ones included — with
        // from/to ranges and per-nature totals.
        var all = docs.Concat(cancelled).ToList();
        // Cancelled documents are recognised by Id. A group's cancelled count is therefore the
        // number of its members whose Id appears in the cancelled list.
        var dead = cancelled.Select(d => d.Id).ToHashSet();
        // The count is per type across all GSTINs. It decides whether a group's nature gets a
        // GSTIN suffix.
        var typeCount = all.GroupBy(d => d.DocTypeCode).ToDictionary(g => g.Key, g => g.Count());
        // Groups are ordered by Table-13 category first, then by type code, then by GSTIN.
        // Documents without a GSTIN fall under the empty string.
        foreach (var g in all.GroupBy(d => (d.DocTypeCode, d.Party?.Gstin ?? ""))
                             .OrderBy(g => DocCategory(g.Key.DocTypeCode, inward).Cat).ThenBy(g => g.Key.DocTypeCode).ThenBy(g => g.Key.Item2))
        {
            var cat = DocCategory(g.Key.DocTypeCode, inward);
            // A type missing from DocTypes shows its raw code as the nature.
            var nature = DocTypes.All.TryGetValue(g.Key.DocTypeCode, out var cfg) ? cfg.Name : g.Key.DocTypeCode;
            // A line per (invoice type × buyer GSTIN), named with the GSTIN
            // only when the type has more than one document.
            if (g.Key.Item2.Length > 0 && typeCount.GetValueOrDefault(g.Key.DocTypeCode) > 1)
                nature += " · " + g.Key.Item2;
            ret.Docs.Add(new Gstr1Doc
            {
                Category = cat.Cat, Group = cat.Group, Nature = nature,
                From = g.MinBy(d => d.DocSeqNumber)!.DocNo, To = g.MaxBy(d => d.DocSeqNumber)!.DocNo,
                Total = g.Count(), Cancelled = g.Count(d => dead.Contains(d.Id))
            });
        }
    }

    public async Task<ReportResult> Gstr1SummaryAsync(DateOnly from, DateOnly to, string companyGstin, string companyStateCode)
    {
        var b = await Gstr1BuildAsync(from, to, companyGstin, companyStateCode);
        return GstrSummaryResult(b, "GSTR-1 (Section-wise)");
    }

    public async Task<ReportResult> Gstr2SummaryAsync(DateOnly from, DateOnly to, string companyGstin, string companyStateCode)
    {
        var b = await Gstr2BuildAsync(from, to, companyGstin, companyStateCode);
        return GstrSummaryResult(b, "GSTR-2 (Section-wise, Inward)");
    }
}
