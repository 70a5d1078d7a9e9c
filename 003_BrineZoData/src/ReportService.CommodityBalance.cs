using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Read-only aggregation over the Drabedex-Khata books. Two report shapes:
///
/// <para><b>Balance report</b> (<see cref="CommodityBalanceAsync"/>): per item in a date range
/// (opening balance, in, out, balance) — "what is left in the godown".</para>
///
/// <para><b>Movement report</b> (<see cref="CommodityBalanceDetailAsync"/>): for one item, the opening
/// balance, then one row per purchase/sale/note with a running balance, then the closing balance.</para>
///
/// <para>Only owned stock is counted. Bags and quantity are tracked independently. A debit note
/// (purchase return) reduces the goods in, and a credit note (sales return) reduces the goods out.</para>
/// </summary>
public partial class ReportService
{
    // ── balance (stock-in-hand) ────────────────────────────────────────────────────

    /// <summary>
    /// Per item: opening balance (everything before <paramref name="from"/>, incl. manual opening
    /// entries), goods in and goods out within <c>[from, to]</c>, and the resulting balance.
    /// </summary>
    public async Task<List<CommodityBalanceRow>> CommodityBalanceAsync(DateOnly from, DateOnly to, long? itemId = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        // There is no lower date bound because every move before from is needed to build the
        // opening balance; only moves after to are dropped.
        var moves = await Moves(db).AsNoTracking()
            .Where(m => m.Ownership == StockOwnership.Own &&
                        m.MoveDate <= to && (itemId == null || m.ItemId == itemId))
            .Join(db.Items, m => m.ItemId, i => i.Id, (m, i) => new { m, ItemName = i.Name })
            .Join(Docs(db), x => x.m.DocumentId, d => d.Id, (x, d) => new
            {
                x.m.ItemId, x.ItemName, x.m.Direction, x.m.Bags, x.m.Qty, x.m.MoveDate, x.m.IsOpening, d.DocTypeCode
            })
            .ToListAsync();

        var rows = new List<CommodityBalanceRow>();
        // An item with no owned moves on or before to gets no row at all. Rows come out in
        // item-name order.
        foreach (var g in moves.GroupBy(m => m.ItemId).OrderBy(g => g.First().ItemName))
        {
            decimal openingBags = 0m, openingQty = 0m, inBags = 0m, inQty = 0m, outBags = 0m, outQty = 0m;
            foreach (var m in g)
            {
                bool isIn = m.Direction == StockDirection.In;
                // Manual opening entries always count toward the opening balance, even when dated
                // inside the range, so they never show as goods in or out.
                if (m.IsOpening || m.MoveDate < from)
                {
                    openingBags += isIn ? m.Bags : -m.Bags;
                    openingQty += isIn ? m.Qty : -m.Qty;
                }
                else if (m.DocTypeCode == "DEBIT_NOTE")
                {
                    inBags -= m.Bags;
                    inQty -= m.Qty;
                }
                else if (m.DocTypeCode == "CREDIT_NOTE")
                {
                    outBags -= m.Bags;
                    outQty -= m.Qty;
                }
                else if (isIn)
                {
                    inBags += m.Bags;
                    inQty += m.Qty;
                }
                else
                {
                    outBags += m.Bags;
                    outQty += m.Qty;
                }
            }
            // The Allocated columns are always zero here because only owned stock is read.
            rows.Add(new CommodityBalanceRow(g.Key, g.First().ItemName, openingBags, decimal.Zero, openingQty,
                inBags, decimal.Zero, inQty, outBags, decimal.Zero, outQty,
                openingBags + inBags - outBags, decimal.Zero, openingQty + inQty - outQty));
        }
        return rows;
    }

    // ── movement (running statement for one item) ─────────────────────────────────

    // ── movement, grouped by godown then item within it ───────────────────────────

}
