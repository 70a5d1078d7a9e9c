using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService
{
    private static readonly string[] LiabOrder = { "Capital Account", "Loans (Liability)", "Current Liabilities", "Branch / Divisions", "Suspense A/c" };
    private static readonly string[] AssetOrder = { "Fixed Assets", "Investments", "Current Assets", "Misc. Expenses (Asset)" };
    /// <summary>Invoice-value threshold for the GSTR-1 B2C (Large) table.</summary>
    public static readonly decimal Gstr1B2clThreshold = 1_00_000m;

    /// <summary>Sale-side document types read by GSTR-1.</summary>
    private static readonly string[] Gstr1SaleTypes = { "SALE_BILL", "SALE_MULTITAX", "SALE_BILL_GST", "SALE_MEMO", "SALE_VOUCHER", "FORM_I_DR", "TRANSFER_CHALLAN", "CREDIT_NOTE" };
    /// <summary>Purchase-side document types read by GSTR-2.</summary>
    private static readonly string[] Gstr2PurchaseTypes = { "PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_BILL_GST", "PURCHASE_MEMO", "PURCHASE_VOUCHER", "FORM_I_CR", "FORM_J", "RECEIVE_TRANSFER", "DEBIT_NOTE" };

    /// <summary>Interest period end for the given frequency; quarters and half-years follow the April financial year.</summary>
    private static DateOnly PeriodEnd(DateOnly d, string frequency) => frequency switch
    {
        "Monthly" => new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)),
        "Quarterly" => new DateOnly(d.Year, (d.Month - 1) / 3 * 3 + 3, DateTime.DaysInMonth(d.Year, (d.Month - 1) / 3 * 3 + 3)),
        "HalfYearly" => d.Month >= 4 && d.Month <= 9 ? new DateOnly(d.Year, 9, 30) : new DateOnly(d.Month >= 10 ? d.Year + 1 : d.Year, 3, 31),
        "Yearly" => new DateOnly(d.Month >= 4 ? d.Year + 1 : d.Year, 3, 31),
        _ => new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)),
    };

    /// <summary>Spreads the net outstanding balance over the most recent bills: a fully outstanding bill gets its interest date stamped; a partly outstanding bill is split into parts matched against the earlier receipts, plus one part for the amount still open.</summary>
    private static void SplitOutstanding(List<Row> rows, decimal netBal)
    {
        // A zero balance leaves every row untouched.
        if (netBal == 0) return;
        // A positive net balance is matched against the Credit column of the bills and the Debit
        // column of the receipts. A negative balance swaps the two columns.
        bool debit = netBal > 0;
        decimal remaining = Math.Abs(netBal);
        // Reverse chronological: the most recent transaction is the unrealised one, then working back in time.
        for (int i = rows.Count - 1; i >= 0 && remaining > 0m; i--)
        {
            decimal amt = debit ? rows[i].Credit : rows[i].Debit;
            if (amt <= 0m) continue;
            if (amt <= remaining)
            {
                // Fully outstanding: stamp the checkpoint so this bill's interest reads to the statement end.
                rows[i].IntDate = rows[i].Date;
                remaining = MoneyMath.Round2(remaining - amt);
                continue;
            }
            // Partly outstanding: the recovered part is split against the earlier receipts, walking back from the bill.
            decimal recovered = MoneyMath.Round2(amt - remaining);
            string oldestRemark = rows[i].Remark;
            DateOnly oldestDue = rows[i].DueDate, oldestDate = rows[i].Date;
            bool oldestOpening = rows[i].IsOpening;
            long oldestDocId = rows[i].DocId;
            string oldestDocType = rows[i].DocType;
            // Parts = progressive chunks of the recovered amount, last one balanced-out.
            List<decimal> chunks = new();
            decimal left = recovered;
            for (int j = i - 1; j >= 0 && left > 0m; j--)
            {
                decimal receipt = debit ? rows[j].Debit : rows[j].Credit;
                if (receipt <= 0m) continue;
                decimal take = Math.Min(receipt, left);
                chunks.Add(MoneyMath.Round2(take));
                left = MoneyMath.Round2(left - take);
            }
            // Whatever the earlier receipts cannot cover becomes one more chunk, so the chunks
            // always add up to recovered.
            if (left > 0m) chunks.Add(left);
            // The chunks were collected newest-first. Reversing them puts the parts in date order.
            chunks.Reverse();
            // The bill row is replaced in place. The recovered parts go first and the open part
            // last, all at the bill's own date and document.
            rows.RemoveAt(i);
            int at = i;
            foreach (decimal ch in chunks)
            {
                // The remark shows the recovered total and that total minus this chunk.
                decimal run = MoneyMath.Round2(recovered - ch);
                rows.Insert(at++, new Row(oldestDate, oldestDue, oldestDue, $"{oldestRemark} {recovered:0}-{run:0}", debit ? ch : 0m, debit ? 0m : ch, oldestOpening, oldestDocId, oldestDocType));
            }
            // The open part carries the bill date in the slot a fully outstanding bill gets
            // stamped with, so only this part reads interest from the bill date.
            rows.Insert(at, new Row(oldestDate, oldestDue, oldestDate, $"{oldestRemark} -({amt:0}-{recovered:0})", debit ? remaining : 0m, debit ? 0m : remaining, oldestOpening, oldestDocId, oldestDocType));
            // Only one bill can be partly outstanding, so the walk stops after it.
            return;
        }
    }

    private static int Days360(DateOnly start, DateOnly end)
    {
        // 30/360 day count: month as 30 days, partial month by day number (capped at 30)
        int d1 = start.Day == 31 ? 30 : start.Day;
        int d2 = end.Day == 31 ? 30 : end.Day;
        // Day 31 counts as 30. For example, Jan 31 to Mar 1 gives 2*30 + (1 - 30) = 31 days.
        return (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + (d2 - d1);
    }

    private static string[] RegisterDocTypes(bool purchase) => purchase
        ? new[] { "PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_BILL_GST", "PURCHASE_MEMO", "PURCHASE_VOUCHER", "FORM_I_CR", "FORM_J", "RECEIVE_TRANSFER", "DEBIT_NOTE" }
        : new[] { "SALE_BILL", "SALE_MULTITAX", "SALE_BILL_GST", "SALE_MEMO", "SALE_VOUCHER", "FORM_I_DR", "TRANSFER_CHALLAN", "CREDIT_NOTE" };

    /// <summary>
    /// Zero reads "Dr." here, while CrDrLabel and BalanceSideLabel treat zero as "Cr.".
    /// </summary>
    internal static string DrCrLabel(decimal signedDrPositive) => signedDrPositive >= 0m ? "Dr." : "Cr.";

    /// <summary>Splits a line's bags and qty into inward and outward columns: (inBags, inQty, outBags, outQty).</summary>
    internal static (decimal InBags, decimal InQty, decimal OutBags, decimal OutQty) SplitInOut(string docType, decimal bags, decimal qty)
    {
        // Notes go to a fixed side whatever their sign. A credit note is negated into the outward
        // columns.
        if (docType == "DEBIT_NOTE") return (bags, qty, 0m, 0m);
        if (docType == "CREDIT_NOTE") return (0m, 0m, -bags, -qty);
        // Any positive qty or bags sends the line inward, even when the other value is negative.
        if (qty > 0m || bags > 0m) return (bags, qty, 0m, 0m);
        if (qty < 0m || bags < 0m) return (0m, 0m, -bags, -qty);
        return (0m, 0m, 0m, 0m);
    }

    /// <summary>Percentage charge on the value, or a per-quintal charge once the rate is above the limit.</summary>
    internal static decimal ChargeAmount(bool enabled, decimal pct, decimal upto, decimal perQtl, decimal rate, decimal value, decimal qty)
    {
        if (!enabled) return 0m;
        // A limit of zero turns the per-quintal branch off. Example percentage path: value 10000
        // at 1.5% gives 150.
        if (upto > 0m && rate > upto) return MoneyMath.Round2(qty * perQtl);
        return MoneyMath.Round2(value * pct / 100m);
    }

    internal static string PartyWithCity(Party? p)
    {
        if (p == null) return "";
        return string.IsNullOrWhiteSpace(p.City) ? p.Name : p.Name + ", " + p.City;
    }

    internal static string QtyOrBlank(decimal q) => q != 0m ? q.ToString("0.###") : "";

    internal static string MoneyOrBlank(decimal a) => a != 0m ? MoneyZ(a) : "";

    internal static string AverageRate(decimal amt, decimal qty) => qty > 0m ? MoneyZ(MoneyMath.Round2(amt / qty)) : "";

    internal static string QtyTextOrBlank(decimal v) => v == 0m ? "" : Qty(v);

    internal static string NormalizeCode(string c) => (c ?? "").Trim().ToUpperInvariant();

    /// <summary>Form J counts only the lines without a buyer; every other document uses its GST taxable value.</summary>
    internal static decimal RegisterTaxableValue(Document d)
    {
        if (d.DocTypeCode != "FORM_J") return GstTaxableValue(d);
        // Form J lines that have a buyer are left out of the register value.
        return MoneyMath.Round2(d.Lines.Where(l => l.BuyerPartyId == null).Sum(l => l.Amount));
    }

    /// <summary>
    /// Notes carry a negative sign so they reduce the register totals.
    /// </summary>
    internal static decimal NoteSign(Document d) => NoteSign(d.DocTypeCode);
    internal static decimal NoteSign(string docTypeCode) => docTypeCode is "CREDIT_NOTE" or "DEBIT_NOTE" ? -1m : 1m;

    /// <summary>Sort key for a GSTIN; blanks sort last.</summary>
    internal static string GstinSortKey(string gstin) => string.IsNullOrWhiteSpace(gstin) ? "\uFFFF" : gstin.Trim().ToUpperInvariant();

    internal static decimal SumOf(IEnumerable<Gstr1Invoice> xs, Func<Gstr1Invoice, decimal> f) => xs.Sum(f);

    /// <summary>Document number reduced to its letters and digits, upper-cased, leading zeros dropped ("0" when nothing is left).</summary>
    internal static string NormalizeDocNo(string s)
    {
        // Only leading zeros are dropped. For example, "007/A" becomes "7A", and "000" ends up as
        // "0".
        string key = new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant().TrimStart('0');
        return key.Length != 0 ? key : "0";
    }

    internal static bool IsBookCode(string code) => code == "CASH_BOOK" || code == "JOURNAL_BOOK";

    internal static string CrDrLabel(decimal v) => v >= 0m ? "Cr." : "Dr.";

    /// <summary>
    /// An unknown code returns false instead of throwing.
    /// </summary>
    internal static bool IsPartyVoucher(string code) =>
        DocTypes.All.TryGetValue(code, out DocTypeConfig cfg) && cfg.Kind == DocKind.SimpleVoucher && cfg.PartySide != PartySide.None && !cfg.IsCashDoc;

    internal static bool IsCashOrJournalBook(string code) => code == "CASH_BOOK" || code == "JOURNAL_BOOK";

    internal static string BalanceSideLabel(decimal v) => v >= 0m ? "Cr." : "Dr.";

}
