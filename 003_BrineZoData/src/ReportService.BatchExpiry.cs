/*
 * Builds a batch expiry report. Stock movements with a batch number and an expiry date in the
 * given range are loaded with their document's date and party. They are grouped by item, batch and
 * expiry, and reduced to in, out and balance quantities, valued at the batch's average inward
 * rate. Rows are then formatted with days to expiry and a status relative to today, and only the
 * value column is totalled.
 */
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Batches whose expiry date falls between <paramref name="from"/> and <paramref name="to"/>,
    /// with the quantity taken in, given out and left over, and the value of what is left.
    /// </summary>
    public async Task<ReportResult> BatchExpiryAsync(DateOnly from, DateOnly to)
    {
        await using BrineZoDbContext db = await factory.CreateDbContextAsync();
        // Both range ends are inclusive, and movements with a null or empty batch number are
        // dropped. Each movement is joined to its document for the voucher date and party name,
        // which is empty when the document has no party.
        var moves = await Moves(db).AsNoTracking()
            .Where(m => m.BatchNo != null && m.BatchNo != "" && m.ExpiryDate != null
                        && m.ExpiryDate >= from && m.ExpiryDate <= to)
            .Join(Docs(db).Include(d => d.Party),
                m => m.DocumentId, d => d.Id,
                (m, d) => new
                {
                    m.ItemId, m.BatchNo, m.ExpiryDate, m.Direction, m.Qty, m.Bags, m.Amount,
                    DocDate = d.DocDate, PartyName = d.Party != null ? d.Party.Name : ""
                })
            .ToListAsync();
        // All items are loaded once so names and units can be looked up in memory for sorting and
        // output; every moved item id must be present or the indexer throws.
        System.Collections.Generic.Dictionary<long, Item> items = await db.Items.AsNoTracking().Include(i => i.Unit).ToDictionaryAsync(i => i.Id);
        ReportResult result = new ReportResult
        {
            Title = "Batch Expiry",
            SubTitle = "Expiring between " + Date(from) + " and " + Date(to),
            Columns = new System.Collections.Generic.List<ReportColumn>
            {
                new ReportColumn("item", "Commodity"),
                new ReportColumn("unit", "Unit"),
                new ReportColumn("batch", "Batch No"),
                new ReportColumn("expiry", "Expiry Date"),
                new ReportColumn("party", "Party Name", false, false, 1.6),
                new ReportColumn("vdate", "Voucher Date"),
                new ReportColumn("days", "Days"),
                new ReportColumn("status", "Status"),
                new ReportColumn("inQty", "In Qty", false, true),
                new ReportColumn("outQty", "Out Qty", false, true),
                new ReportColumn("balQty", "Balance Qty", false, true),
                new ReportColumn("balBags", "Balance Units", false, true),
                new ReportColumn("value", "Value", true)
            }
        };
        // One row per item + batch + expiry.
        var rows = moves
                .GroupBy(m => new
                {
                    m.ItemId,
                    m.BatchNo,
                    m.ExpiryDate
                })
                .Select(g =>
                {
                    var inward = g.Where(x => x.Direction == StockDirection.In).ToList();
                    var outward = g.Where(x => x.Direction == StockDirection.Out).ToList();
                    decimal inQty = inward.Sum(x => x.Qty);
                    decimal outQty = outward.Sum(x => x.Qty);
                    // Average inward cost per unit, for example amounts of 250 over an inward
                    // quantity of 10 give a rate of 25. A batch with no inward quantity gets rate
                    // 0, so its value is 0.
                    decimal rate = inQty > 0
                        ? MoneyMath.Round2(inward.Sum(x => x.Amount) / inQty)
                        : 0;
                    // Party and voucher date come from the earliest inward movement by document
                    // date, or from the earliest movement of any direction when the batch has no
                    // inward movement.
                    var last = inward
                        .OrderBy(x => x.DocDate).FirstOrDefault()
                            ?? g.OrderBy(x => x.DocDate).First();
                    // Balance value is the balance quantity times the rate: 10 in, 4 out at rate
                    // 25 gives 6 × 25 = 150.
                    return new
                    {
                        g.Key.ItemId,
                        g.Key.BatchNo,
                        g.Key.ExpiryDate,
                        last.PartyName,
                        VoucherDate = last.DocDate,
                        InQty = inQty,
                        OutQty = outQty,
                        BalQty = inQty - outQty,
                        BalBags = inward.Sum(x => x.Bags) - outward.Sum(x => x.Bags),
                        Value = MoneyMath.Round2((inQty - outQty) * rate)
                    };
                })
                .OrderBy(b => b.BalQty == 0)
                .ThenBy(b => b.ExpiryDate ?? System.DateOnly.MaxValue)
                .ThenBy(b => items[b.ItemId].Name)
                .ThenBy(b => b.BatchNo)
                .ToList();

        decimal tValue = 0;
        System.DateOnly today = System.DateOnly.FromDateTime(System.DateTime.Today);
        foreach (var b in rows)
        {
            Item it = items[b.ItemId];
            result.Rows.Add(new System.Collections.Generic.Dictionary<string, string>
            {
                ["item"] = it.Name, ["unit"] = it.Unit.Name, ["batch"] = b.BatchNo ?? "",
                ["expiry"] = Date(b.ExpiryDate!.Value), ["party"] = b.PartyName,
                ["vdate"] = Date(b.VoucherDate),
                ["days"] = (b.ExpiryDate!.Value.DayNumber - today.DayNumber).ToString(),
                ["status"] = b.BalQty == 0 ? "Cleared" : b.ExpiryDate <= today ? "Expired" : "In stock",
                ["inQty"] = Qty(b.InQty), ["outQty"] = Qty(b.OutQty), ["balQty"] = Qty(b.BalQty),
                ["balBags"] = Qty(b.BalBags), ["value"] = Money(b.Value)
            });
            tValue += b.Value;
        }
        result.Totals["value"] = MoneyZ(tValue);
        return result;
    }
}
