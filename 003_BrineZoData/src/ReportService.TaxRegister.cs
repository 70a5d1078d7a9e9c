/*
 * Builds a register of one tax type for posted documents dated within a range, pairing each tax
 * line with its document and party, ordering by date then document id, and totalling base value
 * and tax.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    private async Task<ReportResult> TaxRegisterAsync(TaxType kind, DateOnly from, DateOnly to,
        string title)
    {
        await using var db = await factory.CreateDbContextAsync();
        // The date range includes both ends, and a document with several matching tax lines
        // appears once per line.
        var rows = await db.DocumentTaxes.AsNoTracking()
            .Where(t => (int)t.TaxType == (int)kind)
            .Join(db.Documents.Include(d => d.Party),
                t => t.DocumentId, d => d.Id, (t, d) => new { t, d })
            .Where(x => x.d.Status == DocumentStatus.Posted
                && x.d.DocDate >= from && x.d.DocDate <= to)
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id)
            .ToListAsync();

        var result = new ReportResult
        {
            Title = title,
            SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new List<ReportColumn>
            {
                new("date", "Date"), new("no", "Doc No"), new("party", "Party"),
                new("pan", "PAN"), new("section", "Section"),
                new("base", "Base Value", IsAmount: true),
                new("rate", "Rate %"),
                new("tax", "Tax", IsAmount: true)
            }
        };
        // A missing party, PAN or section becomes an empty string; the rate drops trailing zeros,
        // so 18.00 shows as 18 and 12.50 as 12.5.
        foreach (var x in rows)
            result.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(x.d.DocDate), ["no"] = x.d.DocNo,
                ["party"] = x.d.Party?.Name ?? "",
                ["pan"] = x.d.Party?.Pan ?? "",
                ["section"] = x.t.Section ?? "",
                ["base"] = MoneyZ(x.t.TaxableValue),
                ["rate"] = $"{x.t.Rate:0.##}",
                ["tax"] = MoneyZ(x.t.Amount)
            });
        // Totals sum the raw decimals before formatting rather than adding the formatted row text;
        // with no rows, both totals are MoneyZ of zero.
        result.Totals["base"] = MoneyZ(rows.Sum(x => x.t.TaxableValue));
        result.Totals["tax"] = MoneyZ(rows.Sum(x => x.t.Amount));
        return result;
    }
}
