/*
 * Computes ledger totals and a running-balance report for one account over an inclusive date
 * range. GetKatmaTotalsAsync adds debits and credits in memory: opening balances, movements in the
 * range, and compensation-shadow entries with their sides swapped. GetReportAsync loads in-range
 * entries, documents, lettrage links, accounts and payment modes. It then builds a starting line
 * and one line per entry carrying a running balance. Each call opens and disposes its own context
 * from the factory.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using BrineZo.Data.Services;
using BrineZo.Domain.Catalogs;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// A missing account gives zero opening balances. Shadow entries count whatever their date. The
    /// optional threshold filters in-range movements only, by debit when positive, otherwise by
    /// credit.
    /// </summary>
    public async Task<KatmaResult> GetKatmaTotalsAsync(long accountId, DateOnly from, DateOnly to, decimal? excludeCompensationBelow = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        var lignes = await db.LedgerEntries.Where(l => l.AccountId == accountId).ToListAsync();
        var account = await db.Accounts.FindAsync(accountId);
        var openingDebit = account?.InitialBalanceDebit ?? 0m;
        var openingCredit = account?.InitialBalanceCredit ?? 0m;

        // avant from : ajouter aux soldes d'ouverture (débit, crédit)
        foreach (var l in lignes.Where(l => !l.IsCompensationShadow && l.OperationDate < from)) { openingDebit += l.Debit; openingCredit += l.Credit; }

        var comps = lignes.Where(l => l.IsCompensationShadow);
        var movementLignes = lignes.Where(l => !l.IsCompensationShadow && l.OperationDate >= from && l.OperationDate <= to).ToList();
        if (excludeCompensationBelow.HasValue)
            movementLignes = movementLignes.Where(l => (l.Debit > 0 ? l.Debit : l.Credit) >= excludeCompensationBelow.Value).ToList();

        // Shadow sides are swapped: for example, opening debit 100, in-range debits 50 and a
        // shadow credit of 20 give a debit total of 170.
        var debit = openingDebit + movementLignes.Sum(l => l.Debit) + comps.Sum(l => l.Credit);
        var credit = openingCredit + movementLignes.Sum(l => l.Credit) + comps.Sum(l => l.Debit);
        return new KatmaResult(debit, credit);
    }

    public async Task<ReportResult> GetReportAsync(long accountId, DateOnly from, DateOnly to, bool detailed)
    {
        await using var db = await factory.CreateDbContextAsync();
        // FirstAsync throws when the account does not exist, so unlike the totals method there is
        // no zero-balance fallback.
        var account = await db.Accounts.AsNoTracking().FirstAsync(a => a.Id == accountId);

        var compResult = await ComputeCompensationTotalsAsync(accountId, from, to);

        // The ordering by date, piece number and title fixes the sequence in which the running
        // balance is accumulated below.
        var data = await db.LedgerEntries.AsNoTracking()
            .Where(x => x.AccountId == accountId && !x.IsCompensationShadow && x.OperationDate >= from && x.OperationDate <= to)
            .Select(x => new { x.Id, x.DocumentId, x.PivotAccountId, x.AccountPath, x.OperationDate, x.PieceNumber, x.Title, x.PaymentModeId, x.Debit, x.Credit })
            .OrderBy(x => x.OperationDate).ThenBy(x => x.PieceNumber).ThenBy(x => x.Title)
            .ToListAsync();

        var lettrages = await db.Lettrages.AsNoTracking().Where(l => l.AccountId == accountId).ToListAsync();
        var lignes = await db.Set<LettrageLigne>().AsNoTracking().Where(ll => lettrages.Select(l => l.Id).Contains(ll.LettrageId)).ToListAsync();
        var docIds = data.Where(x => x.DocumentId.HasValue).Select(x => x.DocumentId!.Value).Distinct().ToList();
        var docs = await db.Documents.AsNoTracking().Where(d => docIds.Contains(d.Id)).Include(d => d.LedgerEntries).ToListAsync();
        var comptes = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id);
        var modes = await db.PaymentModes.AsNoTracking().ToDictionaryAsync(m => m.Id);

        // Labels are keyed by document id, counterpart account and amounts, and are filled only
        // for documents whose entries reference a pivot account.
        var displayLabelByKey = new Dictionary<(long EcritureId, long CompteId, decimal Debit, decimal Credit), string>();
        foreach (var doc in docs)
        {
            var pivotId = doc.LedgerEntries.FirstOrDefault(le => le.PivotAccountId != null)?.PivotAccountId;
            // The pivot stays null when the table is empty or no pivot matches, and the document
            // is then skipped.
            var pivot = db.PivotAccounts.Count() > 0 ? db.PivotAccounts.FirstOrDefault(p => p.Id == pivotId) : null;
            if (pivot == null) continue;
            var counterpart = GetDisplayCounterpart(doc.LedgerEntries.ToList(), pivot.CompteId, mapping.ComptesIncluded, mapping.LibellesIncluded);
            if (counterpart == null) continue;
            foreach (var le in doc.LedgerEntries.Where(l => l.PivotAccountId == null))
            {
                // Only a non-pivot entry that equals the chosen counterpart on account, debit and
                // credit gets a formatted label.
                if (le.AccountId == counterpart.Value.AccountId && le.Debit == counterpart.Value.Debit && le.Credit == counterpart.Value.Credit)
                    displayLabelByKey[(doc.Id, counterpart.Value.AccountId, counterpart.Value.Debit, counterpart.Value.Credit)] = labelFormatter(pivot.CompteId, le.AccountId);
            }
        }

        // This label is reused: it names the opening line, then is overwritten for each entry
        // inside the projection.
        var label = "SOLDE INIT.";
        // The opening balance is debit minus credit of the initial amounts plus all non-shadow
        // movements before the range.
        var running = account.InitialBalanceDebit - account.InitialBalanceCredit
            + await db.LedgerEntries.AsNoTracking().Where(x => x.AccountId == accountId && !x.IsCompensationShadow && x.OperationDate < from).SumAsync(x => x.Debit - x.Credit);
        var lines = new List<ReportLine> { new(-1, label, null, from, null, null, null, running, 0m, null, false, null, ReportLineSource.Custom) };
        lines.AddRange(data.Select(x =>
        {
            // The lambda changes the captured running total, so each line's balance depends on
            // AddRange enumerating the sorted rows once, in order.
            running += x.Debit - x.Credit;
            label = GetDocumentLabel(account, mapping, modes, x.PivotAccountId, x.PaymentModeId, x.AccountPath, x.Title, x.Debit, x.Credit, account.NatureMode == AccountNatureMode.Asset, displayLabelByKey);
            var matching = lignes.FirstOrDefault(ll => ll.EcritureId == x.Id);
            // An entry gets at most one lettrage info, from the first lettrage line whose entry id
            // matches.
            var lettrageInfos = matching == null ? [] : new[] { new LettrageInfo(matching.LettrageId, matching.EcritureId, GetDocumentLabel(account, mapping, modes, x.PivotAccountId, x.PaymentModeId, x.AccountPath, x.Title, x.Debit, x.Credit, account.NatureMode == AccountNatureMode.Asset, displayLabelByKey), x.OperationDate, x.Debit, x.Credit, matching.LettrageCode) };
            return new ReportLine(x.Id, label, x.DocumentId, x.OperationDate, x.PivotAccountId is not null ? comptes.GetValueOrDefault(x.PivotAccountId.Value)?.Code : null, x.PieceNumber, x.Title, running, 0m, null, matching is not null, lettrageInfos.OrderBy(k => k.OperationDate).ToList(), ReportLineSource.Custom);
        }));

        if (!detailed)
        {
            // Summary mode merges lines with the same date and label. Each merged line keeps the
            // balance of the group's last line; for example, balances 150 then 120 on one date and
            // label give 120.
            lines = lines
                .GroupBy(l => new { l.OperationDate, l.Label })
                .Select(x => new ReportLine(0, x.Key.Label, null, x.Key.OperationDate, null, null, x.Key.Label, x.Last().RunningBalance, 0m, null, false, null, ReportLineSource.Custom))
                .ToList();
        }

        return new ReportResult(from, to, account.NatureMode, lines, compResult.lines, compResult.total);
    }
}
