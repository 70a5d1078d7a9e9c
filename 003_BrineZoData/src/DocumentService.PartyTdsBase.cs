/*
 * Sums a party's TDS base up to a date by reading the TDS settings, loading each qualifying
 * document's charges and commission, and adding up the per-document splits that the config
 * produces. A disabled config or no matching documents returns TdsBase.Zero.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    // ---------- reads ----------

    /// <summary>
    /// All posted documents for a party up to (and including) <paramref name="upTo"/>, as the lean aggregate view TDS needs —
    /// charge amounts plus commission, split by charge type. The read is one projection pushed into SQL (no entity graph
    /// materialised).
    /// </summary>
    public async Task<TdsBase> GetPartyTdsBaseAsync(long partyId, DateOnly upTo, long? excludeDocId = null)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var settings = await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
        var cfg = TdsConfig.FromSettings(settings);
        if (!cfg.Enabled)
        {
            return TdsBase.Zero;
        }

        // Only document types flagged as supporting expense TDS are counted.
        var codes = BrineZo.Domain.DocTypes.All.Values.Where(c => c.SupportsExpenseTds).Select(c => c.Code).ToList();
        // When excludeDocId is given, that document is left out, and documents dated exactly upTo
        // count only if their Id is lower. For example, with excludeDocId 50, document 48 on that
        // date counts and document 52 does not.
        var rows = await db.Documents.AsNoTracking()
                           .Include(d => d.Charges)
                           .Where(d => d.PartyId == partyId && d.Status == 0 && codes.Contains(d.DocTypeCode) &&
                                       d.DocDate <= upTo && (excludeDocId == null || d.Id != excludeDocId) &&
                                       (excludeDocId == null || d.DocDate < upTo || d.Id < excludeDocId))
                           .Select(d => new
                           {
                               d.CommissionAmount,
                               Charges = d.Charges.Select(c => new { c.ChargeTypeId, c.Amount }).ToList()
                           })
                           .ToListAsync();
        if (rows.Count == 0)
        {
            return TdsBase.Zero;
        }

        var chargeCodes = await db.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Code);
        var total = TdsBase.Zero;
        foreach (var r in rows)
        {
            // A charge type id with no matching row gets an empty code.
            var entries = r.Charges.Select(c => (code: chargeCodes.GetValueOrDefault(c.ChargeTypeId, ""), c.Amount)).ToList();
            if (r.CommissionAmount != 0m)
            {
                // A non-zero commission joins the charges as a synthetic COMMISSION entry before
                // the split.
                entries.Add(("COMMISSION", r.CommissionAmount));
            }
            // Each document is split on its own, and the results are summed through Add.
            total = total.Add(cfg.SplitBase(entries));
        }

        return total;
    }
}
