/*
 * Builds an interest statement for one ledger account. Entries before the start date are summed
 * into an opening balance, and entries in the range become one net movement per document. The
 * range is then walked in periods from PeriodEnd for the given frequency. Interest accrues day by
 * day on the running balance, only while it is positive (credits exceed debits). It is rounded and
 * added to the balance at each period end, so later periods compound on it.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<BankInterestResult> BankInterestAsync(
        long accountId, DateOnly from, DateOnly to, decimal rate, string frequency)
    {
        await using var db = await factory.CreateDbContextAsync();

        // Period entries
        var periodEntriesRaw = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate <= to && e.EntryDate >= from)
            .Select(e => new { e.Debit, e.Credit, EntryDate = e.EntryDate, e.DocumentId })
            .ToListAsync();

        // Opening balance: all entries before 'from'
        var openingEntries = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < from)
            .Select(e => new { e.Debit, e.Credit })
            .ToListAsync();

        var docIds = periodEntriesRaw.Select(r => r.DocumentId).Distinct().ToList();
        var docMap = await db.Documents.AsNoTracking()
            .Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.DocNo })
            .ToListAsync();
        // Movements whose credits and debits cancel are dropped below, so they add neither a row
        // nor anything to the totals. A document missing from the lookup gets an empty label.
        var docDict = docMap.ToDictionary(d => d.Id, d => d.DocNo);

        // One movement per document, ordered by date
        var periodEntries = periodEntriesRaw
            .GroupBy(r => r.DocumentId)
            .Select(g => new
            {
                Date = g.Min(r => r.EntryDate),
                Debit = g.Sum(r => r.Debit),
                Credit = g.Sum(r => r.Credit),
                Net = g.Sum(r => r.Credit) - g.Sum(r => r.Debit),
                No = docDict.GetValueOrDefault(g.Key, ""),
            })
            .Where(m => m.Net != 0)
            .OrderBy(m => m.Date)
            .ToList();

        // The leap-year test uses the following year when the start month is April or later. A
        // start in May of year Y divides by 366 only if Y+1 is a leap year. The divisor stays
        // fixed for the whole range.
        decimal daysInYear = DateTime.IsLeapYear(from.Month >= 4 ? from.Year + 1 : from.Year)
            ? 366m : 365m;

        decimal opening = MoneyMath.Round2(openingEntries.Sum(r => r.Credit) - openingEntries.Sum(r => r.Debit));

        var resultRows = new List<BankInterestRow>();
        decimal totalDebit = 0, totalCredit = 0, accruedInterest = 0;

        // A zero opening balance adds no row. A positive one goes in the credit column, and a
        // negative one goes as its absolute value in the debit column and the matching total.
        if (opening != 0)
        {
            resultRows.Add(new BankInterestRow(
                from, "Opening Balance",
                opening > 0 ? opening : 0m,
                opening < 0 ? -opening : 0m,
                opening, 0, 0m, false));
            if (opening > 0) totalCredit += opening; else totalDebit += -opening;
        }

        decimal runningBalance = MoneyMath.Round2(opening);

        // Iterate by frequency periods
        int entryIdx = 0;
        var periodStart = from;

        while (periodStart <= to)
        {
            var periodEnd = PeriodEnd(periodStart, frequency);
            // The last period is cut short at to. If from is after to, no period runs and no
            // interest row is added.
            if (periodEnd > to) periodEnd = to;

            var prevDate = periodStart;
            decimal periodInterest = 0;

            while (entryIdx < periodEntries.Count && periodEntries[entryIdx].Date <= periodEnd)
            {
                var entry = periodEntries[entryIdx];
                var entryDate = entry.Date;
                // Interest for the days since the previous date uses the balance before this
                // movement, and same-day movements add nothing. Example: 1000 at rate 12 for 10
                // days over 365 gives about 3.2877.
                int daysSince = entryDate.DayNumber - prevDate.DayNumber;
                if (daysSince > 0 && runningBalance > 0)
                    periodInterest += runningBalance * daysSince / daysInYear * rate / 100m;

                runningBalance = MoneyMath.Round2(runningBalance + entry.Net);

                resultRows.Add(new BankInterestRow(
                    entry.Date, entry.No,
                    entry.Credit,
                    entry.Debit,
                    runningBalance, 0, 0m, false));

                totalCredit += entry.Credit;
                totalDebit += entry.Debit;
                prevDate = entry.Date;
                entryIdx++;
            }

            // The +1 counts the period end itself, so the final day earns interest at the period's
            // last balance.
            int daysRemaining = periodEnd.DayNumber - prevDate.DayNumber + 1;
            if (daysRemaining > 0 && runningBalance > 0)
                periodInterest += runningBalance * daysRemaining / daysInYear * rate / 100m;

            // Rounding happens once per period, so the example's 3.2877 posts as 3.29 and joins
            // the running balance.
            periodInterest = MoneyMath.Round2(periodInterest);
            int totalDays = periodEnd.DayNumber - periodStart.DayNumber + 1;

            runningBalance = MoneyMath.Round2(runningBalance + periodInterest);
            accruedInterest = MoneyMath.Round2(accruedInterest + periodInterest);

            resultRows.Add(new BankInterestRow(
                periodEnd, $"{frequency} Interest on {periodEnd:dd-MMM-yyyy}",
                0, 0, runningBalance, totalDays, periodInterest, true));

            // The next period starts the day after this one ends, so periods neither overlap nor
            // skip a day.
            periodStart = periodEnd.AddDays(1);
        }

        // The closing balance counts movements only, without interest; grandTotal adds the accrued
        // interest to it.
        decimal closingBalance = MoneyMath.Round2(
            opening + periodEntries.Sum(m => m.Net));
        decimal grandTotal = MoneyMath.Round2(closingBalance + accruedInterest);

        return new BankInterestResult(
            resultRows,
            MoneyMath.Round2(totalCredit),
            MoneyMath.Round2(totalDebit),
            accruedInterest,
            Math.Abs(closingBalance), Side(closingBalance),
            accruedInterest, Math.Abs(grandTotal), Side(grandTotal));
    }
}
