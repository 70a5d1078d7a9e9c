using System;
using System.Collections.Generic;

namespace BrineZo.Domain.Engines;

/// <summary>
/// Resolves an item's charge rules into one ChargeRule per charge type for the
/// purchase or the sale side.
/// </summary>
public static class ChargeRuleSet
{
    /// <summary>The item's rates per charge type, for a purchase or a sale side.
    /// Each charge type collapses to at most one rate set.</summary>
    public static Dictionary<long, ChargeRule> For(
        IEnumerable<Entities.ItemChargeRule> rules, bool purchaseSide)
    {
        var side = purchaseSide ? ChargeSide.Purchase : ChargeSide.Sale;
        var map = new Dictionary<long, ChargeRule>();
        var bothSided = new HashSet<long>();
        foreach (var r in rules)
        {
            // Disabled rules and rules for the other side are skipped before anything else.
            if (!r.Enabled || (r.Side != ChargeSide.Both && r.Side != side)) continue;
            var incomingBoth = r.Side == ChargeSide.Both;
            // A Both rule never replaces a rate the map already holds.
            if (map.ContainsKey(r.ChargeTypeId) && incomingBoth) continue; // side-specific wins over Both
            // A side-specific rule replaces a Both rule, but not an earlier side-specific one;
            // among side-specific rules the first one wins.
            if (!map.ContainsKey(r.ChargeTypeId) || incomingBoth || bothSided.Contains(r.ChargeTypeId))
            {
                map[r.ChargeTypeId] = Of(r);
                if (incomingBoth) bothSided.Add(r.ChargeTypeId);
                else bothSided.Remove(r.ChargeTypeId);
            }
        }
        return map;
    }

    public static ChargeRule Of(Entities.ItemChargeRule r)
        => new(r.Enabled, r.Mode, r.Pct, r.Upto, r.PerQtl, r.PerUnit, r.PerQty, r.Fixed);

    /// <summary>
    /// Document-line rules have no Enabled flag and always count as enabled.
    /// </summary>
    public static ChargeRule Of(Entities.DocumentLineChargeRule r)
        => new(true, r.Mode, r.Pct, r.Upto, r.PerQtl, r.PerUnit, r.PerQty, r.Fixed);
}
