/*
 * Builds ledger rows for one item's own stock on or before a given date. It loads the matching
 * stock moves, joins each to its document and party, and orders them by date and then document
 * number. Each move is then split into in, out and opening columns.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Aggregations that back the dashboard + report screens. Each call constructs its own
/// <see cref="BrineZoDbContext"/>.</summary>
public partial class ReportService
{
    public async Task<List<CommodityMoveRow>> CommodityBalanceDetailAsync(long itemId, DateOnly from, DateOnly to)
    {
        // The context is disposed when the method returns, so the query is fully materialized by
        // ToListAsync first.
        await using var db = await factory.CreateDbContextAsync();
        // The inner join drops any move whose DocumentId has no matching document, and a document
        // without a party gives an empty party name.
        var moves = await Moves(db).AsNoTracking()
            .Where(m => m.ItemId == itemId && m.Ownership == StockOwnership.Own && m.MoveDate <= to)
            .Join(Docs(db).Include(d => d.Party),
                m => m.DocumentId,
                d => d.Id,
                (m, d) => new
                {
                    m.MoveDate,
                    DocNo = d.DocNo,
                    d.DocTypeCode,
                    m.Direction,
                    m.Bags,
                    m.Qty,
                    m.IsOpening,
                    PartyName = d.Party != null ? d.Party.Name : ""
                })
            .OrderBy(x => x.MoveDate).ThenBy(x => x.DocNo).ToListAsync();
        // An opening In move with Qty 50 and Bags 5 gives StockIn 0, QtyIn 0 and Opening 50, so
        // its bag count appears in no column.
        return moves.Select(m => new CommodityMoveRow
        {
            Date = m.MoveDate, DocNo = m.DocNo, DocTypeCode = m.DocTypeCode,
            StockIn = m.Direction == StockDirection.In && m.IsOpening == false ? m.Bags : 0,
            QtyIn = m.Direction == StockDirection.In && m.IsOpening == false ? m.Qty : 0,
            StockOut = m.Direction == StockDirection.Out ? m.Bags : 0,
            QtyOut = m.Direction == StockDirection.Out ? m.Qty : 0,
            Opening = m.IsOpening == true ? m.Qty : 0,
            Party = m.PartyName
        }).ToList();
    }
}
