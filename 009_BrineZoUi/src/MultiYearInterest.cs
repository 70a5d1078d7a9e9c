using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrineZo.Data;

namespace BrineZo.Ui;

/// <summary>Interest calculation run once (additively) over the financial-year databases that overlap
/// an arbitrary date range — e.g. a 24-month loan spanning two years.</summary>
public static class MultiYearInterest
{
    /// <summary>True when [<paramref name="from"/>..<paramref name="to"/>] extends beyond the open
    /// year — the condition under which the spanning "run once across years" mode is offered.</summary>
    public static bool Spans(DateOnly from, DateOnly to) =>
        AppServices.FyStart != default && (from < AppServices.FyStart || to > AppServices.FyTrueEnd);

    /// <summary>
    /// Dates before April belong to the year that started the previous April.
    /// </summary>
    static int FyOf(DateOnly d) => d.Month < 4 ? d.Year - 1 : d.Year;

    public sealed record Run(InterestResult Result, List<string> Years, List<string> MissingYears)
    {
        /// <summary>
        /// The year list is shown only when more than one year contributes. The separator is used
        /// only when both parts are present.
        /// </summary>
        public string Note =>
            (Years.Count > 1 ? "Years included: " + string.Join(", ", Years) : "")
            + (MissingYears.Count == 0 ? "" : (Years.Count > 1 ? "   ·   " : "") + "No books for " + string.Join(", ", MissingYears));
    }

    /// <summary>Pull balance movements (one synthetic GroupId block per year, so pairings
    /// never cross year boundaries) from each overlapping FY database —
    /// including the open one, whose vouchers live in the open connection — and run the normal
    /// interest calculation once over the combined set. Years the books don't cover are listed.</summary>
    public static async Task<Run> BuildAsync(string ledgerName, DateOnly from, DateOnly to, DateOnly onDate,
        decimal rateCr, decimal rateDr, decimal openingRate, bool basis360, int daysBasis365, bool addLastDay, bool applyCondition)
    {
        var located = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
        var years = located == null ? new List<(int startYear, string period, string dbPath)>()
            : CompanyCatalog.FinancialYearDbs(located.Value.number)
                .Where(y => new DateOnly(y.startYear, 4, 1) <= to && new DateOnly(y.startYear + 1, 3, 31) >= from)
                .OrderBy(y => y.startYear).ToList();
        // When no catalogued year overlaps the range, or no company is found, fall back to the
        // open year alone, so the result is never empty of years.
        if (years.Count == 0) years = new() { (AppServices.FyStart.Year, AppServices.FyLabel, AppServices.DbPath!) };

        var entries = new List<InterestEntry>();
        for (int i = 0; i < years.Count; i++)
        {
            var (fyStart, _, dbPath) = years[i];
            var fyFirst = new DateOnly(fyStart, 4, 1);
            var fyLast = new DateOnly(fyStart + 1, 3, 31);
            // The open year is read through the open connection rather than a separate one for its
            // file. The path match ignores case.
            bool isOpenYear = string.Equals(dbPath, AppServices.DbPath, StringComparison.OrdinalIgnoreCase);
            // Only the first year is read without a lower bound, so movements before from still
            // feed the interest computation. Later years start at their clamped from date.
            DateOnly? f = i == 0 ? null : (from > fyFirst ? from : fyFirst);
            var t = to < fyLast ? to : fyLast;
            var raw = await (isOpenYear ? AppServices.Reports : AppServices.ReportsFor(dbPath))
                .InterestEntriesByNameAsync(ledgerName, f, t, includeOpeningEntries: i == 0);
            // Each year's group ids are shifted into their own block. For example, year index 1
            // adds 2,000,000,000,000, so the same raw GroupId in two years stays distinct and
            // pairings never join across years.
            long offset = (i + 1) * 1_000_000_000_000L;
            // DocId is a locator for marking the OPEN year in-place only — a year's raw voucher id can
            // collide with the open year's, so never narrow a non-open year's entries to it.
            entries.AddRange(raw.Select(r => r with { GroupId = offset + r.GroupId, DocId = isOpenYear ? r.DocId : 0 }));
        }
        var missing = new List<string>();
        // FyOf maps January–March to the previous year's start. For example, 15-02-2024 belongs to
        // FY 2023, so the loop walks every FY start the range touches and lists those with no
        // database.
        for (int sy = FyOf(from); sy <= FyOf(to); sy++)
            if (!years.Any(y => y.startYear == sy)) missing.Add($"{sy}-{sy + 1}");
        return new Run(ReportService.ComputeInterest(entries, from, to, onDate, rateCr, rateDr,
            openingRate, basis360, daysBasis365, addLastDay, applyCondition),
            years.Select(y => $"{y.startYear}-{y.startYear + 1}").ToList(), missing);
    }
}
