/*
 * Builds one interest row per account in the named account groups, together with the id set that
 * GroupTree.WithDescendants returns for them. Ledger entries are loaded and then joined in memory
 * with their documents' due date, number and type. Each account's entries go to ComputeInterest
 * with the same rates and day-count options. Accounts whose computed credit and debit totals are
 * both zero are dropped.
 */
using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<List<GroupInterestRow>> GroupInterestAsync(
        IReadOnlyCollection<string> groupNames,
        DateOnly from, DateOnly to, DateOnly onDate,
        decimal rateCr, decimal rateDr, decimal openingRate, bool basis360,
        int daysBasis365, bool addLastDay, bool applyCondition)
    {
        await using var db = await factory.CreateDbContextAsync();

        var allGroups = await db.AccountGroups.AsNoTracking().ToListAsync();
        // Names are matched exactly; names with no matching group add nothing.
        var groupIds = allGroups.Where(g => groupNames.Contains(g.Name)).Select(g => g.Id).ToArray();
        var wanted = GroupTree.WithDescendants(allGroups, groupIds);

        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.AccountGroupId != null && wanted.Contains(a.AccountGroupId.Value))
            .Select(a => new { a.Id, a.Name })
            .ToListAsync();

        // Returning early skips the entry and document queries when no account qualifies.
        if (accounts.Count == 0) return new List<GroupInterestRow>();

        var ids = accounts.Select(a => a.Id).ToList();
        // Only the upper date bound is applied, so entries before from are also passed to
        // ComputeInterest.
        var rows = await db.LedgerEntries.AsNoTracking()
            .Where(e => ids.Contains(e.AccountId) && e.EntryDate <= to)
            .Select(e => new { e.AccountId, e.Debit, e.Credit, e.EntryDate,
                e.DocumentId, e.EntryNo, e.IsOpening })
            .ToListAsync();

        var docIds = rows.Select(r => r.DocumentId).Distinct().ToList();
        var docs = await db.Documents.AsNoTracking()
            .Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.DueDate, d.DocNo, d.DocTypeCode })
            .ToListAsync();
        // Entries whose document is missing from this map get a null due date and empty number and
        // type.
        var docMap = docs.ToDictionary(d => d.Id, d => (d.DueDate, d.DocNo, d.DocTypeCode));

        var byAccount = rows.GroupBy(r => r.AccountId)
            .ToDictionary(g => g.Key, g => g.Select(r => new InterestEntry(
                r.Debit, r.Credit, r.EntryDate, r.IsOpening, r.DocumentId, r.EntryNo,
                docMap.TryGetValue(r.DocumentId, out var dm) ? dm.DueDate : null,
                docMap.TryGetValue(r.DocumentId, out var dm2) ? dm2.DocNo : "",
                docMap.TryGetValue(r.DocumentId, out var dm3) ? dm3.DocTypeCode : "",
                r.DocumentId)).ToList());

        var output = new List<GroupInterestRow>();
        foreach (var acc in accounts.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Accounts with no entries on or before to are skipped.
            if (!byAccount.TryGetValue(acc.Id, out var entries)) continue;

            var result = ReportService.ComputeInterest(entries, from, to, onDate, rateCr, rateDr, openingRate,
                basis360, daysBasis365, addLastDay, applyCondition);
            if (result.TotalCredit == 0 && result.TotalDebit == 0) continue;

            // For credit 150.00 and debit 200.50 the balance is -50.50, stored as 50.50 with the
            // flag false; a zero balance sets the flag true.
            var balance = Domain.Engines.MoneyMath.Round2(result.TotalCredit - result.TotalDebit);
            output.Add(new GroupInterestRow(
                acc.Id, acc.Name,
                result.TotalCredit, result.TotalDebit,
                Math.Abs(balance), balance >= 0,
                result.TotalInterestCr, result.TotalInterestDr,
                result.Rows.Any(x => x.Remarks == "Opening Balance")));
        }
        return output;
    }
}
