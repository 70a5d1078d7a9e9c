using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    #region Stock

    /// <summary>Closing stock valuation as on a date — quantity from the ledger, rate per the revaluation method.</summary>
    public async Task<ReportResult> ClosingStockValuationAsync(DateOnly asOn, string? method = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A blank or missing method falls back to the stored setting, then to AVERAGE.
        if (string.IsNullOrEmpty(method))
            method = (await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "stock.valuation_method"))?.Value ?? "AVERAGE";

        // Only ownership 0 moves up to and including the date count toward quantity and rate.
        var moves = await db.StockMoves.AsNoTracking().Where(m => m.MoveDate <= asOn && (int)m.Ownership == 0)
            .Select(m => new { m.ItemId, m.Direction, m.Qty, m.Amount, m.Rate, m.IsOpening, m.MoveDate, m.Id,
                Code = db.Documents.Where(d => d.Id == m.DocumentId).Select(d => d.DocTypeCode).FirstOrDefault() }).ToListAsync();
        var items = await db.Items.AsNoTracking().Include(i => i.Unit).ToDictionaryAsync(i => i.Id);

        var r = new ReportResult { Title = "Closing Stock Valuation", SubTitle = $"As on {Date(asOn)}   ·   {StockValuationMethods.Label(method)}",
            Columns = new()
            {
                new("item", "Commodity", Width: 2.6), new("unit", "Unit", Width: 0.8), new("opening", "Opening", IsQty: true),
                new("purchase", "Purchase", IsQty: true), new("sale", "Sale", IsQty: true), new("closing", "Closing Qty", IsQty: true, Width: 1.1),
                new("rate", "Rate", IsAmount: true), new("value", "Value", IsAmount: true, Width: 1.2)}
        };

        decimal totalValue = 0;
        // Moves for items missing from the Items table sort with an empty name and are then
        // skipped below.
        foreach (var g in moves.GroupBy(m => m.ItemId).OrderBy(g => items.TryGetValue(g.Key, out var it) ? it.Name : ""))
        {
            if (!items.TryGetValue(g.Key, out var item)) continue;
            var ins = g.Where(m => m.Direction == StockDirection.In).ToList();
            var opening = ins.Where(m => m.IsOpening).Sum(m => m.Qty);
            var purchased = ins.Where(m => !m.IsOpening).ToList();
            var purchase = purchased.Sum(m => m.Qty);
            var sale = g.Where(m => m.Direction == StockDirection.Out).Sum(m => m.Qty);
            var closing = opening + purchase - sale;
            // Items with zero closing quantity are dropped; a negative closing (oversold) is still
            // listed and valued.
            if (closing == 0) continue;

            var inQty = ins.Sum(m => m.Qty);
            // Average includes opening stock and ignores sales, e.g. 10 @ 50 opening plus 10 @ 60
            // bought gives 55.00 whatever was sold.
            var avgRate = inQty > 0 ? MoneyMath.Round2(ins.Sum(m => m.Amount) / inQty) : 0m;
            // Latest purchase by date, with Id breaking ties on the same day; only documents posted
            // to purchases count (not opening entries, sales returns, inward challans or stock
            // journals), and an item with no purchases falls back to the average rate.
            var lastRate = purchased.Where(m => PostsToPurchases(m.Code)).OrderByDescending(m => m.MoveDate).ThenByDescending(m => m.Id).FirstOrDefault()?.Rate ?? avgRate;
            var rate = method switch
            {
                "LAST_PURCHASE" => lastRate,
                "MARKET" => item.MarketRate,
                _ => avgRate
            };
            // Each row value is rounded before summing, so the grand total equals the sum of
            // displayed values.
            var value = MoneyMath.Round2(closing * rate);
            totalValue += value;
            r.Rows.Add(new()
            {
                ["item"] = item.Name, ["unit"] = item.Unit.Name, ["opening"] = Qty(opening),
                ["purchase"] = Qty(purchase), ["sale"] = Qty(sale), ["closing"] = closing.ToString("0.###"), ["rate"] = MoneyZ(rate), ["value"] = MoneyZ(value),
                ["__itemid"] = item.Id.ToString(), ["__qty"] = closing.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            });
        }
        r.Totals["value"] = MoneyZ(totalValue);
        return r;
    }
    #endregion

    /// <summary>True for a document type posted to Purchases (bills, memos, Form I Cr, Form J, receive transfer): the
    /// stock moves that give a last purchase rate.</summary>
    private static bool PostsToPurchases(string? code) => DocTypes.All.GetValueOrDefault(code ?? "")?.GoodsTag == "PURCHASES";
}
