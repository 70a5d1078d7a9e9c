/*
 * Builds a per-account balance report for a date range, with opening, credit, debit and closing
 * balance per account and a closing total row. Account names and groups are loaded first. An
 * optional group filter is resolved to a set of group ids. Three grouped entry queries then give
 * opening nets, in-period movements and the accounts with any entry up to the end date. Accounts
 * are walked in name order, filtered by group and skipped when all amounts are zero, each adding a
 * row and feeding running totals.
 */
using BrineZo.Domain;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> PartyBalancesAsync(DateOnly from, DateOnly to, long? groupId, string? groupNameFilter)
    {
        await using var db = await factory.CreateDbContextAsync();

        var accountNames = await db.Accounts.AsNoTracking().Select(a => new {a.Id, a.Name, a.AccountGroupId}).ToListAsync();
        var names = accountNames.ToDictionary(a => a.Id, a => a.Name);
        var groupOf = accountNames.ToDictionary(a => a.Id, a => a.AccountGroupId);

        var groups = await db.AccountGroups.AsNoTracking().ToListAsync();

        // `Groups` narrows the report by path ("Indirect Expenses|IndEx.gen")
        // • `GroupId` by id — the on-screen navigator's choice, taking precedence (2.0.3)
        var filter = (groupNameFilter ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When groupId is given it overrides the path filter; with neither, wanted stays null and
        // Included lets every account through.
        var wanted = groupId == null
            ? filter.Length == 0 ? null : GroupTree.MatchingPath(groups, filter)
            : GroupTree.WithDescendants(groups, [groupId.Value]);

        // Opening is signed debit minus credit of all entries before from, plus entries flagged as
        // opening inside the range, so an opening entry dated mid-period counts as opening rather
        // than movement.
        var openings = await Entries(db).AsNoTracking()
            .Where(e => e.EntryDate < from || (e.IsOpening && e.EntryDate >= from && e.EntryDate <= to))
            .GroupBy(e => e.AccountId)
            .Select(g => new {AccountId = g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit)})
            .ToDictionaryAsync(x => x.AccountId, x => x.Net);

        // Opening entries are excluded here, so no entry is counted in both openings and
        // movements.
        var movements = await Entries(db).AsNoTracking()
            .Where(e => e.EntryDate >= from && e.EntryDate <= to && !e.IsOpening)
            .GroupBy(e => e.AccountId)
            .Select(g => new {AccountId = g.Key, Dr = g.Sum(e => e.Debit), Cr = g.Sum(e => e.Credit)})
            .ToDictionaryAsync(x => x.AccountId);

        // Accounts whose only entries fall after to never get a row.
        var accountIds = await Entries(db).AsNoTracking()
            .Where(e => e.EntryDate <= to)
            .Select(e => e.AccountId)
            .Distinct()
            .ToListAsync();

        var result = new ReportResult
        {
            Title = "A/c Balance",
            SubTitle = Date(from) + " to " + Date(to),
            Columns =
            [
                new ReportColumn("particulars", "Particulars", false, false, 4.6, 0, 0, false, false),
                new ReportColumn("opening", "Opening", true, false, 1.35, 0, 0, false, false),
                new ReportColumn("cr", "Amount (Cr.)", true, false, 1.35, 0, 0, false, false),
                new ReportColumn("dr", "Amount (Dr.)", true, false, 1.35, 0, 0, false, false),
                new ReportColumn("balance", "Balance", true, false, 1.35, 0, 0, false, false),
                new ReportColumn("side", "", false, false, 0.6, 0, 0, false, false),
            ],
        };

        decimal totalCr = 0, totalDr = 0, totalBalance = 0;
        // Ids missing from the account list sort as an empty name, ahead of named accounts.
        foreach (var id in accountIds.OrderBy(id => names.GetValueOrDefault(id, "")))
        {
            if (!Included(id)) continue;

            var opening = openings.GetValueOrDefault(id);
            var movement = movements.GetValueOrDefault(id);
            var cr = movement?.Cr ?? 0m;
            var dr = movement?.Dr ?? 0m;
            // Drops accounts with nothing to show, for example an account whose earlier entries
            // net to zero and that has no movement in the range.
            if (opening == 0 && cr == 0 && dr == 0) continue;

            // Example: opening 100, dr 50, cr 200 gives -50, shown as 50 with the side label for
            // -50.
            var balance = opening + dr - cr;
            totalCr += cr;
            totalDr += dr;
            totalBalance += balance;
            result.Rows.Add(new Dictionary<string, string>
            {
                ["particulars"] = names.GetValueOrDefault(id, ""),
                ["opening"] = opening == 0 ? "" : MoneyZ(Math.Abs(opening)) + " " + DrCrLabel(opening),
                ["cr"] = MoneyZ(cr),
                ["dr"] = MoneyZ(dr),
                ["balance"] = MoneyZ(Math.Abs(balance)),
                ["side"] = DrCrLabel(balance),
                ["__accountid"] = id.ToString(),
            });
        }

        // The total balance adds signed balances, so debit and credit balances offset each other;
        // the total row leaves opening empty.
        result.Rows.Add(new Dictionary<string, string>
        {
            ["particulars"] = "TOTAL",
            ["cr"] = MoneyZ(totalCr),
            ["dr"] = MoneyZ(totalDr),
            ["balance"] = MoneyZ(Math.Abs(totalBalance)),
            ["side"] = DrCrLabel(totalBalance),
            ["__bold"] = "1",
        });
        return result;

        // While a filter is active, an account with no group, or not in the account list, is
        // excluded.
        bool Included(long accountId) =>
            wanted == null
            || (groupOf.TryGetValue(accountId, out var group) && group.HasValue && wanted.Contains(group.Value));
    }
}
