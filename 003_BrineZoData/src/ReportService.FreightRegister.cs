/*
 * Builds the freight register report and a list of ledgers for interest work, each method opening
 * and disposing its own context from the factory and reading without tracking. The register joins
 * posted documents to their bilty records, narrows them by vehicle and GR number in memory, parses
 * freight text into amounts, and adds one row per bilty while keeping running totals. The ledger
 * list pairs balance-sheet accounts with the interest rate of any party tied to that account.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Document = BrineZo.Domain.Entities.Document;
using Party = BrineZo.Domain.Entities.Party;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    public async Task<ReportResult> FreightRegisterAsync(DateOnly from, DateOnly to, long? partyId, string? vehicle, string? grNo)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Dates are inclusive at both ends, and only the party filter runs in the database, with
        // rows ordered by date and then document id.
        var q = from b in db.Bilties.AsNoTracking()
                join d in Docs(db).AsNoTracking().Include(d => d.Party) on b.DocumentId equals d.Id
                where d.Status == DocumentStatus.Posted && d.DocDate >= @from && d.DocDate <= to
                      && (partyId == null || d.PartyId == partyId)
                orderby d.DocDate, d.Id select new { d, b };
        var list = await q.ToListAsync();

        var r = new ReportResult
        {
            Title = "Freight / Bilty Register",
            SubTitle = $"{Date(from)} to {Date(to)}",
            Columns = new List<ReportColumn>
            {
                new("no", "No."),
                new("date", "Date"),
                new("party", "Party Name"),
                new("vehicle", "Vehicle No."),
                new("grno", "GR No."),
                new("grdate", "GR Date"),
                new("qty", "Quantity", false, true),
                new("rate", "Rate", true),
                new("amount", "Amount", true),
                new("advance", "Advance", true),
                new("balance", "Balance", true)
            }
        };

        // A null or blank filter becomes empty, which turns that filter off.
        var vFilter = (vehicle ?? "").Trim();
        var gFilter = (grNo ?? "").Trim();
        decimal totalAmount = 0, totalAdvance = 0, totalBalance = 0;
        foreach (var row in list)
        {
            var d = row.d; var b = row.b;
            // The bilty's own truck number wins, with the document's vehicle number as the
            // fallback; the vehicle filter below matches case-insensitive substrings of this shown
            // value.
            var vehicleOut = string.IsNullOrWhiteSpace(b.TruckNo) ? d.VehicleNo ?? "" : b.TruckNo!;
            if (vFilter != "" && !vehicleOut.Contains(vFilter, StringComparison.OrdinalIgnoreCase)) continue;
            if (gFilter != "" && !(b.GrNo ?? "").Contains(gFilter, StringComparison.OrdinalIgnoreCase)) continue;

            // Text that fails to parse leaves zero, so freight "1500" with advance "abc" gives
            // amount 1500, advance 0, balance 1500.
            decimal.TryParse(b.TotalFreight, out var amount);
            // The bilty's advance comes off the freight to leave the balance.
            decimal.TryParse(b.AdvancePaid, out var adv);
            decimal advBalance = amount - adv;
            totalAmount += amount; totalAdvance += adv; totalBalance += advBalance;

            // Zero amounts show as blank cells, and the double-underscore keys carry the document
            // id and type alongside the visible columns.
            r.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = d.DocNo,
                ["date"] = Date(d.DocDate),
                ["party"] = string.IsNullOrWhiteSpace(b.BuyerName) ? (d.Party?.Name ?? "") : b.BuyerName!,
                ["vehicle"] = vehicleOut,
                ["grno"] = b.GrNo ?? "",
                ["grdate"] = b.GrDate ?? "",
                ["qty"] = b.Quantity ?? "",
                ["rate"] = b.FreightRate ?? "",
                ["amount"] = amount == 0 ? "" : amount.ToString("N2"),
                ["advance"] = adv == 0 ? "" : adv.ToString("N2"),
                ["balance"] = advBalance == 0 ? "" : advBalance.ToString("N2"),
                ["__docid"] = d.Id.ToString(),
                ["__doctype"] = d.DocTypeCode
            });
        }
        // Totals cover only rows that passed the vehicle and GR filters.
        r.Totals["amount"] = MoneyZ(totalAmount);
        r.Totals["advance"] = MoneyZ(totalAdvance);
        r.Totals["balance"] = MoneyZ(totalBalance);
        return r;
    }

    public async Task<List<LedgerPick>> GetInterestLedgersAsync(bool stamps = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Each party's account id must be unique, or ToDictionary throws.
        var rateMap = (await db.Parties.AsNoTracking().Select(p => new { p.AccountId, p.InterestRate }).ToListAsync())
            .ToDictionary(p => p.AccountId, p => p.InterestRate);
        // Only active accounts in a group whose nature is neither expense nor income are listed,
        // ordered by name.
        var accs = await (from a in db.Accounts.AsNoTracking().Include(a => a.AccountGroup)
                          where a.IsActive && a.AccountGroup != null && a.AccountGroup.Nature != AccountNature.Expense && a.AccountGroup.Nature != AccountNature.Income
                          orderby a.Name select new { a.Id, a.Name }).ToListAsync();
        // Accounts with no linked party get the default value of the rate type.
        return accs.Select(a => new LedgerPick(a.Id, a.Name, rateMap.GetValueOrDefault(a.Id))).ToList();
    }
}
