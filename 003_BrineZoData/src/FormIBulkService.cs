using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Form-I Dr bulk entry. An operator picks a buyer lot and bills its still-unbilled dheris
/// onto a chosen series with a chosen doc date.
///
/// BuyerPartyId on a received (Purchase) line is the destination, so grouping Form-J lines
/// by it and building a Form-I "DR" per group gives one Form-I per buyer.
///
/// "Already billed" is identified by SourceLineId, not by walking the Form-J side.
/// </summary>
public class FormIBulkService
{
    private readonly IDbContextFactory<BrineZoDbContext> _factory;
    private readonly DocumentService _documents;

    public FormIBulkService(IDbContextFactory<BrineZoDbContext> factory, DocumentService documents)
    {
        (_factory, _documents) = (factory, documents);
    }

    /// <summary>
    /// Groups every row for <paramref name="day"/> by its destination (buyer), dropping the
    /// ones already transferred. Buyers ordered by name for a stable, scannable pick order.
    /// Only rows with a Buyer can be billed onto a Form-I Dr, so the rest are skipped here.
    /// </summary>
    public async Task<List<FormJBuyerLot>> GetBuyerLotsAsync(DateOnly day, bool includeEarlier = false)
    {
        // Rows are picked by the date of their Form-J document. includeEarlier drops the
        // lower bound so every Form-J dated on or before the day is included.
        await using var db = await _factory.CreateDbContextAsync();
        // The billed set is read before the line query and applied in memory afterwards, not
        // inside the SQL.
        var billed = await BilledSourceLinesAsync(db);

        var raw = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item)
            .Include(l => l.FarmerParty)
            .Include(l => l.BuyerParty)
            .Join(db.Documents.Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.DocTypeCode == "FORM_J"
                     && x.d.Status == DocumentStatus.Posted
                     && x.l.BuyerPartyId != null
                     && (includeEarlier ? x.d.DocDate <= day : x.d.DocDate == day))
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo)
            .Select(x => new
            {
                BuyerId = x.l.BuyerPartyId!.Value,
                BuyerName = x.l.BuyerParty!.Name,
                Dheri = new PendingDheri
                {
                    SourceLineId = x.l.Id,
                    // FormJNo/Date name the owning Form-J
                    FormJNo = x.d.DocNo,
                    FormJDate = x.d.DocDate,
                    FarmerName = x.l.FarmerParty != null ? x.l.FarmerParty.Name
                               : x.d.Party != null ? x.d.Party.Name : "",
                    ItemId = x.l.ItemId,
                    ItemName = x.l.Item!.Name,
                    Bags = x.l.Bags,
                    PackQty = x.l.PackQty,
                    ExtraQty = x.l.ExtraQty,
                    Qty = x.l.Qty,
                    Rate = x.l.Rate,
                    Amount = x.l.Amount,
                }
            })
            .ToListAsync();

        // GroupBy keeps source order, so each lot's dheris stay in Form-J date, document and line
        // order from the query.
        return raw.Where(r => !billed.Contains(r.Dheri.SourceLineId))
            .GroupBy(r => new { r.BuyerId, r.BuyerName })
            .Select(g => new FormJBuyerLot
            {
                BuyerPartyId = g.Key.BuyerId,
                BuyerName = g.Key.BuyerName,
                Dheris = g.Select(r => r.Dheri).ToList(),
            })
            .OrderBy(l => l.BuyerName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<List<BulkFormIOutcome>> GenerateAsync(BulkFormIRequest request)
    {
        var outcomes = new List<BulkFormIOutcome>();
        HashSet<long> billed;
        // The set is read once per call and the context is closed before any saves, so each save
        // uses its own context.
        await using (var db = await _factory.CreateDbContextAsync())
            billed = await BilledSourceLinesAsync(db);

        foreach (var lot in request.Lots)
        {
            // The check is repeated because lots may be stale, and one line may appear in two lots
            // of the same request.
            var fresh = lot.Dheris.Where(d => !billed.Contains(d.SourceLineId)).ToList();
            var outcome = new BulkFormIOutcome { BuyerPartyId = lot.BuyerPartyId, BuyerName = lot.BuyerName, Dheris = fresh.Count };
            // No document is created for an empty lot; the outcome carries only the error.
            if (fresh.Count == 0) { outcome.Error = "Every dheri is already on another Form-I - nothing left to bill."; outcomes.Add(outcome); continue; }
            try
            {
                // Only the fresh lines are billed, not the lot's full list.
                var id = await _documents.SaveNewAsync(BuildInput(lot, request, fresh));
                // DocNo and GrandTotal are read back because SaveNewAsync returns only the id.
                await using var db = await _factory.CreateDbContextAsync();
                var d = await db.Documents.AsNoTracking().Where(d => d.Id == id)
                    .Select(d => new { d.DocNo, d.GrandTotal }).SingleAsync();
                outcome.DocumentId = id; outcome.DocNo = d.DocNo; outcome.GrandTotal = d.GrandTotal;
                // Lines are recorded only after a successful save, so a later lot holding the same
                // line skips it, while lines from a failed lot stay billable.
                foreach (var r in fresh) billed.Add(r.SourceLineId);
            }
            catch (Exception ex) { outcome.Error = ex.Message; }
            outcomes.Add(outcome);
        }
        return outcomes;
    }

    /// <summary>
    /// The rows you'd be double-billing, in one round-trip: every SourceLineId already on a
    /// posted document, unioned with every recorded DheriMark so a dheri allocated off by hand
    /// isn't offered in the pick list either.
    ///
    /// Rows link back via SourceLineId: the received row this detail line was transferred
    /// from, rather than the detail line's own id.
    /// </summary>
    private static async Task<HashSet<long>> BilledSourceLinesAsync(BrineZoDbContext db)
    {
        // Only lines on Posted documents count as billed, so lines on documents in any other
        // status stay offered. Distinct runs in SQL before the set is built.
        var billed = (await db.DocumentLines.AsNoTracking()
            .Where(l => l.SourceLineId != null
                     && db.Documents.Any(d => d.Id == l.DocumentId && d.Status == DocumentStatus.Posted))
            .Select(l => l.SourceLineId!.Value).Distinct().ToListAsync()).ToHashSet();
        // Marked dheris are excluded the same way as billed ones, even with no document pointing
        // at them.
        billed.UnionWith(await db.DheriMarks.AsNoTracking().Select(m => m.SourceLineId).ToListAsync());
        return billed;
    }

    /// <summary>
    /// With dheris null, every dheri in the lot is billed. GST 18 splits into 9 and 9; 5 splits
    /// into 2.5 and 2.5.
    /// </summary>
    public static DocumentInput BuildInput(FormJBuyerLot lot, BulkFormIRequest request, IEnumerable<PendingDheri>? dheris = null)
        => new()
        {
            DocTypeCode = "FORM_I_DR",
            SubType = "DR",
            DocDate = request.DocDate,
            PartyId = lot.BuyerPartyId,
            SeriesCode = request.SeriesCode,
            DocGst = request.GstPercent > 0 ? new DocGstRates(request.GstPercent / 2, request.GstPercent / 2, request.GstPercent) : null,
            Lines = (dheris ?? lot.Dheris).Select(d => new DocLineDto
            {
                ItemId = d.ItemId, Bags = d.Bags, PackQty = d.PackQty, ExtraQty = d.ExtraQty,
                Qty = d.Qty, Rate = d.Rate, SourceLineId = d.SourceLineId,
            }).ToList(),
            Charges = request.Charges.Select(c => new DocChargeDto
            {
                ChargeTypeId = c.ChargeTypeId, Rate = c.Rate, FixedAmount = c.FixedAmount, CalcBasis = c.CalcBasis,
            }).ToList(),
        };

    /// <summary>
    /// Pure doc-number increment preserving zero padding ("0000000009" -> "0000000010"), for
    /// the "continue after this one" UX. A number that outgrows the pad width simply gets
    /// longer (9999 -> 10000).
    /// </summary>
    public static string NumberAfter(string docNo, int steps)
    {
        // A zero or negative step, or a null or empty number, returns the input unchanged.
        if (steps <= 0 || string.IsNullOrEmpty(docNo)) return docNo;
        int end = docNo.Length; int digStart = end;
        while (digStart > 0 && char.IsAsciiDigit(docNo[digStart - 1])) digStart--;
        // Numbers without trailing digits, or with digits too long for a long, are returned
        // unchanged.
        if (digStart == end || !long.TryParse(docNo[digStart..], out var n)) return docNo;
        int width = end - digStart;
        var next = (n + steps).ToString();
        // "BAT0099" plus 1 gives prefix "BAT", width 4, 99 to "100", padded to "BAT0100". A longer
        // result is never truncated.
        return docNo[..digStart] + (next.Length < width ? next.PadLeft(width, '0') : next);
    }
}

public class BulkFormIRequest
{
    public required List<FormJBuyerLot> Lots { get; set; }
    public DateOnly DocDate { get; set; }
    public string SeriesCode { get; set; } = "BAT";
    /// <summary>Total GST % (split 50/50 CGST/SGST) applied to every generated Form-I. 0 = no tax.</summary>
    public decimal GstPercent { get; set; }
    public List<DocChargeDto> Charges { get; set; } = new();
}

public class BulkFormIOutcome
{
    public long BuyerPartyId { get; set; }
    public string BuyerName { get; set; } = null!;
    /// <summary>
    /// Counts only the fresh lines, not every line in the lot.
    /// </summary>
    public int Dheris { get; set; }
    public long DocumentId { get; set; }
    public string? DocNo { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// A lot counts as saved exactly when no error was recorded, so an empty error string still
    /// counts as a failure.
    /// </summary>
    public bool Saved => Error is null;
}
