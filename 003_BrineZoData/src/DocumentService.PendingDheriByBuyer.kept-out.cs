using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build: written against names this program's model does not have
// (Document.SellerPartyId/BuyerPartyId, DheriEval, a PendingDheri with DocId/TypeLabel/GrandTotal).
// The pending-dheri lists the Ui reads are GetPendingDheriForFarmerAsync (DocumentService.PendingDheriForFarmer.cs)
// and GetPendingDheriAsync (DocumentService.PendingDheri.cs).
public partial class DocumentService
{
    public async Task<List<PendingDheri>> GetPendingDheriAsync(long? excludeDocId, bool sameDateOnly, DateOnly uptoDate, long buyerPartyId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Pending means not posted. Zero-goods documents are dropped here and in the posted
        // listing, and uptoDate is inclusive.
        var q = db.Documents.AsNoTracking().Where(d => d.Status != StatusPosted && d.GoodsTotal != 0m && d.DocDate <= uptoDate);
        if (excludeDocId is not null) q = q.Where(d => d.Id != excludeDocId.Value);
        // When set, this narrows the inclusive range to exactly uptoDate.
        if (sameDateOnly) q = q.Where(d => d.DocDate == uptoDate);
        var rows = await q.OrderByDescending(d => d.DocDate).ThenByDescending(d => d.Id)
                          .Select(d => new { d.Id, d.DocTypeCode, d.DocNo, d.DocDate, d.PartyId, d.SellerPartyId, d.BuyerPartyId, d.GrandTotal })
                          .ToListAsync();
        // A doc is part of the buyer's pending pool only if its dheri (buyer's(Bill to)/Ship to or Consignee/Consignor,
        // resolved & inherited via reference chain) is the selected buyer.
        var postedIds = await db.Documents.AsNoTracking().Where(d => d.Status == StatusPosted).Select(d => d.Id).ToListAsync();
        // A HashSet gives constant-time membership checks for each row's evaluation.
        var processed = new HashSet<long>(postedIds);
        // Each remaining row's buyer is resolved by DheriEval.Buyer from its own party fields plus
        // the set of posted IDs. The row is kept only if the result equals buyerPartyId, so this
        // filter runs in memory after every candidate row is loaded.
        return rows.Where(d => DheriEval.Buyer(d.Id, d.PartyId, d.BuyerPartyId, d.SellerPartyId, processed) == buyerPartyId)
                   .Select(d => new PendingDheri
                   {
                       DocId = d.Id, DocTypeCode = d.DocTypeCode, TypeLabel = DocTypes.Get(d.DocTypeCode).Name,
                       DocNo = d.DocNo, DocDate = d.DocDate, GrandTotal = d.GrandTotal
                   }).ToList();
    }
}
