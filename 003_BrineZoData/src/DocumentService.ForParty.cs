/*
 * Lists one party's posted documents with a nonzero goods total, newest first, as list items.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    public async Task<List<DocumentListItem>> GetForPartyAsync(long partyId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Only six columns are fetched; equal DocDate values are ordered by descending Id.
        var rows = await db.Documents.AsNoTracking()
            .Where(d => d.PartyId == partyId && d.Status == DocumentStatus.Posted && d.GoodsTotal != 0m)
            .OrderByDescending(d => d.DocDate).ThenByDescending(d => d.Id)
            .Select(d => new { d.Id, d.DocTypeCode, d.DocNo, d.SubType, d.DocDate, d.GrandTotal })
            .ToListAsync();
        // Status is fixed to "Posted" because the query returns only posted rows; DocTypes.Get
        // runs in memory after loading.
        return rows.Select(d => new DocumentListItem
        {
            Id = d.Id, DocTypeCode = d.DocTypeCode, TypeLabel = DocTypes.Get(d.DocTypeCode).Name, DocNo = d.DocNo,
            SubType = d.SubType, DocDate = d.DocDate, GrandTotal = d.GrandTotal, Status = "Posted"
        }).ToList();
    }
}
