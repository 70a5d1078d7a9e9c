/*
 * Computes, per account name, an opening net balance plus debit and credit totals for an inclusive
 * date range. One grouped query sums debit minus credit over earlier entries and in-range opening
 * entries; another sums in-range non-opening entries; both id-keyed results are merged by name.
 */
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<Dictionary<string, (decimal Opening, decimal Dr, decimal Cr)>> AccountRangeByNameAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();

        // account-id → name map
        var accounts = await db.Accounts.AsNoTracking()
            .ToDictionaryAsync(a => a.Id, a => a.Name);

        // Opening balances: all entries before `from`, plus opening entries within the period
        var openingRows = await Entries(db).AsNoTracking()
            .Where(e => e.EntryDate < from || (e.IsOpening && e.EntryDate >= from && e.EntryDate <= to))
            .GroupBy(e => e.AccountId)
            .Select(g => new { AccountId = g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit) })
            .ToDictionaryAsync(x => x.AccountId, x => x.Net);

        // Transactions within the period (excluding opening entries so they don't double-count)
        var txRows = await Entries(db).AsNoTracking()
            .Where(e => e.EntryDate >= from && e.EntryDate <= to && !e.IsOpening)
            .GroupBy(e => e.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Dr = g.Sum(e => e.Debit),
                Cr = g.Sum(e => e.Credit)
            })
            .ToListAsync();

        var txMap = txRows.ToDictionary(x => x.AccountId, x => (x.Dr, x.Cr));

        // Merge: account-name-keyed result
        var result = new Dictionary<string, (decimal Opening, decimal Dr, decimal Cr)>(StringComparer.OrdinalIgnoreCase);
        // Taking both key sets keeps accounts that have only an opening balance or only period
        // activity; Distinct stops an id present in both from being added twice.
        foreach (var id in openingRows.Keys.Concat(txMap.Keys).Distinct())
        {
            var name = accounts.GetValueOrDefault(id, "");
            // Ids with no matching account, or a blank name, are dropped.
            if (string.IsNullOrWhiteSpace(name)) continue;
            var openingNet = openingRows.GetValueOrDefault(id);
            // A missing id yields (0, 0), so opening-only accounts show zero movement.
            var (dr, cr) = txMap.GetValueOrDefault(id);
            var existing = result.GetValueOrDefault(name);
            // Names differing only in case share one entry and add up, e.g. Cash opening 100 plus
            // CASH opening -20 gives 80.
            result[name] = (existing.Opening + openingNet, existing.Dr + dr, existing.Cr + cr);
        }
        return result;
    }
}
