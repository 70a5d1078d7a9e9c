/*
 * Builds, for each requested document id, an ordered list of description and amount pairs for
 * report output. Three read-only queries run in turn, for item lines, charges and taxes, each
 * sorted by document, and their rows are appended in that order. This keeps every document's items
 * ahead of its charges and its charges ahead of its taxes. All three loops write into one shared
 * dictionary.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Description lines per document: item lines (bags, qty @ rate), then non-zero charges, then non-zero taxes.
    /// </summary>
    public async Task<Dictionary<long, List<(string Desc, decimal Amount)>>> CalcDebitCreditDescriptionsAsync(
        List<long> docIds, BrineZoDbContext db)
    {
        var map = new Dictionary<long, List<(string, decimal)>>();

        // Creates a document's list on first use, so ids with no matching rows never appear as
        // keys.
        List<(string, decimal)> ListFor(long id)
        {
            if (!map.TryGetValue(id, out var list))
                map[id] = list = new List<(string, decimal)>();
            return list;
        }

        var rateRows = await db.DocumentLines.AsNoTracking()
            .Where(x => docIds.Contains(x.DocumentId))
            .Select(x => new { x.DocumentId, x.LineNo, Item = x.Item.Name, x.Bags, x.Qty, x.Rate, x.Amount })
            .OrderBy(x => x.DocumentId).ThenBy(x => x.LineNo)
            .ToListAsync();
        // Item lines are kept even at zero amount; with an en-US culture, Bags 2.5, Qty 10 and
        // Rate 1234.5 give "Name   2.5 unit   10 @ 1,234.50".
        foreach (var r in rateRows)
        {
            var s = new List<string> { r.Item };
            if (r.Bags != 0) s.Add($"{r.Bags:0.##} unit");
            if (r.Qty != 0) s.Add($"{r.Qty:0.###} @ {r.Rate:N2}");
            ListFor(r.DocumentId).Add((string.Join("   ", s), r.Amount));
        }
        var chargeRows = await db.DocumentCharges.AsNoTracking()
            .Where(x => docIds.Contains(x.DocumentId))
            .Select(x => new { x.DocumentId, x.LineNo, Name = x.ChargeType.Name, x.Rate, x.Amount })
            .OrderBy(x => x.DocumentId).ThenBy(x => x.LineNo)
            .ToListAsync();
        foreach (var r2 in chargeRows)
        {
            // Zero-amount charges are dropped; a zero rate leaves just the charge name.
            if (r2.Amount == 0) continue;
            ListFor(r2.DocumentId).Add((r2.Rate != 0 ? $"{r2.Name}  @ {r2.Rate:0.##}" : r2.Name, r2.Amount));
        }

        var taxRows = await db.DocumentTaxes.AsNoTracking()
            .Where(x => docIds.Contains(x.DocumentId))
            .Select(x => new { x.DocumentId, x.TaxType, x.Rate, x.Amount })
            .OrderBy(x => x.DocumentId).ThenBy(x => x.TaxType).ThenBy(x => x.Rate)
            .ToListAsync();
        foreach (var r3 in taxRows)
        {
            if (r3.Amount == 0) continue;
            // With a non-zero rate of 18, this name becomes "NAME 18 %".
            var name = r3.TaxType.ToString().ToUpperInvariant();
            ListFor(r3.DocumentId).Add((r3.Rate != 0 ? $"{name} {r3.Rate:0.##} %" : name, r3.Amount));
        }
        return map;
    }
}
