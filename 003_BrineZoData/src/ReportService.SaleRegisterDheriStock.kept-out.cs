/*
 * Builds the stock ledger report and the dashboard figures. StockAsync loads posted documents for
 * one stock side in a date range, ordered by date and Id. It then emits either one row per day or
 * one row per document, carrying a running quantity balance and a running vehicle-register balance
 * into string-valued cells. Totals are derived afterwards by parsing those cells back through dec.
 * DashboardDataAsync runs several independent queries on one context and shapes the results into
 * counts, a top-party list with sparklines, a six-month chart and the eight newest documents.
 */
using System.Globalization;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.SaleRegisterDheriStock.cs.
public partial class ReportService
{
    /// <summary>
    /// Side 0 gives the receipt ledger and any other value gives the delivery ledger; detailed
    /// switches from day-wise grouping to one row per document.
    /// </summary>
    public async Task<ReportResult> StockAsync(DateOnly from, DateOnly to, int side, bool detailed)
    {
        await using var db = await factory.CreateDbContextAsync();
        // On side 0 the query first admits directions 2 and 3, and the next filter narrows that
        // set, so dirVals only bounds what the database returns.
        var dirVals = side == 0 ? new[] { 2, 3 } : new[] { 1 };
        var q = db.Documents.AsNoTracking().Include(d => d.Party)
            .Where(d => d.Status != 0 && dirVals.Contains(d.StockDirection) && d.DocDate >= from && d.DocDate <= to);
        // Side 0 keeps direction-2 documents plus Form-J documents, so a direction-3 Form-J stays
        // while other direction-3 documents drop out; the other side keeps direction 1 only.
        if (side == 0) q = q.Where(d => d.StockDirection == 2 || d.DocTypeCode == "FORM_J"); else q = q.Where(d => d.StockDirection == 1);
        // Ordering by date and then Id fixes the sequence the running balances accumulate in, so
        // equal-dated documents always fold in the same order.
        var docs = await q.OrderBy(d => d.DocDate).ThenBy(d => d.Id).ToListAsync();

        var r = new ReportResult
        {
            Title = side == 0 ? "Stock Ledger (Receipt)" : "Stock Ledger (Delivery)",
            SubTitle = $"{Date(from)} to {Date(to)}" + (side == 0 ? "  ·  Form-J excluded from qty/bal" : ""),
        };

        if (!detailed)
        {
            r.Columns = new()
            {
                new("date", "Date"), new("docs", "Invoice"), new("inv", "Invoice Details"),
                new("rq", "Receipt Qty", false, true), new("rbags", "Receipt Bags", false, true),
                new("vrqty", "Register Qty", false, true), new("vrbags", "Register Bags", false, true),
                new("dq", "Delivery Qty", false, true), new("dbags", "Delivery Bags", false, true),
                new("bal", "Balance", false, true),
                new("vbal", "Bág-haj ⊳", false, true, Highlight: true), new("vbalbags", "⊳ Bags", false, true), new("vadjbags", "Bag Adj (±)", false, true),
            };
            // Groups come from the loaded list, so each key is a date with at least one document.
            var byDate = docs.GroupBy(d => d.DocDate).OrderBy(g => g.Key);
            decimal run = 0;
            int runBags = 0;
            decimal runVhQty = 0;
            int runVhBags = 0;
            foreach (var g in byDate) 
            { 
                var movements = g.ToList();
                // Every document falls into exactly one of the invoice or vehicle sets by
                // DocTypeCode, except a direction-1 DC, which counts in both. For example, on side
                // 0 a day with a 12.25 receipt and an 8 Form-J gives rq 12.25, vrqty 8 and bal
                // +12.25.
                var invoices = movements.Where(m => m.DocTypeCode != "FORM_J").ToList();
                var vehicles = movements.Where(m => m.DocTypeCode == "FORM_J" || (m.StockDirection == 1 && m.DocTypeCode == "DC")).ToList();
                
                if (invoices.Count == 0 && vehicles.Count == 0) continue;

                // Receipt figures count only direction-2 invoices, so on side 1 they are always
                // zero.
                decimal recQ = invoices.Where(d => d.StockDirection == 2).Sum(d => d.TotalQty);
                int recB = invoices.Where(d => d.StockDirection == 2).Sum(d => d.TotalBags);
                // On side 1 every invoice of the day is a delivery. For example, DC documents of
                // 10 and 5.5 give dq 15.5 and lower run by 15.5.
                decimal delQ = side == 1 ? invoices.Sum(d => d.TotalQty) : 0m;
                int delB = side == 1 ? invoices.Sum(d => d.TotalBags) : 0;
                run += recQ - delQ;
                runBags += recB - delB;

                decimal vhQ = vehicles.Sum(d => d.TotalQty);
                int vhB = vehicles.Sum(d => d.TotalBags);
                // The vehicle balance only moves on side 1, where it falls by the day's register
                // quantity. On side 0 the vbal and vbalbags cells stay at 0.
                if (side == 1)
                {
                    runVhQty -= vhQ;
                    runVhBags -= vhB;
                }

                // A null Party leaves empty parentheses after the document number.
                var invDetails = invoices.Select(d => $"{d.DocNoDisplay} ({d.Party?.Name})");

                r.Rows.Add(new()
                {
                    ["date"] = Date(g.Key),
                    ["docs"] = string.Join(", ", invoices.Select(d => $"{d.SeriesCode} {d.DocNoDisplay}")),
                    ["inv"] = string.Join("; ", invDetails),
                    ["rq"] = recQ > 0 ? recQ.ToString("0.###") : "",
                    ["rbags"] = recB > 0 ? Qty(recB).ToString() : "",
                    ["vrqty"] = vhQ > 0 ? vhQ.ToString("0.###") : "",
                    ["vrbags"] = vhB > 0 ? Qty(vhB).ToString() : "",
                    ["dq"] = delQ > 0 ? delQ.ToString("0.###") : "",
                    ["dbags"] = delB > 0 ? Qty(delB).ToString() : "",
                    ["bal"] = run.ToString("0.###"),
                    ["vbal"] = runVhQty.ToString("0.###"),
                    ["vbalbags"] = runVhBags.ToString(),
                    ["vadjbags"] = "0",
                });
            }
            // Totals re-read the formatted cells, where blank cells parse as 0. Because "0.###"
            // rounds each cell to three decimals, the total is the sum of the rounded day figures.
            r.Totals["rq"] = r.Rows.Sum(x => dec(x["rq"])).ToString("0.###");
            r.Totals["rbags"] = r.Rows.Sum(x => (int)dec(x["rbags"])).ToString();
            r.Totals["vrqty"] = r.Rows.Sum(x => dec(x["vrqty"])).ToString("0.###");
            r.Totals["vrbags"] = r.Rows.Sum(x => (int)dec(x["vrbags"])).ToString();
            r.Totals["dq"] = r.Rows.Sum(x => dec(x["dq"])).ToString("0.###");
            r.Totals["dbags"] = r.Rows.Sum(x => (int)dec(x["dbags"])).ToString();
            // The balance totals are the closing running values rather than sums, and they are "0"
            // when no documents matched.
            r.Totals["bal"] = run.ToString("0.###");
            r.Totals["vbal"] = runVhQty.ToString("0.###");
            r.Totals["vbalbags"] = runVhBags.ToString();
            r.Totals["vadjbags"] = "0";
        }
        else
        {
            // Same balance columns as the summary, with Particulars in place of the invoice
            // columns.
            r.Columns = new()
            {
                new("date", "Date"), new("particular", "Particulars"), new("rq", "Receipt Qty", false, true),
                new("rbags", "Receipt Bags", false, true), new("vrqty", "Register Qty", false, true),
                new("vrbags", "Register Bags", false, true), new("dq", "Delivery Qty", false, true),
                new("dbags", "Delivery Bags", false, true), new("bal", "Balance", false, true),
                new("vbal", "Bág-haj ⊳", false, true, Highlight: true), new("vbalbags", "⊳ Bags", false, true), new("vadjbags", "Bag Adj (±)", false, true),
            };
            decimal run = 0;
            int runBags = 0;
            decimal runVhQty = 0;
            int runVhBags = 0;
            // Each document gets its own row, so a day with three documents shows three successive
            // balances.
            foreach (var d in docs)
            {
                decimal recQ = d.StockDirection == 2 ? d.TotalQty : 0m;
                int recB = d.StockDirection == 2 ? d.TotalBags : 0;
                decimal delQ = side == 1 ? d.TotalQty : 0m;
                int delB = side == 1 ? d.TotalBags : 0;
                run += recQ - delQ;
                runBags += recB - delB;

                // This is the same vehicle-register test as in the summary branch, applied per
                // document.
                decimal vhQ = (d.DocTypeCode == "FORM_J" || (d.StockDirection == 1 && d.DocTypeCode == "DC")) ? d.TotalQty : 0m;
                int vhB = (d.DocTypeCode == "FORM_J" || (d.StockDirection == 1 && d.DocTypeCode == "DC")) ? d.TotalBags : 0;
                if (side == 1)
                {
                    runVhQty -= vhQ;
                    runVhBags -= vhB;
                }

                // The __docid and __doctype keys are extra cells with no column, carrying the
                // document identity alongside the visible values.
                r.Rows.Add(new()
                {
                    ["date"] = Date(d.DocDate), ["particular"] = $"{d.DocTypeCode} {d.DocNoDisplay}  {d.Party?.Name}",
                    ["rq"] = recQ > 0 ? recQ.ToString("0.###") : "", ["rbags"] = recB > 0 ? recB.ToString() : "",
                    ["vrqty"] = vhQ > 0 ? vhQ.ToString("0.###") : "", ["vrbags"] = vhB > 0 ? vhB.ToString() : "",
                    ["dq"] = delQ > 0 ? delQ.ToString("0.###") : "", ["dbags"] = delB > 0 ? delB.ToString() : "",
                    ["bal"] = run.ToString("0.###"),
                    ["vbal"] = runVhQty.ToString("0.###"), ["vbalbags"] = runVhBags.ToString(), ["vadjbags"] = "0", ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
                });
            }
            r.Totals["rq"] = r.Rows.Sum(x => dec(x["rq"])).ToString("0.###");
            r.Totals["rbags"] = r.Rows.Sum(x => (int)dec(x["rbags"])).ToString();
            r.Totals["vrqty"] = r.Rows.Sum(x => dec(x["vrqty"])).ToString("0.###");
            r.Totals["vrbags"] = r.Rows.Sum(x => (int)dec(x["vrbags"])).ToString();
            r.Totals["dq"] = r.Rows.Sum(x => dec(x["dq"])).ToString("0.###");
            r.Totals["dbags"] = r.Rows.Sum(x => (int)dec(x["dbags"])).ToString();
            r.Totals["bal"] = run.ToString("0.###");
            r.Totals["vbal"] = runVhQty.ToString("0.###");
            r.Totals["vbalbags"] = runVhBags.ToString();
            r.Totals["vadjbags"] = "0";
        }
        return r;
    }

    /// <summary>
    /// Every figure is computed on one context. Only the top-party list and the chart share data,
    /// both reading the single in-memory list allDocs.
    /// </summary>
    public async Task<DashboardData> DashboardDataAsync()
    {
        using var db = await factory.CreateDbContextAsync();
        var fy = await Fy.CurrentAsync(db);
        var today = DateOnly.FromDateTime(DateTime.Today);

        // The nullable cast makes an empty set sum to null, which becomes 0 instead of failing.
        var invTotal = await db.Documents.Where(d => fy.Contains(d.DocDate) && d.Status != 0 && d.SeriesCode != null).SumAsync(d => (decimal?)d.DocTotal) ?? 0;
        var postedCount = await db.Documents.CountAsync(d => fy.Contains(d.DocDate) && d.Status != 0);
        var partyCount = await db.Parties.CountAsync(p => p.Active);
        // Items with no minimum set are never counted as low.
        var lowStock = await db.Items.CountAsync(i => i.MinStockQty != null && i.CurrentStockQty <= i.MinStockQty);

        var allDocs = await db.Documents.AsNoTracking().Include(d => d.Party)
            .Where(d => d.Status != DocStatus.Cancelled && (d.SeriesCode != null || d.DocTypeCode == "FORM_J"))
            .OrderByDescending(d => d.DocDate).ThenByDescending(d => d.Id).ToListAsync();
        // The eight parties with the most documents are kept, and a null party shows as "Walk-in".
        // Initials take the first letters of the first two words, so "Ram Lal Traders" gives "RL".
        // Each of the 14 sparkline buckets i counts documents aged in (2i−2, 2i] days: bucket 0
        // holds today and tomorrow, and a document 5 days old falls in bucket 3.
        var grouped = allDocs.GroupBy(d => d.PartyId).OrderByDescending(g => g.Count())
            .Select(g => new PartyActivity
            {
                PartyId = g.Key,
                Name = g.First().Party?.Name ?? "Walk-in",
                Initials = string.Concat((g.First().Party?.Name ?? "particular").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]).Take(2)).ToUpper(),
                Count = g.Count(),
                LastDate = g.Max(x => x.DocDate),
                Sparkline = Enumerable.Range(0, 14).Select(i => g.Count(d => (today.DayNumber - d.DocDate.DayNumber) <= i * 2 && (today.DayNumber - d.DocDate.DayNumber) > (i - 1) * 2)).ToList()
            }).Take(8).ToList();

        // The chart covers six months ending with the current one. Farmer is the month's positive
        // TotalQty divided by 1000, and Paid counts series documents with zero quantity.
        var chartData = Enumerable.Range(0, 6).Select(i => today.AddMonths(i - 5)).Select(m => new PurchaseChartData
        {
            Month = new DateOnly(m.Year, m.Month, 1).ToString("MMM"),
            Farmer = allDocs.Where(d => d.DocDate.Month == m.Month && d.DocDate.Year == m.Year && d.TotalQty > 0).Sum(d => d.TotalQty) / 1000m,
            Paid = allDocs.Where(d => d.DocDate.Month == m.Month && d.DocDate.Year == m.Year && d.SeriesCode != null && d.TotalQty == 0).Count()
        }).ToList();
        // The floor of 1 keeps the percentages finite when every month is zero; each bar is its
        // value over the largest Farmer+Paid.
        var maxV = Math.Max(1m, chartData.Max(c => c.Farmer + c.Paid));
        foreach (var c in chartData) { c.FarmerPct = c.Farmer / maxV; c.PaidPct = c.Paid / maxV; }

        var pending = await db.Documents.CountAsync(d => d.PrintStatus == PrintStatus.Pending && d.Status != 0);
        // One job reads "~30s for last 1"; any other count, including 0, uses 20 s per job, so 3
        // gives "~60s remaining".
        var pendingEta = pending == 1 ? "~30s for last 1" : $"{pending} jobs queued · ~{pending * 20}s remaining";

        // The eight newest documents are taken by CreatedAt rather than DocDate. The summary names
        // the first line's item plus "+N" for the rest, and falls back to GrainForm.Dhan when
        // there are no lines.
        var recent = await db.Documents.AsNoTracking().Include(d => d.Party).Include(d => d.Lines!).ThenInclude(l => l.Item)
            .Where(d => d.Status != 0 && (d.SeriesCode != null || d.DocTypeCode == "FORM_J"))
            .OrderByDescending(d => d.CreatedAt).Take(8).Select(d => new RecentActivity
            {
                Time = d.CreatedAt.ToLocalTime().ToString("hh:mm tt"),
                DocNoDisplay = d.SeriesCode == null ? d.DocNo : d.SeriesCode + " " + d.DocNoDisplay,
                PartyName = d.Party == null ? "Particular" : d.Party.Name,
                GrainSummary = d.Lines == null || d.Lines.Count == 0 ? "No lines" : d.Lines.First().Item.Name + (d.Lines.Count > 1 ? " +" + (d.Lines.Count - 1) : ""),
                GrainQty = d.TotalQty,
                GrainForm = d.Lines != null && d.Lines.Count > 0 ? d.Lines.First().GrainForm : BrineZo.Domain.Entities.GrainForm.Dhan,
                IsForm = d.DocTypeCode == "FORM_J",
                Amount = d.DocTotal
            }).ToListAsync();

        // Revenue is divided by 10,000,000 and shown to two places, so 25,000,000 becomes "2.50
        // Cr".
        return new DashboardData
        {
            Revenue = $"{(invTotal / 10000000m):F2} Cr",
            PostedCount = postedCount,
            PartyCount = partyCount,
            LowStockCount = lowStock,
            Parties = grouped,
            Chart = chartData,
            PendingPrint = pending,
            PendingPrintEta = pendingEta,
            Recent = recent
        };
    }

    /// <summary>
    /// Parses with the invariant culture and number style, so thousands separators are accepted;
    /// blank or unparsable text yields 0.
    /// </summary>
    private static decimal dec(string s) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
}
