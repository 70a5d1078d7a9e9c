using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>Sale value per party for the period, checked against the TDS-on-sale limit,
    /// with the TDS due on every party over it.</summary>
    public async Task<ReportResult> TdsOnSaleStatementAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var cfg = TdsConfig.FromSettings(await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value));
        // Every document type that supports TDS on sale.
        var saleTypes = DocTypes.All.Values.Where(c => c.SupportsSaleTds).Select(c => c.Code).ToList();
        // Only active documents with a party and a sale type dated within the inclusive range are
        // counted, and they are summed per party.
        var cats = await db.Documents.AsNoTracking().Include(d => d.Party)
            .Where(d => d.Status == DocumentStatus.Posted && d.PartyId != null
                        && saleTypes.Contains(d.DocTypeCode) && d.DocDate >= from && d.DocDate <= to)
            .GroupBy(d => d.PartyId!.Value)
            .Select(g => new { Party = g.Select(x => x.Party).First(), Total = g.Sum(x => x.GrandTotal) })
            .ToListAsync();
        // Deduction is treated as on only when the master switch and the sale switch are set and
        // the rate is positive. This decides the subtitle and the "Under limit" label.
        bool active = cfg.Enabled && cfg.SaleEnabled && cfg.SaleRate > 0;
        // A party counts as over the limit only when deduction is on and its total is strictly greater than the
        // threshold. Rows are sorted with over-limit parties first, then by total, highest first.
        var rows = cats.Select(c => new { c.Party, c.Total, Over = active && c.Total > cfg.SaleThreshold })
                       .OrderByDescending(r => r.Over).ThenByDescending(r => r.Total).ToList();

        var rep = new ReportResult
        {
            Title = "TDS on Sale Statement",
            SubTitle = active
                ? $"{Date(from)} to {Date(to)}   ·   194Q @ {cfg.SaleRate:0.##}% over limit {Money(cfg.SaleThreshold)}"
                : $"{Date(from)} to {Date(to)}   ·   TDS on Sale is OFF (enable it in TDS/TCS configuration)",
            Columns = new()
            {
                new("party", "Party", false, false, 2.2), new("gstin", "GSTIN"), new("pan", "PAN"),
                new("total", "Total Sale Value", true),
                new("status", "Status"), new("rate", "Rate %"), new("tds", "TDS", true),
            },
        };
        // This adds up the rounded row amounts, so the TDS total always matches the sum of the TDS
        // column.
        decimal tds = 0;
        foreach (var r in rows)
        {
            // TDS is charged on the party's whole sale total, not only the part above the limit,
            // and is rounded per row. For example, a total of 6,000,000 at 0.1% gives 6,000.00.
            var t = r.Over ? MoneyMath.Round2(r.Total * cfg.SaleRate / 100m) : 0m;
            tds += t;
            rep.Rows.Add(new Dictionary<string, string>
            {
                ["party"] = r.Party?.Name ?? "",
                ["gstin"] = r.Party?.Gstin ?? "",
                ["pan"] = r.Party?.Pan ?? "",
                ["total"] = MoneyZ(r.Total),
                ["status"] = r.Over ? "Over limit" : (active ? "Under limit" : ""),
                ["rate"] = r.Over ? cfg.SaleRate.ToString("0.##") : "",
                ["tds"] = r.Over ? MoneyZ(t) : "",
            });
        }
        rep.Totals["total"] = MoneyZ(rows.Sum(r => r.Total));
        rep.Totals["tds"] = MoneyZ(tds);
        return rep;
    }
}
