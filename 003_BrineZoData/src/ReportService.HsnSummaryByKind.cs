/*
 * Loads lines of final documents of the requested kinds dated within the inclusive from-to range,
 * with item, unit, type and charges, and returns one tax row per line sorted by HSN code.
 * Documents with a GST-typed charge use the GST amounts stored on each line. Other documents get
 * GST totals from GstLedgerCalculator, spread over their lines by each line's share of the
 * document's line amounts. Rows are not merged per HSN.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// HSN-wise taxable/tax summary of final documents of the given kinds within
    /// the from-to period. Read-only.
    /// </summary>
    public async Task<List<(string Hsn, decimal GstRate, string Item, string Unit,
        decimal Qty, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst)>> HsnSummaryAsync(
        DocumentKind[] kinds, DateOnly from, DateOnly to)
    {
        await using var db = Db();
        var q = db.DocumentLines.Include(l => l.Item).ThenInclude(i => i!.Unit)
            .Include(l => l.Document)!.ThenInclude(d => d!.DocType)
            .Include(l => l.Document)!.ThenInclude(d => d!.Charges).ThenInclude(c => c.ChargeType)
            .Where(l => l.Document!.Status == DocumentStatus.Final
                && kinds.Contains(l.Document.DocType.Kind)
                && l.Document.DocDate >= from && l.Document.DocDate <= to)
            .Select(l => new { l, d = l.Document! });
        var rows = await q.ToListAsync();   // sqlite can't sum decimal
        // plain invoices carry their GST proportionally per line, so derive each
        // document's GST totals and split them by line value
        var docGst = new Dictionary<long, (decimal Cgst, decimal Sgst, decimal Igst, decimal GstRate)>();
        var docGoods = new Dictionary<long, decimal>();
        // Each document repeats once per loaded line, so DistinctBy computes its totals once per
        // Id.
        foreach (Document d in rows.Select(x => x.d).DistinctBy(d => d.Id))
        {
            GstLedgerCalculator.BuildLines(d.Lines, d.Charges,
                d.GstClassification, 0m, out var gst);
            // The reported rate is that of the GST entry with the largest taxable value, or 0 when
            // there are none.
            docGst[d.Id] = (gst.Sum(g => g.Cgst), gst.Sum(g => g.Sgst), gst.Sum(g => g.Igst),
                gst.OrderByDescending(g => g.Taxable).Select(g => g.Rate).FirstOrDefault());
            docGoods[d.Id] = d.Lines.Sum(l => l.Amount);
        }
        // a line on a GST-mapped charge-clone carries the GST block itself
        var docLineGst = rows.Select(x => x.d).DistinctBy(d => d.Id)
            .ToDictionary(d => d.Id, d => d.Charges.Any(c => c.ChargeType!.GstType != null));
        return rows.Select(x =>
        {
            var l = x.l;
            var d = x.d;
            // A line's own HSN wins over the item's, and a dash marks neither being set.
            string hsn = l.HsnCode ?? l.Item!.HsnCode ?? "-";
            decimal rate, cgst, sgst, igst;
            if (docLineGst.GetValueOrDefault(d.Id))
            {
                cgst = l.CgstAmount; sgst = l.SgstAmount; igst = l.IgstAmount;
                // A positive IGST rate is used as is; otherwise the rate is CGST plus SGST, e.g. 9
                // + 9 = 18.
                rate = l.IgstRate > 0 ? l.IgstRate : l.CgstRate + l.SgstRate;
            }
            else if (docGst.TryGetValue(d.Id, out var gb))
            {
                decimal denom = docGoods.GetValueOrDefault(d.Id);
                // For example, a line amount of 300 in a document whose lines total 1000 gives
                // share 0.3, so a document CGST of 90 yields 27. Zero goods gives a zero share
                // instead of dividing by zero. Since each line is rounded on its own, line sums
                // can differ slightly from the document total.
                decimal share = denom > 0 ? l.Amount / denom : 0m;
                cgst = MoneyMath.Round2(gb.Cgst * share);
                sgst = MoneyMath.Round2(gb.Sgst * share);
                igst = MoneyMath.Round2(gb.Igst * share);
                rate = gb.GstRate;          // document's dominant rate
            }
            else { rate = cgst = sgst = igst = 0m; }
            // The line amount is reported as the taxable value.
            return (hsn, rate, l.Item!.Name, l.Item.Unit.UqcCode, l.Qty, l.Amount,
                cgst, sgst, igst);
        }).OrderBy(r => r.hsn).ToList();
    }
}
