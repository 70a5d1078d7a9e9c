/*
 * Builds a line-by-line register of posted bills dated within a range that carry a given charge
 * code, spreading each bill's summed charge over its lines in proportion to line value. It first
 * settles the bill ids and each bill's charge total, either from a document type or from the
 * charges themselves. It then loads the matching lines with their item, parties and bill header,
 * and narrows them by party and item. One row is emitted per line, followed by a commodity-wise
 * summary. The columns and totals depend on whether the Form-J list layout is chosen.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>Line-wise register of bills carrying a charge, the charge spread over each bill's lines by value.</summary>
    private async Task<ReportResult> ChargeRegisterAsync(string? onlyDocType, DateOnly from, DateOnly to, string chargeCode,
        long? partyId, long? itemId, bool jListStyle, string title)
    {
        await using var db = await factory.CreateDbContextAsync();
        List<long> docIds;
        Dictionary<long, decimal> levy;
        // With a document type given, every posted bill of that type in range is listed, even one
        // with no matching charge. Such a bill has no levy entry and gets zero from
        // GetValueOrDefault further down.
        if (onlyDocType != null)
        {
            docIds = await db.Documents.AsNoTracking()
                .Where(d => d.DocTypeCode == onlyDocType && d.Status == DocumentStatus.Posted && d.DocDate >= from && d.DocDate <= to)
                .Select(d => d.Id).ToListAsync();
            levy = await db.DocumentCharges.AsNoTracking()
                .Join(db.ChargeTypes, c => c.ChargeTypeId, t => t.Id, (c, t) => new { c, t })
                .Where(x => x.t.Code == chargeCode && docIds.Contains(x.c.DocumentId))
                .GroupBy(x => x.c.DocumentId)
                .Select(g => new { DocumentId = g.Key, Levy = g.Sum(x => x.c.Amount) })
                .ToDictionaryAsync(x => x.DocumentId, x => x.Levy);
        }
        else
        {
            // Without a document type, only bills that actually carry the charge qualify. The id
            // list is taken from the levy keys, so the two always agree.
            levy = await db.DocumentCharges.AsNoTracking()
                .Join(db.ChargeTypes, c => c.ChargeTypeId, t => t.Id, (c, t) => new { c, t })
                .Join(db.Documents, x => x.c.DocumentId, d => d.Id, (x, d) => new { x.c, x.t, d })
                .Where(x => x.t.Code == chargeCode && x.d.Status == DocumentStatus.Posted && x.d.DocDate >= from && x.d.DocDate <= to)
                .GroupBy(x => x.d.Id)
                .Select(g => new { DocumentId = g.Key, Levy = g.Sum(x => x.c.Amount) })
                .ToDictionaryAsync(x => x.DocumentId, x => x.Levy);
            docIds = levy.Keys.ToList();
        }

        // The party filter matches the line's farmer, the line's buyer or the bill's own party.
        // Ordering by date, bill id and line number keeps each bill's lines together in line
        // order.
        var lines = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item).Include(l => l.FarmerParty).Include(l => l.BuyerParty)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => docIds.Contains(x.d.Id)
                && (partyId == null || x.l.FarmerPartyId == partyId || x.l.BuyerPartyId == partyId || x.d.PartyId == partyId)
                && (itemId == null || x.l.ItemId == itemId))
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo)
            .ToListAsync();

        var gatePassForm = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "opt.gatepass_form_i");
        // The gate-pass column is wanted when the setting is exactly "1" or when any loaded line
        // has a non-blank gate pass number.
        bool hasGate = gatePassForm?.Value == "1" || lines.Any(x => !string.IsNullOrWhiteSpace(x.l.GatePassNo));

        var e = new ReportResult { Title = title, SubTitle = Date(from) + " to " + Date(to) };
        e.Columns = !jListStyle
            ? new List<ReportColumn>
            {
                new("date", "Date", false, false, 1), new("no", "Bill No", false, false, 1), new("type", "Type", false, false, 1),
                new("party", "Seller / Farmer", false, false, 1), new("purchaser", "Purchaser", false, false, 1),
                new("item", "Commodity", false, false, 1), new("bags", "Units", false, true, 1), new("qty", "Qty", false, true, 1),
                new("rate", "Rate", true, false, 1), new("amount", "Value", true, false, 1), new("fee", "Levy", true, false, 1)
            }
            : new List<ReportColumn>
            {
                new("date", "Date", false, false, 1), new("no", "Form-J No", false, false, 1.2),
                new("gatepass", "Gate Pass", false, false, 1), new("party", "Seller / Farmer", false, false, 2.4),
                new("purchaser", "Purchaser", false, false, 1.8), new("item", "Commodity", false, false, 1.3),
                new("bags", "Units", false, true, 0.7), new("pack", "Pack", false, true, 0.6), new("extra", "Extra", false, true, 0.6),
                new("qty", "Qty", false, true, 0.8), new("rate", "Rate", true, false, 0.9), new("amount", "Amount", true, false, 1.3)
            };
        // The Form-J layout always has a gate-pass column. The plain layout gets one only here,
        // inserted after Type at index 3.
        if (hasGate && !jListStyle)
            e.Columns.Insert(3, new("gatepass", "GP.No.", false, false, 0.9));

        decimal totBags = 0, totExtra = 0, totQty = 0, totAmount = 0, totFee = 0;
        var byItem = new Dictionary<string, (decimal Qty, decimal Amount, decimal Fee)>();
        // Charge shares are worked out per bill, so the lines are grouped by bill id before any
        // row is written.
        foreach (var grp in lines.GroupBy(x => x.d.Id))
        {
            var docLines = grp.ToList();
            var docLevy = levy.GetValueOrDefault(grp.Key);
            var docAmount = docLines.Sum(x => x.l.Amount);
            // allotted holds the shares handed out so far. For example, with two-decimal rounding
            // a levy of 10.00 over three lines worth 100 each (bill value 300) gives 3.33 and
            // 3.33, and the last line takes 10.00 - 6.66 = 3.34.
            decimal allotted = 0;
            for (int k = 0; k < docLines.Count; k++)
            {
                var x = docLines[k];
                // The last line takes the rounding remainder so the shares add up to the bill's charge.
                var share = k == docLines.Count - 1
                    ? MoneyMath.Round2(docLevy - allotted)
                    : docAmount > 0 ? MoneyMath.Round2(docLevy * x.l.Amount / docAmount) : 0m;
                allotted += share;
                totBags += x.l.Bags;
                totExtra += x.l.ExtraQty;
                totQty += x.l.Qty;
                totAmount += x.l.Amount;
                totFee += share;
                var itemName = x.l.Item.Name;
                // Aggregation is keyed by item name, so different items sharing a name are merged.
                // An item seen for the first time starts from a zero tuple.
                var agg = byItem.GetValueOrDefault(itemName);
                byItem[itemName] = (agg.Qty + x.l.Qty, agg.Amount + x.l.Amount, agg.Fee + share);
                // Every row carries all keys for both layouts, and the chosen columns decide what
                // is shown. The double-underscore keys hold the bill id and type rather than
                // display values.
                e.Rows.Add(new()
                {
                    ["date"] = Date(x.d.DocDate),
                    ["no"] = x.d.DocNo,
                    ["type"] = DocTypes.All.TryGetValue(x.d.DocTypeCode, out var cfg) ? cfg.ShortName : x.d.DocTypeCode,
                    ["gatepass"] = x.l.GatePassNo ?? "",
                    ["party"] = x.l.FarmerParty != null ? PartyWithCity(x.l.FarmerParty) : PartyWithCity(x.d.Party),
                    ["purchaser"] = x.l.BuyerParty?.Name ?? (x.d.DocTypeCode == "FORM_J" ? "Self" : ""),
                    ["item"] = itemName,
                    ["bags"] = Qty(x.l.Bags),
                    ["pack"] = Qty(x.l.PackQty),
                    ["extra"] = Qty(x.l.ExtraQty),
                    ["qty"] = x.l.Qty.ToString("0.###"),
                    ["rate"] = Money(x.l.Rate),
                    ["amount"] = MoneyZ(x.l.Amount),
                    ["fee"] = MoneyZ(share),
                    ["__docid"] = x.d.Id.ToString(),
                    ["__doctype"] = x.d.DocTypeCode
                });
            }
        }

        if (byItem.Count > 0)
        {
            // The banner row marks where line rows end and the per-commodity rows begin.
            e.Rows.Add(new() { ["__banner"] = "Commodity-wise summary", ["item"] = "- Commodity-wise summary -" });
            foreach (var kv in byItem.OrderBy(k => k.Key))
            {
                e.Rows.Add(new()
                {
                    ["item"] = kv.Key,
                    ["qty"] = kv.Value.Qty.ToString("0.###"),
                    ["amount"] = MoneyZ(kv.Value.Amount),
                    ["fee"] = MoneyZ(kv.Value.Fee),
                    ["__bold"] = "1"
                });
            }
        }

        // Quantity and amount totals appear in both layouts. totBags and totExtra are summed
        // either way but shown only in the Form-J layout, which has no levy column.
        e.Totals["qty"] = totQty.ToString("0.###");
        e.Totals["amount"] = MoneyZ(totAmount);
        if (jListStyle)
        {
            e.Totals["bags"] = Qty(totBags);
            e.Totals["extra"] = Qty(totExtra);
        }
        else
        {
            // In the plain layout the levy total equals the sum of all line shares, which per bill
            // add back to the bill's charge.
            e.Totals["fee"] = MoneyZ(totFee);
        }
        return e;
    }
}
