/*
 * Sums debit minus credit over an account's ledger entries, each call using its own short-lived
 * context, optionally limited to entries before a date or leaving out one document's entries.
 */
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class MasterService
{
    public async Task<decimal> CalculateBalanceAsync(long accountId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId)
            .SumAsync(e => e.Debit - e.Credit);
    }

    public async Task<decimal> GetBalanceOnDateAsync(long accountId, DateOnly date)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Only strictly earlier dates count, so entries on the given date are left out, giving the
        // opening balance for that day.
        return await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < date)
            .SumAsync(e => e.Debit - e.Credit);
    }

    public async Task<decimal> GetBalanceOnDateAsync(long accountId, DateOnly date, long? excludeDocumentId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < date
                        && (excludeDocumentId == null || e.DocumentId != excludeDocumentId))
            .SumAsync(e => e.Debit - e.Credit);
    }
}
