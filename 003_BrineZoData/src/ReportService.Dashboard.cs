/*
 * Builds the dashboard snapshot in one call on a fresh context. It starts from account net
 * balances passed the end date, and derives profit, balance-sheet totals and the four ratios from
 * them. Ledger entries, stock moves and posted documents are queried separately for cash and bank
 * balances, in-range flows, stock movement, top parties and items, and monthly trends. The local
 * helpers Under and MonthlyTrend reuse the account groups and trend documents already loaded, so
 * those queries must run before the helpers are called.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Read-only aggregations behind the dashboard and the report types.</summary>
public partial class ReportService
{
    /// <summary>Dashboard KPIs, computed live for the given date range.</summary>
    public async Task<DashboardData> DashboardAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();

        var nets = await AccountNetBalancesAsync(db, to);

        // Income is negated here, as are liabilities and equity below, so that credit-natured
        // balances come out positive; purchases and expenses are taken as they stand.
        decimal sales = -nets.Where(IsSales).Sum(a => a.Net);
        decimal purchases = nets.Where(IsPurchases).Sum(a => a.Net);
        decimal directExp = nets.Where(IsDirectExp).Sum(a => a.Net);
        decimal indirectExp = nets.Where(IsIndirectExp).Sum(a => a.Net);
        decimal otherIncome = -nets.Where(IsOtherIncome).Sum(a => a.Net);

        decimal closing = await ComputeClosingStockValueAsync(db, to, false);
        decimal opening = await OpeningStockValueAsync(db, to);
        // Trading result with closing stock added and opening stock removed, e.g. sales 1000,
        // closing 300, opening 200, purchases 600, direct 100 gives 400; other income 50 and
        // indirect 150 then give net 300.
        decimal grossProfit = MoneyMath.Round2(sales + closing - opening - purchases - directExp);
        decimal netProfit = MoneyMath.Round2(grossProfit + otherIncome - indirectExp);

        var fixedGroups = new[] { "Fixed Assets", "Investments" };
        var groups = await db.AccountGroups.AsNoTracking().ToListAsync();
        // Resolves group names to their ids plus all descendant ids; a name with no matching group
        // adds nothing.
        HashSet<long> Under(string[] names) => GroupTree.WithDescendants(groups, groups.Where(g => names.Contains(g.Name)).Select(g => g.Id).ToArray());
        var fixedIds = Under(fixedGroups);
        // Asset accounts outside the fixed-asset and investment trees count as current, and so do
        // ungrouped accounts; closing stock value is added on top.
        decimal currentAssets = MoneyMath.Round2(nets
            .Where(a => a.Nature == AccountNature.Asset && !(a.GroupId is long g && fixedIds.Contains(g)))
            .Sum(a => a.Net) + closing);
        decimal liabilities = MoneyMath.Round2(-nets.Where(a => a.Nature == AccountNature.Liability).Sum(a => a.Net));
        // Adds the computed net profit to the equity account balances.
        decimal equity = MoneyMath.Round2(-nets.Where(a => a.Nature == AccountNature.Equity).Sum(a => a.Net) + netProfit);

        // The two calls differ only in the first flag; the first feeds receivables and the
        // credit-side liability figure, and both totals of the second are passed through
        // unchanged.
        var tb = await DueDateBalanceAsync(to, true, true, true, true, true);
        var tbCr = await DueDateBalanceAsync(to, false, true, true, true, true);
        decimal receivables = tb.DebitTotal;
        decimal clCredit = tb.CreditTotal;

        // Cash and bank accounts: balances up to the end date, flows inside the range
        var cbGroupIds = GroupTree.MatchingPath(groups, new[] { "Cash", "Bank" });
        var cashBank = await db.Accounts.AsNoTracking()
            .Where(a => a.AccountGroupId != null && cbGroupIds.Contains(a.AccountGroupId.Value))
            .Select(a => new { a.Id, a.Name, a.SystemTag })
            .ToListAsync();
        var cbIds = cashBank.Select(a => a.Id).ToList();
        // Debit minus credit per cash or bank account up to the end date; accounts with no entries
        // are absent and read as zero through GetValueOrDefault.
        var cbNet = (await db.LedgerEntries.AsNoTracking()
            .Where(e => cbIds.Contains(e.AccountId) && e.EntryDate <= to)
            .GroupBy(e => e.AccountId).Select(g => new { Id = g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit) }).ToListAsync())
            .ToDictionary(x => x.Id, x => x.Net);
        // Only accounts tagged "CASH" make up the cash balance; the remaining cash and bank
        // accounts are summed into otherNet.
        decimal cashBalance = MoneyMath.Round2(cashBank.Where(a => a.SystemTag == "CASH").Sum(a => cbNet.GetValueOrDefault(a.Id)));
        var others = cashBank.Where(a => a.SystemTag != "CASH").ToList();
        var otherNet = MoneyMath.Round2(others.Sum(a => cbNet.GetValueOrDefault(a.Id)));
        // Only non-cash accounts with a non-zero balance are listed, largest first, capped at ten; an
        // overdrawn account shows its size on the credit side.
        var movers = others.Select(a => new NamedBalance(a.Name ?? "", Math.Abs(cbNet.GetValueOrDefault(a.Id)), cbNet.GetValueOrDefault(a.Id) >= 0))
            .Where(b => b.Amount != decimal.Zero).OrderByDescending(b => b.Amount).Take(10).ToList();

        // Top 9 customers (debit balances) and top 9 suppliers (credit balances)
        var partyGroups = new[] { "Sundry Debtors", "Sundry Creditors" };
        var partyIds = Under(partyGroups);
        var partyNets = nets.Where(a => a.GroupId is long g && partyIds.Contains(g)).ToList();
        // Customers are debit balances, largest first; suppliers are the most negative nets first,
        // shown with the sign flipped to a positive amount.
        var topCustomers = partyNets.Where(a => a.Net > decimal.Zero).OrderByDescending(a => a.Net).Take(9)
            .Select(a => new NamedBalance(a.Name, a.Net, true)).ToList();
        var topSuppliers = partyNets.Where(a => a.Net < decimal.Zero).OrderBy(a => a.Net).Take(9)
            .Select(a => new NamedBalance(a.Name, -a.Net, false)).ToList();

        // Grouping on a constant collapses every matching entry into one row, with debits as money
        // in and credits as money out; with no entries the row is null and both read as zero.
        var flow = await db.LedgerEntries.AsNoTracking()
            .Where(e => cbIds.Contains(e.AccountId) && e.EntryDate >= from && e.EntryDate <= to)
            .GroupBy(e => 1)
            .Select(g => new { In = g.Sum(e => e.Debit), Out = g.Sum(e => e.Credit) })
            .FirstOrDefaultAsync();
        decimal cashIn = MoneyMath.Round2(flow?.In ?? decimal.Zero);
        decimal cashOut = MoneyMath.Round2(flow?.Out ?? decimal.Zero);

        // Stock value moved in the range, by direction
        var stockMinMax = await db.StockMoves.AsNoTracking()
            .Where(m => m.Ownership == StockOwnership.Own && m.MoveDate >= from && m.MoveDate <= to)
            .GroupBy(m => m.Direction).Select(g => new { Key = g.Key, Amt = g.Sum(m => m.Amount) }).ToListAsync();
        // Only own stock is counted, and unlike the item lists below, opening moves are included.
        var stockIn = MoneyMath.Round2(stockMinMax.Where(x => x.Key == StockDirection.In).Sum(x => x.Amt));
        var stockOut = MoneyMath.Round2(stockMinMax.Where(x => x.Key == StockDirection.Out).Sum(x => x.Amt));

        // Items — quantities issued / received by item, opening stock excluded
        var itemNames = await db.Items.AsNoTracking().ToDictionaryAsync(i => i.Id, i => i.Name);
        var stockByItem = await db.StockMoves.AsNoTracking()
            .Where(m => m.Ownership == StockOwnership.Own && !m.IsOpening && m.MoveDate >= from && m.MoveDate <= to)
            .GroupBy(m => new { m.ItemId, m.Direction })
            .Select(g => new { g.Key.ItemId, g.Key.Direction, Qty = g.Sum(x => x.Qty) })
            .ToListAsync();
        // The nine largest outward quantities; an item id missing from the name map shows as
        // "Unknown".
        var items = stockByItem.Where(x => x.Direction == StockDirection.Out && x.Qty > decimal.Zero)
            .OrderByDescending(x => x.Qty)
            .Take(9).Select(x => new NamedBalance(itemNames.GetValueOrDefault(x.ItemId, "Unknown"), x.Qty)).ToList();
        var inwards = stockByItem.Where(x => x.Direction == StockDirection.In && x.Qty > decimal.Zero)
            .OrderByDescending(x => x.Qty)
            .Take(9).Select(x => new NamedBalance(itemNames.GetValueOrDefault(x.ItemId, "Unknown"), x.Qty)).ToList();

        // Voucher trends over the whole active financial year (else from 1-Apr)
        var fyExisting = await db.FiscalYears.AsNoTracking().FirstOrDefaultAsync(f => f.IsActive);
        // Without an active financial year the trend year starts on the 1 April on or before the
        // range start, e.g. from 15-Jun-24 gives 1-Apr-24.
        var fyStart = fyExisting?.StartDate ?? new DateOnly(from.Month >= 4 ? from.Year : from.Year - 1, 4, 1);
        var saleDocTypes = RegisterDocTypes(false);
        var purchaseDocTypes = RegisterDocTypes(true);
        var trendTypes = saleDocTypes.Concat(purchaseDocTypes).ToHashSet();
        // A posted sale or purchase document counts if dated within twelve months from fyStart,
        // e.g. 1-Apr-24 through 31-Mar-25.
        var trendDocs = await db.Documents.AsNoTracking()
            .Where(d => d.Status == DocumentStatus.Posted && trendTypes.Contains(d.DocTypeCode)
                        && d.DocDate >= fyStart && d.DocDate <= fyStart.AddYears(1).AddDays(-1))
            .Select(d => new { d.DocTypeCode, d.DocDate, d.GrandTotal }).ToListAsync();

        List<MonthPoint> MonthlyTrend(IEnumerable<string> types)
        {
            var set = types.ToHashSet();
            var months = new decimal[12];
            foreach (var d in trendDocs.Where(d => set.Contains(d.DocTypeCode)))
            {
                // Month offset from the year start, e.g. start April 2024 and a January 2025
                // document give 12 + 1 - 4 = 9, the tenth bucket; out-of-range offsets are skipped
                // and each total is weighted by NoteSign for its type.
                int idx = (d.DocDate.Year - fyStart.Year) * 12 + d.DocDate.Month - fyStart.Month;
                if (idx >= 0 && idx < 12)
                    months[idx] += NoteSign(d.DocTypeCode) * d.GrandTotal;
            }
            // Labels are month abbreviations running from the start month, so every trend has
            // exactly twelve points.
            return months.Select((v, i) => new MonthPoint(fyStart.AddMonths(i).ToString("MMM"), MoneyMath.Round2(v))).ToList();
        }

        // Ratios: stock turnover, debt/equity, debtor days, return on equity
        var daysInRange = Math.Max(1, to.DayNumber - from.DayNumber + 1);
        // Every ratio falls back to zero when its divisor is zero rather than dividing.
        decimal inventoryTurnover = closing != decimal.Zero ? Math.Round(sales / closing, 2) : decimal.Zero;
        decimal debtEquityRatio = equity != decimal.Zero ? Math.Round(liabilities / equity, 2) : decimal.Zero;
        // Days are at least 1, so from equal to to counts one day; e.g. receivables 500 on sales
        // 2000 over 30 days gives 7.5.
        decimal receivableDays = sales != decimal.Zero ? Math.Round(receivables / sales * daysInRange, 2) : decimal.Zero;
        decimal returnOnEquity = equity != decimal.Zero ? Math.Round(netProfit / equity * 100m, 2) : decimal.Zero;

        // The range label reads like "1-Apr-24 to 30-Jun-24", and net cash flow is money in minus
        // money out for the range.
        return new DashboardData(
            $"{from:d-MMM-yy} to {to:d-MMM-yy}",
            MonthlyTrend(saleDocTypes), MonthlyTrend(purchaseDocTypes),
            cashIn,
            cashOut,
            MoneyMath.Round2(cashIn - cashOut),
            grossProfit, netProfit,
            MoneyMath.Round2(sales), MoneyMath.Round2(purchases),
            currentAssets, liabilities,
            receivables, tbCr.DebitTotal,
            clCredit, tbCr.CreditTotal,
            cashBalance, otherNet, movers,
            topCustomers, topSuppliers,
            items, inwards,
            closing, stockOut, stockIn, inventoryTurnover, debtEquityRatio, receivableDays, returnOnEquity);
    }
}
