/*
 * Builds one ledger report for a named account over a date range that may cross several financial
 * years, each running 1 April to 31 March. The overlapping year databases are found through the
 * company catalog and read in start-year order, each over the part of the range that falls inside
 * it. Their lines are appended one after another, so the stream is chronological across years. A
 * running balance, with debit as positive, starts from the first year's opening and is shown as an
 * amount with a Dr or Cr side.
 */
using BrineZo.Data;

namespace BrineZo.Ui;

/// <summary>Account ledger that runs over plain vouchers: it reads whole financial-year databases
/// and splices their voucher movements into one chronological stream. One year when the range fits
/// a year, several when it spans; opening = the first year's opening plus that year's prior activity.</summary>
public static class MultiYearLedger
{
    public static async Task<ReportResult> BuildAsync(string name, DateOnly from, DateOnly to)
    {
        var located = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
        // With no company located or no overlapping year, the list is empty and the report holds
        // only the columns, with zero totals.
        var years = located == null ? new List<(int startYear, string period, string dbPath)>()
            : CompanyCatalog.FinancialYearDbs(located.Value.number)
                .Where(y => new DateOnly(y.startYear, 4, 1) <= to && new DateOnly(y.startYear + 1, 3, 31) >= from)
                .OrderBy(y => y.startYear).ToList();

        decimal opening = 0; var lines = new List<ReportService.LedgerLine>();
        for (int i = 0; i < years.Count; i++)
        {
            var (fyStart, _, dbPath) = years[i];
            var fyFirst = new DateOnly(fyStart, 4, 1);
            var fyLast = new DateOnly(fyStart + 1, 3, 31);
            // Example: the range 15-01-2023 to 30-06-2023 reads 15-01-2023..31-03-2023 from the
            // year starting 2022 and 01-04-2023..30-06-2023 from the year starting 2023.
            var f = from > fyFirst ? from : fyFirst;
            var t = to < fyLast ? to : fyLast;
            var svc = AppServices.ReportsFor(dbPath);
            // Opening entries are requested, and the opening kept, for the first year only; later
            // years' openings are never used.
            var (yearOpening, yearLines) = await svc.LedgerLinesByNameAsync(name, f, t, includeOpeningEntries: i == 0);
            if (i == 0) opening = yearOpening;
            lines.AddRange(yearLines);
        }

        var r = new ReportResult
        {
            Title = "Ledger (Multi-Year) - " + name,
            SubTitle = $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}   ·   Opening: {Fmt(opening)}",
        };
        r.Columns.Add(new ReportColumn("date", "Date", false, false, 1));
        r.Columns.Add(new ReportColumn("no", "Voucher No", false, false, 1));
        r.Columns.Add(new ReportColumn("narration", "Particulars", false, false, 2.4));
        r.Columns.Add(new ReportColumn("type", "Type", false, false, 1));
        r.Columns.Add(new ReportColumn("debit", "Debit", true, false, 1));
        r.Columns.Add(new ReportColumn("credit", "Credit", true, false, 1));
        r.Columns.Add(new ReportColumn("balance", "Balance", true, false, 1));
        // Example: an opening of 100 Dr followed by a credit of 150 leaves the running balance at
        // -50, shown as "50.00 Cr".
        decimal run = opening, totalDebit = 0, totalCredit = 0;
        if (opening != 0)
            r.Rows.Add(new() { ["narration"] = "Opening Balance", ["balance"] = Fmt(opening), ["__boldcols"] = "narration,balance" });
        foreach (var line in lines)
        {
            run += line.Debit - line.Credit; totalDebit += line.Debit; totalCredit += line.Credit;
            r.Rows.Add(new()
            {
                ["date"] = line.Date.ToString("dd-MM-yyyy"), ["no"] = line.No, ["type"] = line.Type,
                ["narration"] = line.Particulars,
                ["debit"] = line.Debit == 0 ? "" : line.Debit.ToString("N2"),
                ["credit"] = line.Credit == 0 ? "" : line.Credit.ToString("N2"),
                ["balance"] = Fmt(run),
            });
        }
        r.Totals["debit"] = totalDebit.ToString("N2"); r.Totals["credit"] = totalCredit.ToString("N2"); r.Totals["balance"] = Fmt(run);
        return r;
    }

    /// <summary>
    /// A zero balance counts as non-negative and formats as "0.00 Dr".
    /// </summary>
    internal static string Fmt(decimal signed) => $"{Math.Abs(signed):N2} {(signed >= 0 ? "Dr" : "Cr")}";
}
