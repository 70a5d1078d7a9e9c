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

}
