/*
 * Builds the sale and purchase registers and the market fee and HRDF (cess) reports by passing
 * fixed document type codes, charge codes and titles to shared builders. It also recomputes and
 * saves due dates on posted goods bills, sums the opening stock value as of a date, and sorts
 * account nets into sales, purchases, direct expenses, indirect expenses and other income.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class ReportService {
    // ---- Sale Register / Purchase Register ----
    public Task<ReportResult> SaleRegisterAsync(DateOnly from, DateOnly to)
        => DocumentRegisterAsync(
            new[] { "SALE_BILL", "SALE_BILL_GST", "SALE_MEMO", "FORM_I_DR", "TRANSFER_CHALLAN" }, from, to, "Sale Register");

    public Task<ReportResult> PurchaseRegisterAsync(DateOnly from, DateOnly to)
        => DocumentRegisterAsync(
            new[] { "PURCHASE_BILL", "PURCHASE_BILL_GST", "PURCHASE_MEMO", "FORM_I_CR", "FORM_J", "RECEIVE_TRANSFER" },
            from, to, "Purchase Register");

    /// <summary>
    /// Recomputes the due date of each posted goods bill that has a party side and is not a cash
    /// document, and returns how many dates it changed; basis360 goes straight to DueDateMath.Due.
    /// </summary>
    public async Task<int> ConvertDueDatesAsync(bool basis360)
    {
        await using var db = await factory.CreateDbContextAsync();
        var billTypes = DocTypes.All.Values
            .Where(c => c.Kind == DocKind.Goods && c.PartySide != PartySide.None && !c.IsCashDoc)
            .Select(c => c.Code).ToHashSet();
        // A duplicate DocTypeCode among the form settings makes ToDictionaryAsync throw.
        var formDueDays = await db.FormSettings.AsNoTracking().ToDictionaryAsync(f => f.DocTypeCode, f => f.DueDays);
        // A form with no setting of its own takes the book's billing.due_days, as a bill saved on it does.
        int.TryParse(await db.Settings.AsNoTracking().Where(s => s.Key == SettingKeys.BillingDueDays).Select(s => s.Value).FirstOrDefaultAsync(), out var bookDueDays);
        // Party is loaded because its DefaultDueDays is read below, and the documents are tracked
        // so the new due dates are saved.
        var docs = await db.Documents.Include(d => d.Party)
            .Where(d => d.Status == DocumentStatus.Posted && billTypes.Contains(d.DocTypeCode))
            .ToListAsync();
        int changed = 0;
        foreach (var d in docs)
        {
            // The party's own due days take precedence when positive; otherwise the form setting
            // applies, and the book's due days if the form has none.
            int days = d.Party is { DefaultDueDays: > 0 }
                ? d.Party.DefaultDueDays
                : (formDueDays.TryGetValue(d.DocTypeCode, out var fd) ? fd : bookDueDays);
            // If the billing due days setting is missing or not an integer, TryParse leaves
            // bookDueDays at 0, so a form with no setting falls back to 0 days.
            var due = BrineZo.Domain.Engines.DueDateMath.Due(d.DocDate, days, basis360);
            // Only real changes are written and counted, so running this twice in a row returns 0
            // the second time.
            if (d.DueDate != due) { d.DueDate = due; changed++; }
        }
        // All changed due dates are saved in one call at the end.
        await db.SaveChangesAsync();
        return changed;
    }

    // ---- Market Fee / HRDF ----
    public Task<ReportResult> MarketFeeAsync(DateOnly from, DateOnly to)
        => ChargeRegisterAsync(null, from, to, "MARKET_FEE", null, null, false, "Form M - Market Fees");
    public Task<ReportResult> HrdfAsync(DateOnly from, DateOnly to)
        => ChargeRegisterAsync(null, from, to, "HRDF", null, null, false, "Form A - HRDF (Cess)");

    /// <summary>
    /// The Form-J variants limit the report to FORM_J documents and accept optional party and item
    /// filters.
    /// </summary>
    public Task<ReportResult> MarketFeeFormJAsync(DateOnly from, DateOnly to, long? partyId = null, long? itemId = null)
        => ChargeRegisterAsync("FORM_J", from, to, "MARKET_FEE", partyId, itemId, true, "Form M (Form-J List)");
    public Task<ReportResult> HrdfFormJAsync(DateOnly from, DateOnly to, long? partyId = null, long? itemId = null)
        => ChargeRegisterAsync("FORM_J", from, to, "HRDF", partyId, itemId, true, "Form A (Form-J List)");

    /// <summary>
    /// The first argument to BuildCommodityAsync is the only difference between the market fee and
    /// HRDF versions.
    /// </summary>
    public Task<ReportResult> MarketFeeIFormAsync(DateOnly from, DateOnly to, long? partyId = null, long? itemId = null, bool includeFormJSelf = false)
        => BuildCommodityAsync(false, "Fees", "Form M - Market Fees", from, to, partyId, itemId, includeFormJSelf)!;
    public Task<ReportResult> HrdfIFormAsync(DateOnly from, DateOnly to, long? partyId = null, long? itemId = null, bool includeFormJSelf = false)
        => BuildCommodityAsync(true, "Fees", "Form A - HRDF (Cess)", from, to, partyId, itemId, includeFormJSelf)!;

    private async Task<decimal> OpeningStockValueAsync(BrineZoDbContext db, DateOnly asOn)
    {
        // The nullable cast makes the sum null when no moves match, and the next line turns that
        // into 0.
        var op = await db.StockMoves.AsNoTracking()
            .Where(m => m.MoveDate <= asOn && m.Ownership == StockOwnership.Own && m.IsOpening && m.Direction == StockDirection.In)
            .SumAsync(m => (decimal?)m.Amount);
        return MoneyMath.Round2(op ?? 0m);
    }

    /// <summary>
    /// The match is on the start of the root group, ignoring case, so "Sales Accounts" counts as
    /// sales.
    /// </summary>
    private static bool IsSales(AcctNet a) => a.Nature == AccountNature.Income && a.RootGroup.StartsWith("Sales", StringComparison.OrdinalIgnoreCase);
    private static bool IsPurchases(AcctNet a) => a.Nature == AccountNature.Expense && a.RootGroup.StartsWith("Purchase", StringComparison.OrdinalIgnoreCase);
    private static bool IsDirectExp(AcctNet a) => a.Nature == AccountNature.Expense && a.RootGroup.Equals("Direct Expenses", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every expense account falls in exactly one of purchases, direct expenses or indirect
    /// expenses, because "Direct Expenses" does not start with "Purchase".
    /// </summary>
    private static bool IsIndirectExp(AcctNet a) => a.Nature == AccountNature.Expense && !IsPurchases(a) && !IsDirectExp(a);
    /// <summary>
    /// Every income account is either sales or other income.
    /// </summary>
    private static bool IsOtherIncome(AcctNet a) => a.Nature == AccountNature.Income && !IsSales(a);
}
