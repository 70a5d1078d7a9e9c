using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;
namespace BrineZo.Data;

/// <summary>Generic, fully-formatted report: headers with display format, rows as pre-formatted
/// strings, optional totals and a section grouping column. Everything a screen or a PDF needs.</summary>
public partial class ReportService
{
    /// <summary>Stock detail of one item: opening balance before the range, then every own-stock
    /// movement in the range with the running balance.</summary>
    public async Task<ReportResult> StockDetailAsync(long itemId, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // SingleAsync throws when the item id does not exist, so a missing item fails the report
        // rather than giving an empty one.
        var item = await db.Items.AsNoTracking().Include(i => i.Unit).SingleAsync(i => i.Id == itemId);

        // GroupBy on a constant folds every earlier own-stock move into one group, so the sum runs
        // in the database; with no earlier moves there is no group and SingleOrDefault yields zero
        // as the opening balance.
        var opening = await Moves(db).AsNoTracking()
            .Where(m => m.ItemId == itemId && m.MoveDate < from && m.Ownership == StockOwnership.Own)
            .GroupBy(_ => 1)
            .Select(g => g.Sum(m => m.Direction == StockDirection.In ? m.Qty : -m.Qty))
            .SingleOrDefaultAsync();

        // Ordering by date then by move id fixes the order of same-day moves, so the running
        // balance comes out the same on every run.
        var moves = await Moves(db).AsNoTracking()
            .Where(m => m.ItemId == itemId && m.MoveDate >= from && m.MoveDate <= to && m.Ownership == StockOwnership.Own)
            .Join(Docs(db).Include(d => d.Party), m => m.DocumentId, d => d.Id, (m, d) => new { m, d })
            .OrderBy(x => x.m.MoveDate)
            .ThenBy(x => x.m.Id)
            .ToListAsync();

        var balance = opening;
        var result = new ReportResult
        {
            Title = $"Stock Detail - {item.Name} ({item.Unit.Name})",
            SubTitle = $"{Date(from)} to {Date(to)}   ·   Opening: {opening:0.###}",
            Columns = new List<ReportColumn>
            {
                new ReportColumn("date", "Date", false, false, 1d, 0d, 0d, false, false),
                new ReportColumn("no", "Voucher No", false, false, 1d, 0d, 0d, false, false),
                new ReportColumn("type", "Type", false, false, 1d, 0d, 0d, false, false),
                new ReportColumn("party", "Party", false, false, 1d, 0d, 0d, false, false),
                new ReportColumn("inQty", "In", false, true, 1d, 0d, 0d, false, false),
                new ReportColumn("outQty", "Out", false, true, 1d, 0d, 0d, false, false),
                new ReportColumn("balance", "Balance", false, true, 1d, 0d, 0d, false, false),
                new ReportColumn("rate", "Rate", true, false, 1d, 0d, 0d, false, false),
            },
        };

        foreach (var x in moves)
        {
            // The balance is added before the row is built, so each row shows stock after its own
            // movement. Example: opening 10, then In 5 and Out 3, shows 15 then 12.
            balance += x.m.Direction == StockDirection.In ? x.m.Qty : -x.m.Qty;
            result.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(x.m.MoveDate),
                ["no"] = x.d.DocNo,
                ["type"] = DocTypes.All.TryGetValue(x.d.DocTypeCode, out var t) ? t.ShortName : x.d.DocTypeCode,
                ["party"] = x.d.Party?.Name ?? "",
                ["inQty"] = x.m.Direction == StockDirection.In ? x.m.Qty.ToString("0.###") : "",
                ["outQty"] = x.m.Direction == StockDirection.Out ? x.m.Qty.ToString("0.###") : "",
                ["balance"] = balance.ToString("0.###"),
                ["rate"] = Money(x.m.Rate),
            });
        }

        // The totals row carries the closing balance, which is the opening balance when the range
        // has no moves.
        result.Totals["balance"] = balance.ToString("0.###");
        return result;
    }

    /// <summary>Stock detail of one item for the stock detail screen: the opening before the range,
    /// then the own-stock movements in it by <paramref name="mode"/> — "doc" one row per document and
    /// "date" one per day, both with the running balance; "party", "dheri" (the line's stack, the
    /// storage place) and "partydheri" group the documents, each group closed by a "Sub" row.</summary>
    public async Task<StockDetailResult> StockDetailAsync(long itemId, DateOnly from, DateOnly to, string mode)
    {
        await using var db = await factory.CreateDbContextAsync();
        var own = Moves(db).AsNoTracking().Where(m => m.ItemId == itemId && m.Ownership == StockOwnership.Own);
        var before = await own.Where(m => m.MoveDate < from)
            .Select(m => new { m.Direction, m.Bags, m.Qty }).ToListAsync();
        decimal openBags = before.Sum(m => m.Direction == StockDirection.In ? m.Bags : -m.Bags);
        decimal openQty = before.Sum(m => m.Direction == StockDirection.In ? m.Qty : -m.Qty);

        var moves = await own.Where(m => m.MoveDate >= from && m.MoveDate <= to)
            .Join(Docs(db), m => m.DocumentId, d => d.Id, (m, d) => new
            {
                m.Id, m.MoveDate, m.Direction, m.Bags, m.Qty, DocId = d.Id, d.DocNo, d.DocTypeCode,
                Party = d.Party != null ? d.Party.Name : "",
                // A move keeps no line id, so its line is the document's line of the same item,
                // quantity and bags.
                Dheri = db.DocumentLines.Where(l => l.DocumentId == m.DocumentId && l.ItemId == m.ItemId && l.Qty == m.Qty && l.Bags == m.Bags)
                    .Select(l => l.StackNo).FirstOrDefault() ?? "",
            })
            .OrderBy(x => x.MoveDate).ThenBy(x => x.Id).ToListAsync();

        // One movement per document (or per day in date mode): purchases are the moves in,
        // sales the moves out.
        var docs = moves.GroupBy(x => mode == "date" ? (object)x.MoveDate : (x.DocId, mode.EndsWith("dheri") ? x.Dheri : ""))
            .Select(g =>
            {
                var f = g.First();
                return (f.MoveDate, Party: mode == "date" ? "" : f.Party,
                    Number: mode == "date" ? "" : f.DocNo, f.Dheri,
                    PurBags: g.Where(x => x.Direction == StockDirection.In).Sum(x => x.Bags),
                    PurQty: g.Where(x => x.Direction == StockDirection.In).Sum(x => x.Qty),
                    SaleBags: g.Where(x => x.Direction == StockDirection.Out).Sum(x => x.Bags),
                    SaleQty: g.Where(x => x.Direction == StockDirection.Out).Sum(x => x.Qty),
                    DocId: mode == "date" ? 0 : f.DocId, DocTypeCode: mode == "date" ? "" : f.DocTypeCode);
            }).ToList();

        var rows = new List<StockDetailRow>();
        decimal balBags = openBags, balQty = openQty;
        if (mode is "party" or "dheri" or "partydheri")
        {
            foreach (var g in docs.GroupBy(x => mode == "party" ? x.Party : mode == "dheri" ? x.Dheri : x.Party + " / " + x.Dheri)
                                  .OrderBy(g => g.Key))
            {
                foreach (var x in g)
                    rows.Add(new StockDetailRow("Data", x.MoveDate, x.Party, x.Number, x.PurBags, x.PurQty, x.SaleBags, x.SaleQty,
                        false, 0, 0, x.DocId, x.DocTypeCode));
                // The group's own net (in less out) stands in its balance columns.
                decimal pb = g.Sum(x => x.PurBags), pq = g.Sum(x => x.PurQty), sb = g.Sum(x => x.SaleBags), sq = g.Sum(x => x.SaleQty);
                rows.Add(new StockDetailRow("Sub", default, (g.Key.Length == 0 ? "-" : g.Key) + " - Total", "", pb, pq, sb, sq,
                    true, pb - sb, pq - sq));
            }
        }
        else
            foreach (var x in docs)
            {
                balBags += x.PurBags - x.SaleBags; balQty += x.PurQty - x.SaleQty;
                rows.Add(new StockDetailRow("Data", x.MoveDate, x.Party, x.Number, x.PurBags, x.PurQty, x.SaleBags, x.SaleQty,
                    true, balBags, balQty, x.DocId, x.DocTypeCode));
            }

        decimal tpb = docs.Sum(x => x.PurBags), tpq = docs.Sum(x => x.PurQty), tsb = docs.Sum(x => x.SaleBags), tsq = docs.Sum(x => x.SaleQty);
        return new StockDetailResult(openBags, openQty, rows, tpb, tpq, tsb, tsq,
            openBags + tpb - tsb, openQty + tpq - tsq);
    }
}
