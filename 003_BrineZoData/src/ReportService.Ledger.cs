/*
 * Builds a ledger report for one account over a date range. Entries before the start date are
 * summed into an opening balance. The period's entries are then joined to their documents, sorted
 * by date, document and entry number, and emitted one row each with a running balance.
 * Journal-line remarks are matched to entries by document, account and amounts. In detailed mode
 * each document's breakup lines follow its first entry.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Builds all report data.</summary>
public partial class ReportService
{
    public async Task<ReportResult> LedgerAsync(long accountId, DateOnly from, DateOnly to,
        bool detailed)
    {
        await using var db = await factory.CreateDbContextAsync();
        var ac = await db.Accounts.AsNoTracking().SingleAsync(a => a.Id == accountId);
        var sums = await Entries(db).AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < from)
            .GroupBy(_ => 1)
            .Select(g => new { Dr = g.Sum(e => e.Debit), Cr = g.Sum(e => e.Credit) })
            .SingleOrDefaultAsync();
        // Positive means a debit balance; for example, Dr 500 and Cr 800 give -300, displayed as
        // "300 Cr".
        decimal open = (sums?.Dr ?? 0) - (sums?.Cr ?? 0);

        var all = await Entries(db).AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate >= from && e.EntryDate <= to)
            .Join(Docs(db).Include(d => d.Party), e => e.DocumentId, d => d.Id, (e, d) => new { e, d })
            .OrderBy(x => x.e.EntryDate).ThenBy(x => x.e.DocumentId).ThenBy(x => x.e.EntryNo)
            .ToListAsync();

        // lines the purchase/sale flow posted with an actual narration
        var docIds = all.Select(x => x.e.DocumentId).Distinct().ToList();
        // Keyed by document, account, debit and credit, because entries carry no direct link to
        // their journal line.
        var remarks = new Dictionary<(long, long, decimal, decimal), string>();
        var jl = await db.JournalLines.AsNoTracking()
            .Where(j => docIds.Contains(j.DocumentId) && j.Remark != null && j.Remark != "")
            .Select(j => new { j.DocumentId, j.AccountId, j.Debit, j.Credit, j.Remark })
            .ToListAsync();
        // When several lines share the same key, TryAdd keeps the first remark and drops the rest.
        foreach (var j in jl)
            remarks.TryAdd((j.DocumentId, j.AccountId, j.Debit, j.Credit), j.Remark!);

        // The breakup query is skipped when not detailed or when the period has no entries.
        Dictionary<long, List<(string, decimal)>> breakup = detailed && docIds.Count > 0
            ? await CalcDebitCreditDescriptionsAsync(docIds, db) : new();

        var r = new ReportResult
        {
            Title = "Ledger : " + ac.Name, SubTitle = $"{Date(from)} to {Date(to)}", TitleAlignLeft = true,
            HeaderRight = "Opening : " + MoneyZ(Math.Abs(open)) + " " + (open >= 0 ? "Dr" : "Cr"),
            Landscape =false,
            Columns = { new("date", "Date", Width: detailed ? 1.15 : 0.9), new("no", "Voucher No", Width: 1.4), new("narration", "Particulars", Width: detailed ? 2.3 : 2.4, CellFontSize: 6.5),
                        new("type", "Type", IsAmount: detailed, Width: detailed ? 1.15 : 0.8), new("credit", "Credit", IsAmount: true, Width: 1.2),
                        new("debit", "Debit", IsAmount: true, Width: 1.2), new("balance", "Balance", IsAmount: true, Width: 1.3), }
        };
        if (open != 0) r.Rows.Add(new() { ["narration"] = "Opening Balance",
            ["balance"] = MoneyZ(Math.Abs(open)) + " " + (open >= 0 ? "Dr" : "Cr"),
            ["__boldcols"] = "narration,balance" });
        decimal dr = 0, cr = 0;
        foreach (var x in all)
        {
            open += x.e.Debit - x.e.Credit;
            dr += x.e.Debit; cr += x.e.Credit;
            r.Rows.Add(new() { ["date"] = Date(x.e.EntryDate), ["no"] = x.d.DocNo,
                ["type"] = DocTypes.All.TryGetValue(x.d.DocTypeCode, out var dtc) ? dtc.ShortName : x.d.DocTypeCode,
                ["narration"] = JoinParticulars(
                    x.e.SourceTag.StartsWith("WITHHOLDING") ? (x.e.SourceTag.EndsWith("TDS") ? "TDS deducted" : "TCS collected")
                    : x.d.DocTypeCode is "CASH_BOOK" or "JOURNAL_BOOK" ? "" : (x.d.Narration ?? x.d.Party?.Name ?? ""),
                    remarks.GetValueOrDefault((x.e.DocumentId, x.e.AccountId, x.e.Debit, x.e.Credit), "")),
                ["debit"] = Money(x.e.Debit), ["credit"] = Money(x.e.Credit),
                ["balance"] = MoneyZ(Math.Abs(open)) + " " + (open >= 0 ? "Dr" : "Cr"),
                ["__docid"] = x.e.DocumentId.ToString(), ["__doctype"] = x.d.DocTypeCode });
            if (detailed) r.Rows[^1]["__boldtext"] = "1";
            // Remove ensures a document's breakup rows are added once, under its first entry, even
            // if it has several entries in range.
            if (breakup.Remove(x.e.DocumentId, out var br))
                foreach (var (name, amt) in br)
                    r.Rows.Add(new() { ["narration"] = "    " + name, ["type"] = Money(amt),
                        ["__docid"] = x.e.DocumentId.ToString(), ["__doctype"] = x.d.DocTypeCode });
        }
        // The totals cover only the period's movements and exclude the opening balance.
        r.Totals["debit"] = MoneyZ(dr); r.Totals["credit"] = MoneyZ(cr);
        r.Totals["balance"] = MoneyZ(Math.Abs(open)) + " " + (open >= 0 ? "Dr" : "Cr");
        return r;
    }
}
