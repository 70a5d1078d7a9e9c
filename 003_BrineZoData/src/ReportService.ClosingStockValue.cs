/*
 * Values stock on hand as of a date: for each item, net quantity times a rate picked by the stored
 * valuation method, rounded and summed. Moves are loaded with their document type codes and
 * grouped by item in memory.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public static async Task<decimal> ComputeClosingStockValueAsync(BrineZoDbContext db, DateOnly asOn, bool openingOnly = false)
    {
        var method = (await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "stock.valuation_method"))?.Value ?? "AVERAGE";
        // Moves dated on or before asOn are included; with openingOnly only opening moves count.
        var moves = await db.StockMoves.AsNoTracking()
            .Where(m => m.MoveDate <= asOn && m.Ownership == default && (!openingOnly || m.IsOpening))
            .Select(m => new { m.ItemId, m.Direction, m.Qty, m.Amount, m.Rate, m.IsOpening, m.MoveDate, m.Id,
                Code = db.Documents.Where(d => d.Id == m.DocumentId).Select(d => d.DocTypeCode).FirstOrDefault() })
            .ToListAsync();
        var marketByItem = await db.Items.AsNoTracking().ToDictionaryAsync(i => i.Id, i => i.MarketRate);
        decimal total = 0m;
        foreach (var group in moves.GroupBy(m => m.ItemId))
        {
            var inwards = group.Where(m => m.Direction == StockDirection.In).ToList();
            var purchases = inwards.Where(m => !m.IsOpening && PostsToPurchases(m.Code)).ToList();
            // Net quantity is all inward minus all outward quantity; a negative balance is not
            // skipped and lowers the total.
            var balance = inwards.Sum(m => m.Qty) - group.Where(m => m.Direction == StockDirection.Out).Sum(m => m.Qty);
            if (balance == 0) continue;
            var qty = inwards.Sum(m => m.Qty);
            // Example: inwards of 10 for 105 and 5 for 60 give 165 / 15 = 11.00; with 3 out, the
            // item adds 12 × 11.00 = 132.00.
            var fallback = qty > 0 ? MoneyMath.Round2(inwards.Sum(m => m.Amount) / qty) : 0m;
            // Only documents posted to purchases count (not opening moves, sales returns, inward
            // challans or stock journals); among purchases on the same date the highest Id wins,
            // and with no purchase the average rate is used.
            var lastRate = purchases.OrderByDescending(m => m.MoveDate).ThenByDescending(m => m.Id).FirstOrDefault()?.Rate
                ?? fallback;
            // Any value other than the two named ones, including the missing-setting default, uses
            // the average rate.
            var rate = method switch
            {
                "LAST_PURCHASE" => lastRate,
                "MARKET" => marketByItem.GetValueOrDefault(group.Key),
                _ => fallback
            };
            total += MoneyMath.Round2(balance * rate);
        }
        return total;
    }
}
