/*
 * Lists posted Form-I inward lines dated within an inclusive range, with each line's document,
 * party and item, as flat TagPrintRow records sorted by document date, then document, then line
 * number. TagPrintAsync only delegates here, so both report paths run this one query.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    // ------------------------------------------------------------------
    // Tag Report
    // ------------------------------------------------------------------
    /// <summary>Tag print screen: the Form-I (inward) lines of the range, as the tag report lists them.</summary>
    public Task<List<TagPrintRow>> TagPrintAsync(DateOnly from, DateOnly to) => BuildTagReportAsync(from, to);

    /// <summary>
    /// Both dates are inclusive; if from is after to, no document matches and an empty list is
    /// returned.
    /// </summary>
    public async Task<List<TagPrintRow>> BuildTagReportAsync(DateOnly from, DateOnly to)
    {
        // Each call gets its own context from factory, disposed when the method returns.
        await using var db = await factory.CreateDbContextAsync();

        // Only lines whose DocumentId matches a document survive the join; a null FormINo becomes
        // an empty string in the row.
        var rows = await db.DocumentLines
            .AsNoTracking()
            .Include(l => l.Item)
            .Join(
                db.Documents.Include(d => d.Party),
                l => l.DocumentId,
                d => d.Id,
                (l, d) => new { l, d })
            .Where(x =>
                x.d.Status == 0 &&                          // Posted only
                x.d.DocTypeCode == "FORM_I_CR" &&           // Form-I (Inward) lines
                x.d.PartyId != null &&                      // Only Tag-applicable lines
                x.d.DocDate >= from &&
                x.d.DocDate <= to)
            .OrderBy(x => x.d.DocDate)
            .ThenBy(x => x.d.Id)
            .ThenBy(x => x.l.LineNo)
            .Select(x => new TagPrintRow(
                x.d.DocDate,
                x.d.DocNo,
                x.l.FormINo ?? "",
                x.d.PartyId,
                x.d.Party!.Name,
                x.l.ItemId,
                x.l.Item!.Name,
                x.l.Bags,
                x.l.Qty,
                x.l.Rate))
            .ToListAsync();

        return rows;
    }
}
