using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>Finds or creates the "Freight A/c" account (parent INDIRECT INCOMES / DIRECT INCOMES).</summary>
    private async Task<long> EnsureFreightAccountAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var norm = BrineZoDbContext.Norm("Freight A/c");
        // Matching is on the normalised name, so an existing account spelled differently but
        // normalising the same is reused.
        var acc = await db.Accounts.FirstOrDefaultAsync(a => a.NameNorm == norm);
        if (acc is null)
        {
            // Looks for INDIRECT INCOMES first, then DIRECT INCOMES, then takes any group;
            // FirstAsync throws if there are no groups at all.
            var group = await db.AccountGroups.FirstOrDefaultAsync(g => g.NameNorm == "INDIRECT INCOMES")
                        ?? await db.AccountGroups.FirstOrDefaultAsync(g => g.NameNorm == "DIRECT INCOMES")
                        ?? await db.AccountGroups.FirstAsync();
            acc = new Account { Name = "Freight A/c", Kind = "GENERAL", AccountGroupId = group.Id };
            db.Accounts.Add(acc);
            await db.SaveChangesAsync();
        }
        return acc.Id;
    }

    // ------------------------------------------------------------- save new

    /// <summary>Validates, numbers and saves a brand-new document. Returns the new document id.</summary>
    public async Task<long> SaveNewAsync(DocumentInput input)
    {
        EntryGate.Check(input.DocDate);
        var cfg = DocTypes.Get(input.DocTypeCode);

        await using var db = await _factory.CreateDbContextAsync();
        // Numbering, the duplicate check and the insert share one transaction, so a failure in
        // SaveDocumentAsync rolls back the sequence change as well.
        await using var tx = await db.Database.BeginTransactionAsync();

        // SingleAsync needs exactly one active fiscal year and throws if there are none or
        // several.
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        ValidateDate(input.DocDate, fy);

        var seq = await ResolveSeriesAsync(db, fy.Id, cfg, input.SeriesCode);
        // With no matching series a default one is created for this year, with prefix SeriesCode
        // plus "-", starting at 1.
        if (seq is null)
        {
            seq = new DocSequence
            {
                FiscalYearId = fy.Id,
                DocTypeCode = cfg.Code,
                SeriesCode = cfg.SeriesCode,
                Name = cfg.Name,
                IsDefault = true,
                Prefix = cfg.SeriesCode + "-",
                NextNumber = 1,
            };
            db.DocSequences.Add(seq);
        }

        // If the user changed the doc no., use it as typed; duplicates still rejected.
        string docNo;
        if (!string.IsNullOrWhiteSpace(input.OverrideDocNo))
        {
            docNo = input.OverrideDocNo!.Trim();
            // A typed number skips the sequence and leaves NextNumber alone; only an exact match
            // in the same year and type is rejected.
            var dupe = await db.Documents.AnyAsync(d =>
                d.FiscalYearId == fy.Id && d.DocTypeCode == cfg.Code && d.DocNo == docNo);
            if (dupe) throw new DuplicateDocNoException(cfg.Code, docNo);
        }
        else
        {
            // Auto: pick the first number (counting up from NextNumber) that doesn't already
            // exist — typed numbers can step over it.
            var head = await BuildNumberPrefixAsync(db, fy) + seq.Prefix;
            while (true)
            {
                var padded = head + (seq.Digits > 0 ? seq.NextNumber.ToString($"D{seq.Digits}") : seq.NextNumber.ToString());
                var plain = head + seq.NextNumber;   // legacy unpadded docs
                // The numbering loop matches both the padded and the unpadded form, so with Digits
                // 4 and NextNumber 7 it skips if either "…0007" or "…7" already exists in this
                // fiscal year and type.
                var taken = await db.Documents.AnyAsync(d => d.FiscalYearId == fy.Id
                    && d.DocTypeCode == cfg.Code && (d.DocNo == padded || d.DocNo == plain));
                if (!taken) { docNo = padded; break; }
                // This increment is kept on the tracked sequence, so the skipped numbers are saved
                // along with the document and are not probed again next time.
                seq.NextNumber++;
            }
        }

        var doc = new Document
        {
            DocTypeCode = cfg.Code,
            FiscalYearId = fy.Id,
            SeriesCode = seq.SeriesCode,
            DocNo = docNo,
            DocSeqNumber = seq.NextNumber,
            CreatedAt = DateTime.UtcNow,
        };
        // DocSeqNumber takes the number just used, and NextNumber moves past it only after that,
        // so the next auto number starts one higher.
        seq.NextNumber++;
        db.Documents.Add(doc);

        await SaveDocumentAsync(db, cfg, doc, input);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // A Form J also syncs its cash entry.
        if (cfg.Code == "FORM_J") await RegenerateFormJCashBookAsync(doc.Id, doc.DocDate);

        return doc.Id;
    }

    /// <summary>Replaces a draft's header, items and transactions (documents are correctable until locked).</summary>
    public async Task UpdateAsync(long documentId, DocumentInput input)
    {
        EntryGate.Check(input.DocDate);
        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var doc = await LoadFullAsync(db, documentId);
        if (doc.Status == DocumentStatus.Cancelled)
            throw new InvalidOperationException($"{doc.DocNo} is cancelled and cannot be edited.");
        if (doc.DocTypeCode != input.DocTypeCode)
            throw new InvalidOperationException("The type of a saved document cannot change; cancel and re-enter.");

        var cfg = DocTypes.Get(doc.DocTypeCode);
        // An edit stays in the document's own fiscal year, not the active one, so the new date
        // must fall inside that year.
        var fy = await db.FiscalYears.SingleAsync(f => f.Id == doc.FiscalYearId);
        ValidateDate(input.DocDate, fy);

        var oldDate = doc.DocDate;
        // The lines are rebuilt with new ids, so the bills and dheri marks that point at them are
        // carried to the new line in the same place (a Form J billed on a Form I stays billed).
        var oldLineIds = doc.Lines.OrderBy(l => l.LineNo).Select(l => l.Id).ToList();
        var marks = await db.DheriMarks.AsNoTracking().Where(m => oldLineIds.Contains(m.SourceLineId)).ToListAsync();
        // Every child collection is cleared before SaveDocumentAsync rebuilds them, so an edit
        // replaces the document's lines, taxes, journal, ledger and stock moves instead of adding
        // to them.
        doc.Lines.Clear();
        doc.Charges.Clear();
        doc.Taxes.Clear();
        doc.JournalLines.Clear();
        doc.LedgerEntries.Clear();
        doc.StockMoves.Clear();

        await SaveDocumentAsync(db, cfg, doc, input);
        // Saving through this path clears the unreviewed flag.
        doc.MobileUnreviewed = false;   // staff have reviewed it → trusted again
        await db.SaveChangesAsync();
        var newLineIds = doc.Lines.OrderBy(l => l.LineNo).Select(l => l.Id).ToList();
        for (var i = 0; i < Math.Min(oldLineIds.Count, newLineIds.Count); i++)
        {
            long from = oldLineIds[i], to = newLineIds[i];
            await db.DocumentLines.Where(l => l.SourceLineId == from).ExecuteUpdateAsync(u => u.SetProperty(l => l.SourceLineId, to));
            foreach (var m in marks.Where(m => m.SourceLineId == from))
                db.DheriMarks.Add(new DheriMark { SourceLineId = to, MarkedOn = m.MarkedOn, Remark = m.Remark, CreatedAt = m.CreatedAt });
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // If a Form J was edited, re-sync its cash entry (old + new date).
        if (cfg.Code == "FORM_J")
        {
            // When the date moves, the entry for the old date is only removed before the new date
            // is synced, so no stale cash line stays on the old day.
            if (oldDate != input.DocDate) await RegenerateFormJCashBookAsync(documentId, oldDate, removeOnly: true);
            await RegenerateFormJCashBookAsync(documentId, input.DocDate);
        }
        // A bill with a bilty re-posts its freight vouchers, so they follow the bill's party and date.
        if (await GetBiltyAsync(documentId) is { } bilty) await CreateFreightVoucherIfEnabledAsync(documentId, bilty);
    }

    private static bool SameTdsRows(System.Collections.Generic.List<DocumentTax> existing,
        System.Collections.Generic.List<TdsLine> computed)
    {
        // Rows are matched on Section, Amount and Rate, ignoring order; with duplicate rows in
        // computed, a single matching existing row satisfies them all, as long as the counts are
        // equal.
        if (existing.Count != computed.Count) return false;
        foreach (var c in computed)
            if (!existing.Any(e => e.Section == c.Section && e.Amount == c.Amount && e.Rate == c.Rate))
                return false;
        return true;
    }

    // ------------------------------------------------------- Book Entry (Cash / Journal)

    /// <summary>Saves (or replaces) the CASH BOOK entry of a date; one entry per date, numbered by the date.</summary>
    public Task<long> SaveCashBookAsync(DocumentInput input) => SaveDayDocAsync("CASH_BOOK", input);
    public Task<long> SaveJournalBookAsync(DocumentInput input) => SaveDayDocAsync("JOURNAL_BOOK", input);

    private async Task<long> SaveDayDocAsync(string docTypeCode, DocumentInput input)
    {
        EntryGate.Check(input.DocDate);
        var cfg = DocTypes.Get(docTypeCode);
        // The type is forced on the input so SaveDocumentAsync sees the day-book type whatever the
        // caller passed.
        input.DocTypeCode = cfg.Code;

        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        ValidateDate(input.DocDate, fy);

        // A day document is found by year, type and date; SingleOrDefault throws if two exist for
        // one date.
        var doc = await db.Documents
            .Include(d => d.Lines).Include(d => d.Charges).Include(d => d.Taxes)
            .Include(d => d.JournalLines).Include(d => d.LedgerEntries).Include(d => d.StockMoves)
            .SingleOrDefaultAsync(d => d.FiscalYearId == fy.Id && d.DocTypeCode == cfg.Code && d.DocDate == input.DocDate);
        if (doc is null)
        {
            doc = new Document
            {
                DocTypeCode = cfg.Code,
                FiscalYearId = fy.Id,
                SeriesCode = cfg.SeriesCode,
                DocNo = input.DocDate.ToString("dd-MM-yyyy"),
                DocSeqNumber = 0,
                CreatedAt = DateTime.UtcNow,
            };
            db.Documents.Add(doc);
        }
        else
        {
            doc.Lines.Clear();
            doc.Charges.Clear();
            doc.Taxes.Clear();
            doc.JournalLines.Clear();
            doc.LedgerEntries.Clear();
            doc.StockMoves.Clear();
            // A day cancelled from the list is posted again by entering it anew.
            doc.Status = DocumentStatus.Posted;
        }

        await SaveDocumentAsync(db, cfg, doc, input);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return doc.Id;
    }

    // ------------------------------------------------------------- helpers

    public async Task<DateOnly> ActiveFyStartAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.AsNoTracking().SingleAsync(f => f.IsActive);
        return fy.StartDate;
    }

    public async Task<Document?> GetOpeningBalanceAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.AsNoTracking().SingleAsync(f => f.IsActive);
        // If more than one opening document exists for the year, the one with the highest id is
        // returned.
        return await db.Documents.AsNoTracking()
            .Include(d => d.JournalLines).ThenInclude(j => j.Account)
            .Where(d => d.FiscalYearId == fy.Id && d.DocTypeCode == "OPENING_BALANCE")
            .OrderByDescending(d => d.Id).FirstOrDefaultAsync();
    }

    public Task<long> SaveOpeningBalanceAsync(DocumentInput input) => UpsertOpeningAsync("OPENING_BALANCE", input);

    // ------------------------------------------------------------------
    // Opening Stock  (one per FY, upsert like Opening Balance)
    // ------------------------------------------------------------------

    public Task<long> SaveOpeningStockAsync(DocumentInput input) => UpsertOpeningAsync("OPENING_STOCK", input);

    public async Task<Document?> GetOpeningStockAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.AsNoTracking().SingleAsync(f => f.IsActive);
        return await db.Documents.AsNoTracking()
            .Include(d => d.Lines).ThenInclude(l => l.Item).ThenInclude(i => i!.Unit)
            .Where(d => d.FiscalYearId == fy.Id && d.DocTypeCode == "OPENING_STOCK")
            .OrderByDescending(d => d.Id).FirstOrDefaultAsync();
    }
}
