/*
 * Reads the charge types billed per quantity and the account count for each group, each query on
 * its own short-lived, non-tracking context from the factory.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{
    #region Charge types

    public async Task<List<ChargeType>> GetPerQuantityChargeTypesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Ids are materialized first so the next query can test membership, letting a type qualify
        // through any per-quantity form default even when its own basis differs.
        var onSomeForm = await db.FormChargeDefaults
            .AsNoTracking()
            .Where(f => f.CalcBasis == ChargeCalcBasis.PerQty)
            .Select(f => f.ChargeTypeId)
            .Distinct()
            .ToListAsync();
        // Inactive types stay excluded even when a form uses them.
        return await db.ChargeTypes
            .AsNoTracking()
            .Where(c => c.IsActive && (c.CalcBasis == ChargeCalcBasis.PerQty || onSomeForm.Contains(c.Id)))
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    #endregion

    #region Accounts

    public async Task<Dictionary<long, int>> GetAccountCountsByGroupAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Ungrouped accounts are skipped, so groups without accounts are absent rather than mapped
        // to zero.
        return await db.Accounts
            .AsNoTracking()
            .Where(a => a.AccountGroupId != null)
            .GroupBy(a => a.AccountGroupId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
    }

    #endregion
}
