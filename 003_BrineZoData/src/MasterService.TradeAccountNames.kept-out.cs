// Kept out of the build (see README "kept out"): GetActiveRulesByCategoryAsync from MasterService.TradeAccountNames.cs is written
// against another schema (Item.ChargeCategoryId/ChargeOnDetail, ChargeOnDetailKind, ItemChargeRule.CheckedBy/
// ApprovalMode/EffectiveFrom, TsOf, LatestRuleReaching); nothing in this program calls it.
using System.Text.Json;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{

    /// <summary>
    /// Returns each charge category id with its item names, each paired with the rule
    /// LatestRuleReaching picks for that name. A category is left out when none of its items gets a
    /// rule. Within a category, names keep the query's order.
    /// </summary>
    public async Task<Dictionary<long, List<(string FromValue, ItemChargeRule Rule)>>> GetActiveRulesByCategoryAsync()
    {
        await using var db = await _dbf.CreateDbContextAsync();
        // Items with no category are skipped, and a null ChargeOnDetail counts as Notes. Other
        // kinds sort first (key -1), then Notes (0), then ClientName (1), each by name.
        var rows = await db.Items.AsNoTracking()
            .Where(i => i.ChargeCategoryId != null)
            .Select(i => new { ChargeCategoryId = i.ChargeCategoryId!.Value, i.Name, V = (int?)i.ChargeOnDetail ?? (int)ChargeOnDetailKind.Notes })
            .OrderBy(x => x.V == (int)ChargeOnDetailKind.Notes ? 0 : x.V == (int)ChargeOnDetailKind.ClientName ? 1 : -1)
            .ThenBy(x => x.Name)
            .ToListAsync();
        // Only rules with CheckedBy set or ApprovalMode 4 are loaded. They are then sorted in
        // memory by TsOf(EffectiveFrom).
        var rules = (await db.ItemChargeRules.AsNoTracking()
            .Where(r => r.CheckedBy != null || r.ApprovalMode == 4)
            .ToListAsync())
            .OrderBy(r => TsOf(r.EffectiveFrom))
            .ToList();
        // GroupBy keeps the sorted source order inside each category, so rule lookup and the
        // result lists follow the name ordering above.
        return rows.GroupBy(x => x.ChargeCategoryId, x => new { x.Name, Rule = LatestRuleReaching(rules, x.Name) })
            .Where(g => g.Any(x => x.Rule != null))
            .ToDictionary(g => g.Key, g => g.Where(x => x.Rule != null).Select(x => (x.Name, x.Rule!)).ToList());
    }
}
