/*
 * Computes account balances as of a date from ledger entries, as debits minus credits, optionally
 * ignoring one document's entries. Both methods apply the same filter, open their own context from
 * _factory and read without tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data
{
    public partial class MasterService
    {
        public async Task<decimal> GetAccountBalanceAsync(long accountId, DateOnly date, long? excludeDocumentId)
        {
            await using var db = await _factory.CreateDbContextAsync();
            // Entries dated on or before date count, so debit 100 and credit 30 give 70. A null
            // excludeDocumentId keeps every entry.
            return await db.LedgerEntries
                .AsNoTracking()
                .Where(e => e.AccountId == accountId
                    && e.EntryDate <= date
                    && (excludeDocumentId == null || e.DocumentId != excludeDocumentId))
                .SumAsync(e => e.Debit - e.Credit);
        }

        public async Task<Dictionary<long, decimal>> GetAccountBalancesAsync(IReadOnlyCollection<long> accountIds, DateOnly date, long? excludeDocumentId)
        {
            // An empty list returns without opening a context. Accounts without matching entries
            // are missing from the result, not mapped to zero.
            if (accountIds.Count == 0)
            {
                return new Dictionary<long, decimal>();
            }

            await using var db = await _factory.CreateDbContextAsync();
            return await db.LedgerEntries
                .AsNoTracking()
                .Where(e => accountIds.Contains(e.AccountId)
                    && e.EntryDate <= date
                    && (excludeDocumentId == null || e.DocumentId != excludeDocumentId))
                .GroupBy(e => e.AccountId)
                .Select(g => new { AccountId = g.Key, Balance = g.Sum(e => e.Debit - e.Credit) })
                .ToDictionaryAsync(x => x.AccountId, x => x.Balance);
        }
    }
}
