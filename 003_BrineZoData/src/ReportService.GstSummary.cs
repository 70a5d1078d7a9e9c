using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// GST summary: posted IGST / CGST / SGST lines in the period, grouped by side (output or input credit), tax head and rate.
    /// </summary>
    public async Task<ReportResult> GstSummaryAsync(DateOnly from, DateOnly to)
    {
        await using BrineZoDbContext db = await factory.CreateDbContextAsync();
        // Only posted documents dated within from..to inclusive count, and only the three GST
        // heads; any other tax type on the same document is left out. The filter runs in the
        // database, grouping runs in memory after.
        var docTaxes = await db.DocumentTaxes.AsNoTracking()
            .Join(Docs(db), t => t.DocumentId, d => d.Id, (t, d) => new { t, d })
            .Where(x => x.d.Status == DocumentStatus.Posted && x.d.DocDate >= from && x.d.DocDate <= to
                        && (x.t.TaxType == TaxType.Igst || x.t.TaxType == TaxType.Cgst || x.t.TaxType == TaxType.Sgst))
            .ToListAsync();

        var report = new ReportResult
        {
            Title = "GST Summary",
            SubTitle = Date(from) + " to " + Date(to),
            Columns = new List<ReportColumn>
            {
                new ReportColumn("side", "Side"),
                new ReportColumn("tax", "Tax"),
                new ReportColumn("rate", "Rate %"),
                new ReportColumn("taxable", "Taxable Value", true),
                new ReportColumn("amount", "Tax Amount", true)
            }
        };

        decimal outputTotal = 0m, inputTotal = 0m;
        // Output groups sort before input credit because false orders before true, then by tax
        // head and rate.
        var groups = docTaxes
            .GroupBy(x => new { x.t.IsInput, x.t.TaxType, x.t.Rate })
            .OrderBy(g => g.Key.IsInput)
            .ThenBy(g => g.Key.TaxType)
            .ThenBy(g => g.Key.Rate);
        foreach (var g in groups)
        {
            // The side totals add up tax amounts only; taxable values are shown per group but
            // never totalled.
            // A return (credit / debit note) reverses the tax of its side, so it counts negative.
            decimal amount = g.Sum(x => ReturnSign(x.d) * x.t.Amount);
            if (g.Key.IsInput)
                inputTotal += amount;
            else
                outputTotal += amount;

            report.Rows.Add(new Dictionary<string, string>
            {
                ["side"] = g.Key.IsInput ? "Input (ITC)" : "Output",
                ["tax"] = g.Key.TaxType.ToString().ToUpperInvariant(),
                ["rate"] = g.Key.Rate.ToString("0.##"),
                ["taxable"] = MoneyZ(g.Sum(x => ReturnSign(x.d) * x.t.TaxableValue)),
                ["amount"] = MoneyZ(amount)
            });
        }

        // Taxable is blanked because mixing output and input values in one sum would mean nothing.
        report.Totals["taxable"] = "";
        // Net payable is output minus ITC and goes negative when credit exceeds output, e.g. 1800
        // − 2500 gives −700.
        report.Totals["amount"] = $"Output {MoneyZ(outputTotal)}  ·  ITC {MoneyZ(inputTotal)}  ·  Net payable {MoneyZ(outputTotal - inputTotal)}";
        return report;
    }

    /// <summary>-1 for a document type that reverses its side's tax (credit / debit notes), else 1.</summary>
    private static decimal ReturnSign(Document d) => DocTypes.All.GetValueOrDefault(d.DocTypeCode)?.TaxIsReversal == true ? -1m : 1m;
}
