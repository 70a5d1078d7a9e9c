using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>
/// Daily-register reports. Each returns a <see cref="ReportResult"/> with a declared, resizable layout
/// (columns sized by weight) and a per-row tag payload so the viewer drills straight back into the source document.
/// Always built per company database.
/// </summary>
public partial class ReportService
{
    /// <summary>
    /// The pending-Dheri register: every line of a posted Form‑I Cr. dated on or before <paramref name="asOn"/>
    /// that is not yet taken up by a line of a posted document nor explicitly marked as billed,
    /// with qty & amount at the original cost.
    /// </summary>
    public async Task<ReportResult> PendingDheriFormIAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        // lines already taken up by a line of a posted document
        var billed = await db.DocumentLines.AsNoTracking()
            .Where(l => l.SourceLineId != null)
            .Join(db.Documents, l => l.DocumentId, d => d.Id, (l, d) => new { l.SourceLineId, d.Status })
            .Where(x => x.Status == DocumentStatus.Posted)
            .Select(x => x.SourceLineId!.Value).Distinct().ToListAsync();
        var billedSet = billed.ToHashSet();
        // A line counts as billed if any posted document line references it or it carries an
        // explicit mark; duplicates from both sources collapse in the set.
        billedSet.UnionWith(await db.DheriMarks.AsNoTracking().Select(m => m.SourceLineId).ToListAsync()); // explicit billed marks

        // Ordering by date, document id and line number keeps rows stable for lots sharing a date.
        var lines = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item).Include(l => l.FarmerParty)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id,
                  (l, d) => new { l, d })
            .Where(x => x.d.DocTypeCode == "FORM_I_CR" && x.d.Status == BrineZo.Domain.DocumentStatus.Posted
                     && x.d.DocDate <= asOn)
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo)
            .ToListAsync();

        var r = new ReportResult
        {
            Title = "Pending Dheri (Form-I Cr., not yet sold)",
            SubTitle = $"As on {Date(asOn)}",
            Landscape = false,
            Columns = new()
            {
                new ReportColumn("date", "Date", false, false, 0.9, 0d, 0d, false, false),
                new ReportColumn("no", "Form-I No", false, false, 1.0, 0d, 0d, false, false),
                new ReportColumn("party", "Party", false, false, 2.2, 0d, 0d, false, false),
                new ReportColumn("item", "Commodity", false, false, 1.0, 0d, 0d, false, false),
                new ReportColumn("bags", "Units", false, true, 0.7, 0d, 0d, false, false),
                new ReportColumn("qty", "Qty", false, true, 0.7, 0d, 0d, false, false),
                new ReportColumn("amount", "Amount", true, false, 1.1, 0d, 0d, false, false)
            }
        };
        decimal amt = 0;
        // Filtering happens in memory after the fetch, so every posted Form-I Cr. line up to the
        // date is loaded, billed or not.
        foreach (var x in lines.Where(x => !billedSet.Contains(x.l.Id)))
        {
            amt += x.l.Amount;
            // Party falls back from the document party to the line's farmer, then to "Self" when
            // neither is set.
            r.Rows.Add(new() { ["date"]=Date(x.d.DocDate), ["no"]=x.d.DocNo, ["party"]=x.d.Party?.Name ?? x.l.FarmerParty?.Name ?? "Self",
                               ["item"]=x.l.Item.Name, ["bags"]=Qty(x.l.Bags), ["qty"]=x.l.Qty.ToString("0.###"), ["amount"]=MoneyZ(x.l.Amount),
                               ["__lineid"]=x.l.Id.ToString() });
        }
        // The total sums only the rows shown, so billed lines never contribute; with no pending
        // lines it is zero.
        r.Totals["amount"] = MoneyZ(amt);
        return r;
    }
}
