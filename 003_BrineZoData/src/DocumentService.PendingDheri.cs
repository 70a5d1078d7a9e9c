/*
 * Lists posted intake lines dated on or before a cutoff that no posted document line and no dheri
 * mark has claimed yet. One context per call collects the claimed source line ids into a set, then
 * loads posted FORM_I_CR lines and posted FORM_J lines that have no buyer, maps both to
 * PendingDheri, drops claimed ids and sorts the merged result.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>
    /// excludeDocId only narrows which document lines count as billing a source, so lines claimed
    /// only by that document still show as pending; uptoDate is inclusive.
    /// </summary>
    public async Task<List<PendingDheri>> GetPendingDheriAsync(long? excludeDocId, DateOnly uptoDate)
    {
        // The context is disposed when the method returns, and every query is no-tracking, so the
        // returned rows are detached.
        await using var db = await _factory.CreateDbContextAsync();

        // Finalized documents me already-billed source lines aur dheri marks — pending me nahi dikhne chahiye.
        var billedQ = db.DocumentLines.AsNoTracking()
            .Where(l => l.SourceLineId != null &&
                        l.Document.Status == DocumentStatus.Posted &&
                        (excludeDocId == null || l.Document.Id != excludeDocId.Value))
            .Select(x => x.SourceLineId!.Value)
            .Distinct()
            .ToListAsync();

        // A set gives constant-time lookups in the final filter and absorbs repeated ids.
        var billedSet = (await billedQ).ToHashSet();

        // Every dheri mark hides its line, whatever excludeDocId is.
        foreach (var id in await db.DheriMarks.AsNoTracking().Select(m => m.SourceLineId).ToListAsync())
            billedSet.Add(id);

        // FORM_I_CR rows take the farmer name from the document party, or an empty string if it
        // has none, and carry the document's PiNo as SourcePiNo.
        var piRows = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item)
            .Include(l => l.Document).ThenInclude(d => d.Party)
            .Where(l => l.Document.DocTypeCode == "FORM_I_CR" && l.Document.Status == DocumentStatus.Posted)
            .Where(l => l.Document.DocDate <= uptoDate)
            .OrderBy(l => l.Document.DocDate).ThenBy(l => l.Document.Id).ThenBy(l => l.LineNo)
            .Select(l => new PendingDheri
            {
                SourceLineId = l.Id,
                FormJNo = l.Document.DocNo,
                FormJDate = l.Document.DocDate,
                FarmerName = l.Document.Party != null ? l.Document.Party.Name : "",
                ItemId = l.ItemId,
                ItemName = l.Item.Name,
                Bags = l.Bags,
                PackQty = l.PackQty,
                ExtraQty = l.ExtraQty,
                Qty = l.Qty,
                Rate = l.Rate,
                Amount = l.Amount,
                CouponNo = l.CouponNo,
                SourcePiNo = l.Document.PiNo,
                GatePassNo = l.GatePassNo,
            })
            .ToListAsync();

        // FORM_J lines with a buyer are skipped; the farmer name prefers the line's FarmerParty,
        // then the document party, then an empty string, and SourcePiNo is left unset.
        var jiRows = await db.DocumentLines.AsNoTracking()
            .Include(l => l.Item)
            .Include(l => l.FarmerParty)
            .Include(l => l.Document).ThenInclude(d => d.Party)
            .Where(l => l.Document.DocTypeCode == "FORM_J" && l.Document.Status == DocumentStatus.Posted)
            .Where(l => l.Document.DocDate <= uptoDate)
            .Where(l => l.BuyerPartyId == null)
            .OrderBy(l => l.Document.DocDate).ThenBy(l => l.Document.Id).ThenBy(l => l.LineNo)
            .Select(l => new PendingDheri
            {
                SourceLineId = l.Id,
                FormJNo = l.Document.DocNo,
                FormJDate = l.Document.DocDate,
                FarmerName = l.FarmerParty != null ? l.FarmerParty!.Name : (l.Document.Party != null ? l.Document.Party.Name : ""),
                ItemId = l.ItemId,
                ItemName = l.Item.Name,
                Bags = l.Bags,
                PackQty = l.PackQty,
                ExtraQty = l.ExtraQty,
                Qty = l.Qty,
                Rate = l.Rate,
                Amount = l.Amount,
                CouponNo = l.CouponNo,
                GatePassNo = l.GatePassNo,
            })
            .ToListAsync();

        return piRows.Concat(jiRows)
            .Where(r => !billedSet.Contains(r.SourceLineId))
            .OrderBy(r => r.FormJDate)
            .ThenBy(r => r.SourceLineId)
            .ToList();
    }
}
