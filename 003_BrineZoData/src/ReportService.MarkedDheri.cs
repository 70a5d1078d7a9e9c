/*
 * Lists document lines with a hand-set mark dated on or before asOn, showing each with its mark
 * date and remark and totalling the amounts. Marks are loaded first, keyed by source line; their
 * lines then come with item, parties and parent document, and become rows, newest document first.
 */
using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> MarkedDheriAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Two marks for one source line would make ToDictionaryAsync throw on the duplicate key.
        var marks = await db.DheriMarks.AsNoTracking().Where(m => m.MarkedOn <= asOn).ToDictionaryAsync(m => m.SourceLineId);
        var ids = marks.Keys.ToList();
        // The inner join drops any line whose document Docs(db) does not return.
        var rows = await db.DocumentLines.AsNoTracking().Where(l => ids.Contains(l.Id)).Include(l => l.Item).Include(l => l.FarmerParty).Include(l => l.BuyerParty)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d }).ToListAsync();
        var r = new ReportResult { Title = "Dheri marked by hand (out of pending)", SubTitle = "As on " + Date(asOn), Landscape = false, Columns = new List<ReportColumn> { new("markedon", "Marked On", false, false, 0.9), new("date", "Date", false, false, 0.9), new("no", "Form No"), new("party", "Farmer / Party", false, false, 1.6, 0, 0, false, true), new("purchaser", "Purchaser", false, false, 1.4, 0, 0, false, true), new("item", "Commodity"), new("bags", "Units", false, true, 0.6), new("qty", "Qty", false, true, 0.6), new("amount", "Amount", true), new("remark", "Remark", false, false, 1.6) } };
        decimal total = 0;
        foreach (var x in rows.OrderByDescending(x => x.d.DocDate).ThenByDescending(x => x.d.Id))
        {
            // The lookup cannot miss, since every row was filtered by these keys.
            var m = marks[x.l.Id];
            total += x.l.Amount;
            // Party falls back from the line's farmer to the document's party, then to "Self".
            r.Rows.Add(new() { ["markedon"] = Date(m.MarkedOn), ["date"] = Date(x.d.DocDate), ["no"] = x.d.DocNo, ["party"] = x.l.FarmerParty?.Name ?? x.d.Party?.Name ?? "Self", ["purchaser"] = x.l.BuyerParty?.Name ?? "", ["item"] = x.l.Item.Name, ["bags"] = Qty(x.l.Bags), ["qty"] = x.l.Qty.ToString("0.###"), ["amount"] = MoneyZ(x.l.Amount), ["remark"] = m.Remark ?? "", ["__lineid"] = x.l.Id.ToString() });
        }
        // Only the amount column gets a total.
        r.Totals["amount"] = MoneyZ(total);
        return r;
    }
}
