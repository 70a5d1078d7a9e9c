/*
 * Builds a due-date balance report for parties filed under sundry creditor or debtor groups.
 * Groups whose names contain "sundry" plus the side word, together with their descendants, pick
 * out the accounts. Ledger entries for those accounts are loaded up to the later of the two
 * cutoffs, and each is paired with its document's due date and type code. The included entries are
 * summed per account as debit minus credit. Balances that are non-zero after rounding are split
 * into name-sorted credit and debit lines with totals.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<DueBalanceResult> DueDateBalanceAsync(DateOnly date, bool balanceUptoDate, bool sundryCreditors, bool sundryDebtors, bool showDebit, bool showCredit, DateOnly? paymentUptoDate = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A party filed in a sub-group of Sundry Creditors / Debtors belongs to it too.
        var groups = await db.AccountGroups.AsNoTracking().ToListAsync();
        // The name match is a case-insensitive substring test, so both words may appear anywhere
        // in a group's name.
        HashSet<long> Sundry(string side) => GroupTree.WithDescendants(groups, groups
            .Where(g => g.Name.Contains("sundry", StringComparison.OrdinalIgnoreCase) && g.Name.Contains(side, StringComparison.OrdinalIgnoreCase))
            .Select(g => g.Id).ToArray());
        var creditorIds = Sundry("creditor");
        var debtorIds = Sundry("debtor");
        // The side filter runs in memory after all accounts load, and accounts without a group
        // never qualify.
        var accounts = (await db.Accounts.AsNoTracking()
            .Select(a => new
            {
                a.Id,
                a.Name,
                a.AccountGroupId
            })
            .ToListAsync())
            .Where(a => a.AccountGroupId is long g &&
                ((sundryCreditors && creditorIds.Contains(g)) ||
                 (sundryDebtors && debtorIds.Contains(g))));
        var names = accounts.ToDictionary(a => a.Id, a => a.Name);
        // Nothing qualifies when both side flags are false, so an empty report returns before any
        // entries are queried.
        if (names.Count == 0)
            return new DueBalanceResult([], [], 0, 0);
        var uptoCodes = DocTypes.All.Values
            .Where(c => c.Kind == DocKind.SimpleVoucher || c.IsOpening || c.Code == "CASH_BOOK")
            .Select(c => c.Code)
            .ToHashSet();
        // Without a paymentUptoDate, or without balanceUptoDate, both cutoffs equal date.
        var uptoDate = balanceUptoDate ? paymentUptoDate ?? date : date;
        var universeIds = names.Keys.ToList();
        // The query fetches up to the later cutoff so that either rule in the loop below has every
        // row it may need.
        var maxDate = balanceUptoDate && uptoDate > date ? uptoDate : date;
        var rows = await Entries(db).AsNoTracking()
            .Where(e => universeIds.Contains(e.AccountId) && (e.EntryDate <= maxDate))
            .Select(e => new { e.AccountId, e.Debit, e.Credit, e.EntryDate, e.DocumentId })
            .ToListAsync();
        var docIds = rows.Select(r => r.DocumentId).Distinct().ToList();
        var docs = await Docs(db).AsNoTracking()
            .Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.DueDate, d.DocTypeCode })
            .ToListAsync();
        var docInfo = docs.ToDictionary(d => d.Id, d => (d.DueDate, d.DocTypeCode));
        var balances = new Dictionary<long, decimal>();
        foreach (var r in rows)
        {
            docInfo.TryGetValue(r.DocumentId, out var d);
            // With balanceUptoDate, receipt, payment, contra, opening and cash-book documents count
            // up to uptoDate while bills and all others stop at date; otherwise every entry counts
            // once its due date (or entry date when none) is on or before date. A missing document falls back
            // to the default tuple, so it is treated as having no code and no due date.
            var include = balanceUptoDate ? uptoCodes.Contains(d.DocTypeCode ?? "") ? r.EntryDate <= uptoDate : r.EntryDate <= date : (d.DueDate ?? r.EntryDate) <= date;
            if (!include)
                continue;
            // Debits raise the balance and credits lower it, so a positive balance is owed by the
            // party.
            balances[r.AccountId] = balances.GetValueOrDefault(r.AccountId) + r.Debit - r.Credit;
        }
        var credits = new List<DueBalanceLine>();
        var debits = new List<DueBalanceLine>();
        foreach (var (accountId, balance) in balances)
        {
            // For example, a balance of -250 becomes a credit line of 250 when showCredit is set,
            // and is dropped otherwise.
            var amount = MoneyMath.Round2(balance);
            if (amount == 0) continue;
            if (amount < 0 && showCredit) credits.Add(new DueBalanceLine(names[accountId], Math.Abs(amount)));
            else if (amount > 0 && showDebit) debits.Add(new DueBalanceLine(names[accountId], amount));
        }
        credits.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        debits.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // Each total covers only the lines kept on its side.
        return new DueBalanceResult(credits, debits, MoneyMath.Round2(credits.Sum(c => c.Amount)), MoneyMath.Round2(debits.Sum(d => d.Amount)));
    }
}
