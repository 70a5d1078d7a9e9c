/*
 * Builds a stock balance report as of a date from own-stock moves. The database sums quantity,
 * bags and amount per item and direction, then loads items with their units once so each summed
 * group can be named. Rows are ordered by item name, and the report total adds up each row's
 * rounded value.
 */
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Data;

public partial class ReportService
{
    // ================================================================= Reports

    public async Task<ReportResult> StockBalanceAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Moves dated exactly on asOn are included, and only Own ownership counts toward the
        // balance.
        var grp = await Moves(db).AsNoTracking()
            .Where(m => m.MoveDate <= asOn && m.Ownership == StockOwnership.Own)
            .GroupBy(m => new { m.ItemId, m.Direction })
            .Select(g => new
            {
                g.Key.ItemId, g.Key.Direction,
                Qty = g.Sum(m => m.Qty), Bags = g.Sum(m => m.Bags), Amount = g.Sum(m => m.Amount)
            }).ToListAsync();
        // Loads every item, not just those that moved, into a lookup by Id.
        var items = await db.Items.AsNoTracking().Include(i => i.Unit).ToDictionaryAsync(i => i.Id);
        var r = new ReportResult
        {
            Title = "Stock Balance", SubTitle = $"As on {Date(asOn)}",
            Columns = [ new("item", "Commodity"), new("unit", "Unit"),
                new("inQty", "In Qty", IsQty: true), new("outQty", "Out Qty", IsQty: true),
                new("balQty", "Balance Qty", IsQty: true), new("balBags", "Balance Units", IsQty: true),
                new("avgRate", "Avg Rate", IsAmount: true), new("value", "Value", IsAmount: true) ]
        };
        decimal total = 0;
        foreach (var g in grp.GroupBy(m => m.ItemId).OrderBy(g => items[g.Key].Name))
        {
            var it = items[g.Key];
            var ins = g.Where(m => m.Direction == StockDirection.In).ToList();
            var outs = g.Where(m => m.Direction == StockDirection.Out).ToList();
            var inQty = ins.Sum(m => m.Qty);
            var outQty = outs.Sum(m => m.Qty);
            var balQty = inQty - outQty;
            var balBags = ins.Sum(m => m.Bags) - outs.Sum(m => m.Bags);
            // The average rate comes from In moves only, so an item with only Out moves gets rate
            // 0 and value 0. Example: In 100 qty worth 2500 gives 25.00.
            var avg = inQty > 0 ? MoneyMath.Round2(ins.Sum(m => m.Amount) / inQty) : 0m;
            // Continuing the example, Out 40 leaves 60, valued at 60 × 25.00 = 1500.00.
            var value = MoneyMath.Round2(balQty * avg); // weighted-average valuation
            total += value;
            r.Rows.Add(new()
            {
                ["item"] = it.Name, ["unit"] = it.Unit!.Name, ["inQty"] = Qty(inQty),
                ["outQty"] = Qty(outQty), ["balQty"] = balQty.ToString("0.###"), ["balBags"] = Qty(balBags),
                ["avgRate"] = Money(avg), ["value"] = MoneyZ(value)
            });
        }
        // The total adds already-rounded row values, so it can differ from rounding the sum of
        // unrounded values.
        r.Totals["value"] = MoneyZ(total);
        return r;
    }
}
