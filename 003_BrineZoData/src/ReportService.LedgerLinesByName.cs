using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Ledger of one account: the outstanding balance (Dr.−Cr.) before <paramref name="from"/>
    /// and the dated Dr / Cr lines from <paramref name="from"/> to <paramref name="to"/>.
    /// Opening entries inside the period are left out unless <paramref name="includeOpeningEntries"/>.
    /// A line's remark comes from the journal line behind it, where there is one.
    /// </summary>
    public async Task<(decimal openingOutstanding, List<LedgerLine> lines)> LedgerLinesByNameAsync(
        string name, DateOnly from, DateOnly to, bool includeOpeningEntries = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A name matching no account gives a zero opening and no lines, not an error; the match
        // ignores case, and if several accounts match, only the first one found is used.
        if (await db.Accounts.AsNoTracking()
            .Where(a => a.Name.ToLower() == name.ToLower())
            .Select(a => (long?)a.Id).FirstOrDefaultAsync() is not long accountId) return (0m, []);

        // Grouping on a constant folds every prior entry into one row, so both sums come from one
        // query; with no prior entries there is no row and the result is null.
        var priorSums = await Entries(db).AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < from)
            .GroupBy(_ => 1)
            .Select(g => new { Dr = g.Sum(e => e.Debit), Cr = g.Sum(e => e.Credit) })
            .SingleOrDefaultAsync();
        // The opening is Dr minus Cr, so a credit balance comes out negative: 500 debit against
        // 800 credit gives −300.
        decimal openingOutstanding = (priorSums?.Dr ?? 0m) - (priorSums?.Cr ?? 0m);

        // Ordering by date, then document, then entry number keeps lines from the same day in a
        // repeatable order.
        var entries = await Entries(db).AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate >= from && e.EntryDate <= to
                     && (includeOpeningEntries || !e.IsOpening))
            .Join(db.Documents.Include(d => d.Party),
                  e => e.DocumentId, d => d.Id, (e, d) => new { e, d })
            .OrderBy(x => x.e.EntryDate).ThenBy(x => x.e.DocumentId).ThenBy(x => x.e.EntryNo)
            .ToListAsync();

        // remarks of the journal lines behind those documents — keyed by
        // (document, account, debit, credit) so a bill's two rows do not take each other's remark.
        var docIds = entries.Select(x => x.e.DocumentId).Distinct().ToList();
        // Debit and Credit are kept in the key: a debit and a credit line against the same
        // account on the same bill each keep their own remark.
        var remarkMap = new Dictionary<(long DocId, long AccountId, decimal Debit, decimal Credit), string>();
        // Lines with a null or empty remark are left out here, so they never take a slot in the
        // map.
        var remarkLines = await db.JournalLines.AsNoTracking()
            .Where(j => docIds.Contains(j.DocumentId) && j.Remark != null && j.Remark != "")
            .Select(j => new { j.DocumentId, j.AccountId, j.Debit, j.Credit, j.Remark })
            .ToListAsync();
        // TryAdd keeps the first remark for a key; a later line with the same document, account
        // and amounts never replaces it.
        foreach (var j in remarkLines)
            remarkMap.TryAdd((j.DocumentId, j.AccountId, j.Debit, j.Credit), j.Remark!);

        var lines = entries.Select(x =>
        {
            // Lines are shown from this account's side, so amounts on an entry of another account
            // are swapped between debit and credit.
            var dr = x.e.AccountId == accountId ? x.e.Debit : x.e.Credit;
            var cr = x.e.AccountId == accountId ? x.e.Credit : x.e.Debit;
            // a posting remark wins, except on an opening line, where the document's
            // own remark is used when it has one.
            remarkMap.TryGetValue((x.e.DocumentId, accountId, x.e.Debit, x.e.Credit), out var remark);
            var lineRemark = x.e.IsOpening && !string.IsNullOrWhiteSpace(x.d.Narration) ? x.d.Narration : remark;
            return new LedgerLine(x.e.EntryDate, x.d.DocNo, DocTypes.ShortNameOf(x.d.DocTypeCode),
                x.e.IsOpening && string.IsNullOrWhiteSpace(lineRemark) ? "Opening Balance" : JoinParticulars(x.d.Party?.Name ?? "", lineRemark ?? ""),
                dr, cr);
        }).ToList();

        return (openingOutstanding, lines);
    }
}
