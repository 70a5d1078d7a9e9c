using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Computed reports — recomputed from the data each time rather than stored, so a report can never
/// drift out of sync with the transactions that feed it.
/// </summary>
public partial class ReportService
{
    /// <summary>Section-wise summary of a GSTR-1 return.</summary>
    private static ReportResult GstrSummaryResult(Gstr1Return g, string title)
    {
        var r = new ReportResult { Title = title };
        var tTaxable = 0m;
        var tIg = 0m;
        var tCg = 0m;
        var tSg = 0m;
        var tCount = 0;

        void Line(
            string section,
            int count,
            decimal taxable,
            decimal ig,
            decimal cg,
            decimal sg,
            decimal invoice,
            decimal signMult,
            string tag
        )
        {
            r.Rows.Add(
                new()
                {
                    ["section"] = section,
                    ["count"] = count.ToString(),
                    ["taxable"] = MoneyZ(taxable),
                    ["igst"] = MoneyZ(ig),
                    ["cgst"] = MoneyZ(cg),
                    ["sgst"] = MoneyZ(sg),
                    ["tax"] = MoneyZ(ig + cg + sg),
                    ["invoice"] = MoneyZ(taxable + ig + cg + sg),
                    [ReportResult.Sign] = MoneyZ(signMult),
                    [ReportResult.TaxTag] = tag,
                }
            );
            tCount += count;
            // Counts add up without sign, but amounts are multiplied by signMult, so note sections
            // subtract from the totals and the HSN and document rows, which pass 0, add nothing to
            // the money totals.
            tTaxable += taxable * signMult;
            tIg += ig * signMult;
            tCg += cg * signMult;
            tSg += sg * signMult;
        }

        r.SubTitle = $"{Date(g.From)} to {Date(g.To)}   GSTIN: {(string.IsNullOrWhiteSpace(g.Gstin) ? "-" : g.Gstin)}";
        r.Columns =
        [
            new("section", "Section", Width: 2.4),
            new("count", "Count", IsQty: true, Width: 0.8),
            new("taxable", "Taxable Value", IsAmount: true, Width: 1.2),
            new("igst", "IGST", IsAmount: true),
            new("cgst", "CGST", IsAmount: true),
            new("sgst", "SGST/UTGST", IsAmount: true),
            new("tax", "Total Tax", IsAmount: true),
            new("invoice", "Invoice Value", IsAmount: true, Width: 1.2),
        ];

        Line(
            "4  B2B (Registered)",
            g.B2b.Count,
            g.B2b.Sum(x => x.Taxable),
            g.B2b.Sum(x => x.Igst),
            g.B2b.Sum(x => x.Cgst),
            g.B2b.Sum(x => x.Sgst),
            g.B2b.Sum(x => x.InvVal),
            1,
            "B2B"
        );
        Line(
            "5  B2C Large (inter-state > ₹1 lakh)",
            g.B2cl.Count,
            g.B2cl.Sum(x => x.Taxable),
            g.B2cl.Sum(x => x.Igst),
            g.B2cl.Sum(x => x.Cgst),
            g.B2cl.Sum(x => x.Sgst),
            g.B2cl.Sum(x => x.InvVal),
            1,
            "B2CL"
        );
        Line(
            "7  B2C Small (consolidated)",
            g.B2cs.Count,
            g.B2cs.Sum(x => x.Taxable),
            g.B2cs.Sum(x => x.Igst),
            g.B2cs.Sum(x => x.Cgst),
            g.B2cs.Sum(x => x.Sgst),
            g.B2cs.Sum(x => x.Taxable + x.Igst + x.Cgst + x.Sgst),
            1,
            "B2CS"
        );
        Line(
            "9B  Credit/Debit Notes (Registered)",
            g.Cdnr.Count,
            g.Cdnr.Sum(x => x.Taxable),
            g.Cdnr.Sum(x => x.Igst),
            g.Cdnr.Sum(x => x.Cgst),
            g.Cdnr.Sum(x => x.Sgst),
            g.Cdnr.Sum(x => x.InvVal),
            -1,
            "CDNR"
        );
        Line(
            "9B  Credit/Debit Notes (Unregistered)",
            g.Cdnur.Count,
            g.Cdnur.Sum(x => x.Taxable),
            g.Cdnur.Sum(x => x.Igst),
            g.Cdnur.Sum(x => x.Cgst),
            g.Cdnur.Sum(x => x.Sgst),
            g.Cdnur.Sum(x => x.InvVal),
            -1,
            "CDNUR"
        );
        // With nil, exempt or non-GST supplies present, each non-zero kind gets its own row
        // counted as 1; otherwise a single placeholder row with zero count keeps section 8
        // visible.
        if (g.Nil.Any)
        {
            if (g.Nil.NilRated != 0)
                Line("8A  Nil-Rated", 1, g.Nil.NilRated, 0, 0, 0, g.Nil.NilRated, 1, "NILRATED");
            if (g.Nil.Exempt != 0)
                Line("8B  Exempt", 1, g.Nil.Exempt, 0, 0, 0, g.Nil.Exempt, 1, "EXEMPT");
            if (g.Nil.NonGst != 0)
                Line("8C  Non-GST", 1, g.Nil.NonGst, 0, 0, 0, g.Nil.NonGst, 1, "NONGST");
        }
        else
            Line("8  Nil / Exempt / Non-GST", 0, 0, 0, 0, 0, 0, 1, "");
        if (g.FormJSelf.Count > 0)
            Line(
                "Form-J (Self) - own auction purchases",
                g.FormJSelf.Select(f => f.DocNo).Distinct().Count(),
                g.FormJSelf.Sum(f => f.Amount),
                0,
                0,
                0,
                g.FormJSelf.Sum(f => f.Amount),
                1,
                "FORMJ"
            );
        Line(
            "12  HSN Summary",
            g.Hsn.Count,
            g.Hsn.Sum(x => x.Taxable),
            g.Hsn.Sum(x => x.Igst),
            g.Hsn.Sum(x => x.Cgst),
            g.Hsn.Sum(x => x.Sgst),
            g.Hsn.Sum(x => x.Total),
            0,
            "HSN"
        );
        // The document summary contributes only its net document count; every money argument is
        // zero.
        Line("13  Document Summary", g.Docs.Sum(x => x.Net), 0, 0, 0, 0, 0, 0, "DOCS");

        r.Totals["section"] = "Net Liability (sales − notes)";
        r.Totals["count"] = tCount.ToString();
        r.Totals["taxable"] = MoneyZ(tTaxable);
        r.Totals["igst"] = MoneyZ(tIg);
        r.Totals["cgst"] = MoneyZ(tCg);
        r.Totals["sgst"] = MoneyZ(tSg);
        r.Totals["tax"] = MoneyZ(tIg + tCg + tSg);
        r.Totals["invoice"] = MoneyZ(tTaxable + tIg + tCg + tSg);
        return r;
    }

    public async Task<InterestResult> InterestConditionAsync(
        long accountId,
        DateOnly from,
        DateOnly to,
        DateOnly onDate,
        decimal rateCr,
        decimal rateDr,
        decimal openingRate,
        bool basis360,
        int daysBasis365,
        bool addLastDay,
        bool applyCondition = true
    )
    {
        await using var c = await factory.CreateDbContextAsync();
        // No start date is passed to the entry query, so earlier entries are loaded and can make
        // up the opening balance.
        var entries = await ComputeInterestAsync(c, e => e.AccountId == accountId, to, null, true);
        return ComputeInterest(entries, from, to, onDate, rateCr, rateDr, openingRate, basis360, daysBasis365, addLastDay, applyCondition);
    }

    public async Task<List<InterestEntry>> InterestEntriesByNameAsync(string ledgerName, DateOnly? from, DateOnly to, bool includeOpeningEntries)
    {
        await using var c = await factory.CreateDbContextAsync();
        // The ledger name is compared in lower case, and the first account that matches is used;
        // an unknown or null name returns an empty list.
        var name = (ledgerName ?? "").ToLower();
        var found = await c.Accounts.AsNoTracking()
            .Where(a => a.Name.ToLower() == name)
            .Select(a => (long?)a.Id)
            .FirstOrDefaultAsync();
        if (found is null)
            return [];
        var accountId = found.Value;
        return await ComputeInterestAsync(c, e => e.AccountId == accountId, to, from, includeOpeningEntries);
    }

    private static string Side(decimal amount) => amount >= 0 ? "Cr." : "Dr.";

    public static InterestResult ComputeInterest(
        List<InterestEntry> entries,
        DateOnly from,
        DateOnly to,
        DateOnly onDate,
        decimal rateCr,
        decimal rateDr,
        decimal openingRate,
        bool basis360,
        int daysBasis365,
        bool addLastDay,
        bool applyCondition
    )
    {
        // Everything dated before the period folds into a single opening balance, positive on the
        // credit side; a zero opening adds no row.
        var before = entries.Where(x => x.EntryDate < from).ToList();
        var opening = MoneyMath.Round2(before.Sum(x => x.Credit) - before.Sum(x => x.Debit));

        var rows = new List<Row>();
        if (opening != 0)
            rows.Add(new Row(from, from, from, "Opening Balance", opening > 0 ? opening : 0, opening < 0 ? -opening : 0, true, 0, ""));

        // Entries of the same group collapse into one row, except document types that IsCashOrJournalBook
        // picks, which keep one row per entry number. Groups are ordered by earliest date, then
        // group, then entry, so the output order is stable.
        var groups = entries
            .Where(x => x.EntryDate >= from && x.EntryDate <= to)
            .GroupBy(x => (Group: x.GroupId, Entry: IsCashOrJournalBook(x.DocTypeCode) ? x.EntryNo : 0))
            .OrderBy(g => g.Min(x => x.EntryDate))
            .ThenBy(g => g.Key.Group)
            .ThenBy(g => g.Key.Entry);
        foreach (var g in groups)
        {
            var date = g.Min(x => x.EntryDate);
            var amount = MoneyMath.Round2(g.Sum(x => x.Credit) - g.Sum(x => x.Debit));
            // A group whose credits and debits cancel adds no row, so it never contributes days or
            // interest.
            if (amount == 0)
                continue;
            var first = g.First();
            var isOpening = g.Any(x => x.IsOpening);
            // Interest runs from the first entry's due date when it has one, else from the group's
            // earliest date.
            var intDate = first.DueDate ?? date;
            var remark = isOpening ? "Opening Balance" : string.IsNullOrEmpty(first.DocNo) ? "-" : first.DocNo;
            rows.Add(
                new Row(
                    date,
                    first.DueDate ?? date,
                    intDate,
                    remark,
                    amount > 0 ? amount : 0,
                    amount < 0 ? -amount : 0,
                    isOpening,
                    first.DocId,
                    first.DocTypeCode ?? ""
                )
            );
        }

        // The condition split runs on the net outstanding of all rows, opening included, before
        // any day counts are taken, because it changes the rows the loop below reads.
        if (applyCondition)
            SplitOutstanding(rows, MoneyMath.Round2(rows.Sum(x => x.Credit) - rows.Sum(x => x.Debit)));

        // A 360-day basis wins outright; otherwise a non-positive daysBasis365 falls back to 365,
        // so the divisor is never zero.
        decimal yearDays = basis360 ? 360 : daysBasis365 > 0 ? daysBasis365 : 365;
        var lines = new List<InterestRow>();
        var totalCr = 0m;
        var totalDr = 0m;
        var interestCr = 0m;
        var interestDr = 0m;
        foreach (var row in rows)
        {
            // On the 360 basis the day count comes from Days360 rather than plain calendar days,
            // so a month counts the same whatever its length.
            var span = basis360 ? Days360(row.IntDate, onDate) : onDate.DayNumber - row.IntDate.DayNumber;
            // A negative span (interest date after onDate) is kept as is and never gets the extra
            // day, so such a row yields negative interest; the extra inclusive day is added
            // whenever the condition split is off, or when addLastDay asks for it.
            var days = span < 0 ? span : span + (!applyCondition || addLastDay ? 1 : 0);
            // Opening rows take the opening rate even though they also carry a credit or debit;
            // other rows take the credit rate when they carry a credit and the debit rate
            // otherwise.
            var rate = row.IsOpening ? openingRate : row.Credit > 0 ? rateCr : rateDr;
            // Interest is amount × days ÷ yearDays × rate ÷ 100, rounded to paise per row.
            // Example: 10,000.00 for 30 days at 18 on a 365-day year gives 10000 × 30 / 365 × 18 /
            // 100 = 147.95.
            var interest = MoneyMath.Round2((row.Credit > 0 ? row.Credit : row.Debit) * days / yearDays * rate / 100);
            var crInterest = row.Credit > 0 ? interest : 0m;
            var drInterest = row.Debit > 0 ? interest : 0m;
            totalCr += row.Credit;
            totalDr += row.Debit;
            interestCr += crInterest;
            interestDr += drInterest;
            lines.Add(
                new InterestRow(row.Date, row.DueDate, row.Remark, row.Credit, row.Debit, row.IntDate, days, crInterest, drInterest, row.DocId, row.DocType)
            );
        }

        // Balance, net interest and closing are signed credit minus debit; the result carries
        // their absolute values together with a Cr./Dr. side, and zero is reported as Cr.
        var balance = MoneyMath.Round2(totalCr - totalDr);
        var interestNet = MoneyMath.Round2(interestCr - interestDr);
        var closing = MoneyMath.Round2(balance + interestNet);
        return new InterestResult(
            lines,
            MoneyMath.Round2(totalCr),
            MoneyMath.Round2(totalDr),
            MoneyMath.Round2(interestCr),
            MoneyMath.Round2(interestDr),
            Math.Abs(balance),
            Side(balance),
            Math.Abs(interestNet),
            Side(interestNet),
            Math.Abs(closing),
            Side(closing)
        );
    }

    public async Task<List<string>> GetAccountGroupNamesAsync()
    {
        await using var c = await factory.CreateDbContextAsync();
        var groups = await c.AccountGroups.AsNoTracking().ToListAsync();
        // Names come back in the order GroupTree.Arrange gives, not the order they are stored in.
        return GroupTree.Arrange(groups).Select(g => g.Name).ToList();
    }
}
