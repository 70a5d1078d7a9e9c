using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Single row of the running ledger.</summary>
public sealed record LedgerRow(
    DateOnly Date, decimal Dr, decimal Cr, decimal Balance,
    string? Source, string? Narration);

/// <summary>Balance + optional ledger page for an account.</summary>
public sealed record LedgerSnapshot(
    decimal Balance, IReadOnlyList<LedgerRow> Rows, int TotalRows);

public partial class MasterService
{
    public async Task<List<ItemBatch>> GetBatchesAsync(long itemId)
    {
        await using BrineZoDbContext db = await _dbFactory.CreateDbContextAsync();
        // Direction 0 adds quantity and any other value subtracts it. Batches are keyed by both
        // number and expiry, so one number with two expiries yields two entries. Only batches with
        // positive net remaining are returned.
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

        // Batches with no expiry sort after every dated batch, and batches that share an expiry
        // fall back to ordering by batch number. Sorting runs in memory, after the grouped query.
        return [.. raw.Select(x => new ItemBatch(x.BatchNo, x.ExpiryDate, x.Remaining))
                   .OrderBy(b => b.Expiry ?? DateOnly.MaxValue)
                   .ThenBy(b => b.BatchNo)];
    }

    /// <summary>
    /// Opening balance + running-balance rows for an account, up to
    /// <paramref name="date"/>. <paramref name="excludeDocumentId"/> omits the
    /// being-edited document so its own row cannot feed back into the total.
    /// </summary>
    public async Task<LedgerSnapshot> GetLedgerAsync(
        long accountId, DateOnly date, long? excludeDocumentId = null,
        int rowCount = 50)
    {
        await using BrineZoDbContext db = await _dbFactory.CreateDbContextAsync();

        List<(DateOnly Date, decimal Dr, decimal Cr, long DocId, string DocType,
              string? Narration)> moves = await db.Database
            .SqlQueryRaw<(DateOnly Date, decimal Dr, decimal Cr, long DocId,
                          string DocType, string? Narration)>(
                """
                SELECT m.date, m.debit AS Dr, m.credit AS Cr, m.document_id AS DocId,
                       d.doc_type AS DocType, d.narration AS Narration
                  FROM stock_moves m
                  JOIN documents d ON d.id = m.document_id
                 WHERE m.ownership = 0
                   AND (m.from_account_id = {0} OR m.to_account_id = {0})
                   AND m.status = 0
                   AND m.date <= {1}
                   AND (m.is_opening_row = 1 OR m.document_id != {2})
                 ORDER BY m.date, m.document_id
                """, accountId, date, excludeDocumentId ?? -1)
            .ToListAsync();

        decimal balance = 0;
        var rows = new List<LedgerRow>(rowCount);
        foreach ((DateOnly rowDate, decimal dr, decimal cr, long docId,
                  string docType, string? narration) in moves)
        {
            // The balance is debit minus credit, starting from zero. For example, Dr 100 then Cr
            // 30 gives 100 and then 70.
            balance += dr - cr;
            rows.Add(new LedgerRow(rowDate, dr, cr, balance,
                $"{docType} #{docId}", narration));
        }

        // The balance covers every matching row, but only the last rowCount rows are returned.
        // TotalRows counts all of them, so 120 moves with rowCount 50 returns rows 71 to 120.
        var window = rows.TakeLast(rowCount).ToList();
        return new LedgerSnapshot(balance, window, rows.Count);
    }

    /// <summary>Net stock on hand for an item.</summary>
    public async Task<decimal> GetStockOnHandAsync(long itemId)
    {
        await using BrineZoDbContext db = await _dbFactory.CreateDbContextAsync();
        // An item with no moves sums to zero.
        return await db.StockMoves
            .Where(m => m.ItemId == itemId && m.Ownership == 0)
            .SumAsync(m => m.Direction == 0 ? m.Qty : -m.Qty);
    }
}
