/*
 * Builds a two-sided trial balance as at a date. Each account's debits and credits up to that date
 * are summed and netted. Accounts with a net credit go on the left and those with a net debit on
 * the right, each side sorted by name. The sides are paired row by row, followed by a bold total
 * row and, when the totals differ, a difference row. An optional group id limits the accounts to
 * that group and its sub-groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>The report engine: turns the database into presentation-ready data.</summary>
public partial class ReportService
{
    /// <summary>Trial Balance as at the given date, with net balances landing on the debit or credit side.</summary>
    public async Task<ReportResult> TrialBalanceAsync(DateOnly asOn, long? groupId = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        var balances = await Entries(db).AsNoTracking()
            .Where(e => e.EntryDate <= asOn)
            .GroupBy(e => e.AccountId)
            .Select(g => new { AccountId = g.Key, Dr = g.Sum(e => e.Debit), Cr = g.Sum(e => e.Credit) })
            .ToListAsync();
        var accounts = await db.Accounts.AsNoTracking()
            .Select(a => new { a.Id, a.Name, a.AccountGroupId })
            .ToListAsync();
        var byId = accounts.ToDictionary(a => a.Id);
        // A chosen group takes in its sub-groups, as the Filtered Trial Balance does.
        var wanted = groupId is > 0
            ? GroupTree.WithDescendants(await db.AccountGroups.AsNoTracking().ToListAsync(), groupId.Value) : null;

        // Compute Dr/Cr per account
        var creditRows = new List<(string Name, decimal Amount, long Id)>();  // net credit balances
        var debitRows = new List<(string Name, decimal Amount, long Id)>();   // net debit balances
        foreach (var b in balances)
        {
            // Balances whose account id is not among the loaded accounts are dropped.
            if (!byId.TryGetValue(b.AccountId, out var acc)) continue;
            // With a group filter, an account without a group is excluded along with those in
            // other groups.
            if (wanted != null && !(acc.AccountGroupId is long g && wanted.Contains(g))) continue;
            // For example, Dr 500 and Cr 800 give a net of -300, listed as 300 on the credit side.
            // A net of exactly zero appears on neither side.
            var net = b.Dr - b.Cr;
            if (net > 0) debitRows.Add((acc.Name, net, b.AccountId));
            else if (net < 0) creditRows.Add((acc.Name, -net, b.AccountId));
        }

        // Sort alphabetically on each side
        creditRows = creditRows.OrderBy(x => x.Name).ToList();
        debitRows = debitRows.OrderBy(x => x.Name).ToList();

        decimal totalCr = creditRows.Sum(x => x.Amount);
        decimal totalDr = debitRows.Sum(x => x.Amount);

        var r = new ReportResult
        {
            Title = "Trial Balance",
            SubTitle = "As on " + Date(asOn),
            Columns =
            [
                new ReportColumn("cr_particulars", "Particulars", Width: 2),
                new ReportColumn("cr_amount", "Amount (Cr.)", IsAmount: true, Width: 1.3),
                new ReportColumn("dr_particulars", "Particulars", Width: 2, PadLeft: 15),
                new ReportColumn("dr_amount", "Amount (Dr.)", IsAmount: true, Width: 1.3),
            ],
        };

        // Emit credit rows on left, debit rows on right, paired by index
        int maxRows = Math.Max(creditRows.Count, debitRows.Count);
        for (int i = 0; i < maxRows; i++)
        {
            // Row i holds the i-th credit and i-th debit account. When one side runs out, the keys
            // for that side are left out of the row. The ids under __accountid and __accountid2
            // tie each side back to its account.
            var row = new Dictionary<string, string>();
            if (i < creditRows.Count)
            {
                row["cr_particulars"] = creditRows[i].Name;
                row["cr_amount"] = MoneyZ(creditRows[i].Amount);
                row["__accountid"] = creditRows[i].Id.ToString();
            }
            if (i < debitRows.Count)
            {
                row["dr_particulars"] = debitRows[i].Name;
                row["dr_amount"] = MoneyZ(debitRows[i].Amount);
                row["__accountid2"] = debitRows[i].Id.ToString();
            }
            r.Rows.Add(row);
        }
        r.Rows.Add(new Dictionary<string, string>
        {
            ["cr_particulars"] = "Total",
            ["cr_amount"] = MoneyZ(totalCr),
            ["dr_particulars"] = "Total",
            ["dr_amount"] = MoneyZ(totalDr),
            ["__bold"] = "1",
        });

        // The difference is shown on the smaller side, bringing both columns to the same figure.
        // For example, Dr 1,000 against Cr 900 puts 100 in the credit amount column.
        var diff = Math.Abs(totalDr - totalCr);
        if (diff != 0)
        {
            var row = new Dictionary<string, string> { ["cr_particulars"] = "Difference" };
            if (totalCr < totalDr) row["cr_amount"] = MoneyZ(diff);
            else row["dr_amount"] = MoneyZ(diff);
            r.Rows.Add(row);
        }
        return r;
    }
}
