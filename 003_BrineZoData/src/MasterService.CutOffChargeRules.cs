/*
 * Reads two lookups from the database: the balances of cash and bank accounts, and the enabled
 * item charge rules grouped by item with their charge type names. Each method opens its own
 * context from the factory and reads without tracking, so the two share no state and can be called
 * in any order.
 */
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{
    /// <summary>Cash and bank accounts with their current balance (debit − credit).</summary>
    public async Task<List<(string Title, decimal Amount)>> GetAccountCutOffAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Kind == "CASH" || a.Kind == "BANK")
            .OrderBy(a => a.Kind)
            .ThenBy(a => a.Name)
            .ToListAsync();

        var ids = accounts.Select(a => a.Id).ToList();
        // Sums are grouped per account in the query, so an account with no ledger entries has no
        // key here.
        var nets = await db.LedgerEntries.AsNoTracking()
            .Where(e => ids.Contains(e.AccountId))
            .GroupBy(e => e.AccountId)
            .Select(g => new { Key = g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit) })
            .ToDictionaryAsync(x => x.Key, x => x.Net);

        // The result keeps the kind-then-name order of the first query, and a missing net falls
        // back to 0; for example, debits of 500 and credits of 200 give 300.
        return accounts
            .Select(a => (a.Name, nets.TryGetValue(a.Id, out var v) ? v : 0m))
            .ToList();
    }

    /// <summary>
    /// Enabled charge rules whose charge type exists, grouped by item, each
    /// paired with the name of its charge type.
    /// </summary>
    public async Task<Dictionary<long, List<(string Title, ItemChargeRule Rule)>>> GetItemChargeRulesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();

        var chargeTypes = await db.ChargeTypes.AsNoTracking()
            .Select(c => new { c.Id, c.Name, c.SortOrder })
            .ToListAsync();
        var byId = chargeTypes.ToDictionary(c => c.Id);

        var rules = await db.ItemChargeRules.AsNoTracking()
            .Where(r => r.Enabled)
            .ToListAsync();

        // Rules are filtered and grouped in memory, so an item whose rules are all dropped has no
        // key.
        return rules
            .Where(r =>
            {
                byId.TryGetValue(r.ChargeTypeId, out var t);
                return t != null;           // orphan rules are dropped
            })
            .GroupBy(r => r.ItemId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r =>
                {
                    byId.TryGetValue(r.ChargeTypeId, out var t);
                    return (t?.Name ?? "", r);
                }).ToList());
    }
}
