/*
 * Builds a per-party TDS statement from posted documents dated up to the end date, splitting each
 * party's base amounts and tax into a part before the start date and a part inside the range.
 * Rates and thresholds come from the Settings table through TdsConfig; the sale path uses its sale
 * rate and test, and the expense path uses the head chosen by HeadSpec. Each party's documents are
 * replayed in date then Id order, so running totals decide when tax begins. Rows whose total tax
 * is zero are dropped, and the rest are sorted by party and summed.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<TdsStmtResult> TdsStatementDetailAsync(bool sale, string? head, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var sets = await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
        var cfg = TdsConfig.FromSettings(sets);
        var rows = new List<TdsStmtRow>();
        decimal titleRate;
        if (sale)
        {
            titleRate = cfg.SaleRate;
            var saleTypes = DocTypes.All.Values.Where(c => c.SupportsSaleTds).Select(c => c.Code).ToList();
            var saleDocs = await db.Documents.AsNoTracking().Include(d => d.Party)
                .Where(d => d.Status == DocumentStatus.Posted && d.PartyId != null && saleTypes.Contains(d.DocTypeCode) && d.DocDate <= to)
                .Select(d => new
                {
                    d.PartyId,
                    d.Party,
                    d.DocDate,
                    d.Id,
                    d.GrandTotal
                })
                .ToListAsync();
            foreach (var g in saleDocs.GroupBy(d => d.PartyId!.Value))
            {
                var party = g.Select(x => x.Party).First();
                // pa and pt hold amount and tax before the start date, ca and ct those inside the
                // range; cum runs across both.
                decimal cum = 0, pa = 0, pt = 0, ca = 0, ct = 0;
                foreach (var d in g.OrderBy(x => x.DocDate).ThenBy(x => x.Id))
                {
                    cum += d.GrandTotal;
                    // The test uses the running total including this document, but tax is figured
                    // on this document's own total.
                    var dep = cfg.SaleTdsQualifies(cum) ? cfg.SaleTdsOn(d.GrandTotal) : 0m;
                    if (d.DocDate < from)
                    {
                        pa += d.GrandTotal;
                        pt += dep;
                    }
                    else
                    {
                        ca += d.GrandTotal;
                        ct += dep;
                    }
                }
                // Every party gets a row here, even with no tax; the DepTds filter below removes
                // those.
                rows.Add(new TdsStmtRow(g.Key, party?.Name ?? "", party?.PropName ?? "", party?.Pan ?? "",
                    party?.City ?? "", pa, pt, ca, ct, pa + ca, pt + ct));
            }
        }
        else
        {
            var spec = HeadSpec(head, cfg);
            var headRate = spec.Rate;
            var threshold = spec.Threshold;
            var match = spec.Applies;
            titleRate = headRate;
            var ptypes = DocTypes.All.Values.Where(c => c.SupportsExpenseTds).Select(c => c.Code).ToList();
            var codeOf = await db.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Code ?? "");
            var expenseDocs = await db.Documents.AsNoTracking().Include(d => d.Party).Include(d => d.Charges)
                .Where(d => d.Status == DocumentStatus.Posted && d.PartyId != null && ptypes.Contains(d.DocTypeCode) && d.DocDate <= to)
                .ToListAsync();
            var commYes = match("COMMISSION");
            foreach (var g in expenseDocs.GroupBy(d => d.PartyId!.Value))
            {
                var party = g.First().Party;
                decimal peAmt = 0, peTds = 0, ceAmt = 0, ceTds = 0, ytd = 0;
                foreach (var d in g.OrderBy(x => x.DocDate).ThenBy(x => x.Id))
                {
                    // Eligible base is the sum of charges whose type code the head accepts, plus
                    // commission when it accepts COMMISSION, rounded to two places.
                    var elig = MoneyMath.Round2(d.Charges.Where(c => match(codeOf.GetValueOrDefault(c.ChargeTypeId))).Sum(c => c.Amount) + (commYes ? d.CommissionAmount : 0m));
                    if (elig <= 0) continue;
                    var newYtd = MoneyMath.Round2(ytd + elig);
                    decimal tds = 0m;
                    if (headRate > 0 && newYtd >= threshold)
                        tds = MoneyMath.Round2(((ytd >= threshold ? elig : newYtd) * headRate) / 100m);
                    ytd = newYtd;
                    if (d.DocDate < from) { peAmt += elig; peTds += tds; }
                    else { ceAmt += elig; ceTds += tds; }
                }
                // Parties whose documents all had non-positive eligible amounts get no row.
                if (peAmt != 0 || ceAmt != 0)
                    rows.Add(new TdsStmtRow(g.Key, party?.Name ?? "", party?.PropName ?? "", party?.Pan ?? "", party?.City ?? "",
                        peAmt, peTds, ceAmt, ceTds, peAmt + ceAmt, peTds + ceTds));
            }
        }

        var sorted = rows.Where(r => r.DepTds != 0).OrderBy(r => r.Party, StringComparer.OrdinalIgnoreCase).ToList();
        // The rate is shown with at most two decimals, so 0.1 reads "TDS 0.1 %".
        var title = (titleRate > 0) ? $"TDS {titleRate:0.##} %" : "TDS %";
        return new TdsStmtResult(title, sorted, sorted.Sum(r => r.PrevAmount), sorted.Sum(r => r.PrevTds),
            sorted.Sum(r => r.CurAmount), sorted.Sum(r => r.CurTds), sorted.Sum(r => r.DepAmount),
            sorted.Sum(r => r.DepTds));
    }
}
