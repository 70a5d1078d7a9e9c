/*
 * Lists the id and name of each account with ledger entries between the two dates, sorted by name.
 * When asked, it drops the account tagged OPENING_BALANCES if it is squared off.
 */
using System.Text.Json;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{
    public async Task<List<(long Id, string Name)>> GetTradeAccountNamesAsync(DateOnly from, DateOnly to, bool skipSquaredOffSuspense)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var ids = db.LedgerEntries.AsNoTracking()
            .Where(e => e.EntryDate >= from && e.EntryDate <= to)
            .Select(e => e.AccountId).Distinct();
        List<(long Id, string Name)> named = await ids.Join(db.Accounts.AsNoTracking(), id => id, a => a.Id, (_, a) => new { a.Id, a.Name })
            .OrderBy(a => a.Name).Select(a => ValueTuple.Create(a.Id, a.Name)).ToListAsync();
        if (!skipSquaredOffSuspense) return named;

        var suspense = await db.Accounts.AsNoTracking().Where(a => a.SystemTag == "OPENING_BALANCES").Select(a => a.Id).FirstOrDefaultAsync();
        // A result of 0 means no account carries the tag, since FirstOrDefault yields the default
        // for a long.
        if (suspense == 0 || named.All(n => n.Id != suspense)) return named;

        // Grouping on a constant key gives one row of in-range debit and credit totals, or null
        // when there are no entries.
        var roll = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == suspense && e.EntryDate >= from && e.EntryDate <= to)
            .GroupBy(_ => 1)
            .Select(g => new { Dr = g.Sum(e => e.Debit), Cr = g.Sum(e => e.Credit) })
            .SingleOrDefaultAsync();

        var netDr = await db.LedgerEntries.AsNoTracking().Where(e => e.AccountId == suspense && e.EntryDate <= to).SumAsync(e => e.Debit - e.Credit);
        // For example, debits 500 and credits 500 in range with a net of 0 up to the end date
        // removes the account.
        if (roll != null && roll.Dr == roll.Cr && netDr == 0) named.RemoveAll(n => n.Id == suspense);
        return named;
    }
}
