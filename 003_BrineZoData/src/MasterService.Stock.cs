/*
 * Computes an item's stock from its stock moves, counting only moves with Ownership 0, adding
 * those with Direction 0 and deducting all others; each method opens and disposes its own context.
 */
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{
    public async Task<List<ItemBatch>> GetBatchesAsync(long itemId)
    {
        await using BrineZoDbContext db = await _factory.CreateDbContextAsync();
        // Moves with a null or empty batch number are skipped; e.g. +10 and -4 on one batch and
        // expiry give Remaining 6, while a used-up batch drops out.
        var raw = await db.StockMoves
            .AsNoTracking()
            .Where(m => m.ItemId == itemId && m.Ownership == 0
                     && m.BatchNo != null && m.BatchNo != "")
            .GroupBy(m => new { m.BatchNo, m.ExpiryDate })
            .Select(g => new
            {
                g.Key.BatchNo,
                g.Key.ExpiryDate,
                Remaining = g.Sum(m => m.Direction == 0 ? m.Qty : -m.Qty)
            })
            .Where(x => x.Remaining > 0)
            .ToListAsync();

        // Batches without an expiry sort after all dated ones, then by batch number.
        return [.. raw.Select(x => new ItemBatch(x.BatchNo, x.ExpiryDate, x.Remaining))
                   .OrderBy(b => b.Expiry ?? DateOnly.MaxValue)
                   .ThenBy(b => b.BatchNo)];
    }

    /// <summary>Net stock on hand for an item.</summary>
    public async Task<decimal> GetStockOnHandAsync(long itemId)
    {
        await using BrineZoDbContext db = await _factory.CreateDbContextAsync();
        return await db.StockMoves
            .Where(m => m.ItemId == itemId && m.Ownership == 0)
            .SumAsync(m => m.Direction == 0 ? m.Qty : -m.Qty);
    }
}
