using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

// ── Multi-bill sales (Form J → Bill 1 / Bill 2) ──────────────────────

public sealed record PendingDheri
{
    /// <summary>
    /// This is the Form J line id. It is compared with DocumentLine.SourceLineId on other
    /// documents and with the dheri marks.
    /// </summary>
    public long SourceLineId { get; init; }
    public string FormJNo { get; init; } = null!;
    public DateOnly FormJDate { get; init; }
    /// <summary>
    /// The line's own farmer comes first, then the form's party. It is empty when neither is
    /// set.
    /// </summary>
    public string FarmerName { get; init; } = "";
    public long ItemId { get; init; }
    public string ItemName { get; init; } = null!;
    public decimal Bags { get; init; }
    public decimal PackQty { get; init; }
    public decimal ExtraQty { get; init; }
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal Amount { get; init; }
    /// <summary>Form I (Cr.) lines: the coupon, the purchase's PI number and the gate pass.</summary>
    public string? CouponNo { get; init; }
    public string? SourcePiNo { get; init; }
    public string? GatePassNo { get; init; }
}

/// <summary>Document save/update persistence.</summary>
public partial class DocumentService
{
    /// <summary>
    /// Form J lines that no active document links to yet and that carry no
    /// dheri mark, oldest first — the picker list for the Bill-1/Bill-2
    /// dheri sheets. Links held by excludeDocId do not count, so a re-sent
    /// pick can keep its own lines.
    ///
    /// sameDateOnly restricts to form dates equal to uptoDate; otherwise
    /// form dates up to uptoDate are returned.
    ///
    /// farmerPartyId selects whose dheris are listed:
    ///   0 = every farmer's.
    ///   &gt;0 = lines whose farmer (the line's own, else the form's party) is farmerPartyId.
    ///
    /// buyerPartyId selects which supplier a line serves:
    ///   0 = lines without a buyer (BuyerPartyId is null).
    ///   &gt;0 = lines with BuyerPartyId == buyerPartyId.
    /// </summary>
    public async Task<List<PendingDheri>> GetPendingDheriForFarmerAsync(
        long farmerPartyId,
        long? excludeDocId,
        bool sameDateOnly,
        DateOnly? uptoDate,
        long buyerPartyId = 0)
    {
        // Zero is the "no buyer" selector, so a buyerPartyId of 0 never matches a line whose
        // BuyerPartyId is 0.
        var self = buyerPartyId == 0;
        await using var db = await _factory.CreateDbContextAsync();

        // "Billed" = linked from an active document (other than the one
        // being edited) or carrying a dheri mark.
        var billedSet = (await db.DocumentLines.AsNoTracking()
            .Where(l => l.SourceLineId != null)
            .Join(db.Documents, l => l.DocumentId, d => d.Id,
                  (l, d) => new { l.SourceLineId, d.Status, d.Id })
            .Where(x => x.Status == DocumentStatus.Posted &&
                        (excludeDocId == null || x.Id != excludeDocId))
            .Select(x => x.SourceLineId.Value)
            .Distinct()
            .ToListAsync()).ToHashSet();
        // Marks count whatever the state of any document, so a marked line stays out even when no
        // active bill links it. UnionWith drops duplicates with the linked set.
        billedSet.UnionWith(await db.DheriMarks
            .AsNoTracking()
            .Select(m => m.SourceLineId)
            .ToListAsync());

        // Lines are fetched without the billed test and filtered in memory afterwards, so the set
        // of billed ids is never sent into the SQL query.
        var lines = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item)
            .Include(l => l.FarmerParty)
            .Join(db.Documents.Include(d => d.Party), l => l.DocumentId, d => d.Id,
                  (l, d) => new { l, d })
            .Where(x =>
                x.d.DocTypeCode == "FORM_J" &&
                x.d.Status == DocumentStatus.Posted &&
                (sameDateOnly
                    ? x.d.DocDate == uptoDate
                    : x.d.DocDate <= uptoDate) &&
                (farmerPartyId == 0 || (x.l.FarmerPartyId ?? x.d.PartyId) == farmerPartyId) &&
                (self
                    ? x.l.BuyerPartyId == null
                    : x.l.BuyerPartyId == buyerPartyId))
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id)
            .ThenBy(x => x.l.LineNo)
            .Select(x => new PendingDheri
            {
                SourceLineId = x.l.Id,
                FormJNo = x.d.DocNo,
                FormJDate = x.d.DocDate,
                FarmerName = x.l.FarmerParty != null
                    ? x.l.FarmerParty.Name
                    : x.d.Party != null ? x.d.Party.Name : "",
                ItemId = x.l.ItemId,
                ItemName = x.l.Item.Name,
                Bags = x.l.Bags,
                PackQty = x.l.PackQty,
                ExtraQty = x.l.ExtraQty,
                Qty = x.l.Qty,
                Rate = x.l.Rate,
                Amount = x.l.Amount
            })
            .ToListAsync();

        // Where keeps the database order (form date, then form id, then line number), so the
        // picker stays oldest first after the billed lines are removed.
        return lines
            .Where(p => !billedSet.Contains(p.SourceLineId))
            .ToList();
    }
}
