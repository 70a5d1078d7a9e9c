/*
 * Loads a full document graph for editing, records and clears dheri marks on document lines, finds
 * posted purchases from one party whose bill reference matches after normalisation, and resolves
 * system account tags to ids. Each public method opens its own short-lived context from _factory
 * and disposes it before returning. Marks are keyed by source line id, and GetMarkedDheriIdsAsync
 * returns the set of those ids.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>Loads a document (with lines + taxes) for editing.</summary>
    public async Task<Document> GetAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // AsNoTracking means the returned graph is not tracked by any context. SingleAsync throws
        // when no document has this id. Each repeated Include(d => d.Lines) adds another branch
        // below the same lines collection.
        return await db.Documents.AsNoTracking()
            .Include(d => d.Lines).ThenInclude(l => l.Item).ThenInclude(i => i!.Unit)
            .Include(d => d.Lines).ThenInclude(l => l.FarmerParty)
            .Include(d => d.Lines).ThenInclude(l => l.BuyerParty)
            .Include(d => d.Lines).ThenInclude(l => l.ChargeRules)
            .Include(d => d.Charges).ThenInclude(c => c.ChargeType)
            .Include(d => d.Taxes)
            .Include(d => d.JournalLines).ThenInclude(j => j.Account)
            .Include(d => d.LedgerEntries).ThenInclude(e => e.Account)
            .Include(d => d.Party).ThenInclude(p => p!.Account).ThenInclude(a => a!.AccountGroup)
            .Include(d => d.PartyDetail)
            .SingleAsync(d => d.Id == id);
    }

    /// <summary>Records a received mark on the given pending document lines, updating
    /// marks that already exist. Returns how many of the lines exist.</summary>
    public async Task<int> MarkDherisAsync(
        IEnumerable<long> sourceLineIds, DateOnly markedOn, string? remark)
    {
        // Duplicate ids are dropped so that no line is marked twice. An empty input returns 0
        // without opening a context.
        var ids = sourceLineIds.Distinct().ToList();
        if (ids.Count == 0) return 0;
        await using var db = await _factory.CreateDbContextAsync();
        var live = await db.DocumentLines.Where(l => ids.Contains(l.Id)).Select(l => l.Id).ToListAsync();
        var existing = await db.DheriMarks.Where(m => ids.Contains(m.SourceLineId)).ToListAsync();
        foreach (var e in existing)
        {
            e.MarkedOn = markedOn;
            e.Remark = remark;
        }

        // Except leaves out lines that already have a mark, so each line ends up with at most one.
        foreach (var dr in live.Except(existing.Select(m => m.SourceLineId)))
            db.DheriMarks.Add(new DheriMark { SourceLineId = dr, MarkedOn = markedOn, Remark = remark });

        await db.SaveChangesAsync();
        // The count is of existing lines, not of marks added or changed.
        return live.Count;
    }

    /// <summary>Removes marks, putting those pending lines back in the list.</summary>
    public async Task<int> UnmarkDherisAsync(IEnumerable<long> sourceLineIds)
    {
        var ids = sourceLineIds.Distinct().ToList();
        if (ids.Count == 0) return 0;
        await using var db = await _factory.CreateDbContextAsync();
        var marks = await db.DheriMarks.Where(m => ids.Contains(m.SourceLineId)).ToListAsync();
        // Returns the number of marks removed and skips SaveChangesAsync when there are none.
        if (marks.Count == 0) return 0;
        db.DheriMarks.RemoveRange(marks);
        await db.SaveChangesAsync();
        return marks.Count;
    }

    /// <summary>All marked source-line ids.</summary>
    public async Task<HashSet<long>> GetMarkedDheriIdsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var ids = await db.DheriMarks.AsNoTracking().Select(m => m.SourceLineId).ToListAsync();
        // Repeated source line ids collapse in the set.
        return ids.ToHashSet();
    }

    // Document types that carry a purchase reference number.
    static readonly string[] PurchaseRefDocTypes =
    {
        "PURCHASE_BILL",
        "PURCHASE_MULTITAX",
        "PURCHASE_BILL_GST",
        "PURCHASE_MEMO",
        "PURCHASE_VOUCHER",
        "FORM_I_CR",
    };

    /// <summary>
    /// Keeps only letters and digits, upper-cased with invariant culture, and null becomes empty.
    /// For example, "ab-12/c" becomes "AB12C".
    /// </summary>
    static string NormaliseRef(string s) =>
        new(((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)).ToArray());

    /// <summary>Live purchases of this party whose bill number (PiNo) matches the reference once
    /// case and punctuation are ignored, oldest first; the document being edited does not count.</summary>
    public async Task<List<DuplicateRefDoc>> FindPurchasesWithSameRefAsync(long partyId, string reference, long? excludeDocId = null)
    {
        var key = NormaliseRef(reference);
        // A reference with no letters or digits matches nothing.
        if (key.Length == 0) return [];
        await using var db = await _factory.CreateDbContextAsync();
        // Party, status, document type and the excluded id are filtered in the database. The rows
        // are ordered by date and then id, so documents dated the same day keep a stable order.
        var rows = await db.Documents.AsNoTracking()
            .Where(d => d.PartyId == partyId && d.Status == DocumentStatus.Posted && d.PiNo != null
                        && PurchaseRefDocTypes.Contains(d.DocTypeCode)
                        && (excludeDocId == null || d.Id != excludeDocId))
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id)
            .Select(d => new DuplicateRefDoc(d.Id, d.DocTypeCode, d.DocNo, d.DocDate, d.GrandTotal, d.TotalBags, d.PiNo))
            .ToListAsync();
        // The comparison runs here, as NormaliseRef cannot be translated to SQL.
        return rows.Where(r => NormaliseRef(r.PiNo!) == key).ToList();
    }

    public readonly partial record struct InterestTransferLine(
        long AccountId,
        string PartyName,
        decimal Interest,
        bool PartyDebit,
        decimal Tds,
        decimal Rate,
        decimal TdsRate,
        decimal OpeningRate = 0m,
        bool HasOpening = false);

    /// <summary>
    /// Maps a system tag to an account id through one context, caching each id it finds. An unknown
    /// tag throws and is not cached, so a later call queries the database again.
    /// </summary>
    sealed class DbAccountResolver : ISystemAccountResolver
    {
        readonly BrineZoDbContext _db;
        readonly Dictionary<string, long> _cache = [];

        public DbAccountResolver(BrineZoDbContext db) => _db = db;

        public long Resolve(string systemTag)
        {
            if (_cache.TryGetValue(systemTag, out var id)) return id;
            var account = _db.Accounts.FirstOrDefault(a => a.SystemTag == systemTag)
                          ?? throw new InvalidOperationException(
                              $"System account '{systemTag}' is not seeded.");
            // The assignment stores the id in the cache and also supplies the return value.
            return _cache[systemTag] = account.Id;
        }
    }
}
