// Kept out of the build (see README "kept out"): LedgerRow, a second LedgerSnapshot (named LedgerPage here) and GetLedgerAsync from
// MasterService.Stock.cs: raw SQL on snake_case tables (stock_moves, documents) this program does not have, and a
// LedgerSnapshot shape nobody reads (the Ui reads LedgerSnapshot.cs's, built by GetLedgerSnapshotAsync in .LedgerSnapshot).
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Single row of the running ledger.</summary>
public sealed record LedgerRow(
    DateOnly Date, decimal Dr, decimal Cr, decimal Balance,
    string? Source, string? Narration);

/// <summary>Balance + optional ledger page for an account.</summary>
public sealed record LedgerPage(
    decimal Balance, IReadOnlyList<LedgerRow> Rows, int TotalRows);

public partial class MasterService
{
    /// <summary>One raw-SQL row of GetLedgerAsync, named by its column aliases.</summary>
    private sealed record LedgerMove(DateOnly Date, decimal Dr, decimal Cr, long DocId,
                                     string DocType, string? Narration);

    /// <summary>
    /// Opening balance + running-balance rows for an account, up to
    /// <paramref name="date"/>. <paramref name="excludeDocumentId"/> omits the
    /// being-edited document so its own row cannot feed back into the total.
    /// </summary>
    public async Task<LedgerPage> GetLedgerAsync(
        long accountId, DateOnly date, long? excludeDocumentId = null,
        int rowCount = 50)
    {
        await using BrineZoDbContext db = await _factory.CreateDbContextAsync();

        List<LedgerMove> moves = await db.Database
            .SqlQueryRaw<LedgerMove>(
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
        return new LedgerPage(balance, window, rows.Count);
    }
}
