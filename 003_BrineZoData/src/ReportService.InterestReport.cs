/*
 * Computes simple interest for each active party over a date range by the product method, where
 * the running ledger balance is multiplied by the days it held inside the range and then scaled by
 * the annual rate over 365. Active parties are mapped by account, their entries up to the end date
 * are read in date-then-Id order, and each account's entries are folded in one pass into a report
 * row, with the interest summed into a total.
 */
using System.Linq.Expressions;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using DomainParty = BrineZo.Domain.Entities.Party;
using LedgerEntry = BrineZo.Domain.Entities.LedgerEntry;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> InterestAsync(DateOnly from, DateOnly to, decimal annualRate, bool debitOnly)
    {
        await using var db = await factory.CreateDbContextAsync();

        var parties = await db.Parties.AsNoTracking().Where(p => p.IsActive)
            .ToListAsync();
        // ToDictionary throws if two active parties share an AccountId; a party whose account has
        // no entries forms no group below and so gets no row.
        var accountToParty = parties.ToDictionary(p => p.AccountId, p => p);

        var entries = await db.LedgerEntries.AsNoTracking()
            .Where(e => accountToParty.Keys.Contains(e.AccountId)
                     && e.EntryDate <= to)
            .OrderBy(e => e.EntryDate).ThenBy(e => e.Id)
            .ToListAsync();

        var result = new ReportResult
        {
            Title = $"Interest ({(debitOnly ? "on Debtors" : "all parties")}) @ {annualRate:0.##}% p.a.",
            SubTitle = $"{Date(from)} to {Date(to)}   ·   product (day-count) method",
            Columns = [ new("party", "Party"), new("balance", "Closing Balance", IsAmount: true),
                        new("product", "Balance × Days", IsAmount: true), new("interest", "Interest", IsAmount: true) ]
        };

        decimal total = 0m;
        foreach (var g in entries.GroupBy(e => e.AccountId))
        {
            var party = accountToParty[g.Key];
            _ = party.DefaultDueDays;                                          // present, not used here

            decimal closing = 0m;
            decimal product = 0m;                                   // Σ closing × days it held
            var rangeStart = from;
            foreach (var e in g)
            {
                // fold closing that held over [rangeStart, e.EntryDate)
                if (e.EntryDate > from)
                {
                    var stopAt = e.EntryDate.DayNumber;
                    var overlap = Math.Min(stopAt, to.DayNumber) - Math.Max(rangeStart.DayNumber, from.DayNumber);
                    if (overlap > 0) product += closing * overlap;
                    rangeStart = e.EntryDate;
                }
                closing += e.Debit - e.Credit;
            }
            // The day of to itself is never counted, since each span runs up to but not including
            // its end day.
            var tailOverlap = to.DayNumber - Math.Max(rangeStart.DayNumber, from.DayNumber);
            if (tailOverlap > 0) product += closing * tailOverlap;

            if (debitOnly && closing <= 0) continue;
            if (closing == 0 && product == 0) continue;

            // A credit balance gives a negative product and thus negative interest when debitOnly
            // is false.
            var amount = MoneyMath.Round2(product * annualRate / 100m / 365m);
            total += amount;
            result.Rows.Add(new()
            {
                ["party"] = party.Name,
                ["balance"] = $"{MoneyZ(Math.Abs(closing))} {(closing >= 0 ? "Dr" : "Cr")}",
                ["product"] = MoneyZ(product),
                ["interest"] = MoneyZ(amount)
            });
        }
        result.Totals["interest"] = MoneyZ(total);
        return result;
    }
}
