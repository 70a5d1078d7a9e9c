/*
 * Builds a list of posted bills due on or before the given date, ordered by due date, with each
 * bill's total beside its party's net ledger balance as of that date. Bills are loaded first.
 * Their distinct party ids then drive a lookup of party names and one grouped sum over ledger
 * entries, so the balance query covers only parties that have a due bill.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>"Due Date Balance" — the bills that are due as of the date.</summary>
    public async Task<ReportResult> DueBalanceAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        var docs = await Docs(db).AsNoTracking().Include(d => d.Party)
            .Where(d => d.Status == DocumentStatus.Posted && d.DueDate != null && d.DueDate <= asOn && d.PartyId != null).OrderBy(d => d.DueDate).ToListAsync();
        // PartyId cannot be null here because the bill query filters out bills without a party.
        var partyIds = docs.Select(d => d.PartyId!.Value).Distinct().ToList();
        var parties = await db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        // Net is total debits minus total credits. For example, debits of 500 and credits of 700
        // give -200.
        var nets = await Entries(db).AsNoTracking().Where(e => e.PartyId != null && partyIds.Contains(e.PartyId.Value) && e.EntryDate <= asOn)
            .GroupBy(e => e.PartyId!.Value).Select(g => new { PartyId = g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit) })
            .ToDictionaryAsync(x => x.PartyId, x => x.Net);
        var r = new ReportResult
        {
            Title = "Due Date Balance", SubTitle = $"Bills due on or before {Date(asOn)}",
            Columns = { new("due", "Due Date"), new("no", "Bill No"), new("party", "Party"),
                        new("bill", "Bill Amount", IsAmount: true), new("net", "Party Net Balance", IsAmount: true) }
        };
        foreach (var d in docs)
        {
            // A party with no entries up to asOn gets 0, which is shown as "0 Dr".
            var net = nets.GetValueOrDefault(d.PartyId!.Value);
            // The sign of net picks the suffix, so -200 displays as 200 followed by Cr.
            r.Rows.Add(new() { ["due"] = Date(d.DueDate!.Value), ["no"] = d.DocNo, ["party"] = parties[d.PartyId!.Value].Name,
                               ["bill"] = MoneyZ(d.GrandTotal), ["net"] = $"{MoneyZ(Math.Abs(net))} {(net >= 0 ? "Dr" : "Cr")}" });
        }
        return r;
    }
}
