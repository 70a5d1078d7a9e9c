using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Data;

/// <summary>
/// The FY "opening" documents (OPENING_BALANCE and OPENING_STOCK), the
/// single-dated Cash Book / Journal Book, plus cancel and delete.
/// </summary>
public partial class DocumentService
{
    public async Task RepostOpeningDocumentsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The stock-aware tags only exist once the backfill has run. Before
        // that, leave the opening documents alone.
        if (!await db.Accounts.AnyAsync(a => a.SystemTag == "OPENING_STOCK")) return;

        var docs = await db.Documents
            .Include(d => d.Lines).Include(d => d.JournalLines)
            .Include(d => d.LedgerEntries).Include(d => d.StockMoves)
            .Where(d => d.Status == DocumentStatus.Posted && (d.DocTypeCode == "OPENING_STOCK"
                     || d.DocTypeCode == "OPENING_BALANCE"))
            .ToListAsync();
        if (docs.Count == 0) return;

        // Only repost while some OPENING_STOCK document has never posted; once
        // every one of them carries ledger entries there is nothing to rebuild.
        var oldStock = docs.Where(d => d.DocTypeCode == "OPENING_STOCK").ToList();
        if (oldStock.Count == 0) return;
        // The opening documents are reposted as a group only when at least one OPENING_STOCK
        // document has no ledger entries. For example, with two stock openings where one has
        // entries and one has none, every opening document of both types is rebuilt.
        if (oldStock.All(d => d.LedgerEntries.Count > 0)) return;

        await using var tx = await db.Database.BeginTransactionAsync();
        var resolver = new DbAccountResolver(db);
        foreach (var doc in docs)
        {
            var cfg = DocTypes.Get(doc.DocTypeCode);
            // Old postings are cleared before BuildPostings runs, so a rerun replaces the entries
            // instead of doubling them.
            doc.LedgerEntries.Clear();
            doc.StockMoves.Clear();
            var (ledger, stock) = PostingEngine.BuildPostings(cfg, doc, null, resolver);
            doc.LedgerEntries.AddRange(ledger);
            doc.StockMoves.AddRange(stock);
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    private async Task<long> UpsertOpeningAsync(string docTypeCode, DocumentInput input)
    {
        var cfg = DocTypes.Get(docTypeCode);
        input.DocTypeCode = cfg.Code;

        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // SingleAsync throws unless exactly one fiscal year is active. Every path in this file
        // that reads the active year depends on that.
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        // An opening document is always dated on the active FY's start date, whatever date the
        // caller sent in.
        input.DocDate = fy.StartDate;

        // Collapse any accumulation prior versions left -- one opening per FY.
        var existing = await db.Documents
            .Include(d => d.Lines).Include(d => d.Charges).Include(d => d.Taxes)
            .Include(d => d.JournalLines).Include(d => d.LedgerEntries)
            .Include(d => d.StockMoves)
            .Where(d => d.FiscalYearId == fy.Id && d.DocTypeCode == cfg.Code)
            .OrderBy(d => d.Id)
            .ToListAsync();
        var doc    = existing.FirstOrDefault();
        // Only the lowest-Id document is kept and reused. Every later duplicate for the same FY
        // and type is removed in this same transaction, so the FY ends up with exactly one opening
        // of this type.
        foreach (var extra in existing.Skip(1)) db.Documents.Remove(extra);

        if (doc is null)
        {
            doc = new Document
            {
                DocTypeCode    = cfg.Code,
                FiscalYearId   = fy.Id,
                SeriesCode     = cfg.SeriesCode,
                DocNo          = $"{cfg.SeriesCode}-{fy.Code}",
                DocSeqNumber   = 0,
                CreatedAt      = DateTime.UtcNow,
            };
            db.Documents.Add(doc);
        }
        else
        {
            // Every child collection is emptied so that SaveDocumentAsync rebuilds the document from
            // the input alone. Nothing left over from the previous version is merged in.
            doc.Lines.Clear();
            doc.Charges.Clear();
            doc.Taxes.Clear();
            doc.JournalLines.Clear();
            doc.LedgerEntries.Clear();
            doc.StockMoves.Clear();
            // An opening cancelled from the list is posted again by entering it anew.
            doc.Status = DocumentStatus.Posted;
        }

        await SaveDocumentAsync(db, cfg, doc, input);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return doc.Id;
    }

    // ----- Cash Book / Journal Book -----------------------------------------
    //
    // These two documents are single-dated collections: every entry belongs to
    // one calendar day, and the document carries that day's number. So the date
    // is not a plain property to edit -- the number is derived from it -- and
    // moving an entry onto a day that already has a book of its own is refused.

    public Task DeleteCashBookForDateAsync(DateOnly date) => DeleteDayDocAsync("CASH_BOOK", date);
    public Task DeleteJournalBookForDateAsync(DateOnly date) => DeleteDayDocAsync("JOURNAL_BOOK", date);

    private async Task DeleteDayDocAsync(string docTypeCode, DateOnly date)
    {
        EntryGate.Check();
        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        var doc = await db.Documents.Include(d => d.JournalLines).Include(d => d.LedgerEntries)
                    .SingleOrDefaultAsync(d => d.FiscalYearId == fy.Id && d.DocTypeCode == docTypeCode
                                            && d.DocDate == date);
        // A missing book is not an error here, so deleting an empty day twice is harmless. The
        // change-date path throws in the same situation.
        if (doc is null) return;                 // nothing to delete
        db.Documents.Remove(doc);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Moving a book's date moves its number and every ledger entry's date
    /// with it, so the ledger stays in step with the document.
    ///
    /// The target date must not already hold a book of the same kind: this
    /// does not merge, because the two books carry their own entries and
    /// silently interleaving them would be no record at all.
    /// </summary>
    public Task ChangeCashBookDateAsync(DateOnly from, DateOnly to)
        => ChangeDayDocDateAsync("CASH_BOOK", from, to, "Cash Book");

    public Task ChangeJournalBookDateAsync(DateOnly from, DateOnly to)
        => ChangeDayDocDateAsync("JOURNAL_BOOK", from, to, "Journal Book");

    private async Task ChangeDayDocDateAsync(string docTypeCode, DateOnly from, DateOnly to, string label)
    {
        // Moving a book onto its own date is a no-op. Returning here skips the gate, the
        // validation and the "target already has a book" check, which would otherwise refuse the
        // move because the book itself sits on that date.
        if (from == to) return;
        EntryGate.Check(to);
        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);

        // The new date is validated against the active FY, so a book cannot be moved outside that
        // year.
        ValidateDate(to, fy);

        var doc = await db.Documents
            .Include(d => d.LedgerEntries)
            .SingleOrDefaultAsync(d => d.FiscalYearId == fy.Id && d.DocTypeCode == docTypeCode
                                    && d.DocDate == from);
        if (doc is null)
            throw new InvalidOperationException($"No {label} entries on {from:dd/MM/yyyy}.");

        // This is checked inside the same transaction as the move, so two books of one kind never
        // share a date in the active FY.
        if (await db.Documents.AnyAsync(d => d.FiscalYearId == fy.Id && d.DocTypeCode == docTypeCode
                                          && d.DocDate == to))
            throw new InvalidOperationException(
                $"{to:dd/MM/yyyy} already has {label} entries - delete them first or pick another date.");

        // DocNo for these two is the date itself in dd-MM-yyyy, so it is kept
        // in step with the new date.
        doc.DocDate = to;
        doc.DocNo = to.ToString("dd-MM-yyyy");
        doc.UpdatedAt = DateTime.UtcNow;
        // Ledger entry dates follow the document date. Without this loop the ledger would still
        // report the entries on the old day.
        foreach (var l in doc.LedgerEntries) l.EntryDate = to;

        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    public async Task<Document?> GetCashBookForDateAsync(DateOnly date)
        => await GetDayDocAsync("CASH_BOOK", date);

    public async Task<Document?> GetJournalBookForDateAsync(DateOnly date)
        => await GetDayDocAsync("JOURNAL_BOOK", date);

    private async Task<Document?> GetDayDocAsync(string docTypeCode, DateOnly date)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        // The result is read with AsNoTracking on a context that is disposed on return. Edits made
        // to the returned document are not saved by this service.
        return await db.Documents.AsNoTracking()
            .Include(d => d.JournalLines).ThenInclude(j => j.Account)
            .SingleOrDefaultAsync(d => d.FiscalYearId == fy.Id && d.DocTypeCode == docTypeCode
                                    && d.DocDate == date);
    }

    // ----- core lifecycle ---------------------------------------------------

    /// <summary>Cancel: status=Canceled, ledger entries removed. The voucher number stays consumed.</summary>
    public async Task CancelAsync(long documentId, string reason)
    {
        EntryGate.Check();
        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var doc = await LoadFullAsync(db, documentId);
        // The FORM_J date is captured before the document is changed or removed. The cash sync
        // runs after commit and needs the date, and it cannot be read from the document once it
        // has been removed.
        var formJDate = doc.DocTypeCode == "FORM_J" ? doc.DocDate : (DateOnly?)null;
        // A bill with a bilty takes the freight vouchers its bilty posted out of the ledger too.
        var biltyBillNo = await db.Bilties.AnyAsync(b => b.DocumentId == documentId) ? doc.DocNo : null;

        doc.Status        = DocumentStatus.Cancelled;
        doc.CancelReason  = reason;
        doc.UpdatedAt     = DateTime.UtcNow;
        doc.LedgerEntries.Clear();
        doc.StockMoves.Clear();

        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // The cash sync runs only after this transaction has committed. If the sync fails, the
        // cancel stays committed.
        if (formJDate.HasValue)
            await RegenerateFormJCashBookAsync(documentId, formJDate.Value);
        if (biltyBillNo is not null) await DeleteBiltyFreightVouchersAsync(biltyBillNo);
    }

    public async Task DeleteAsync(long documentId)
    {
        EntryGate.Check();
        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var doc = await LoadFullAsync(db, documentId);
        var formJDate = doc.DocTypeCode == "FORM_J" ? doc.DocDate : (DateOnly?)null;
        // A bill with a bilty takes the freight vouchers its bilty posted along with it.
        var biltyBillNo = await db.Bilties.AnyAsync(b => b.DocumentId == documentId) ? doc.DocNo : null;
        db.Documents.Remove(doc);  // cascade removes children
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        if (formJDate.HasValue)
            await RegenerateFormJCashBookAsync(documentId, formJDate.Value);
        if (biltyBillNo is not null) await DeleteBiltyFreightVouchersAsync(biltyBillNo);
    }

    /// <summary>
    /// Owns the party address block's row.
    ///
    /// Blank canonicalises to NO row at all: a party detail with nothing in it
    /// clears the document's row instead of storing an empty one.
    /// </summary>
    private static void ApplyPartyDetail(Document doc, DocumentInput input)
    {
        var src = input.PartyDetail;
        // A party detail that is null counts as blank, and so does one whose HasAnything is false.
        // Both lead to the row being dropped.
        var d   = src is { HasAnything: true } ? src : null;
        if (d is null) { doc.PartyDetail = null; return; }

        // The existing row is updated in place when there is one, and a new row is created only
        // when none exists. DocumentId is set from doc.Id, which is 0 for a document that has not
        // been saved yet.
        var p = doc.PartyDetail ??= new PartyDetail();
        p.DocumentId         = doc.Id;
        p.BillToName         = Txt(d.BillToName);
        p.BillToAddressType  = Txt(d.BillToAddressType);
        p.BillToMailingName  = Txt(d.BillToMailingName);
        p.BillToAddress      = Txt(d.BillToAddress);
        p.BillToState        = Txt(d.BillToState);
        p.BillToStateCode    = Txt(d.BillToStateCode);
        p.BillToCountry      = Txt(d.BillToCountry);
        p.BillToPincode      = Txt(d.BillToPincode);
        p.BillToGstRegType   = Txt(d.BillToGstRegType);
        p.BillToGstin        = Txt(d.BillToGstin);
        p.ShipToName         = Txt(d.ShipToName);
        p.ShipToAddressType  = Txt(d.ShipToAddressType);
        p.ShipToMailingName  = Txt(d.ShipToMailingName);
        p.ShipToAddress      = Txt(d.ShipToAddress);
        p.ShipToState        = Txt(d.ShipToState);
        p.ShipToStateCode    = Txt(d.ShipToStateCode);
        p.ShipToCountry      = Txt(d.ShipToCountry);
        p.ShipToPincode      = Txt(d.ShipToPincode);
        p.ShipToGstRegType   = Txt(d.ShipToGstRegType);
        p.ShipToGstin        = Txt(d.ShipToGstin);
        p.PlaceOfSupply      = Txt(d.PlaceOfSupply);
    }

    /// <summary>A party-detail field as stored: trimmed, never null.</summary>
    private static string Txt(string? value) => value?.Trim() ?? "";
}
