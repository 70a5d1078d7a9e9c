/*
 * Builds register and stock reports as ReportResult tables. Each method opens its own database
 * context, reads posted documents or stock moves without change tracking, declares its columns,
 * and adds one string dictionary per row keyed by column id. Running sums go into Totals under the
 * same keys. Keys starting with "__" carry the drill-down document id and type, or row styling,
 * instead of column text. The oil report reuses the stock balance result and filters it.
 */
namespace BrineZo.Data;

using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

/// <summary>Register / ledger / stock reports.</summary>
public partial class ReportService
{
    /// <summary>Delivery Challan Register. Detailed mode shows the item lines under each challan.</summary>
    public async Task<ReportResult> DeliveryChallanRegisterAsync(DateOnly from, DateOnly to, bool detailed = false)
    {
        // The context is disposed when the method returns, so each report call gets its own
        // context.
        await using var db = await factory.CreateDbContextAsync();
        // Party is included so its name can be printed, and no tracking is needed because nothing
        // is saved.
        IQueryable<Document> q = Docs(db).AsNoTracking().Include(d => d.Party);
        // Lines and their items are loaded only in detailed mode, the only mode that prints them.
        if (detailed) q = q.Include(d => d.Lines).ThenInclude(l => l.Item);
        // Only posted delivery challans within the inclusive from–to range are read. Sorting by Id
        // after date keeps same-day challans in a fixed order.
        var rows = await q.Where(d => d.Status == DocumentStatus.Posted && d.DocTypeCode == "DELIVERY_CHALLAN"
                                          && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id).ToListAsync();

        var result = new ReportResult
        {
            Title = "Delivery Challan Register",
            SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new List<ReportColumn>
            {
                new("date", "Date", Width: 0.9), new("no", "No", Width: 1.1), new("party", "Party", Width: 2.2),
                new("vehicle", "Vehicle No", Width: 1.2), new("commodity", "Commodity", Width: 2), new("bags", "Units", IsQty: true, Width: 0.9),
                new("qty", "Qty", IsQty: true, Width: 1), new("amount", "Amount", IsAmount: true, Width: 1.2),
            },
        };
        // Totals come from each challan's header figures, never from its lines, so detailed mode
        // doesn't count a challan twice.
        decimal bags = 0, qty = 0, amount = 0;
        foreach (var d in rows)
        {
            bags += d.TotalBags; qty += d.TotalQty; amount += d.GrandTotal;
            // Commodity stays empty on the header row, because item names appear only on the
            // detail lines below it.
            var row = new Dictionary<string, string>
            {
                ["date"] = Date(d.DocDate), ["no"] = d.DocNo, ["party"] = d.Party?.Name ?? "", ["vehicle"] = d.VehicleNo ?? "",
                ["commodity"] = "", ["bags"] = Qty(d.TotalBags), ["qty"] = Qty(d.TotalQty), ["amount"] = MoneyZ(d.GrandTotal),
                ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            };
            if (detailed) { row["__bold"] = "1"; row["__group"] = "1"; }   // document header row
            result.Rows.Add(row);
            // Detail rows follow LineNo order and leave date, number and party unset, so only the
            // header shows them. Item names are indented four spaces.
            if (detailed)
                foreach (var l in d.Lines.OrderBy(l => l.LineNo))
                    result.Rows.Add(new Dictionary<string, string>
                    {
                        ["commodity"] = "    " + l.Item?.Name, ["bags"] = Qty(l.Bags), ["qty"] = Qty(l.Qty), ["amount"] = Money(l.Amount),
                        ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,    // line drills to its parent doc
                    });
        }
        result.Totals["bags"] = Qty(bags); result.Totals["qty"] = Qty(qty); result.Totals["amount"] = MoneyZ(amount);
        return result;
    }

    /// <summary>Dispatch Register: every stock-issuing document in the date range, one row each,
    /// with its vehicle, GR and driver. Vehicle/GR/Driver/Party narrow it; <paramref name="vehicleOnly"/>
    /// drops vehicle-less documents.</summary>
    public async Task<ReportResult> DispatchRegisterAsync(DateOnly from, DateOnly to, long? partyId = null,
        string? vehicle = null, string? grNo = null, string? driver = null, bool vehicleOnly = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A dispatch is any stock-issuing document plus delivery challans: the direction filter
        // makes this survive extra/renamed doc types.
        var types = BrineZo.Domain.DocTypes.All.Values.Where(c => c.Stock == BrineZo.Domain.StockDirection.Out).Select(c => c.Code).Append("DELIVERY_CHALLAN")
            .Distinct().ToList();
        // The type list becomes an IN filter in the query. A null partyId keeps every party.
        var docs = await Docs(db).AsNoTracking().Include(d => d.Party)
            .Where(d => d.Status == DocumentStatus.Posted && types.Contains(d.DocTypeCode)
                        && d.DocDate >= from && d.DocDate <= to && (partyId == null || d.PartyId == partyId))
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id).ToListAsync();
        // Bilties are fetched in a second query limited to the listed documents. If several share
        // a document, only one is kept for it.
        var docIds = docs.Select(d => d.Id).ToList();
        var bilties = (await db.Bilties.AsNoTracking().Where(b => docIds.Contains(b.DocumentId)).ToListAsync())
            .GroupBy(b => b.DocumentId).ToDictionary(g => g.Key, g => g.First());   // one bilty per GR document

        var result = new ReportResult
        {
            Title = "Dispatch Register", SubTitle = $"{Date(from)} to {Date(to)}", Landscape = true,
            Columns = new List<ReportColumn>
            {
                new("date", "Date", Width: 0.9), new("no", "No.", Width: 0.9), new("party", "Party Name", Width: 2.2),
                new("vehicle", "Vehicle No", Width: 1.1), new("grno", "GR No", Width: 0.9), new("grdate", "GR Date", Width: 0.9),
                new("bags", "Units", IsQty: true, Width: 0.75), new("qty", "Qty", IsQty: true, Width: 0.9),
                new("amount", "Amount", IsAmount: true, Width: 1.2), new("freight", "Freight Amt", IsAmount: true, Width: 1.1),
                new("driver", "Driver Name", Width: 1.4),
            },
        };
        // Blank or null filters become "", which the checks below treat as no filter.
        var vehicleFilter = (vehicle ?? "").Trim();
        var grFilter = (grNo ?? "").Trim();
        var driverFilter = (driver ?? "").Trim();
        decimal bags = 0, qty = 0, amount = 0, freight = 0;
        foreach (var d in docs)
        {
            // When a document has no bilty, b is null and every field below falls back to the
            // document's own values.
            bilties.TryGetValue(d.Id, out var b);
            // The bill's own vehicle/GR is the manual bilty's; the entered doc's is the fallback.
            var veh = string.IsNullOrWhiteSpace(b?.TruckNo) ? d.VehicleNo ?? "" : b!.TruckNo!;
            var gr = string.IsNullOrWhiteSpace(b?.GrNo) ? d.GrNo ?? "" : b!.GrNo!;
            // A bilty GR date is printed as stored. A document GR date is formatted as dd-MM-yyyy.
            var grDate = string.IsNullOrWhiteSpace(b?.GrDate) ? d.GrDate?.ToString("dd-MM-yyyy") ?? "" : b!.GrDate!;
            // The driver name comes only from a bilty, so a non-empty driver filter drops every
            // document without one.
            var driverName = b?.DriverName ?? "";
            // Filters run on the resolved values after the fallback, before anything is summed, so
            // skipped documents stay out of the totals. Matching is a case-insensitive substring
            // test: "ab12" matches "XAB123".
            if (vehicleOnly && string.IsNullOrWhiteSpace(veh)) continue;     // no truck at the gate
            if (vehicleFilter != "" && !veh.Contains(vehicleFilter, StringComparison.OrdinalIgnoreCase)) continue;
            if (grFilter != "" && !gr.Contains(grFilter, StringComparison.OrdinalIgnoreCase)) continue;
            if (driverFilter != "" && !driverName.Contains(driverFilter, StringComparison.OrdinalIgnoreCase)) continue;
            decimal fr = 0;
            // TotalFreight is text. If it fails to parse, TryParse leaves fr at 0, so the row's
            // freight cell is blank and nothing is added to the freight total.
            if (b is not null) decimal.TryParse(b.TotalFreight, out fr);
            bags += d.TotalBags; qty += d.TotalQty; amount += d.GrandTotal; freight += fr;
            result.Rows.Add(new Dictionary<string, string>
            {
                ["date"] = Date(d.DocDate), ["no"] = d.DocNo, ["party"] = d.Party?.Name ?? "", ["vehicle"] = veh,
                ["grno"] = gr, ["grdate"] = grDate, ["bags"] = Qty(d.TotalBags), ["qty"] = Qty(d.TotalQty),
                ["amount"] = MoneyZ(d.GrandTotal), ["freight"] = fr == 0 ? "" : MoneyZ(fr), ["driver"] = driverName,
                ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            });
        }
        // The freight total is always written, even when it is zero, unlike the blank per-row
        // cells.
        result.Totals["bags"] = Qty(bags); result.Totals["qty"] = Qty(qty);
        result.Totals["amount"] = MoneyZ(amount); result.Totals["freight"] = MoneyZ(freight);
        return result;
    }

    // ── Stock reports ────────────────────────────────────────────────────
    /// <summary>Oil Stock Balance — the item-wise stock balance narrowed to items whose
    /// name contains &quot;Oil&quot;.</summary>
    public async Task<ReportResult> OilStockAsync(DateOnly asOn)
    {
        // The balance is computed as on the given date, and its subtitle and columns are reused
        // unchanged.
        var bal = await StockBalanceAsync(asOn);
        var result = new ReportResult
        {
            Title = "Oil Stock Balance", SubTitle = bal.SubTitle, Columns = bal.Columns,
        };
        // A row is kept when its "item" cell contains "Oil" in any case. A row without an item
        // cell falls back to "" and is dropped.
        result.Rows.AddRange(bal.Rows.Where(r => r.GetValueOrDefault("item", "").Contains("Oil", StringComparison.OrdinalIgnoreCase)));
        // Only the value total is rebuilt, by parsing the already-formatted cells with the current
        // culture. A cell that won't parse counts as 0. The other totals of the full balance are
        // not carried over.
        result.Totals["value"] = MoneyZ(result.Rows.Sum(r =>
            decimal.TryParse(r.GetValueOrDefault("value", "0"), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var m) ? m : 0m));
        return result;
    }

    /// <summary>Average Rate — per item of company-owned stock: the opening quantity before the
    /// period valued at the average inward rate, then the period's inward and outward quantities,
    /// amounts and average rates. Items with no opening and no movement in the period don't show.</summary>
    public async Task<ReportResult> AverageRateAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // All own-stock moves up to the end date are read, including those before the start,
        // because the opening figures need them.
        var moves = await Moves(db).AsNoTracking()
            .Include(m => m.Item)
            .Where(m => m.MoveDate <= to && m.Ownership == StockOwnership.Own)
            .ToListAsync();
        var result = new ReportResult
        {
            Title = "Average Rate", SubTitle = $"{Date(from)} to {Date(to)}", Columns = new List<ReportColumn>
            {
                new("item", "Commodity", Width: 1.8),
                new("openQty", "Opening Qty", IsQty: true), new("openAmt", "Opening Amount", IsAmount: true), new("openAvg", "Opening Avg Rate", IsAmount: true),
                new("inQty", "In/Pur Qty", IsQty: true), new("inAmt", "In/Pur Amount", IsAmount: true), new("inAvg", "In/Pur Avg Rate", IsAmount: true),
                new("outQty", "Out/Sale Qty", IsQty: true), new("outAmt", "Out/Sale Amount", IsAmount: true), new("outAvg", "Out/Sale Avg Rate", IsAmount: true),
            },
        };
        // Moves are grouped by item name, so distinct items with the same name merge into one row.
        // Rows are sorted alphabetically.
        foreach (var itemGroup in moves.GroupBy(m => m.Item.Name).OrderBy(g => g.Key))
        {
            // A move flagged as opening counts toward the opening even if it is dated inside the
            // period, and the period list excludes it.
            var upTo = itemGroup.Where(m => m.IsOpening || m.MoveDate < from).ToList();
            var period = itemGroup.Where(m => !m.IsOpening && m.MoveDate >= from).ToList();
            var rtnQty = upTo.Where(m => m.Direction == StockDirection.In).Sum(m => m.Qty);
            var rtnAmt = upTo.Where(m => m.Direction == StockDirection.In).Sum(m => m.Amount);
            var salQty = upTo.Where(m => m.Direction == StockDirection.Out).Sum(m => m.Qty);
            // Opening is valued at the average inward rate.
            var avgRate = rtnQty > 0 ? MoneyMath.Round2(rtnAmt / rtnQty) : 0;
            var openQty = rtnQty - salQty;
            var openAmt = MoneyMath.Round2(openQty * avgRate);
            var inE = period.Where(m => m.Direction == StockDirection.In).ToList();
            var outE = period.Where(m => m.Direction == StockDirection.Out).ToList();
            var inQty = inE.Sum(m => m.Qty); var inAmt = MoneyMath.Round2(inE.Sum(m => m.Amount));
            var outQty = outE.Sum(m => m.Qty); var outAmt = MoneyMath.Round2(outE.Sum(m => m.Amount));
            // An item is dropped only when its opening, inward and outward quantities are all
            // zero, for example stock fully issued before the period with nothing moving inside
            // it.
            if (openQty == 0 && inQty == 0 && outQty == 0) continue;
            // The opening rate is left blank when the opening quantity is zero. The period rates
            // come from the amount and quantity of each side.
            result.Rows.Add(new Dictionary<string, string>
            {
                ["item"] = itemGroup.Key,
                ["openQty"] = Qty(openQty), ["openAmt"] = Money(openAmt), ["openAvg"] = openQty != 0 ? MoneyZ(avgRate) : "",
                ["inQty"] = Qty(inQty), ["inAmt"] = Money(inAmt), ["inAvg"] = AverageRate(inAmt, inQty),
                ["outQty"] = Qty(outQty), ["outAmt"] = Money(outAmt), ["outAvg"] = AverageRate(outAmt, outQty),
            });
        }
        return result;
    }
}
