using BrineZo.Data;

namespace BrineZo.Ui;

/// <summary>Account-balance summary run once (additively) over the financial-year databases that
/// overlap an arbitrary date range — e.g. a full summary spanning every year back to the
/// first year the company's books cover.</summary>
public static class MultiYearBalance
{
    const string Title = "A/c Balance (Multi-Year)";

    /// <summary>The earliest-through-latest span covered by the books. Re-derived on each call rather
    /// than cached so newly created financial-year databases stay included.
    /// Returns <c>null</c> if no company is open or no years are known.</summary>
    public static (DateTime firstDate, DateTime lastDate)? FullSpan()
    {
        var located = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
        if (located == null) return null;
        var all = CompanyCatalog.FinancialYearDbs(located.Value.number);
        if (all.Count == 0) return null;
        // The span runs from 1 April of the earliest year to 31 March after the latest. For years
        // 2021 and 2023 that gives 01-04-2021..31-03-2024, even when 2022 has no database.
        return (new DateTime(all.Min(y => y.startYear), 4, 1), new DateTime(all.Max(y => y.startYear) + 1, 3, 31));
    }

    /// <summary>Sum every financial year overlapping <paramref name="from"/>..<paramref name="to"/>,
    /// each line clamped to that year's FY start/end. Opening is taken only from the first year
    /// in range.</summary>
    public static async Task<ReportResult> BuildAsync(DateOnly from, DateOnly to)
    {
        var located = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
        if (located == null) return Empty("No company open.");

        // Keep a year when its 1 April..31 March span overlaps from..to at any point, even by a
        // single day.
        var inRange = CompanyCatalog.FinancialYearDbs(located.Value.number)
            .Where(y => new DateOnly(y.startYear, 4, 1) <= to && new DateOnly(y.startYear + 1, 3, 31) >= from)
            .OrderBy(y => y.startYear).ToList();
        if (inRange.Count == 0) return Empty("No financial-year data in that range.");

        // Ledger names are matched case-insensitively in every dictionary, so names that differ
        // only in case collapse into one row.
        var opening = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var debits = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var credits = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Years are visited oldest first, so index 0 is always the earliest year that overlaps the
        // range.
        for (int i = 0; i < inRange.Count; i++)
        {
            var (fyStart, label, dbPath) = inRange[i];
            var fyFirst = new DateOnly(fyStart, 4, 1);
            var fyLast = new DateOnly(fyStart + 1, 3, 31);
            // Clamp the requested range to this year's bounds. For example, a range of
            // 01-01-2023..30-06-2024 read against FY 2023 becomes 01-04-2023..31-03-2024.
            var f = from > fyFirst ? from : fyFirst;
            var t = to < fyLast ? to : fyLast;
            var svc = AppServices.ReportsFor(dbPath);
            foreach (var (name, (op, dr, cr)) in await svc.AccountRangeByNameAsync(f, t))
            {
                // Opening comes only from the first year in range, because each later year's
                // opening already reflects the earlier years' activity, so adding it again would
                // double-count.
                if (i == 0) opening[name] = opening.GetValueOrDefault(name) + op; // add: consolidate ledger names that differ only in case
                debits[name] = debits.GetValueOrDefault(name) + dr;
                credits[name] = credits.GetValueOrDefault(name) + cr;
            }
        }

        // With several years the label shows the first and last year only, for example "2021-22 …
        // 2023-24".
        string fyLabel = inRange.Count == 1 ? inRange[0].period : inRange[0].period + " … " + inRange[^1].period;
        var r = new ReportResult { Title = Title, SubTitle = $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}  ({fyLabel})" };
        r.Columns.Add(new ReportColumn("particulars", "Particulars", false, false, 2.8));
        r.Columns.Add(new ReportColumn("opening", "Opening", true, false, 1.2));
        r.Columns.Add(new ReportColumn("cr", "Amount (Cr.)", true, false, 1.2));
        r.Columns.Add(new ReportColumn("dr", "Amount (Dr.)", true, false, 1.2));
        r.Columns.Add(new ReportColumn("balance", "Balance", true, false, 1.2));
        r.Columns.Add(new ReportColumn("side", "Cr. / Dr.", false, false, 0.6));

        var names = opening.Keys.Concat(debits.Keys).Concat(credits.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        decimal totCr = 0, totDr = 0, totBal = 0;
        foreach (var name in names)
        {
            var op = opening.GetValueOrDefault(name); var debit = debits.GetValueOrDefault(name); var credit = credits.GetValueOrDefault(name);
            // Skip accounts with no opening balance and no movement in the range, so they produce
            // no row.
            if (op == 0 && debit == 0 && credit == 0) continue;
            // A debit balance is positive. For example, opening 100 Dr plus Dr 50 and Cr 200 gives
            // -50, which prints as 50.00 Cr.
            var bal = op + debit - credit;
            totCr += credit; totDr += debit; totBal += bal;
            r.Rows.Add(new() { ["particulars"] = name,
                ["opening"] = op == 0 ? "" : Amount(Math.Abs(op)) + " " + side(op),
                ["cr"] = Amount(credit), ["dr"] = Amount(debit), ["balance"] = Amount(Math.Abs(bal)), ["side"] = side(bal),
                ["__ledgername"] = name });
        }
        r.Rows.Add(new() { ["particulars"] = "TOTAL", ["cr"] = Amount(totCr), ["dr"] = Amount(totDr),
            ["balance"] = Amount(Math.Abs(totBal)), ["side"] = side(totBal), ["__bold"] = "1" });
        return r;
    }

    static ReportResult Empty(string note)
    {
        var r = new ReportResult { Title = Title, SubTitle = note };
        r.Columns.Add(new ReportColumn("particulars", "Particulars", false, false, 2.8));
        return r;
    }

    internal static string Amount(decimal v) => v == 0 ? "0.00" : v.ToString("N2");
    /// <summary>
    /// A zero balance is shown as Dr.
    /// </summary>
    internal static string side(decimal signedDrPositive) => signedDrPositive < 0 ? "Cr." : "Dr.";
}
