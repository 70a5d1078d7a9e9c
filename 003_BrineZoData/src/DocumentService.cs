/*
 * Posts the ledger journals for party interest, interest TDS and profit or loss transfers, and
 * serves document numbering, bilty records and their freight vouchers. Each public method opens
 * its own short-lived context from the factory, and most reads finish before any saving starts.
 * The interest and P&L methods first look up or create the accounts they need. They then build
 * balanced DocumentInput line sets and hand them to SaveNewAsync, UpdateAsync or
 * SaveJournalBookAsync. GetAsync reads the saved document back so the method can return its DocNo.
 * Series and prefix helpers work only within the single active fiscal year.
 */
using System.Text.Json;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>
    /// Only a factory is held, so no context or tracked entity is shared between calls.
    /// </summary>
    private IDbContextFactory<BrineZoDbContext> _factory;

    /// <summary>
    /// InterestAlreadyPostedAsync finds earlier postings by exact equality with these narrations.
    /// Changing either value stops journals posted under the old text from being found.
    /// </summary>
    public const string InterestNarration = "Interest";
    public const string InterestTdsNarration = "Interest TDS";
    private const string TdsSaleSource = "TDS_SALE";
    /// <summary>
    /// Marks the journal-book lines written by the P&amp;L transfer, so a later run can find and
    /// replace them.
    /// </summary>
    private const string PlTransferSource = "PL_TRANSFER";

    public DocumentService(IDbContextFactory<BrineZoDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>Posts one interest journal between the party and the Interest A/c; returns its number.</summary>
    public async Task<string> TransferInterestAsync(long partyAccountId, decimal amount, bool partyDebit, DateOnly date)
    {
        // Zero or negative amounts are refused. The direction of the entry comes from partyDebit,
        // never from the sign.
        if (amount <= 0m) throw new InvalidOperationException("There is no interest to transfer.");

        long interestAccountId;
        // The Interest A/c is found by its normalized name and created under DIRECT INCOMES on
        // first use. It is saved in its own context so its Id exists before the journal is built.
        // FirstAsync throws if that group does not exist.
        await using (var db = await _factory.CreateDbContextAsync())
        {
            var norm = BrineZoDbContext.Norm("Interest A/c");
            var acc = await db.Accounts.FirstOrDefaultAsync(a => a.NameNorm == norm);
            if (acc is null)
            {
                var group = await db.AccountGroups.FirstAsync(g => g.NameNorm == "DIRECT INCOMES");
                acc = new Account { Name = "Interest A/c", Kind = "GENERAL", AccountGroupId = group.Id };
                db.Accounts.Add(acc);
                await db.SaveChangesAsync();
            }
            interestAccountId = acc.Id;
        }

        // The two lines mirror each other. For amount 150 with partyDebit true, the party is
        // debited 150 and the Interest A/c is credited 150.
        var input = new DocumentInput
        {
            DocTypeCode = "JOURNAL",
            DocDate = date,
            Narration = InterestNarration,
            JournalLines = new List<JournalLineDto>(2)
            {
                new() { AccountId = partyAccountId, Debit = partyDebit ? amount : 0m, Credit = partyDebit ? 0m : amount, Remark = InterestNarration },
                new() { AccountId = interestAccountId, Debit = partyDebit ? 0m : amount, Credit = partyDebit ? amount : 0m, Remark = InterestNarration },
            },
        };
        var id = await SaveNewAsync(input);
        // SaveNewAsync yields only the id, so the document is read back to get its assigned
        // number.
        return (await GetAsync(id)).DocNo;
    }

    /// <summary>Interest / interest-TDS journals already posted on this date that touch the account.</summary>
    public async Task<InterestAlreadyPosted> InterestAlreadyPostedAsync(DateOnly date, long accountId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var interestNorm = BrineZoDbContext.Norm("Interest A/c");
        // These ids are ignored when judging whether a posted journal also touches other parties.
        var systemAccounts = await db.Accounts.AsNoTracking()
            .Where(a => a.NameNorm == interestNorm || a.SystemTag == "TDS_PAYABLE")
            .Select(a => a.Id).ToListAsync();
        // Only JOURNAL documents of that exact date, with the default status and one of the two
        // interest narrations, are candidates.
        var docs = await db.Documents.AsNoTracking()
            .Include(d => d.JournalLines)
            .Where(d => d.DocTypeCode == "JOURNAL" && d.DocDate == date && d.Status == default
                        && d.Narration != null
                        && (d.Narration == InterestNarration || d.Narration == InterestTdsNarration))
            .ToListAsync();

        (long, string)? interest = null;
        (long, string)? tds = null;
        var onlyThisParty = true;
        var otherAccounts = new HashSet<long>();
        foreach (var doc in docs)
        {
            // Skips journals that don't touch this account, and journals that have no number yet.
            if (!doc.JournalLines.Any(l => l.AccountId == accountId)) continue;
            var docNo = doc.DocNo;
            if (docNo is null) continue;
            // If several journals of one kind match, the last one in the list is reported.
            if (doc.Narration == InterestNarration) interest = (doc.Id, docNo);
            else tds = (doc.Id, docNo);
            foreach (var line in doc.JournalLines)
            {
                // Any line on an account other than this one or a system account marks the journal
                // as shared. Each such account is counted once.
                if (line.AccountId != accountId && !systemAccounts.Contains(line.AccountId))
                {
                    onlyThisParty = false;
                    otherAccounts.Add(line.AccountId);
                }
            }
        }
        return new InterestAlreadyPosted(interest, tds, onlyThisParty, otherAccounts.Count);
    }

    /// <summary>
    /// Posts one interest journal for all lines and, with TDS, one TDS journal.
    /// Returns (interest no, TDS no or null).
    /// </summary>
    public async Task<(string, string?)> TransferGroupInterestAsync(
        IReadOnlyList<InterestTransferLine> lines, DateOnly date, bool withTds,
        long? replaceInterestId = null, long? replaceTdsId = null)
    {
        // Lines with no positive interest are dropped. If none remain, nothing is posted.
        var items = lines.Where(l => l.Interest > 0m).ToList();
        if (items.Count == 0) throw new InvalidOperationException("There is no interest to transfer.");

        long tdsPayableId = 0;
        long interestAccountId;
        await using (var db = await _factory.CreateDbContextAsync())
        {
            var norm = BrineZoDbContext.Norm("Interest A/c");
            var acc = await db.Accounts.FirstOrDefaultAsync(a => a.NameNorm == norm);
            if (acc is null)
            {
                var group = await db.AccountGroups.FirstAsync(g => g.NameNorm == "DIRECT INCOMES");
                acc = new Account { Name = "Interest A/c", Kind = "GENERAL", AccountGroupId = group.Id };
                db.Accounts.Add(acc);
                await db.SaveChangesAsync();
            }
            interestAccountId = acc.Id;
            // TDS Payable is resolved only when TDS is wanted. Otherwise tdsPayableId stays 0 and
            // is never used, because tds is then 0.
            if (withTds)
                tdsPayableId = new DbAccountResolver(db).Resolve("TDS_PAYABLE");
        }

        var interestLines = new List<JournalLineDto>();
        var tdsLines = new List<JournalLineDto>();
        foreach (var item in items)
        {
            // An interest that rounds to zero adds no lines.
            var interest = MoneyMath.Round2(item.Interest);
            if (interest <= 0m) continue;
            // TDS applies only when the party is credited, and it is capped at the interest. For
            // example, interest 1000 with Tds 1200 gives TDS 1000.
            var tds = withTds && !item.PartyDebit ? MoneyMath.Round2(Math.Min(item.Tds, interest)) : 0m;
            // The opening rate is shown only when it differs. Rate 12 with opening 10 gives "@ 12%
            // / op 10%".
            var rateText = item.HasOpening && item.OpeningRate != item.Rate
                ? $"@ {item.Rate:0.##}% / op {item.OpeningRate:0.##}%"
                : $"@ {item.Rate:0.##}%";
            var party = string.IsNullOrWhiteSpace(item.PartyName) ? "Party" : item.PartyName;

            // Each item adds its own balanced debit and credit pair, so the whole journal
            // balances.
            interestLines.Add(new JournalLineDto { AccountId = item.AccountId, Debit = item.PartyDebit ? interest : 0m, Credit = item.PartyDebit ? 0m : interest, Remark = "Interest " + rateText });
            interestLines.Add(new JournalLineDto { AccountId = interestAccountId, Debit = item.PartyDebit ? 0m : interest, Credit = item.PartyDebit ? interest : 0m, Remark = party + " " + rateText });
            if (tds > 0m)
            {
                // TDS debits the party and credits TDS Payable by the same amount.
                tdsLines.Add(new JournalLineDto { AccountId = item.AccountId, Debit = tds, Credit = 0m, Remark = $"TDS @ {item.TdsRate:0.##}% on interest {interest:N2}" });
                tdsLines.Add(new JournalLineDto { AccountId = tdsPayableId, Debit = 0m, Credit = tds, Remark = $"{party} - TDS @ {item.TdsRate:0.##}% on interest {interest:N2}" });
            }
        }
        // Every item may still round to zero after the earlier positive check, so this test is
        // repeated.
        if (interestLines.Count == 0) throw new InvalidOperationException("There is no interest to transfer.");

        // The interest journal is posted first. When no TDS lines remain but an old TDS journal
        // was being replaced, that journal is deleted so no stale TDS stays on the books.
        var interestNo = await PostJournalAsync(replaceInterestId, InterestNarration, interestLines);
        string? tdsNo = null;
        if (tdsLines.Count > 0)
            tdsNo = await PostJournalAsync(replaceTdsId, InterestTdsNarration, tdsLines);
        else if (replaceTdsId is long oldTdsId)
            await DeleteAsync(oldTdsId);
        return (interestNo, tdsNo);

        // A local function, so it captures date from the enclosing call.
        async Task<string> PostJournalAsync(long? replaceId, string narration, List<JournalLineDto> journalLines)
        {
            var input = new DocumentInput
            {
                DocTypeCode = "JOURNAL",
                DocDate = date,
                Narration = narration,
                JournalLines = journalLines,
            };
            // A journal being replaced is rewritten in place, so it keeps its voucher number.
            var id = replaceId ?? await SaveNewAsync(input);
            // A replaced journal has no new id, so its content is written here with the same input
            // a new one would get.
            if (replaceId is not null) await UpdateAsync(id, input);
            return (await GetAsync(id)).DocNo;
        }
    }

    /// <summary>
    /// Posts the profit (or, when negative, the loss) from the Profit &amp; Loss A/c to the partners'
    /// accounts, split by each partner's Share %, in the Journal Book of the date; an earlier
    /// transfer in that book is replaced. Returns the Journal Book's number.
    /// </summary>
    public async Task<string> TransferProfitToCapitalAsync(decimal profit, DateOnly date)
    {
        // The sign of profit picks the direction, and only its rounded magnitude is split.
        var amount = MoneyMath.Round2(Math.Abs(profit));
        if (amount == 0m) throw new InvalidOperationException("There is no profit or loss to transfer.");
        long plAccountId;
        List<(long AccountId, decimal Share)> partners;
        await using (var db = await _factory.CreateDbContextAsync())
        {
            plAccountId = new DbAccountResolver(db).Resolve("PROFIT_LOSS");
            // Partners without a positive Share % are left out. Ordering by Id keeps the line
            // order the same on every run.
            partners = (await db.Parties.AsNoTracking().Where(p => p.SharePercent > 0m)
                    .OrderBy(p => p.Id).Select(p => new { p.AccountId, p.SharePercent }).ToListAsync())
                .Select(p => (p.AccountId, p.SharePercent)).ToList();
        }
        if (partners.Count == 0)
            throw new InvalidOperationException("No partner has a Share % - set it on the partners' accounts first.");

        // Each partner gets its part of the shares set, rounded; the P&L line is the sum of the
        // rounded parts, so the transfer always balances. A profit credits the partners.
        var totalShare = partners.Sum(p => p.Share);
        var lines = new List<JournalLineDto>();
        foreach (var (accountId, share) in partners)
        {
            // Shares of 50, 30 and 20 on 1000 give 500, 300 and 200. Three equal shares of 100
            // give 33.33 each and a P&L line of 99.99.
            var part = MoneyMath.Round2(amount * share / totalShare);
            if (part == 0m) continue;
            lines.Add(new JournalLineDto { AccountId = accountId, Debit = profit < 0m ? part : 0m, Credit = profit > 0m ? part : 0m,
                Remark = $"{(profit > 0m ? "Profit" : "Loss")} share {share:0.##}%", Source = PlTransferSource });
        }
        // Each partner line has only one side filled, so Debit + Credit equals its part.
        var total = lines.Sum(l => l.Debit + l.Credit);
        // The P&L line goes first among the new lines, on the side opposite the partners.
        lines.Insert(0, new JournalLineDto { AccountId = plAccountId, Debit = profit > 0m ? total : 0m, Credit = profit < 0m ? total : 0m,
            Remark = profit > 0m ? "Profit transferred to capital" : "Loss transferred to capital", Source = PlTransferSource });

        // The other entries of that day's book stay as they are, in their order.
        var book = await GetJournalBookForDateAsync(date);
        // Lines from any earlier transfer are dropped, so rerunning replaces them rather than
        // doubling them. Source is copied so later runs still recognize each line.
        var kept = (book?.JournalLines ?? new()).Where(l => l.Source != PlTransferSource).OrderBy(l => l.LineNo)
            .Select(l => new JournalLineDto { AccountId = l.AccountId, Debit = l.Debit, Credit = l.Credit, Remark = l.Remark, Source = l.Source });
        var id = await SaveJournalBookAsync(new DocumentInput
            { DocTypeCode = "JOURNAL_BOOK", DocDate = date, JournalLines = kept.Concat(lines).ToList() });
        return (await GetAsync(id)).DocNo;
    }

    /// <summary>
    /// Candidates are rows of the fiscal year that match the type code or its series code. The
    /// order of preference is the requested series, then the default row, then the type's own
    /// series code, then any row. It returns null when there are none.
    /// </summary>
    private static async Task<DocSequence?> ResolveSeriesAsync(
        BrineZoDbContext db, long fiscalYearId, DocTypeConfig cfg, string? seriesCode)
    {
        var seqs = await db.DocSequences
            .Where(s => s.FiscalYearId == fiscalYearId
                        && (s.DocTypeCode == cfg.Code || s.SeriesCode == cfg.SeriesCode))
            .ToListAsync();
        if (!string.IsNullOrWhiteSpace(seriesCode))
        {
            var exact = seqs.FirstOrDefault(s => s.SeriesCode == seriesCode);
            if (exact is not null) return exact;
        }
        return seqs.FirstOrDefault(s => s.IsDefault)
            ?? seqs.FirstOrDefault(s => s.SeriesCode == cfg.SeriesCode)
            ?? seqs.FirstOrDefault();
    }

    /// <summary>All series sets (Name) that define a row for ANY type in the current fiscal year.</summary>
    public async Task<List<string>> GetSeriesSetsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // SingleOrDefaultAsync throws when more than one fiscal year is active. With none active,
        // the list is empty.
        var fy = await db.FiscalYears.SingleOrDefaultAsync(f => f.IsActive);
        if (fy is null) return new List<string>();
        var names = await db.DocSequences.AsNoTracking()
            .Where(s => s.FiscalYearId == fy.Id && s.Name != "")
            .Select(s => s.Name).Distinct().ToListAsync();
        // "Main" comes first, then the others in alphabetical order.
        return names.OrderByDescending(n => n == "Main").ThenBy(n => n).ToList();
    }

    /// <summary>SeriesCodes that a given set defines a row for, in the current fiscal year.</summary>
    public async Task<List<string>> GetSeriesCodesOfSetAsync(string set)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await SeriesCodesOfSetAsync(db, set);
    }

    /// <summary>
    /// Shares the active-year lookup with the public method. With no active year, the list is
    /// empty.
    /// </summary>
    private static async Task<List<string>> SeriesCodesOfSetAsync(BrineZoDbContext db, string set)
    {
        var fy = await db.FiscalYears.SingleOrDefaultAsync(f => f.IsActive);
        if (fy is null) return new List<string>();
        return await db.DocSequences.AsNoTracking()
            .Where(s => s.FiscalYearId == fy.Id && s.Name == set)
            .Select(s => s.SeriesCode).ToListAsync();
    }

    /// <summary>Series (= rows, order = tab order) defined for this type in the active fiscal year.</summary>
    public async Task<List<DocSequence>> GetSeriesForTypeAsync(string docTypeCode)
    {
        var cfg = DocTypes.Get(docTypeCode);
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.SingleOrDefaultAsync(f => f.IsActive);
        if (fy is null) return new List<DocSequence>();
        // The default series sorts first, then rows by Name and SeriesCode. Callers use this order
        // as the tab order.
        return await db.DocSequences.AsNoTracking()
            .Where(s => s.FiscalYearId == fy.Id
                        && (s.DocTypeCode == cfg.Code || s.SeriesCode == cfg.SeriesCode))
            .OrderByDescending(s => s.IsDefault)
            .ThenBy(s => s.Name).ThenBy(s => s.SeriesCode)
            .ToListAsync();
    }

    /// <summary>Bilty is 1:1 with its LR/GNG bill. Idempotent upsert keyed on DocumentId.</summary>
    public async Task SaveBiltyAsync(long documentId, string biltyJson)
    {
        Bilty? incoming;
        // Unreadable or null JSON is ignored silently: nothing is saved and no freight voucher is
        // posted.
        try
        {
            incoming = JsonSerializer.Deserialize<Bilty>(biltyJson);
        }
        catch
        {
            return;
        }
        if (incoming is null) return;

        await using var db = await _factory.CreateDbContextAsync();
        var existing = await db.Bilties.FirstOrDefaultAsync(b => b.DocumentId == documentId);
        if (existing is null)
        {
            // Id is cleared so the database assigns a new key. DocumentId is forced so the JSON
            // cannot attach the bilty to another bill.
            incoming.Id = 0;
            incoming.DocumentId = documentId;
            db.Bilties.Add(incoming);
        }
        else
        {
            // Keeping the existing key stops SetValues from trying to change the primary key.
            incoming.Id = existing.Id;
            incoming.DocumentId = documentId;
            db.Entry(existing).CurrentValues.SetValues(incoming);
        }
        // The bilty is saved before the freight vouchers are posted.
        await db.SaveChangesAsync();

        // Re-post the freight vouchers for this bill; none when freight is 0.
        await CreateFreightVoucherIfEnabledAsync(documentId, incoming);
    }

    public async Task<Bilty?> GetBiltyAsync(long documentId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Bilties.AsNoTracking().FirstOrDefaultAsync(b => b.DocumentId == documentId);
    }

    /// <summary>Delete freight vouchers linked to this bill (by voucher type, no scary narration string).</summary>
    private async Task DeleteBiltyFreightVouchersAsync(string billNo)
    {
        // A blank bill number returns at once, so documents without a link are never matched and
        // deleted.
        if (string.IsNullOrWhiteSpace(billNo)) return;
        await using var db = await _factory.CreateDbContextAsync();
        // Ids are collected first, then each document is deleted one at a time through
        // DeleteAsync.
        var ids = await db.Documents.AsNoTracking()
            .Where(d => d.LinkedDocNo == billNo && (d.DocTypeCode == "JOURNAL" || d.DocTypeCode == "PAYMENT"))
            .Select(d => d.Id).ToListAsync();
        foreach (var id in ids) await DeleteAsync(id);
    }

    // ---------- Number prefix ----------

    /// <summary>Prefix = optional FY label + optional firm short name, per flags (each independent).</summary>
    private static async Task<string> BuildNumberPrefixAsync(BrineZoDbContext db, FiscalYear fy)
    {
        // Only the numbering flags and the company name are loaded. ToDictionaryAsync throws if a
        // key appears twice.
        var settings = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith("opt.number_") || s.Key == "company.name")
            .ToDictionaryAsync(s => s.Key, s => s.Value);
        // Each flag adds its part independently, and only the exact value "1" turns one on. For
        // example, "Shree Ram Traders" in 2025-26 with both flags gives "2025-26/SRT/"; with
        // neither flag the prefix is empty. A saved short name wins over the initials.
        var firm = (settings.GetValueOrDefault("opt.number_firm_short") ?? "").Trim();
        if (firm.Length == 0) firm = FirmInitials(settings.GetValueOrDefault("company.name") ?? "");
        // The year part is the start year plus the end year's last two digits, so 2029-30 gives
        // "2029-30/".
        return (settings.GetValueOrDefault("opt.number_use_year") == "1"
                   ? $"{fy.StartDate.Year}-{fy.EndDate.Year % 100:D2}/" : string.Empty)
               + (settings.GetValueOrDefault("opt.number_use_firm_short") == "1" && firm.Length > 0
                   ? firm + "/" : string.Empty);
    }

    /// <summary>First letter of each word, uppercased.</summary>
    private static string FirmInitials(string name)
    {
        // Space, tab, dot and hyphen all split words, so "M.K. Stores-Ltd" gives "MKSL". An empty
        // name gives an empty string, and the firm part is then left out.
        var words = name.Split(new[] { ' ', '\t', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
        var letters = words.Select(w => char.ToUpperInvariant(w[0])).ToArray();
        return new string(letters);
    }
}
