using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    private static async Task<TdsBase> ComputePriorExpenseTdsBaseAsync(BrineZoDbContext db, DateOnly upTo, long? partyId, long selfId, TdsConfig? cfg)
    {
        // Returns a zero base when withholding is off or no party is given. The base covers
        // earlier active expense documents of this party up to and including the date; on that
        // date only those saved before this one. selfId is left out so a document never counts
        // toward its own base.
        if (cfg is null || !cfg.Enabled || partyId is not { } pid) return TdsBase.Zero;
        var codes = DocTypes.All.Values.Where(c => c.SupportsExpenseTds).Select(c => c.Code).ToList();
        var grouped = await db.Documents.AsNoTracking()
            .Where(d => d.PartyId == pid && d.Status == 0
                        && codes.Contains(d.DocTypeCode) && d.DocDate <= upTo && d.Id != selfId
                        && (selfId == 0 || d.DocDate < upTo || d.Id < selfId))
            .Select(d => new { d.CommissionAmount, Charges = d.Charges.Select(c => new { c.ChargeTypeId, c.Amount }).ToList() })
            .ToListAsync();
        if (grouped.Count == 0) return TdsBase.Zero;
        var allCharges = await db.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Code);
        var sum = TdsBase.Zero;
        foreach (var g in grouped)
        {
            // Charges whose type id is missing from ChargeTypes keep the code "?" rather than
            // throwing. SplitBase decides how such lines count.
            var lines = g.Charges.Select(c => (Code: allCharges.GetValueOrDefault(c.ChargeTypeId, "?"), c.Amount)).ToList();
            // Commission is added as its own line only when it is nonzero, so it goes through the
            // same split as the charges.
            if (g.CommissionAmount != 0) lines.Add(("COMMISSION", g.CommissionAmount));
            sum = sum.Add(cfg.SplitBase(lines));
        }
        return sum;
    }

    public async Task<((long Id, string DocNo)? Interest, (long Id, string DocNo)? InterestTds)> FindInterestJournalsAsync(DateOnly date)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var found = await db.Documents.AsNoTracking()
            .Where(d => d.DocTypeCode == "JOURNAL" && d.DocDate == date && d.Status == 0
                        && d.Narration != null
                        && (d.Narration == InterestNarration || d.Narration == InterestTdsNarration))
            .Select(d => new { d.Id, d.DocNo, d.Narration })
            .ToListAsync();
        // If several journals share one narration that day, the first one returned is used. Either
        // side is null when no journal with that narration exists.
        return (find(InterestNarration), find(InterestTdsNarration));
        (long Id, string DocNo)? find(string narration)
        {
            var r = found.FirstOrDefault(d => d.Narration == narration);
            return r is null ? ((long, string)?)null : (r.Id, r.DocNo);
        }
    }
}
