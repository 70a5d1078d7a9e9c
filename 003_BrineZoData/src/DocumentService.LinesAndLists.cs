using System.Data.Common;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>
    /// CASH BOOK, VOUCHER BY VOUCHER — each non-empty line is posted as its own
    /// pair of journal lines against the cash account (Document.CashAccountId,
    /// or the system cash account when none is set):
    ///
    ///   PAYMENT  — cash OUT: the line's account Dr, cash Cr
    ///   RECEIPT  — cash IN:  cash Dr, the line's account Cr
    ///
    /// The line's drawee (Source) is kept on the line's own account leg.
    /// </summary>
    private static void BuildCashBookLines(Document doc, DocumentInput input,
                                           ISystemAccountResolver resolver)
    {
        // The CHIPS — every cash line the operator wrote.
        var chips = input.VoucherLines
            .Where(l => l.AccountId != 0 && l.Amount != 0m)
            .ToList();
        // This throws before any journal line is added or CashAccountId is set, so a rejected
        // input leaves the document unchanged.
        if (chips.Count == 0)
            throw new InvalidOperationException("Enter at least one receipt or payment.");

        // THE CASH LEG — the cash account that receipts are booked against and
        // payments are paid from. Every chip takes the opposite leg of it.
        var cashAcct = doc.CashAccountId ?? resolver.Resolve("CASH");
        // The resolved cash account is written back, so the saved document records which cash
        // account the lines were posted to.
        doc.CashAccountId = cashAcct;

        // GrandTotal is gross, not net. Receiving 500 and paying 200 gives a GrandTotal of 700,
        // not 300.
        decimal received = 0m, paid = 0m;
        int order = 0;
        foreach (var c in chips)
        {
            // Both legs of a chip use this same rounded amount, so every Dr/Cr pair balances on
            // its own.
            var amt = MoneyMath.Round2(c.Amount);
            var remark = Clean(c.Remark);
            var drawee = Clean(c.Source); // the named drawee
            // The drawee goes only on the line's own account leg, never on the cash leg. The cash
            // leg carries just the remark.
            if (c.IsPayment) // cash OUT — the paid account takes Dr, cash Cr
            {
                doc.JournalLines.Add(new JournalLine
                    { LineNo = ++order, AccountId = c.AccountId, Debit = amt, Remark = remark, Source = drawee });
                doc.JournalLines.Add(new JournalLine
                    { LineNo = ++order, AccountId = cashAcct, Credit = amt, Remark = remark });
                paid += amt;
            }
            else // cash IN — cash Dr, the drawee takes Cr
            {
                doc.JournalLines.Add(new JournalLine
                    { LineNo = ++order, AccountId = cashAcct, Debit = amt, Remark = remark });
                doc.JournalLines.Add(new JournalLine
                    { LineNo = ++order, AccountId = c.AccountId, Credit = amt, Remark = remark, Source = drawee });
                received += amt;
            }
        }

        // GrandTotal is the sum of everything received and paid.
        doc.GrandTotal = MoneyMath.Round2(received + paid);
    }

    // ─── ACCOUNT-VOUCHER journal composition ────────────────────────────────
    // One cash line carries the whole voucher total; every entered line is
    // posted on the voucher type's party side, the cash line on the other.
    // ────────────────────────────────────────────────────────────────────────

    private static void BuildVoucherLines(DocTypeConfig cfg, Document doc, DocumentInput input,
                                          ISystemAccountResolver resolver)
    {
        // Only zero amounts are filtered out. A negative amount passes and is posted as entered on
        // the same side.
        var lines = input.VoucherLines
            .Where(l => l.AccountId != 0 && l.Amount != 0m).ToList();
        if (lines.Count == 0)
            throw new InvalidOperationException("Enter at least one entry with an account and amount.");

        var cashAcct = doc.CashAccountId ?? resolver.Resolve("CASH");
        doc.CashAccountId = cashAcct;

        // Each line is rounded before summing, so the cash line always equals the sum of the
        // posted party amounts. With 10.004 and 10.004, each posts as 10.00 and the total is
        // 20.00. Summing first would give 20.008, which rounds to 20.01 and leaves the voucher
        // 0.01 out of balance.
        var total = MoneyMath.Round2(lines.Sum(l => MoneyMath.Round2(l.Amount)));
        doc.GrandTotal = total;

        // Party lines on the credit side ⇒ the cash line is debited.
        var partyCredit = cfg.PartySide == PartySide.Credit;
        int order = 0;
        // The single cash line always takes LineNo 1. Party lines follow from 2 in input order.
        doc.JournalLines.Add(new JournalLine
        {
            LineNo = ++order,
            AccountId = cashAcct,
            Debit = partyCredit ? total : 0m,
            Credit = partyCredit ? 0m : total,
            Remark = CashSideRemark(lines),
        });
        foreach (var l in lines)
        {
            var amt = MoneyMath.Round2(l.Amount);
            doc.JournalLines.Add(new JournalLine
            {
                LineNo = ++order,
                AccountId = l.AccountId,
                Debit = partyCredit ? 0m : amt,
                Credit = partyCredit ? amt : 0m,
                Remark = Clean(l.Remark),
            });
        }
    }

    /// <summary>The distinct, non-blank narrations of a voucher's lines, carried
    /// by the cash journal line. Null when no line has one.</summary>
    private static string? CashSideRemark(List<VoucherLineDto> lines)
    {
        // Clean turns blank narrations into null, so they are dropped here. The case-insensitive
        // Distinct keeps the first spelling met.
        var parts = lines.Select(l => Clean(l.Remark)).Where(r => r != null)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return parts.Count switch
        {
            0 => null,
            1 => parts[0],
            _ => string.Join(" / ", parts),
        };
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The per-100-qty market-fee slab of a line's item — Off when no
    /// item is linked (service/ledger lines).</summary>
    private static LevySlab MarketFeeSlabOf(Item? item) =>
        item is null ? LevySlab.Off :
        new LevySlab(item.MarketFeeEnabled, item.MarketFeeRate, item.MarketFeeUpto, item.MarketFeeElsePerQtl);

    /// <summary>The item's HRDF slab — Off when no item is linked.</summary>
    private static LevySlab HrdfSlabOf(Item? item) =>
        item is null ? LevySlab.Off :
        new LevySlab(item.HrdfEnabled, item.HrdfRate, item.HrdfUpto, item.HrdfElsePerQtl);

    /// <summary>The item's AUTO LABOUR charge basis (LABOUR CHARGE) — Off when no
    /// item is linked (service/ledger lines).</summary>
    private static LabourRate LabourOf(Item? item) =>
        item is null ? LabourRate.Off :
        new LabourRate(item.LabourEnabled, item.LabourPerBag, item.LabourPerQty, item.LabourFixed);

    // ─── Validation ─────────────────────────────────────────────────────────
    // Reject early with a clear message.
    private static void ValidateDate(DateOnly date, FiscalYear fy)
    {
        // Both bounds are inclusive, so the first and last days of the year are accepted.
        if (date < fy.StartDate || date > fy.EndDate)
            throw new InvalidOperationException(
                $"Date {date:dd/MM/yyyy} is outside financial year {fy.Code}.");
    }

    private static Task<Document> LoadFullAsync(BrineZoDbContext db, long id) =>
        db.Documents
            .Include(d => d.Lines).Include(d => d.Charges).Include(d => d.Taxes)
            .Include(d => d.JournalLines).Include(d => d.LedgerEntries).Include(d => d.StockMoves)
            .Include(d => d.PartyDetail)
            .SingleAsync(d => d.Id == id);

    // ─── List / search ──────────────────────────────────────────────────────
    public async Task<List<DocumentListItem>> GetListAsync(string? docTypeCode = null, string? search = null,
        int take = 500, bool mobileOnly = false, string? seriesSet = null)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // This is read-only listing, so no change tracking is needed.
        var query = db.Documents.AsNoTracking().AsQueryable();
        if (!string.IsNullOrEmpty(docTypeCode))
            query = query.Where(d => d.DocTypeCode == docTypeCode);

        // SEPARATE-SERIES MODE: restrict to the active set's series.
        if (!string.IsNullOrWhiteSpace(seriesSet))
        {
            var codes = await SeriesCodesOfSetAsync(db, seriesSet);
            // The in-memory code list is turned into an IN filter on SeriesCode. An empty set
            // matches no document.
            query = query.Where(d => codes.Contains(d.SeriesCode));
        }

        // Unreviewed mobile capture stays off every desk list until confirmed;
        // mobileOnly flips the filter to the waiting inbox.
        query = mobileOnly
            ? query.Where(d => d.MobileUnreviewed)
            : query.Where(d => !d.MobileUnreviewed);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var norm = BrineZoDbContext.Norm(search);
            // DocNo is matched against the raw search text, while party names are matched against
            // the normalized form held in NameNorm.
            query = query.Where(d => d.DocNo.Contains(search) || (d.Party != null && d.Party.NameNorm.Contains(norm)));
        }

        // LAST REGISTERED FIRST: newest date first; same date ⇒ the later
        // serial, then the latest insert (Id desc).
        var rows = await query
            .OrderByDescending(d => d.DocDate)
            .ThenByDescending(d => d.DocSeqNumber)
            .ThenByDescending(d => d.Id)
            .Take(take)
            .Select(d => new
            {
                d.Id,
                d.DocTypeCode,
                d.DocNo,
                d.DocSeqNumber,
                d.SubType,
                d.DocDate,
                // Party is null for cash-book vouchers.
                PartyName = d.Party != null ? d.Party.Name : "",
                d.GrandTotal,
                Status = d.Status.ToString(),
            })
            .ToListAsync();

        // Status is already a string from the projection. The list items are plain copies detached
        // from the context.
        var list = rows.Select(d => new DocumentListItem
        {
            Id = d.Id,
            DocTypeCode = d.DocTypeCode,
            DocNo = d.DocNo,
            DocSeqNumber = d.DocSeqNumber,
            SubType = d.SubType,
            DocDate = d.DocDate,
            PartyName = d.PartyName,
            GrandTotal = d.GrandTotal,
            Status = d.Status,
        }).ToList();

        // TypeLabel resolved client-side from the type the row knows.
        foreach (var item in list)
            item.TypeLabel = DocTypes.All.TryGetValue(item.DocTypeCode, out var cfg)
                ? cfg.ShortName : item.DocTypeCode;

        return list;
    }

    /// <summary>Mark one saved document as UNREVIEWED mobile capture — the desk
    /// keeps it out of every list until <see cref="ConfirmMobileAsync"/>. Best
    /// effort: a failure here never undoes the save.</summary>
    public async Task MarkMobileUnreviewedAsync(long documentId)
    {
        // Any failure is swallowed, so the caller's save stands even if the flag was not set. The
        // document then appears in the desk lists.
        try
        {
            await using var db = await _factory.CreateDbContextAsync();
            var doc = await db.Documents.FirstOrDefaultAsync(d => d.Id == documentId);
            if (doc is not null)
            {
                doc.MobileUnreviewed = true;
                await db.SaveChangesAsync();
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>THE CONFIRM: clear the unreviewed flag of the given documents
    /// so they enter every list. Returns the count cleared.</summary>
    public async Task<int> ConfirmMobileAsync(IReadOnlyCollection<long> documentIds)
    {
        // An empty request returns 0 without opening a context.
        if (documentIds.Count == 0)
            return 0;
        await using var db = await _factory.CreateDbContextAsync();
        // Only rows still flagged are loaded. Ids already confirmed, unknown or repeated are not
        // counted in the returned total.
        var waiting = await db.Documents
            .Where(d => d.MobileUnreviewed && documentIds.Contains(d.Id))
            .ToListAsync();
        foreach (var doc in waiting)
            doc.MobileUnreviewed = false;
        // SaveChanges runs only when something changed.
        if (waiting.Count > 0)
            await db.SaveChangesAsync();
        return waiting.Count;
    }

    public async Task<int> MobileUnreviewedCountAsync()
    {
        try
        {
            await using var db = await _factory.CreateDbContextAsync();
            return await db.Documents.AsNoTracking().CountAsync(d => d.MobileUnreviewed);
        }
        catch
        {
            // On any failure the count reads 0, the same as an empty inbox.
            return 0;
        }
    }

    /// <summary>Ids of posted documents of a type in a date range (optionally for one
    /// party) — the print-run source for the register and party-wise prints.
    /// Rows are selected in date order.</summary>
    public async Task<List<long>> GetIdsForPrintAsync(string docTypeCode,
        DateOnly from, DateOnly to, long? partyId = null)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Ordering by Id within a date gives a repeatable print order for documents on the same
        // day.
        return await db.Documents.AsNoTracking()
            .Where(d => d.DocTypeCode == docTypeCode && d.Status == DocumentStatus.Posted
                        && d.DocDate >= from && d.DocDate <= to
                        && (partyId == null || d.PartyId == partyId))
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id)
            .Select(d => d.Id)
            .ToListAsync();
    }
}
