/*
 * Tests for ReportService, each run against its own SQLite company-year database built in a fresh
 * temp folder. The constructor seeds one debtor, one creditor and one item. It then posts three
 * documents in date order: a purchase of 10 wheat at 100 (1,000), a sale of 4 at 150 (600, due 20
 * June) and a receipt of 100 from the debtor. Most expected figures in the tests come from these
 * three documents plus whatever the test itself saves. Each test calls a report method and checks
 * the formatted strings or numbers it returns. A few tests also write the report to Excel and read
 * the workbook back.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Xunit;

namespace BrineZo.Tests;

/// <summary>
/// ReportService over a seeded company-year database in a temp folder, with a purchase, a sale and
/// a receipt posted through DocumentService.
/// </summary>
public sealed class ReportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp subdirectory, so every test starts from the same seeded
    /// books and cannot see documents saved by another test.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("brinezo-reports-").FullName;
    private readonly IDbContextFactory<BrineZoDbContext> factory;
    private readonly ReportService reports;
    /// <summary>
    /// The first day of the financial year; reports run from here to ReceiptDay cover every seeded
    /// document.
    /// </summary>
    private static readonly DateOnly FyStart = new(2025, 4, 1);
    /// <summary>
    /// The three posting dates are kept in order so that a report from ReceiptDay to ReceiptDay
    /// sees the purchase and sale only as opening figures and the receipt as its one movement.
    /// </summary>
    private static readonly DateOnly PurchaseDay = new(2025, 6, 1), SaleDay = new(2025, 6, 10), ReceiptDay = new(2025, 6, 12);
    private readonly long ram, kisan, wheat;

    public ReportTests()
    {
        // The database file takes the name BackupService uses, inside the per-test folder that
        // Dispose later deletes.
        factory = TestBooks.Seeded(Path.Combine(dir, BackupService.DbFileName));
        reports = new ReportService(factory);
        // Parties and the item must exist before the documents below, which refer to them by id.
        ram = AddParty("Ram Traders", "Sundry Debtors");
        kisan = AddParty("Kisan Supplier", "Sundry Creditors");
        wheat = AddItem("Wheat");
        var docs = new DocumentService(factory);
        // Constructors cannot be async, so each save is waited on synchronously; the sale and
        // receipt are saved only after the purchase finishes.
        docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "PURCHASE_BILL", DocDate = PurchaseDay, PartyId = kisan,
            Lines = [new() { ItemId = wheat, Bags = 10, Qty = 10, Rate = 100 }],
        }).GetAwaiter().GetResult();
        docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = SaleDay, PartyId = ram, DueDate = new DateOnly(2025, 6, 20),
            Lines = [new() { ItemId = wheat, Bags = 4, Qty = 4, Rate = 150 }],
        }).GetAwaiter().GetResult();
        // The receipt names no party; it credits the debtor's own ledger account, which is why
        // AccountOf is looked up first.
        docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "RECEIPT", DocDate = ReceiptDay,
            VoucherLines = [new() { AccountId = AccountOf(ram), Amount = 100m }],
        }).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make deleting the
        // folder fail; clearing the pools first releases them.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that still cannot be deleted is left behind instead of failing the test run.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private long AddParty(string name, string group) => TestBooks.AddParty(factory, name, group);

    private long AddItem(string name) => TestBooks.AddItem(factory, name);

    /// <summary>
    /// Each lookup opens and disposes its own context, so no tracked state carries over into the
    /// report calls.
    /// </summary>
    private long AccountOf(long partyId)
    {
        using var db = factory.CreateDbContext();
        return db.Parties.Single(p => p.Id == partyId).AccountId;
    }

    private long GroupId(string name)
    {
        using var db = factory.CreateDbContext();
        return db.AccountGroups.Single(g => g.Name == name).Id;
    }

    [Fact]
    public async Task TrialBalance_TotalsAgree_AndAGroupFilterNarrowsIt()
    {
        var all = await reports.TrialBalanceAsync(ReceiptDay);
        // The balancing row is found by its "Total" label; with equal sides no "Difference" row
        // should appear.
        var total = all.Rows.Single(r => r.GetValueOrDefault("cr_particulars") == "Total");
        Assert.Equal(total["cr_amount"], total["dr_amount"]);
        Assert.DoesNotContain(all.Rows, r => r.GetValueOrDefault("cr_particulars") == "Difference");

        // With a group filter the rows list only that group's ledgers, so the creditor must drop
        // out.
        var debtors = await reports.TrialBalanceAsync(ReceiptDay, GroupId("Sundry Debtors"));
        var names = debtors.Rows.SelectMany(r => new[] { r.GetValueOrDefault("cr_particulars"), r.GetValueOrDefault("dr_particulars") }).ToList();
        Assert.Contains("Ram Traders", names);
        Assert.DoesNotContain("Kisan Supplier", names);
    }

    [Fact]
    public async Task TrialBalance_AParentGroupFilter_TakesInItsSubGroups()
    {
        // The debtor sits in Sundry Debtors, not directly in Current Assets; the assertion expects
        // the filter on the parent group to reach it.
        var assets = await reports.TrialBalanceAsync(ReceiptDay, GroupId("Current Assets"));

        Assert.Contains(assets.Rows, r => r.GetValueOrDefault("dr_particulars") == "Ram Traders");
    }

    [Fact]
    public async Task PartyLedger_ShowsOpeningEntriesAndRunningBalance()
    {
        // Range is ReceiptDay to ReceiptDay: the 600 sale falls before it and becomes the opening
        // row, then the 100 receipt leaves 600 − 100 = 500 Dr.
        var r = await reports.LedgerAsync(AccountOf(ram), ReceiptDay, ReceiptDay, false);

        Assert.Equal("Opening Balance", r.Rows[0]["narration"]);
        Assert.Equal("600.00 Dr", r.Rows[0]["balance"]);
        var receipt = r.Rows[1];
        Assert.Equal("100.00", receipt["credit"]);
        Assert.Equal("500.00 Dr", receipt["balance"]);
        Assert.Equal("500.00 Dr", r.Totals["balance"]);
    }

    [Fact]
    public async Task AccountRangeByName_NamesOpeningDrAndCr_AsTheMultiYearBalanceReadsThem()
    {
        // Over the same one-day range the tuple should be opening 600, debit 0 (no sale that day)
        // and credit 100 (the receipt).
        var ram = (await reports.AccountRangeByNameAsync(ReceiptDay, ReceiptDay))["Ram Traders"];

        Assert.Equal((600m, 0m, 100m), (ram.Opening, ram.Dr, ram.Cr));
    }

    [Fact]
    public async Task PartyBalances_ReadADebtorDrAndACreditorCr()
    {
        var r = await reports.PartyBalancesAsync(ReceiptDay, ReceiptDay, null, null);

        var ram = r.Rows.Single(x => x["particulars"] == "Ram Traders");
        // Opening carries its side in the text ("Dr."), while the closing balance has no suffix
        // and gives the side in its own column.
        Assert.Equal(("600.00 Dr.", "500.00", "Dr."), (ram["opening"], ram["balance"], ram["side"]));
        // The creditor's 1,000 purchase is wholly before the range, so it shows only as a credit
        // opening.
        Assert.Equal("1,000.00 Cr.", r.Rows.Single(x => x["particulars"] == "Kisan Supplier")["opening"]);
    }

    [Fact]
    public async Task DayBook_ListsTheDaysDocuments()
    {
        // Only the sale is dated SaleDay, so the purchase party must not appear anywhere in the
        // rows.
        var r = await reports.DayBookAsync(SaleDay, SaleDay);

        Assert.Contains(r.Rows, row => row.GetValueOrDefault("dr_particulars") == "Ram Traders" && row.GetValueOrDefault("dr_amount") == "600.00");
        Assert.DoesNotContain(r.Rows, row => row.Values.Contains("Kisan Supplier"));
    }

    [Fact]
    public async Task CashBook_ListsOnlyTheDaysCashMoved_NotCreditBills()
    {
        var r = await reports.CashBookAsync(FyStart, ReceiptDay);

        // Banner rows mark dates. Only 12 June should have one, because the purchase and sale are
        // credit bills that move no cash.
        Assert.Equal(["12/06/2025"], r.Rows.Where(x => x.ContainsKey("__banner")).Select(x => x["__banner"]));
        Assert.Contains(r.Rows, row => row.GetValueOrDefault("cr_particulars") == "Ram Traders" && row["cr_amount"] == "100.00");
    }

    [Fact]
    public async Task StockBalance_AfterAPurchaseAndASale()
    {
        // 10 bought, 4 sold: balance 6.
        var r = await reports.StockBalanceAsync(ReceiptDay);

        var row = Assert.Single(r.Rows, x => x.GetValueOrDefault("item") == "Wheat");
        Assert.Equal("10", row["inQty"]);
        Assert.Equal("4", row["outQty"]);
        Assert.Equal("6", row["balQty"]);
    }

    [Fact]
    public async Task ClosingStock_LastPurchaseRate_IsNotASalesReturnsRate()
    {
        // A sales return at 150 brings 1 bag back, making 7 in stock; the valuation must still use
        // the purchase rate of 100, so 7 × 100 = 700.
        await Save(new() { DocTypeCode = "CREDIT_NOTE", SubType = "RETURN", DocDate = ReceiptDay, PartyId = ram, Lines = [new() { ItemId = wheat, Qty = 1, Rate = 150 }] });

        var r = await reports.ClosingStockValuationAsync(ReceiptDay, "LAST_PURCHASE");

        Assert.Equal(("100.00", "700.00"), (r.Rows.Single()["rate"], r.Totals["value"]));
    }

    [Fact]
    public async Task ClosingStock_LastPurchaseRate_IsNotAnInwardChallansBlankRate()
    {
        // An inward challan with no rate also adds 1 bag (7 in all), and again the last purchase
        // rate stays 100.
        await Save(new() { DocTypeCode = "INWARD", DocDate = ReceiptDay, PartyId = kisan, Lines = [new() { ItemId = wheat, Qty = 1 }] });

        var r = await reports.ClosingStockValuationAsync(ReceiptDay, "LAST_PURCHASE");

        Assert.Equal(("100.00", "700.00"), (r.Rows.Single()["rate"], r.Totals["value"]));
    }

    [Fact]
    public async Task DueBalance_ListsABillOnceItsDueDatePasses()
    {
        // The purchase takes the form's default due days; the sale was given 20-06-2025.
        var early = await reports.DueBalanceAsync(new DateOnly(2025, 6, 19));
        // On 19 June the sale, due 20 June, is not yet due, so the debtor must be absent.
        Assert.DoesNotContain(early.Rows, x => x["party"] == "Ram Traders");

        // By 25 June the sale is overdue: bill 600, net of the 100 receipt 500 Dr. The creditor's
        // purchase shows its full 1,000 Cr.
        var r = await reports.DueBalanceAsync(new DateOnly(2025, 6, 25));
        var row = Assert.Single(r.Rows, x => x["party"] == "Ram Traders");
        Assert.Equal("600.00", row["bill"]);
        Assert.Equal("500.00 Dr", row["net"]);
        Assert.Contains(r.Rows, x => x["party"] == "Kisan Supplier" && x["net"] == "1,000.00 Cr");
    }

    [Fact]
    public async Task InterestLedgers_OfferACreditorAndNoExpenseLedger()
    {
        // The creditor's ledger is expected in the list, the purchases expense ledger is not.
        var names = (await reports.GetInterestLedgersAsync()).Select(l => l.Name).ToList();

        Assert.Contains("Kisan Supplier", names);
        Assert.DoesNotContain("Purchases A/c", names);
    }

    [Fact]
    public async Task DueDateBalance_UptoDates_TakesBillsToTheBillDateAndPaymentsToThePaymentDate()
    {
        // The first date (SaleDay) is the bill cut-off and the last (ReceiptDay) the payment
        // cut-off. The 600 bill less the 100 receipt gives 500.
        var r = await reports.DueDateBalanceAsync(SaleDay, true, true, true, true, true, ReceiptDay);

        Assert.Equal(500m, r.Debits.Single(x => x.Name == "Ram Traders").Amount);
    }

    [Fact]
    public async Task DueDateBalance_ListsADebtorFiledInASubGroupOfSundryDebtors()
    {
        // Passing 0 as the id creates a new group; here it is made a child of Sundry Debtors.
        await new MasterService(factory).SaveAccountGroupAsync(0, "Delhi Parties", GroupId("Sundry Debtors"));
        var mohan = AddParty("Mohan Delhi", "Delhi Parties");
        // A sale of 2 at 150 gives the 300 that the report should list for the party in the
        // sub-group.
        await Save(new() { DocTypeCode = "SALE_BILL", DocDate = SaleDay, PartyId = mohan, Lines = [new() { ItemId = wheat, Bags = 2, Qty = 2, Rate = 150 }] });

        var r = await reports.DueDateBalanceAsync(ReceiptDay, true, true, true, true, true);

        Assert.Equal(300m, r.Debits.Single(x => x.Name == "Mohan Delhi").Amount);
    }

    [Fact]
    public async Task ConvertDueDates_RecomputesTheSaleBillFromItsFormsDueDays()
    {
        // With 15 due days set on the sale form, converting recomputes the sale's due date as 10
        // June + 15 = 25 June, replacing the 20 June given when it was saved.
        await new ConfigService(factory).SaveFormSettingAsync("SALE_BILL", 15);

        await reports.ConvertDueDatesAsync(false);

        using var db = factory.CreateDbContext();
        Assert.Equal(new DateOnly(2025, 6, 25), db.Documents.Single(d => d.DocTypeCode == "SALE_BILL").DueDate);
    }

    [Fact]
    public async Task ConvertDueDates_AFormWithNoDueDaysOfItsOwn_KeepsTheBooksDueDays()
    {
        // The multi-tax sale is saved without a DueDate, so it takes whatever due date
        // DocumentService assigns at save time.
        var id = await new DocumentService(factory).SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "SALE_MULTITAX", DocDate = SaleDay, PartyId = ram,
            Lines = [new() { ItemId = wheat, Bags = 1, Qty = 1, Rate = 150 }],
        });

        await reports.ConvertDueDatesAsync(false);

        using var db = factory.CreateDbContext();
        Assert.Equal(new DateOnly(2025, 6, 25), db.Documents.Single(d => d.Id == id).DueDate);   // 10 June + the book's 15 days, as saved
    }

    [Fact]
    public async Task TradingAccount_AndBalanceSheet_AgreeOnTheProfit()
    {
        var trading = await reports.TradingProfitLossAsync(FyStart, ReceiptDay);
        var bs = await reports.BalanceSheetTreeAsync(ReceiptDay);

        // Sales 600 + closing stock 6 @ 100 − purchases 1000 = 200.
        Assert.Equal("200.00", trading.Totals["dr"]);
        // The `is var p` pattern only names the awaited value so it can be formatted inline; it
        // always matches.
        Assert.Equal("200.00", await reports.NetProfitAsync(FyStart, ReceiptDay) is var p ? p.ToString("N2") : "");
        // The balance sheet should carry the same 200 profit as a liability line, and both sides
        // must then total alike.
        Assert.Contains(bs.Liabilities, l => l.Label == "Profit & Loss A/c" && l.Amount == "200.00");
        Assert.Equal(bs.LiabTotal, bs.AssetTotal);
    }

    [Fact]
    public void Interest_OnAnOverdueBalance_ForAKnownRateAndDays()
    {
        var from = new DateOnly(2025, 4, 1);
        // One 10,000 debit entry dated on the period start, so it runs over the whole of April.
        var entries = new List<InterestEntry>
        {
            new(10_000m, 0m, from, false, 1, 1, from, "SB-1", "SALE_BILL", 1),
        };

        // The period, the closing date and the interest date are all 30 April, with 18% on both
        // sides, a 365-day year and no extra last day.
        var r = ReportService.ComputeInterest(entries, from, new DateOnly(2025, 4, 30), new DateOnly(2025, 4, 30),
            rateCr: 18m, rateDr: 18m, openingRate: 0m, basis360: false, daysBasis365: 365, addLastDay: false, applyCondition: false);

        var row = Assert.Single(r.Rows);
        // The expected interest is 10,000 × 18% × 30 / 365 = 147.945…, rounded to 147.95 and read
        // as a debit.
        Assert.Equal(30, row.Days);
        Assert.Equal(147.95m, row.InterestDr);
        Assert.Equal("Dr.", r.InterestSide);
    }

    [Fact]
    public async Task Report_WrittenToExcel_ReopensWithItsHeaderRow()
    {
        var r = await reports.StockBalanceAsync(ReceiptDay);
        var path = Path.Combine(dir, "stock.xlsx");

        // The workbook layout checked below puts the title in A1 and the column headers on row 4,
        // with item names in the first column.
        ReportExcel.Write(r, path);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet("Report");
        Assert.Equal(r.Title, ws.Cell(1, 1).GetString());
        // Only as many header cells are read as the report has columns, so the headers must match
        // exactly and in order.
        var header = ws.Row(4).Cells(1, r.Columns.Count).Select(c => c.GetString()).ToList();
        Assert.Equal(r.Columns.Select(c => c.Header), header);
        Assert.Contains(ws.Column(1).CellsUsed(), c => c.GetString() == "Wheat");
    }

    [Fact]
    public async Task TrialBalance_WrittenToExcel_ShowsItsAmountsAsMoney()
    {
        var r = await reports.TrialBalanceAsync(ReceiptDay);
        var path = Path.Combine(dir, "trial.xlsx");

        ReportExcel.Write(r, path);

        using var wb = new XLWorkbook(path);
        // The total row also carries "Total" under dr_particulars. Its debit amount string should
        // match column 4's display text, so the cell must be written as a number with a money
        // format that renders it the same way.
        var total = r.Rows.Single(x => x.GetValueOrDefault("dr_particulars") == "Total")["dr_amount"];
        Assert.Contains(wb.Worksheet("Report").Column(4).CellsUsed(), c => c.GetFormattedString() == total);
    }

    /// <summary>
    /// A new DocumentService per save, all on the shared factory, so each test can post extra
    /// documents after the seed.
    /// </summary>
    private Task<long> Save(DocumentInput input) => new DocumentService(factory).SaveNewAsync(input);

    [Fact]
    public async Task StockDetail_ByDocument_RunsTheBalance_AndPartyWiseClosesEachParty()
    {
        // From SaleDay the 10-bag purchase is opening stock, and the only row is the sale: 10 − 4
        // leaves 6.
        var r = await reports.StockDetailAsync(wheat, SaleDay, ReceiptDay, "doc");
        var sale = Assert.Single(r.Rows);
        Assert.Equal((10m, 4m, 6m), (r.OpeningQty, sale.SaleQty, sale.BalQty));
        Assert.Equal(6m, r.BalQty);

        // Party-wise mode gives, per party, its data rows followed by a "Sub" total row. The
        // purchase party's subtotal shows the balance 10 as it stood before the sale.
        var byParty = await reports.StockDetailAsync(wheat, FyStart, ReceiptDay, "party");
        Assert.Equal(["Data", "Sub", "Data", "Sub"], byParty.Rows.Select(x => x.Kind));
        Assert.Contains(byParty.Rows, x => x.Kind == "Sub" && x.Party == "Kisan Supplier - Total" && x.BalQty == 10m);
        Assert.Equal((10m, 4m, 6m), (byParty.TotPurQty, byParty.TotSaleQty, byParty.BalQty));
    }

    [Fact]
    public async Task StockDetail_DheriWise_GroupsEachLineUnderItsStack()
    {
        // Two lines of one bill go to different stacks, so stack-wise mode should close each with
        // its own subtotal.
        await Save(new() { DocTypeCode = "PURCHASE_BILL", DocDate = ReceiptDay, PartyId = kisan,
            Lines = [new() { ItemId = wheat, Bags = 2, Qty = 2, Rate = 100, StackNo = "D-1" }, new() { ItemId = wheat, Bags = 3, Qty = 3, Rate = 100, StackNo = "D-2" }] });

        var r = await reports.StockDetailAsync(wheat, ReceiptDay, ReceiptDay, "dheri");

        Assert.Equal(["D-1 - Total", "D-2 - Total"], r.Rows.Where(x => x.Kind == "Sub").Select(x => x.Party));
    }

    [Fact]
    public async Task SaleRegisterDetail_LinesOfABillAddUpToItsTotal_AndTheAccountFilterNarrows()
    {
        // This bill's lines are 100 and 200. With the seeded 600 sale, the register holds three
        // line rows netting 900.
        await Save(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = SaleDay, PartyId = ram,
            Lines = [new() { ItemId = wheat, Qty = 1, Rate = 100 }, new() { ItemId = wheat, Qty = 2, Rate = 100 }],
        });
        var rows = await reports.SaleRegisterDetailAsync(false, FyStart, ReceiptDay, null, false);
        Assert.Equal(3, rows.Count);
        Assert.Equal(900m, rows.Sum(x => x.Net));
        // Filtering on the creditor's account leaves no sale rows. With the first flag set to
        // true, the same range gives a single row.
        Assert.Empty(await reports.SaleRegisterDetailAsync(false, FyStart, ReceiptDay, AccountOf(kisan), false));
        Assert.Single(await reports.SaleRegisterDetailAsync(true, FyStart, ReceiptDay, null, false));
    }

    [Fact]
    public async Task SaleRegisterDetail_EachLineOfAThreeLineBillTakesItsOwnShare()
    {
        // Each line is expected to carry just its own amount (100, 200, 300), not a share of the
        // bill total spread evenly.
        await Save(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = ReceiptDay, PartyId = ram,
            Lines = [new() { ItemId = wheat, Qty = 1, Rate = 100 }, new() { ItemId = wheat, Qty = 2, Rate = 100 }, new() { ItemId = wheat, Qty = 3, Rate = 100 }],
        });
        var rows = await reports.SaleRegisterDetailAsync(false, ReceiptDay, ReceiptDay, null, false);
        Assert.Equal([100m, 200m, 300m], rows.Select(x => x.Net));
    }

    [Fact]
    public async Task SaleRegisterDetail_ALineKeepsItsOwnGst_AnUntaxedLineShowsNone()
    {
        // The taxed line has 1,000 + 2.5% CGST + 2.5% SGST = 50 tax, net 1,050. The untaxed line
        // shows 0 tax and 1,000.
        await Save(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = ReceiptDay, PartyId = ram,
            Lines = [new() { ItemId = wheat, Qty = 1, Rate = 1000, CgstRate = 2.5m, SgstRate = 2.5m }, new() { ItemId = wheat, Qty = 1, Rate = 1000 }],
        });
        var rows = await reports.SaleRegisterDetailAsync(false, ReceiptDay, ReceiptDay, null, false);
        Assert.Equal([(50m, 1050m), (0m, 1000m)], rows.Select(x => (x.Tax, x.Net)));
    }

    [Fact]
    public async Task SaleRegisterDetail_ListsAMultiTaxSaleBill()
    {
        // Saved on ReceiptDay, so the seeded SALE_BILL on SaleDay falls outside the range and this
        // is the only row.
        await Save(new DocumentInput { DocTypeCode = "SALE_MULTITAX", DocDate = ReceiptDay, PartyId = ram, Lines = [new() { ItemId = wheat, Qty = 2, Rate = 100 }] });

        var row = Assert.Single(await reports.SaleRegisterDetailAsync(false, ReceiptDay, ReceiptDay, null, false));
        Assert.Equal(("SALE_MULTITAX", 200m), (row.DocTypeCode, row.Net));
    }

    [Fact]
    public async Task Gstr1_ShowsEachGstHeadsOwnRate()
    {
        // On 100 at 2.5% the CGST amount is also 2.50, so the rate and amount columns both read
        // "2.50".
        await Save(new() { DocTypeCode = "SALE_BILL", DocDate = ReceiptDay, PartyId = ram, Lines = [new() { ItemId = wheat, Qty = 1, Rate = 100, CgstRate = 2.5m, SgstRate = 2.5m }] });

        var row = (await reports.Gstr1Async(ReceiptDay, ReceiptDay)).Rows.Single();
        Assert.Equal(("2.50", "2.50", "2.50"), (row["cgstrate"], row["cgst"], row["sgstrate"]));
    }

    [Fact]
    public async Task Gstr1BillByBill_CountsAPartysOutstandingOnceForSeveralBills()
    {
        // Two more 150 sales to the same party on the receipt day, each naming the party's
        // account.
        for (var i = 0; i < 2; i++)
            await Save(new() { DocTypeCode = "SALE_BILL", DocDate = ReceiptDay, PartyId = ram, PartyAccountId = AccountOf(ram), Lines = [new() { ItemId = wheat, Qty = 1, Rate = 150 }] });

        var r = await reports.Gstr1Async(ReceiptDay, ReceiptDay, billByBill: true);
        // The outstanding is 600 − 100 + 150 + 150 = 800 and must appear once in the total, not
        // once per bill.
        Assert.Equal("800.00 (o/s)", r.Totals["total"]);
    }

    [Fact]
    public async Task DrCrNoteRegister_ListsTheChosenSide()
    {
        await Save(new() { DocTypeCode = "DEBIT_NOTE", DocDate = ReceiptDay, PartyId = kisan, Lines = [new() { ItemId = wheat, Qty = 1, Rate = 100 }] });
        await Save(new() { DocTypeCode = "CREDIT_NOTE", DocDate = ReceiptDay, PartyId = ram, Lines = [new() { ItemId = wheat, Qty = 1, Rate = 150 }] });

        // Side 0 lists both notes. Side 1 with the last flag true lists the debit note's party
        // followed by its item line, indented four spaces.
        var all = await reports.DrCrNoteRegisterAsync(FyStart, ReceiptDay, 0, false);
        Assert.Equal(2, all.Rows.Count);
        var debit = await reports.DrCrNoteRegisterAsync(FyStart, ReceiptDay, 1, true);
        Assert.Equal(["Kisan Supplier", "    Wheat"], debit.Rows.Select(x => x["party"]));
    }

    [Fact]
    public async Task Dashboard_MonthlyTrend_TakesASalesAndAPurchaseReturnOffTheirMonth()
    {
        // A 2 × 150 = 300 sales return and a 100 purchase return, both in June.
        await Save(new() { DocTypeCode = "CREDIT_NOTE", DocDate = ReceiptDay, PartyId = ram, Lines = [new() { ItemId = wheat, Qty = 2, Rate = 150 }] });
        await Save(new() { DocTypeCode = "DEBIT_NOTE", DocDate = ReceiptDay, PartyId = kisan, Lines = [new() { ItemId = wheat, Qty = 1, Rate = 100 }] });

        var d = await reports.DashboardAsync(FyStart, ReceiptDay);

        // June is the third month of the year: sales 600 − 300, purchases 1,000 − 100.
        Assert.Equal((300m, 900m), (d.SalesTrend[2].Value, d.PurchaseTrend[2].Value));
    }

    /// <summary>
    /// A new bank ledger under Cash &amp; Bank, saved directly so it has an id before the payment.
    /// </summary>
    [Fact]
    public async Task Dashboard_ABankLedgerInCredit_ReadsCr()
    {
        long bank;
        using (var db = factory.CreateDbContext())
        {
            var a = new Account { Name = "HDFC Bank", Kind = "BANK", AccountGroupId = GroupId("Cash & Bank") };
            db.Accounts.Add(a);
            db.SaveChanges();
            bank = a.Id;
        }
        // Paying 50 out of the bank leaves it 50 in credit, which the dashboard should give as 50
        // with the flag false.
        await Save(new() { DocTypeCode = "PAYMENT", DocDate = ReceiptDay, CashAccountId = bank, VoucherLines = [new() { AccountId = AccountOf(kisan), Amount = 50m }] });

        var d = await reports.DashboardAsync(FyStart, ReceiptDay);

        Assert.Equal(new NamedBalance("HDFC Bank", 50m, false), Assert.Single(d.BankLedgers));
    }

    [Fact]
    public async Task FreightRegister_TakesTheBiltysAdvanceOffTheFreight()
    {
        var bill = await Save(new() { DocTypeCode = "SALE_BILL", DocDate = SaleDay, PartyId = ram, Lines = [new() { ItemId = wheat, Bags = 1, Qty = 1, Rate = 150 }] });
        // The bilty is stored as JSON text, with its amounts written as strings.
        await new DocumentService(factory).SaveBiltyAsync(bill, System.Text.Json.JsonSerializer.Serialize(new Bilty { TotalFreight = "1600", AdvancePaid = "600" }));

        // Ending at SaleDay, the seeded sale and the bill above are both in range, but only one
        // row is expected, the bill with the bilty: 1,600 freight less 600 advance leaves 1,000.
        var row = Assert.Single((await reports.FreightRegisterAsync(FyStart, SaleDay, null, null, null)).Rows);
        Assert.Equal(("1,600.00", "600.00", "1,000.00"), (row["amount"], row["advance"], row["balance"]));
    }

    [Fact]
    public async Task InwardOutwardRegister_ListsTheChosenSide()
    {
        await Save(new() { DocTypeCode = "INWARD", DocDate = ReceiptDay, PartyId = kisan, Lines = [new() { ItemId = wheat, Bags = 3, Qty = 3 }] });
        await Save(new() { DocTypeCode = "OUTWARD", DocDate = ReceiptDay, PartyId = ram, Lines = [new() { ItemId = wheat, Bags = 1, Qty = 1 }] });

        // Side 1 lists only the inward challan (3 bags from the creditor). Side 0 lists both
        // challans.
        var inward = await reports.InwardOutwardRegisterAsync(FyStart, ReceiptDay, 1, false);
        var row = Assert.Single(inward.Rows);
        Assert.Equal(("Kisan Supplier", "3"), (row["party"], row["qty"]));
        Assert.Equal(2, (await reports.InwardOutwardRegisterAsync(FyStart, ReceiptDay, 0, false)).Rows.Count);
    }

    [Fact]
    public async Task ConsigneePackingBalance_NetsBagsReceivedAgainstBagsDispatched()
    {
        var jute = AddItem("Jute Bag");
        // In the packing voucher, lines with IsOutput true are bags going out. The creditor gets
        // 50 in and 20 out (30), the debtor 5 out (−5), and the total is 25.
        await Save(new()
        {
            DocTypeCode = "BARDANA_VOUCHER", DocDate = SaleDay,
            Lines = [new() { ItemId = jute, FarmerPartyId = kisan, Qty = 50 }, new() { ItemId = jute, FarmerPartyId = kisan, Qty = 20, IsOutput = true },
                     new() { ItemId = jute, FarmerPartyId = ram, Qty = 5, IsOutput = true }],
        });

        var r = await reports.ConsigneePackingBalanceAsync(ReceiptDay, null, null, false);
        Assert.Contains(r.Rows, x => x["group"] == "Kisan Supplier" && x["name"] == "Jute Bag" && x["balance"] == "30");
        Assert.Equal("25", r.Totals["balance"]);
        // Filtering to the debtor and the jute item, with the last flag set, leaves only the −5.
        var one = await reports.ConsigneePackingBalanceAsync(ReceiptDay, ram, jute, true);
        Assert.Equal("-5", one.Totals["balance"]);
    }

    [Fact]
    public async Task DheriWiseStock_NamesTheFormsFarmer()
    {
        // The form's party is the seller and the line's BuyerPartyId the buyer. The report should
        // show them as farmer and purchaser.
        await Save(new() { DocTypeCode = "FORM_J", DocDate = SaleDay, PartyId = kisan, Lines = [new() { ItemId = wheat, Bags = 2, Qty = 2, Rate = 90, BuyerPartyId = ram }] });

        var row = Assert.Single((await reports.DheriWiseStockAsync(SaleDay, SaleDay)).Rows);
        Assert.Equal(("Kisan Supplier", "Ram Traders"), (row["farmer"], row["purchaser"]));
    }

    [Fact]
    public async Task TagPrint_ListsTheFormILines()
    {
        // TagPrint should return the line's FormINo together with the party, item and quantity.
        await Save(new() { DocTypeCode = "FORM_I_CR", DocDate = SaleDay, PartyId = kisan, Lines = [new() { ItemId = wheat, Bags = 2, Qty = 2, Rate = 90, FormINo = "F-7" }] });

        var row = Assert.Single(await reports.TagPrintAsync(FyStart, ReceiptDay));
        Assert.Equal(("F-7", "Kisan Supplier", "Wheat", 2m), (row.FormINo, row.Party, row.Commodity, row.Qty));
    }
}
