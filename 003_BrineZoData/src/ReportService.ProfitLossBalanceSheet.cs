/*
 * Builds the Trading and Profit & Loss account, a bare net-profit figure and the Balance Sheet
 * from per-account net balances up to a date, together with opening and closing stock values. Each
 * public method opens its own database context, loads the nets through AccountNetBalancesAsync,
 * and groups accounts with predicates such as IsSales or by AccountNature. The P/L report collects
 * debit and credit entries into paired segments and pads the shorter side so the rows line up. The
 * Balance Sheet adds the period result to liabilities and closing stock to assets. Only the end
 * date drives the figures; the start date appears only in the subtitle.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    // ---------------- Trading & P/L ----------------------------------------------
    public async Task<ReportResult> TradingProfitLossAsync(DateOnly from, DateOnly to, bool detailed = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        var nets = await AccountNetBalancesAsync(db, to);

        var closingStock = await ComputeClosingStockValueAsync(db, to);
        var openingStock = await OpeningStockValueAsync(db, to);

        // Credit-side groups (sales, other income) are summed and negated, so a net of -5000 reads
        // as 5000; debit-side groups keep their sign.
        decimal sales = -nets.Where(a => IsSales(a)).Sum(a => a.Net);
        decimal purchases = nets.Where(a => IsPurchases(a)).Sum(a => a.Net);
        decimal directExp = nets.Where(a => IsDirectExp(a)).Sum(a => a.Net);
        decimal indirectExp = nets.Where(a => IsIndirectExp(a)).Sum(a => a.Net);
        decimal otherInc = -nets.Where(a => IsOtherIncome(a)).Sum(a => a.Net);

        // Worked example: sales 10000 + closing 2000 - opening 1500 - purchases 7000 - direct 500
        // gives gross 3000; adding other income 200 and taking off indirect 1200 gives net 2000.
        decimal grossAmt = sales + closingStock - openingStock - purchases - directExp;
        decimal netAmt = grossAmt + otherInc - indirectExp;

        var r = new ReportResult
        {
            Title = "Trading and Profit & Loss Account",
            SubTitle = $"{Date(from)} to {Date(to)}",
            TitleAlignCenter = true,
            Columns = new()
            {
                new("drp", "Particulars (Dr)", false, false, 1d, 0d, 0d, false, true), new("dr", "Amount", IsAmount: true),
                new("crp", "Particulars (Cr)", false, false, 1d, 0d, 15d, false, true), new("cr", "Amount", IsAmount: true),
            }
        };
        // Each segment has its own debit and credit lists, so the trading and P/L sections are
        // padded separately and their lines never share a row.
        var segments = new List<(List<(string text, decimal? amt, long? accountId)> dr,
                             List<(string text, decimal? amt, long? accountId)> cr)>();
        var dr = new List<(string, decimal?, long?)>();
        var cr = new List<(string, decimal?, long?)>();

        // Points the captured dr and cr at fresh lists and registers them. It must run before a
        // section's first add, or those entries land in the previous segment.
        void StartSegment()
        {
            dr = new();
            cr = new();
            segments.Add((dr, cr));
        }

        // In summary mode this adds one line carrying the group total. In detailed mode the total
        // is ignored and it adds one line per matching account, sorted by name. The first line
        // carries the prefix and later ones are indented. Credit groups have their sign flipped,
        // and accounts with a zero net are still listed.
        void AddDetailed(List<(string, decimal?, long?)> col,
            string prefix, decimal total, Func<AcctNet, bool> pred, bool credit)
        {
            if (!detailed)
            {
                col.Add(($"{prefix} ", total, null));
            }
            else
            {
                var matching = nets.Where(pred).OrderBy(a => a.Name);
                bool first = true;
                foreach (var a in matching)
                {
                    col.Add((first ? $"{prefix} — {a.Name}" : $"    of — {a.Name}", credit ? -a.Net : a.Net, a.AccountId));
                    first = false;
                }
            }
        }

        // trading section
        StartSegment();
        // The heading text starts with '-', which later makes the whole row bold. The blank credit
        // entry keeps both sides the same length.
        dr.Add(("- TRADING ACCOUNT -", null, null)); cr.Add(("", null, null));
        if (openingStock != 0) dr.Add(("To Opening Stock", openingStock, null));
        AddDetailed(dr, "To Purchases", purchases, a => IsPurchases(a), false);
        AddDetailed(cr, "By Sales", sales, a => IsSales(a), true);
        cr.Add(("By Closing Stock", closingStock, null));
        if (directExp != 0) AddDetailed(dr, "To Direct Expenses", directExp, a => IsDirectExp(a), false);

        // A gross profit is placed on the debit side to balance the trading account and then
        // brought down on the credit side of the P/L section. A loss is entered the opposite way,
        // as a positive figure.
        if (grossAmt >= 0) dr.Add(("To Gross Profit c/d", grossAmt, null));
        else cr.Add(("By Gross Loss c/d", -grossAmt, null));

        // P&L section
        StartSegment();
        dr.Add(("- PROFIT & LOSS ACCOUNT -", null, null)); cr.Add(("", null, null));
        if (indirectExp != 0) AddDetailed(dr, "To Indirect Expenses", indirectExp, a => IsIndirectExp(a), false);
        if (grossAmt >= 0) cr.Add(("By Gross Profit b/d", grossAmt, null));
        else dr.Add(("To Gross Loss b/d", -grossAmt, null));
        if (otherInc != 0) AddDetailed(cr, "By Other Income", otherInc, a => IsOtherIncome(a), true);

        if (netAmt >= 0) dr.Add(("To Net Profit", netAmt, null));
        else cr.Add(("By Net Loss", -netAmt, null));

        // Emit rows using side-aware assembly: each segment's dr column & cr column equal length.
        foreach (var (l, ri) in segments)
        {
            // Pads to the longer side: with 5 debit and 3 credit entries, rows 3 and 4 get blank
            // credit cells.
            for (int i = Math.Max(l.Count, ri.Count), k = 0; k < i; k++)
            {
                var l2 = k < l.Count ? l[k] : ("", null, null);
                var r2 = k < ri.Count ? ri[k] : ("", null, null);
                var row = new Dictionary<string, string>
                {
                    ["drp"] = l2.text,
                    ["dr"] = l2.amt.HasValue ? MoneyZ(l2.amt.Value) : "",
                    ["crp"] = r2.text,
                    ["cr"] = r2.amt.HasValue ? MoneyZ(r2.amt.Value) : "",
                };
                // Account ids go under a separate key for each side, so one row can carry both a
                // debit and a credit account.
                if (l2.accountId is not null) row["__accountid"] = $"{l2.accountId}";
                if (r2.accountId is not null) row["__accountid2"] = $"{r2.accountId}";
                // A heading row is bolded whole. Otherwise only the cells whose text begins with
                // "To " or "By " are listed in __boldcols, so indented detail lines stay plain.
                if (l2.text.StartsWith('-') || r2.text.StartsWith('-')) { row["__boldtext"] = "1"; }
                else
                {
                    var bold = new List<string>();
                    bool IsBold(string s) => s.StartsWith("To ") || s.StartsWith("By ") || s.StartsWith("- ") ;
                    void Check(string t, string textLab, string amtLab) { if (IsBold(t)) { bold.Add(textLab); bold.Add(amtLab); } }
                    Check(l2.text, "drp", "dr");
                    Check(r2.text, "crp", "cr");
                    if (bold.Count > 0) row["__boldcols"] = string.Join(",", bold);
                }
                r.Rows.Add(row);
            }
        }
        // The total shows the absolute net amount, and the label gains " (Loss)" when it is
        // negative.
        r.Totals["drp"] = "Net Profit" + (netAmt < 0 ? " (Loss)" : "");
        r.Totals["dr"] = MoneyZ(Math.Abs(netAmt));
        return r;
    }

    /// <summary>
    /// Uses the same formula as the report, without building rows, and rounds the result through
    /// MoneyMath.Round2.
    /// </summary>
    public async Task<decimal> NetProfitAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        var nets = await AccountNetBalancesAsync(db, to);
        var closingStock = await ComputeClosingStockValueAsync(db, to);
        var openingStock = await OpeningStockValueAsync(db, to);

        decimal sales = -nets.Where(a => IsSales(a)).Sum(a => a.Net);
        decimal purchases = nets.Where(a => IsPurchases(a)).Sum(a => a.Net);
        decimal directExp = nets.Where(a => IsDirectExp(a)).Sum(a => a.Net);
        decimal indirectExp = nets.Where(a => IsIndirectExp(a)).Sum(a => a.Net);
        decimal otherInc = -nets.Where(a => IsOtherIncome(a)).Sum(a => a.Net);

        var grossAmt = sales + closingStock - openingStock - purchases - directExp;
        return MoneyMath.Round2(grossAmt + otherInc - indirectExp);
    }

    // ---------------- Balance Sheet ----------------------------------------------
    public async Task<ReportResult> BalanceSheetAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        var nets = await AccountNetBalancesAsync(db, asOn);
        var closingStock = await ComputeClosingStockValueAsync(db, asOn);
        var openingStock = await OpeningStockValueAsync(db, asOn);

        // The negated sum of all income and expense nets, plus the change in stock. For example,
        // income -10000 and expenses 8000 give 2000, and with closing 2000 and opening 1500 this
        // becomes 2500.
        decimal profit = -nets.Where(a => a.Nature is AccountNature.Income or AccountNature.Expense).Sum(a => a.Net)
                         + closingStock - openingStock;

        var r = new ReportResult
        {
            Title = "Balance Sheet",
            SubTitle = $"As on {Date(asOn)}",
            Columns = new()
            {
                new("lp", "Liabilities"), new("la", "Amount", IsAmount: true),
                new("ap", "Assets"), new("aa", "Amount", IsAmount: true),
            }
        };

        // Liability and equity nets are negated so that credit balances read as positive. Zero
        // balances are dropped, and the rest are sorted by name.
        var liabilities = nets.Where(a => a.Nature is AccountNature.Liability or AccountNature.Equity)
            .Select(a => (name: a.Name, amt: -a.Net))
            .Where(x => x.amt != 0)
            .OrderBy(x => x.name)
            .ToList();
        // The asset tagged OPENING_STOCK is left out, and closing stock is appended on its own
        // line instead.
        var assets = nets.Where(a => a.Nature == AccountNature.Asset && a.SystemTag != "OPENING_STOCK")
            .Select(a => (name: a.Name, amt: a.Net))
            .Where(x => x.amt != 0)
            .OrderBy(x => x.name)
            .ToList();

        var left = new List<(string name, decimal amt)>(liabilities);
        // A loss is added with its negative amount, so it lowers the liabilities total.
        if (profit != 0) left.Add((profit >= 0 ? "Profit for the period" : "Loss for the period", profit));
        var right = new List<(string name, decimal amt)>(assets);
        if (closingStock != 0) right.Add(("Closing Stock", closingStock));

        for (int n = Math.Max(left.Count, right.Count), k = 0; k < n; k++)
        {
            r.Rows.Add(new Dictionary<string, string>
            {
                ["lp"] = k < left.Count ? left[k].name : "",
                ["la"] = k < left.Count ? MoneyZ(left[k].amt) : "",
                ["ap"] = k < right.Count ? right[k].name : "",
                ["aa"] = k < right.Count ? MoneyZ(right[k].amt) : "",
            });
        }
        r.Totals["lp"] = "TOTAL";
        // Each side's total is summed from its own list. The two totals are not forced to match.
        r.Totals["la"] = MoneyZ(left.Sum(x => x.amt));
        r.Totals["ap"] = "TOTAL";
        r.Totals["aa"] = MoneyZ(right.Sum(x => x.amt));
        return r;
    }

    // ----------------------------------------------------------------- helpers ---

    private static string LiabSection(string rootGroup, AccountNature nature)
    {
        // The first matching case-insensitive substring wins. Because && binds tighter than ||,
        // "Loans & Advances" fails the loan test and falls through to Current Liabilities. Equity
        // nature always maps to the capital account.
        bool C(string s) => rootGroup.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (nature == AccountNature.Equity || C("Capital")) return "Capital Account";
        if (C("Loan") && !C("Advance") || C("Overdraft") || C("Bank OD") || C("Unsecured") || C("Secured")) return "Loans (Liability)";
        if (C("Suspense")) return "Suspense A/c";
        if (C("Branch") || C("Division")) return "Branch / Divisions";
        return "Current Liabilities";
    }

    private static string AssetSection(string rootGroup)
    {
        // Checks run in order and the first match wins, so a group name containing both "Fixed
        // Asset" and "Investment" maps to Fixed Assets.
        bool C(string s) => rootGroup.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (C("Fixed Asset")) return "Fixed Assets";
        if (C("Investment")) return "Investments";
        if (C("Misc")) return "Misc. Expenses (Asset)";
        return "Current Assets";
    }

    /// <summary>
    /// Zero becomes blank, and a negative value gets a "(-)" prefix with N2 formatting in the
    /// current culture. For example, -1234.5 becomes "(-)1,234.50" under a comma-grouping culture.
    /// </summary>
    private static string AmtBs(decimal v) => v == 0 ? "" : v < 0 ? $"(-){Math.Abs(v):N2}" : v.ToString("N2");
}
