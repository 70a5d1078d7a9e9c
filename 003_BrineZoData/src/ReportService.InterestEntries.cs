/*
 * Builds interest-report entries by filtering ledger rows with a caller-supplied predicate and
 * date bounds, then attaching document metadata fetched in a second query. The two result sets are
 * merged in memory, one entry per ledger row.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    // ---------- Interest report ----------

    public static async Task<List<InterestEntry>> ComputeInterestAsync(
        BrineZoDbContext db,
        Expression<Func<LedgerEntry, bool>> match,
        DateOnly to, DateOnly? from = null,
        bool includeOpeningEntries = true)
    {
        // Fetch raw transaction rows
        IQueryable<LedgerEntry> q = db.LedgerEntries.AsNoTracking().Where(match);
        // The upper date bound is inclusive.
        q = q.Where(e => e.EntryDate <= to);
        // The lower bound is inclusive when given; null leaves the range open-ended.
        if (from is not null) q = q.Where(e => e.EntryDate >= from.Value);
        if (!includeOpeningEntries) q = q.Where(e => !e.IsOpening);

        // Only the columns the entry needs are fetched.
        var rows = await q.Select(e => new
        {
            e.Debit,
            e.Credit,
            e.EntryDate,
            e.DocumentId,
            e.EntryNo,
            e.IsOpening
        }).ToListAsync();

        // Preload document metadata keyed by id
        var docIds = rows.Select(r => r.DocumentId).Distinct().ToList();
        // Loads only the documents that the fetched rows reference, keyed by id for lookup.
        var docMap = (await db.Documents.AsNoTracking()
            .Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.DueDate, d.DocNo, d.DocTypeCode })
            .ToListAsync())
            .ToDictionary(d => d.Id, d => (d.DueDate, d.DocNo, d.DocTypeCode));

        // Build in memory — preserving the same order as the LINQ query
        return rows.Select(r =>
        {
            // If no document matches, doc stays a default tuple, so DocTypeCode is null and the
            // entry counts as opening.
            docMap.TryGetValue(r.DocumentId, out var doc);
            // GroupId reuses the document id, so entries from one document share a group.
            return new InterestEntry
            {
                IsOpening   = r.IsOpening || doc.DocTypeCode == null,
                Debit       = r.Debit,
                Credit      = r.Credit,
                EntryDate   = r.EntryDate,
                DocId       = r.DocumentId,
                DocTypeCode = doc.DocTypeCode,
                DocNo       = doc.DocNo,
                DueDate     = doc.DueDate,
                EntryNo     = r.EntryNo,
                GroupId     = r.DocumentId,
            };
        }).ToList();
    }
}
