using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.CommodityBalance.cs, whose primary
// constructor took an AccountingService (for godown movements) that this program does not have.
public partial class ReportService
{
    /// <summary>
    /// For one item: opening balance (everything before <paramref name="from"/>, incl. manual
    /// opening entries), one row per stock move in <c>[from, to]</c> with a running balance, then
    /// the closing balance. Purchases/sales are flagged <see cref="CommodityMoveRow.IsNote"/>=false
    /// so they reconcile 1:1 with the Invoice report.
    /// </summary>
    public async Task<List<CommodityMoveRow>> CommodityMovements(DateOnly from, DateOnly to, long itemId)
    {
        await using var db = await factory.CreateDbContextAsync();
        var moves = await Moves(db)
            .Where(m => m.Ownership == OwnershipKind.Owned &&
                        m.MoveDate <= to && m.ItemId == itemId)
            .Join(db.Items, m => m.ItemId, i => i.Id, (m, i) => new { m, i.Name })
            .ToListAsync();

        var allDocs = Docs(db).ToList();

        // The query is filtered to one item, so there is at most one group. The result is an empty
        // list if that item has no moves up to to.
        return moves.GroupBy(m => m.m.ItemId).OrderBy(g => g.First().Name).SelectMany(g =>
        {
            decimal bags = 0m, qty = 0m, inBags = 0m, inQty = 0m, outBags = 0m, outQty = 0m, dnBags = 0m, dnQty = 0m, cnBags = 0m, cnQty = 0m;
            foreach (var x in g)
            {
                bool debit = x.m.Direction == StockDirection.In; // goods coming in
                if (x.m.IsOpening || x.m.MoveDate < from)
                {
                    bags += debit ? x.m.Bags : -x.m.Bags;
                    qty += debit ? x.m.Qty : -x.m.Qty;
                    continue;
                }
                switch (x.m.DocTypeCode)
                {
                    case "DEBIT_NOTE": dnBags -= x.m.Bags; dnQty -= x.m.Qty; break;
                    case "CREDIT_NOTE": cnBags -= x.m.Bags; cnQty -= x.m.Qty; break;
                    default:
                        if (debit) { inBags += x.m.Bags; inQty += x.m.Qty; }
                        else { outBags += x.m.Bags; outQty += x.m.Qty; }
                        break;
                }
            }
            // dnBags and cnBags already hold negated amounts, so the debit note is added and the
            // credit note is subtracted. For example, opening 20, in 100, out 40, dn -10 and cn -5
            // gives 20 + 100 - 40 - 10 + 5 = 75.
            decimal runBags = bags + inBags - outBags + dnBags - cnBags;
            decimal runQty = qty + inQty - outQty + dnQty - cnQty;
            var totals = new CommodityMoveRow(g.Key, g.First().Name, bags, decimal.Zero, qty, inBags, decimal.Zero, inQty, outBags, decimal.Zero, outQty, dnBags, decimal.Zero, dnQty, cnBags, decimal.Zero, cnQty,
                true, "cl", to, "Closing Balance", null, runBags, decimal.Zero, runQty, null, null);

            // The opening row's running balance starts from the pre-range totals, and the loop
            // below continues from them.
            var rows = new List<CommodityMoveRow>
            {
                new(g.Key, g.First().Name, bags, decimal.Zero, qty, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, true, "op", from,
                    "Opening Balance", null, bags, decimal.Zero, qty, null, null)
            };
            // Ordering by Id after the date fixes the order of same-day moves, so the running
            // balance comes out the same on every run.
            foreach (var x in g.Where(x => !x.m.IsOpening && x.m.MoveDate >= from).OrderBy(x => x.m.MoveDate).ThenBy(x => x.m.Id))
            {
                // The running balance follows each move's stored direction, notes included, so it
                // ends at the same figure as the closing totals.
                bags += x.m.Direction == StockDirection.In ? x.m.Bags : -x.m.Bags;
                qty += x.m.Direction == StockDirection.In ? x.m.Qty : -x.m.Qty;
                // Notes are kept out of the godown in and out columns and go to the debit-note and
                // credit-note columns instead.
                bool isNote = x.m.DocTypeCode is "DEBIT_NOTE" or "CREDIT_NOTE";
                bool inGodown = !isNote && x.m.Direction == StockDirection.In;
                // The document is looked up by id. When none matches, Ref, Party, BillNumber and
                // Isi fall back to blank or null.
                var doc = allDocs.FirstOrDefault(d => d.Id == x.m.DocumentId);
                rows.Add(new(g.Key, g.First().Name,
                    Bags: x.m.DocTypeCode == "DEBIT_NOTE" ? -x.m.Bags : bags, Allocated: decimal.Zero,
                    Qty: x.m.DocTypeCode == "DEBIT_NOTE" ? -x.m.Qty : qty, inGodown ? x.m.Bags : decimal.Zero, decimal.Zero, inGodown ? x.m.Qty : decimal.Zero,
                    !inGodown && !isNote ? x.m.Bags : decimal.Zero, decimal.Zero, !inGodown && !isNote ? x.m.Qty : decimal.Zero,
                    x.m.DocTypeCode == "DEBIT_NOTE" ? x.m.Bags : decimal.Zero, decimal.Zero, x.m.DocTypeCode == "DEBIT_NOTE" ? x.m.Qty : decimal.Zero,
                    x.m.DocTypeCode == "CREDIT_NOTE" ? x.m.Bags : decimal.Zero, decimal.Zero, x.m.DocTypeCode == "CREDIT_NOTE" ? x.m.Qty : decimal.Zero,
                    IsNote: isNote, Key: (isNote ? "note:" : "mv:") + x.m.Id, SortDate: x.m.MoveDate,
                    Ref: $"{x.m.DocTypeCode} {doc?.SeriesPrefix}-{doc?.DocNumber}", Party: doc?.PartyName,
                    RunningBags: bags, RunningAllocated: decimal.Zero, RunningQty: qty, doc?.BillNumber, doc?.Isi));
            }
            // The one closing row (Closing Balance).
            rows.Add(totals);
            return rows;
        }).ToList();
    }

    /// <summary>
    /// Moves grouped by <b>godown</b>, then by <b>item</b> within each godown. Each (godown, item)
    /// section carries its own opening balance, per-movement rows with a running balance, and a
    /// closing balance.
    /// </summary>
    public async Task<List<GodownMoveRow>> GodownMovements(DateOnly from, DateOnly to, long? godownId = null, long? itemId = null, long? firmOwnerId = null)
        => await accounting.GodownMovements(from, to, godownId, itemId, firmOwnerId);
}
