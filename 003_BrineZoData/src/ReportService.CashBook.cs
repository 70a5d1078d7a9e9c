/*
 * Builds a two-sided cash book report for a date range from ledger entries on accounts tagged as
 * cash. It first sums every earlier or opening cash entry into an opening balance. It then takes
 * the non-cash lines of each document that touched cash in the range, day by day: receipts go on
 * the left, payments on the right, and a running balance carries from one day to the next. Remarks
 * come from journal lines and document types from posted documents.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> CashBookAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var cashIds = (await db.Accounts.AsNoTracking().Where(a => a.SystemTag == "CASH").Select(a => a.Id).ToListAsync()).ToHashSet();

        // Only posted documents are in this map. Any other document falls back to the default
        // tuple, whose null type code becomes an empty string below.
        var docs = await Docs(db).AsNoTracking().Where(d => d.Status == DocumentStatus.Posted).ToDictionaryAsync(d => d.Id, d => (d.DocNo, d.DocTypeCode));

        // Grouping on a constant lets both sums run in one query. When no row matches, the result
        // is null and the opening balance is 0.
        var openRows = await Entries(db).AsNoTracking().Where(e => cashIds.Contains(e.AccountId) && (e.EntryDate < from || e.IsOpening))
            .GroupBy(_ => 1).Select(g => new { Dr = g.Sum(e => e.Debit), Cr = g.Sum(e => e.Credit) }).SingleOrDefaultAsync();
        // The balance is debit minus credit, so cash held shows as a positive number.
        var opening = (openRows?.Dr ?? 0m) - (openRows?.Cr ?? 0m);

        // Opening entries are left out here because they are already counted in the opening
        // balance.
        var rows = await Entries(db).AsNoTracking().Include(e => e.Account)
            .Where(e => e.EntryDate >= from && e.EntryDate <= to && !e.IsOpening)
            .OrderBy(e => e.EntryDate).ThenBy(e => e.DocumentId).ThenBy(e => e.EntryNo).ToListAsync();

        var cashDocIds = rows.Where(r => cashIds.Contains(r.AccountId)).Select(r => r.DocumentId).ToHashSet();
        // These contra lines are the other side of each cash movement. Only these lines are
        // listed, so a day whose cash moved only between cash accounts gets no block.
        var contra = rows.Where(r => cashDocIds.Contains(r.DocumentId) && !cashIds.Contains(r.AccountId)).ToList();

        // build set of cash-book doc IDs
        var cashDocList = cashDocIds.ToList();
        var cashBookDocIds = (await db.Documents.AsNoTracking()
            .Where(d => cashDocList.Contains(d.Id) && d.DocTypeCode == "CASH_BOOK")
            .Select(d => d.Id).ToListAsync()).ToHashSet();

        // remark map for contra lines
        var remarkMap = new Dictionary<(long, long, decimal, decimal), string>();
        var jlines = await db.JournalLines.AsNoTracking()
            .Where(j => cashDocList.Contains(j.DocumentId) && j.Remark != null && j.Remark != "")
            .Select(j => new { j.DocumentId, j.AccountId, j.Debit, j.Credit, j.Remark })
            .ToListAsync();
        foreach (var jl in jlines)
            remarkMap.TryAdd((jl.DocumentId, jl.AccountId, jl.Debit, jl.Credit), jl.Remark);

        var result = new ReportResult
        {
            Title = "Cash Book", SubTitle = $"{Date(from)} to {Date(to)}", Landscape = false,
            Columns = new()
            {
                new("cr_particulars", "Particulars", NoFit: true, Width:1.8),
                new("cr_remarks", "Remarks", Width:1.0),
                new("cr_amount", "Receipt (Cr.)", IsAmount: true, Width:1.2),
                new("date", "", Width:0.4),
                new("dr_particulars", "Particulars", NoFit: true, Width:1.8),
                new("dr_remarks", "Remarks", Width:1.0),
                new("dr_amount", "Payment (Dr.)", IsAmount: true, Width:1.2),
            },
        };

        decimal balance = opening;
        // The rows were sorted by date before grouping, and grouping keeps first-seen order, so
        // the balance rolls forward in date order.
        foreach (var g in contra.GroupBy(x => x.EntryDate))
        {
            // A credit on a contra account means cash came in (a receipt). A debit means cash went
            // out (a payment).
            var recs = g.Where(x => x.Credit > 0).ToList();
            var pays = g.Where(x => x.Debit > 0).ToList();
            decimal prevBal = balance, totRcpt = recs.Sum(x => x.Credit), totPay = pays.Sum(x => x.Debit);
            balance = balance + totRcpt - totPay;

            result.Rows.Add(new() { ["__banner"] = Date(g.Key), ["cr_particulars"] = Date(g.Key) });

            // A document ID of 0 marks the balance lines so they get no document link.
            var recsLines = new List<(string Part, string Rem, decimal Amt, long DocId, string DocTyp)> { ("Opening Balance", "b/d", prevBal, 0, "") };
            recsLines.AddRange(recs.Select(r =>
            {
                // The remark comes from the journal line that matches on document, account and both
                // amounts. When several lines match, the first one loaded wins.
                var rem = remarkMap.GetValueOrDefault((r.DocumentId, r.AccountId, r.Debit, r.Credit), "");
                return (r.Account!.Name, rem, r.Credit, r.DocumentId, docs.GetValueOrDefault(r.DocumentId).DocTypeCode ?? "");
            }));

            var paysLines = pays.Select(r =>
            {
                var rem = remarkMap.GetValueOrDefault((r.DocumentId, r.AccountId, r.Debit, r.Credit), "");
                return (Part: r.Account!.Name, Rem: rem, Amt: r.Debit, DocId: r.DocumentId, DocTyp: docs.GetValueOrDefault(r.DocumentId).DocTypeCode ?? "");
            }).ToList();
            paysLines.Add(("Closing Balance", "c/d", balance, 0, ""));

            // Both sides share the same rows. For example, 2 receipts plus the opening line make 3
            // rows, and 1 payment plus the closing line make 2. The loop writes 3 rows, and the
            // last one fills only the receipt side.
            int n = Math.Max(recsLines.Count, paysLines.Count);
            for (int i = 0; i < n; i++)
            {
                var line = new Dictionary<string, string>();
                if (i < recsLines.Count)
                {
                    line["cr_particulars"] = recsLines[i].Part;
                    line["cr_remarks"] = recsLines[i].Rem;
                    line["cr_amount"] = MoneyZ(recsLines[i].Amt);
                    if (recsLines[i].DocId > 0) { line["__docid"] = recsLines[i].DocId.ToString(); line["__doctype"] = recsLines[i].DocTyp; }
                }
                if (i < paysLines.Count)
                {
                    line["dr_particulars"] = paysLines[i].Part;
                    line["dr_remarks"] = paysLines[i].Rem;
                    line["dr_amount"] = MoneyZ(paysLines[i].Amt);
                    // The payment side uses its own link keys so that one row can link to two
                    // documents.
                    if (paysLines[i].DocId > 0) { line["__docid2"] = paysLines[i].DocId.ToString(); line["__doctype2"] = paysLines[i].DocTyp; }
                }
                result.Rows.Add(line);
            }

            // Both totals are always equal. For example, opening 100, receipts 50 and payments 30
            // give a closing balance of 120. The left total is 100+50=150 and the right total is
            // 30+120=150.
            result.Rows.Add(new() { ["cr_remarks"] = "Total ------->", ["cr_amount"] = MoneyZ(prevBal + totRcpt),
                ["dr_remarks"] = "Total ------->", ["dr_amount"] = MoneyZ(totPay + balance), ["__bold"] = "1" });
        }

        return result;
    }
}
