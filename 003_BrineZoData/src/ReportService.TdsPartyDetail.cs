using System.Linq.Expressions;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// TDS for sales or for an expense head over a date range, for one
    /// party. The component set is variable: the sale value for sales,
    /// Dami / Dalali / Auction / Commission per component, or just the
    /// one head's amount for an expense head.
    /// </summary>
    public sealed record TdsDetailResult(
        decimal Rate,
        IReadOnlyList<string> Components,
        IReadOnlyList<TdsDetailRow> Rows,
        decimal TotalComponentBase,
        IReadOnlyList<decimal> ComponentTotals,
        IReadOnlyList<decimal> ComponentTds,
        decimal TotalTds,
        decimal TotalTdsCheck);

    /// <summary>
    /// TDS detail report. For sales, every live sale document in range is
    /// listed with its grand total as the single component. Otherwise the
    /// expense documents in range are listed either per component (Dami /
    /// Dalali / Auction / Commission, as enabled in the TDS settings) or
    /// with the amount of the given head; rows whose amounts are all zero
    /// are omitted.
    /// </summary>
    public async Task<TdsDetailResult> TdsPartyDetailAsync(
        bool sale, string head, long partyId, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var settings = await db.Settings.AsNoTracking()
            .ToDictionaryAsync(s => s.Key, s => s.Value);
        // Rates and on/off switches come from the Settings table, read fresh on every call.
        var cfg = TdsConfig.FromSettings(settings);
        var rows = new List<TdsDetailRow>();
        decimal rate;
        List<string> components;
        if (sale)
        {
            // Rate = the sale rate (TDS% setting); the component is the
            // document's grand total.
            rate = cfg.SaleRate;
            components = new List<string> { "Sale Value" };
            var saleTypes = BrineZo.Domain.DocTypes.All.Values
                .Where(c => c.SupportsSaleTds).Select(c => c.Code).ToList();
            var docs = await db.Documents.AsNoTracking()
                .Where(d => d.PartyId == partyId && (int)d.Status == 0
                         && saleTypes.Contains(d.DocTypeCode)
                         && d.DocDate >= from && d.DocDate <= to)
                .OrderBy(d => d.DocDate).ThenBy(d => d.Id)
                .Select(d => new { d.DocNo, d.DocDate, d.GrandTotal })
                .ToListAsync();
            foreach (var d in docs)
                rows.Add(new TdsDetailRow(d.DocNo, d.DocDate, d.GrandTotal,
                    d.GrandTotal, 0, 0, 0));
        }
        else
        {
            // An expense head's detail report: component = the head amount;
            // any other head is reported per invoice-charge component.
            var (headRate, _, onHead) = HeadSpec(head, cfg);
            rate = headRate;
            // Any head outside this list, including an unrecognised one, falls through to the
            // per-component layout. OTHER and OTHERS both map to the Others column below.
            var perComponent = head.ToUpperInvariant()
                is not ("INTEREST" or "LABOUR" or "FREIGHT" or "OTHERS" or "OTHER");
            components = perComponent
                ? new List<string> { "Dami", "Dalali", "Auction", "Commission" }
                : new List<string>
                {
                    head.ToUpperInvariant() switch
                    {
                        "INTEREST" => "Interest",
                        "LABOUR" => "Labour",
                        "FREIGHT" => "Freight",
                        _ => "Others",
                    },
                };
            var chargeCodes = await db.ChargeTypes.AsNoTracking()
                .ToDictionaryAsync(c => c.Id, c => c.Code ?? "");
            var purchaseTypes = BrineZo.Domain.DocTypes.All.Values
                .Where(c => c.SupportsExpenseTds).Select(c => c.Code).ToList();
            var docs = await db.Documents
                .AsNoTracking()
                .Include(d => d.Charges)
                .Where(d => d.PartyId == partyId && (int)d.Status == 0
                         && purchaseTypes.Contains(d.DocTypeCode)
                         && d.DocDate >= from && d.DocDate <= to)
                .OrderBy(d => d.DocDate).ThenBy(d => d.Id)
                .ToListAsync();
            foreach (var d in docs)
            {
                // The charges are matched by code, not by id, so several charge types that share a
                // code are summed together.
                decimal ChargeTotal(Func<string, bool> match) => d.Charges
                    .Where(ch => match(chargeCodes.GetValueOrDefault(ch.ChargeTypeId, "")))
                    .Sum(ch => ch.Amount);

                if (perComponent)
                {
                    var dami = cfg.OnDami ? ChargeTotal(c => c == "DAMI") : 0m;
                    var dalali = cfg.OnDalali ? ChargeTotal(c => c == "DALALI") : 0m;
                    var auction = cfg.OnAuction
                        ? ChargeTotal(c => c == "AUCTION" || c == "AUCTION_FEE") : 0m;
                    var commission = cfg.OnCommission
                        ? MoneyMath.Round2(ChargeTotal(c => c == "COMMISSION") + d.CommissionAmount)
                        : 0m;
                    // Disabled components are forced to zero above, so a document is listed only
                    // when an enabled component has a non-zero amount.
                    if (dami + dalali + auction + commission == 0m) continue;
                    rows.Add(new TdsDetailRow(d.DocNo, d.DocDate,
                        d.GoodsTotal, dami, dalali, auction, commission));
                }
                else
                {
                    var amount = ChargeTotal(onHead);
                    // Documents with no amount for this head are omitted.
                    if (amount == 0m) continue;
                    rows.Add(new TdsDetailRow(d.DocNo, d.DocDate,
                        d.GoodsTotal, amount, 0, 0, 0));
                }
            }
        }

        // Only the first components.Count totals are kept, so a sale or single-head report yields
        // one total (V1) while the per-component report yields four, in column order.
        var vals = new List<decimal>
        {
            rows.Sum(r => r.V1), rows.Sum(r => r.V2),
            rows.Sum(r => r.V3), rows.Sum(r => r.V4),
        }.Take(components.Count).ToList();
        // Tax is rounded per component before totalling. For example, at rate 1 a base of 1234.56
        // gives 12.3456, rounded to 12.35.
        var tds = vals.Select(v => MoneyMath.Round2(v * rate / 100m)).ToList();
        // TotalComponentBase sums the Amount column: grand totals for sales, goods totals for
        // expenses. The two last values are the rounded tax on the sum of the component bases and
        // the rounded sum of the already-rounded per-component tax.
        return new TdsDetailResult(rate, components, rows, rows.Sum(r => r.Amount),
            vals, tds, MoneyMath.Round2(vals.Sum() * rate / 100m), MoneyMath.Round2(tds.Sum()));
    }
}
