/*
 * Builds the commodity register report from document lines of FORM_I_CR documents, and optionally
 * self Form-J lines, dated within a range and optionally narrowed to one party or item. Each
 * line's fee comes from the item's enabled non-sale charge rules for the HRDF or market-fee head,
 * or from the item's own fee fields when it has no such rule. Lines become detail rows, then an
 * alphabetical commodity-wise summary, and their sums fill the report totals.
 */
using System.Data.Common;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Unified reporting.</summary>
public partial class ReportService
{
    /// <summary>A commodity-extension / Form-I Register report — named <paramref name="title"/>, with the
    /// <paramref name="feeHeader"/> column, charged by the HRDF or market-fee head per <paramref name="isHrdf"/>.</summary>
    public async Task<ReportResult?> BuildCommodityAsync(bool isHrdf, string feeHeader, string title,
        DateOnly from, DateOnly to, long? partyId, long? itemId, bool includeFormJSelf)
    {
        using var db = await factory.CreateDbContextAsync();
        // Only status-0 documents count, and Form-J lines only when they have no buyer. The party
        // filter matches either the document's party or the line's farmer party. Ordering by date,
        // document id and line number fixes the row order.
        var lines = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item).Include(l => l.FarmerParty)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.Status == 0 && (x.d.DocTypeCode == "FORM_I_CR" || (includeFormJSelf && x.d.DocTypeCode == "FORM_J" && x.l.BuyerPartyId == null))
                     && x.d.DocDate >= from && x.d.DocDate <= to
                     && (partyId == null || x.d.PartyId == partyId || x.l.FarmerPartyId == partyId)
                     && (itemId == null || x.l.ItemId == itemId))
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo).ToListAsync();

        var headCode = isHrdf ? "HRDF" : "MARKET_FEE";
        // With no charge type of this code, FirstOrDefaultAsync yields the default id, and the
        // rule lookup then uses that value.
        var headId = await db.ChargeTypes.Where(c => c.Code == headCode).Select(c => c.Id).FirstOrDefaultAsync();
        var itemIds = lines.Select(x => x.l.ItemId).Distinct().ToList();
        // Rules are fetched only for items that appear in the lines, and sale-side rules are left
        // out.
        var rules = await db.ItemChargeRules.AsNoTracking()
            .Where(r => r.ChargeTypeId == headId && r.Enabled && r.Side != Domain.ChargeSide.Sale && itemIds.Contains(r.ItemId)).ToListAsync();
        // An item may have several enabled rules. The purchase-side one is applied, as the bill levied it.
        var ruleByItem = rules.GroupBy(r => r.ItemId).ToDictionary(g => g.Key, g => ChargeRuleSet.For(g, purchaseSide: true)[headId]);

        // The option counts as on only when the setting row exists and its value is exactly "1".
        var enabled = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "opt.gatepass_form_i")
                      is { Value: "1" };
        // The gate-pass column also appears when the option is off but any line has a gate-pass
        // number.
        var gpShow = enabled || lines.Any(x => !string.IsNullOrWhiteSpace(x.l.GatePassNo));

        var filters = new List<string>();
        // An id that matches no party still shows in the subtitle, as "?".
        if (partyId is { } pid) filters.Add("party: " + (await db.Parties.Where(p => p.Id == pid).Select(p => p.Name).FirstOrDefaultAsync() ?? "?"));
        if (itemId is { } iid) filters.Add("commodity: " + (await db.Items.Where(i => i.Id == iid).Select(i => i.Name).FirstOrDefaultAsync() ?? "?"));

        // The gate-pass column is spread in only when shown, and the party column widens from 2.2
        // to 2.4 to take its space.
        var result = new ReportResult
        {
            Title = title,
            SubTitle = Date(from) + " to " + Date(to) + (filters.Count > 0 ? "   ·   " + string.Join(", ", filters) : "") + (includeFormJSelf ? "   ·   incl. Form-J (Self)" : ""),
            Landscape = false,
            Columns =
            [
                new("date", "Date", Width: 1.2), new("no", "Form-I No", false, false, 1.0, 0, 0, true),
                .. (gpShow ? new[] { new ReportColumn("gatepass", "GP.No.", Width: 1.1) } : Array.Empty<ReportColumn>()),
                new("piref", "PI / Ref No"), new("party", "Party Name", Width: gpShow ? 2.2 : 2.4),
                new("item", "Commodity", Width: 1.6), new("bags", "Units", IsQty: true, Width: 0.7), new("pack", "Pack", IsQty: true, Width: 0.6),
                new("extra", "Extra", false, true, 0.6, 0, 0, true), new("qty", "Quantity", IsQty: true, Width: gpShow ? 1.0 : 0.9),
                new("rate", "Rate", IsAmount: true, Width: 1.1), new("amount", "Amount", IsAmount: true, Width: 1.3), new("fee", feeHeader, IsAmount: true, Width: 1.1),
            ],
        };
        var tBags = 0m; var tExtra = 0m; var tQty = 0m; var tAmt = 0m; var tFee = 0m;
        var byItem = new Dictionary<string, (decimal qty, decimal amt, decimal fee)>();   // alphabetical commodity-wise summary
        foreach (var x in lines)
        {
            var d = x.d; var l = x.l; var it = l.Item;
            // The line's farmer party name wins over the document's party name, and an empty
            // string is used when both are missing.
            var party = l.FarmerParty?.Name ?? d.Party?.Name ?? "";
            decimal fee;
            // Items without a rule fall back to the item's own enabled flag, rate, limit and
            // per-quintal fields. A rule set with no entry for the head gives a null rule and a
            // zero fee.
            if (!ruleByItem.TryGetValue(it.Id, out var r))
                fee = isHrdf ? ChargeAmount(it.HrdfEnabled, it.HrdfRate, it.HrdfUpto, it.HrdfElsePerQtl, l.Rate, l.Amount, l.Qty)
                             : ChargeAmount(it.MarketFeeEnabled, it.MarketFeeRate, it.MarketFeeUpto, it.MarketFeeElsePerQtl, l.Rate, l.Amount, l.Qty);
            else fee = r?.On(l.Rate, l.Amount, l.Qty, l.Bags) ?? 0m;
            tBags += l.Bags; tExtra += l.ExtraQty; tQty += l.Qty; tAmt += l.Amount; tFee += fee;
            // The summary is keyed by commodity name, so two items with the same name share one
            // summary row. The first line for a name starts from a zeroed tuple.
            var prev = byItem.GetValueOrDefault(it.Name);
            byItem[it.Name] = (prev.qty + l.Qty, prev.amt + l.Amount, prev.fee + fee);
            // Keys starting with "__" carry the document id and type alongside the visible cells.
            // "gatepass" is filled even when its column is hidden.
            result.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(d.DocDate), ["no"] = d.DocNo, ["gatepass"] = l.GatePassNo ?? "", ["piref"] = d.PiNo ?? d.AgainstRef ?? "",
                ["party"] = party, ["item"] = it.Name, ["bags"] = Qty(l.Bags), ["pack"] = Qty(l.PackQty), ["extra"] = Qty(l.ExtraQty),
                ["qty"] = l.Qty.ToString("0.###"), ["rate"] = Money(l.Rate), ["amount"] = MoneyZ(l.Amount), ["fee"] = MoneyZ(fee),
                ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            });
        }
        // An empty report gets no banner and no summary rows.
        if (byItem.Count > 0)
        {
            result.Rows.Add(new Dictionary<string, string> { ["__banner"] = "Commodity-wise summary", ["item"] = "- Commodity-wise summary -" });
            foreach (var kv in byItem.OrderBy(k => k.Key))
                result.Rows.Add(new Dictionary<string, string> { ["item"] = kv.Key, ["qty"] = kv.Value.qty.ToString("0.###"), ["amount"] = MoneyZ(kv.Value.amt), ["fee"] = MoneyZ(kv.Value.fee), ["__bold"] = "1" });
        }
        // Totals cover units, extra, quantity, amount and fee, and rate and pack are left blank.
        result.Totals["bags"] = Qty(tBags); result.Totals["extra"] = Qty(tExtra); result.Totals["qty"] = tQty.ToString("0.###"); result.Totals["amount"] = MoneyZ(tAmt); result.Totals["fee"] = MoneyZ(tFee);
        return result;
    }
}
