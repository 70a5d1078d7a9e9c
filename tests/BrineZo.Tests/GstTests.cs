/*
 * Builds a fresh ledger for each test on a temporary SQLite file, then checks the GST, TDS/TCS and
 * market-fee reports that ReportService computes from vouchers posted through DocumentService. The
 * constructor seeds the shared baseline that every test starts from: two registered parties, wheat
 * and rice, one 5% sale to Ram and one 5% purchase from Kisan, all dated Day. Each test adds its
 * own vouchers or settings and asserts on report rows and totals. Those values are formatted
 * strings, so the expected numbers appear as "2,000.00" and similar. Dispose releases the SQLite
 * connection pools and deletes the directory.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BrineZo.Tests;

/// <summary>
/// The GST and levy reports of ReportService over a seeded year: a registered GST sale (two HSNs)
/// and a registered GST purchase posted through DocumentService.
/// </summary>
public sealed class GstTests : IDisposable
{
    /// <summary>
    /// xUnit constructs a new instance for each test, so every test gets its own directory and
    /// database, and no vouchers leak between tests.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("brinezo-gst-").FullName;
    private readonly IDbContextFactory<BrineZoDbContext> factory;
    private readonly ReportService reports;
    private readonly DocumentService docs;
    /// <summary>
    /// Day lies inside the From–To range (April to June 2025), so every voucher these tests post
    /// falls in the reported period.
    /// </summary>
    private static readonly DateOnly Day = new(2025, 6, 1), From = new(2025, 4, 1), To = new(2025, 6, 30);
    /// <summary>
    /// Both GSTINs begin with "06", the same code passed as the last argument to the GSTR-1/GSTR-2
    /// builders below. Shah's "27" GSTIN is the one that differs.
    /// </summary>
    private const string RamGstin = "06AABCM9999A1Z1", KisanGstin = "06AAACS3333C1Z2";
    private readonly long ram, kisan, wheat, rice;

    public GstTests()
    {
        // The seeded database file takes BackupService.DbFileName as its name inside the per-test
        // directory, so Dispose can remove it with the directory.
        factory = TestBooks.Seeded(Path.Combine(dir, BackupService.DbFileName));
        reports = new ReportService(factory);
        docs = new DocumentService(factory);
        ram = TestBooks.AddParty(factory, "Ram Traders", "Sundry Debtors");
        kisan = TestBooks.AddParty(factory, "Kisan Supplier", "Sundry Creditors");
        wheat = TestBooks.AddItem(factory, "Wheat");
        rice = TestBooks.AddItem(factory, "Rice");
        // The GSTINs and rice's HSN are written straight to the entities before the baseline bills
        // are saved. A GSTIN on the party is what makes Ram's sale show up as a B2B row in the
        // tests below.
        using (var db = factory.CreateDbContext())
        {
            db.Parties.Single(p => p.Id == ram).Gstin = RamGstin;
            db.Parties.Single(p => p.Id == kisan).Gstin = KisanGstin;
            db.Items.Single(i => i.Id == rice).HsnCode = "1006";
            db.SaveChanges();
        }
        // Baseline sale: wheat 10 × 100 = 1,000 and rice 5 × 200 = 1,000, so taxable is 2,000. At
        // 2.5% each, CGST and SGST are 50 each, and the bill total is 2,100.
        Save("SALE_BILL", ram, null, Line(wheat, 10, 100), Line(rice, 5, 200));
        // Baseline purchase under supplier bill number K-1: 20 × 90 = 1,800 taxable, 45 CGST and
        // 45 SGST, 1,890 in all. The 2B reconciliation matches this bill against the "k-1"
        // invoice.
        Save("PURCHASE_BILL", kisan, "K-1", Line(wheat, 20, 90));
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and an open file would stop
        // Directory.Delete from removing the directory.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Cleanup is best effort: a file still locked raises IOException, and that must not turn a
        // passing test into a failure.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each line from this helper carries CGST 2.5% + SGST 2.5% = 5%, and sets Bags to the same
    /// number as Qty.
    /// </summary>
    private static DocLineDto Line(long item, decimal qty, decimal rate) =>
        new() { ItemId = item, Bags = qty, Qty = qty, Rate = rate, CgstRate = 2.5m, SgstRate = 2.5m };

    /// <summary>
    /// The constructor cannot await, so the helper blocks on SaveNewAsync. It returns the new
    /// document's id, which CancelAsync takes in the tests that cancel a bill.
    /// </summary>
    private long Save(string type, long party, string? piNo, params DocLineDto[] lines) =>
        docs.SaveNewAsync(new DocumentInput { DocTypeCode = type, DocDate = Day, PartyId = party, PiNo = piNo, Lines = [.. lines] })
            .GetAwaiter().GetResult();

    [Fact]
    public async Task HsnSummary_GroupsByHsnWithQuantities_AndAgreesWithGstr1()
    {
        var hsn = await reports.HsnSummaryAsync(From, To);

        // Rice has HSN 1006, set in the constructor. Wheat's row is expected under 1001. Each HSN
        // carries 1,000.00 of taxable value with quantities 10 and 5.
        Assert.Equal([("1001", "10", "1,000.00"), ("1006", "5", "1,000.00")], hsn.Rows.Select(r => (r["c0"], r["c3"], r["c5"])));
        var summary = await reports.Gstr1SummaryAsync(From, To, "", "06");
        var table12 = summary.Rows.Single(r => r[ReportResult.TaxTag] == "HSN");
        // The HSN table's taxable total must equal GSTR-1's HSN row, so the two reports cannot
        // drift apart.
        Assert.Equal(table12["taxable"], hsn.Totals["c5"]);
        // 50 CGST + 50 SGST on the one sale gives the expected 100. The totals are formatted
        // strings, so MoneyOf parses them back.
        Assert.Equal(100m, MoneyOf(hsn.Totals["c7"]) + MoneyOf(hsn.Totals["c8"]));
    }

    /// <summary>
    /// NumberStyles.Number accepts the thousands separators that the reports print, as in
    /// "1,000.00".
    /// </summary>
    private static decimal MoneyOf(string s) => decimal.Parse(s, System.Globalization.NumberStyles.Number);

    [Fact]
    public async Task Gstr1Summary_PutsExemptAndNonGstGoodsInTable8_NotB2b()
    {
        var maize = TestBooks.AddItem(factory, "Maize");
        var petrol = TestBooks.AddItem(factory, "Petrol");
        using (var db = factory.CreateDbContext())
        {
            db.Items.Single(i => i.Id == maize).GstNature = "Exempt";
            db.Items.Single(i => i.Id == petrol).GstNature = "Non-GST";
            db.SaveChanges();
        }
        // This second sale to Ram, a registered party, carries no taxable goods: maize 3 × 100 =
        // 300 is exempt and petrol 1 × 50 = 50 is non-GST.
        Save("SALE_BILL", ram, null, new DocLineDto { ItemId = maize, Qty = 3, Rate = 100 }, new DocLineDto { ItemId = petrol, Qty = 1, Rate = 50 });

        var rows = (await reports.Gstr1SummaryAsync(From, To, "", "06")).Rows;

        // The B2B count stays at "1", the baseline bill only, so a sale holding only exempt and
        // non-GST goods does not add a B2B invoice.
        Assert.Equal("1", rows.Single(r => r[ReportResult.TaxTag] == "B2B")["count"]);
        Assert.Equal(("300.00", "50.00"), (rows.Single(r => r[ReportResult.TaxTag] == "EXEMPT")["taxable"], rows.Single(r => r[ReportResult.TaxTag] == "NONGST")["taxable"]));
    }

    [Fact]
    public async Task GstrSectionDetail_ListsTheTableOfTheClickedSection()
    {
        // The fifth argument picks the side: false reads the sales tables and true reads the
        // purchase tables. The last argument names the clicked section.
        var sales = await reports.GstrSectionDetailAsync(From, To, "", "06", false, "B2B");
        var row = Assert.Single(sales.Rows);
        Assert.Equal((RamGstin, "Ram Traders", "2,000.00"), (row["c0"], row["c1"], row["c7"]));

        var purchases = await reports.GstrSectionDetailAsync(From, To, "", "06", true, "B2B");
        Assert.Equal("Kisan Supplier", Assert.Single(purchases.Rows)["c1"]);
        // The HSN section of sales lists one row per HSN: 1001 and 1006.
        Assert.Equal(2, (await reports.GstrSectionDetailAsync(From, To, "", "06", false, "HSN")).Rows.Count);
    }

    [Fact]
    public async Task Gstr2bRecon_SortsBillsIntoMatchedMismatchAndMissingOnEitherSide()
    {
        Save("PURCHASE_BILL", kisan, "K-2", Line(wheat, 10, 100));    // 1,050.00 with tax, not in the 2B
        Save("PURCHASE_BILL", kisan, "K-3", Line(wheat, 10, 100));    // the 2B says 1,260.00
        // The portal JSON has three invoices. Kisan's "k-1" has a lowercase number and a date two
        // days after the booked K-1 (1 June). Kisan's "K-3" carries values above the booked bill.
        // X-9 comes from a GSTIN that was never booked.
        var json = """
            {"data":{"gstin":"06AAAAA0000A1Z5","rtnprd":"062025","docdata":{"b2b":[
              {"ctin":"KISAN","trdnm":"KISAN SUPPLIER","inv":[
                {"inum":"k-1","dt":"03-06-2025","val":1890,"txval":1800,"cgst":45,"sgst":45},
                {"inum":"K-3","dt":"01-06-2025","val":1260,"txval":1200,"cgst":30,"sgst":30}]},
              {"ctin":"06AAACX1111X1Z9","trdnm":"OTHER MILLS","inv":[
                {"inum":"X-9","dt":"05-06-2025","val":525,"txval":500,"igst":25}]}]}}}
            """.Replace("KISAN", KisanGstin);
        // Parse returns a triple. The first element is discarded here, and the rest give the
        // return period and the flat invoice list across both suppliers (2 + 1 = 3).
        var (_, period, invoices) = Gstr2bJson.Parse(json);
        Assert.Equal(("062025", 3), (period, invoices.Count));

        var r = await reports.Gstr2bReconAsync(From, To, invoices);

        // The expected row order shows one bill in each of the four states. K-1 matches despite
        // the letter case and the +2 day drift. K-2 is booked only. K-3 is booked at 1,050 against
        // the portal's 1,260. X-9 is on the portal only.
        Assert.Equal(["Matched (date drift +2d)", "Booked, not in 2B", "Mismatch", "In 2B, not booked"], r.Rows.Select(x => x["matched"]));
        Assert.Equal("OTHER MILLS", r.Rows[3]["portalsup"]);
        // Each footer line counts one bill, which agrees with the four rows above falling in four
        // different states.
        Assert.All(r.FooterLines, f => Assert.Equal("1", f.Value));
    }

    [Fact]
    public async Task Gstr3b_OutwardTaxAndInputCredit_NetOfReturns()
    {
        // Sales return to Ram: 2 × 100 = 200 taxable with 5 CGST and 5 SGST. The debit note to
        // Kisan is 4 × 90 = 360 taxable with 9 CGST and 9 SGST.
        Save("CREDIT_NOTE", ram, null, Line(wheat, 2, 100));
        Save("DEBIT_NOTE", kisan, null, Line(wheat, 4, 90));

        var d = await reports.Gstr3bDetailAsync(From, To);

        // The four vouchers are the baseline sale and purchase plus the two notes, and all of them
        // are counted as included.
        Assert.Equal((4, 4, 0), (d.TotalVouchers, d.IncludedVouchers, d.NotRelevantVouchers));
        // Outward tax is net of the credit note: 2,000 − 200 = 1,800 taxable and 50 − 5 = 45 CGST.
        Assert.Equal((1800m, 45m, 45m, 0m), (d.OutTaxable, d.OutCgst, d.OutSgst, d.OutIgst));
        // Input credit is net of the debit note: 45 − 9 = 36 on each of CGST and SGST.
        Assert.Equal((36m, 36m), (d.ItcCgst, d.ItcSgst));
    }

    [Fact]
    public async Task Gstr1AndGstr2_EachReadOnlyTheNoteOfItsOwnSide()
    {
        Save("CREDIT_NOTE", ram, null, Line(wheat, 2, 100));
        Save("DEBIT_NOTE", kisan, null, Line(wheat, 4, 90));

        var sales = await reports.Gstr1BuildAsync(From, To, "06AAAAA0000A1Z5", "06");
        var purchases = await reports.Gstr2BuildAsync(From, To, "06AAAAA0000A1Z5", "06");

        // The credit note appears only in GSTR-1's CDNR (type "C", Ram) and the debit note only in
        // GSTR-2's (type "D", Kisan). Assert.Single on each list proves that neither side reads
        // the other's note.
        Assert.Equal(("C", RamGstin), Assert.Single(sales.Cdnr) is var c ? (c.NoteType, c.Ctin) : default);
        Assert.Equal(("D", KisanGstin), Assert.Single(purchases.Cdnr) is var p ? (p.NoteType, p.Ctin) : default);
        // GSTR-2 taxable is the 1,800 purchase less the 360 debit note, which gives 1,440.
        Assert.Equal("1,440.00", (await reports.Gstr2SummaryAsync(From, To, "06AAAAA0000A1Z5", "06")).Totals["taxable"]);
    }

    [Fact]
    public async Task Gstr1DocsIssued_RunsFromTheLowestToTheHighestNumber_WithACancelledBillLast()
    {
        // With the baseline bill these make five sale bills. The third one saved here, the fourth
        // overall, is cancelled at once.
        Save("SALE_BILL", ram, null, Line(wheat, 1, 100));
        Save("SALE_BILL", ram, null, Line(wheat, 1, 100));
        await docs.CancelAsync(Save("SALE_BILL", ram, null, Line(wheat, 1, 100)), "wrong party");
        Save("SALE_BILL", ram, null, Line(wheat, 1, 100));

        var g = await reports.Gstr1BuildAsync(From, To, "06AAAAA0000A1Z5", "06");

        var row = Assert.Single(g.Docs, x => x.Category == 1);
        // The expected range is SB-1 to SB-5 with Total 5, so the cancelled bill still counts in
        // the total and again as the single Cancelled entry.
        Assert.Equal(("SB-1", "SB-5", 5, 1), (row.From, row.To, row.Total, row.Cancelled));
    }

    [Fact]
    public async Task LevyPayments_AndFormL1_ShowTheFeePaidAndTheFeeOnEachPurchaseLine()
    {
        // The fee payment is posted to the expense account that the MARKET_FEE charge type names,
        // which lets GetLevyPaymentsAsync pick it up by code.
        long feeAccount;
        using (var db = factory.CreateDbContext())
            feeAccount = db.ChargeTypes.Single(c => c.Code == "MARKET_FEE").ExpenseAccountId;
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "PAYMENT", DocDate = Day, Narration = "fee deposit",
            VoucherLines = [new() { AccountId = feeAccount, Amount = 150m }],
        });
        // Purchase K-4: rice 10 × 150 = 1,500, with a market-fee slab on the line at 1.5%, giving
        // 22.50 of fee.
        var fj = Line(rice, 10, 150);
        fj.MarketFeeSlab = new LevySlab(true, 1.5m, 0m, 0m);
        Save("PURCHASE_BILL", kisan, "K-4", fj);

        var paid = Assert.Single(await reports.GetLevyPaymentsAsync("MARKET_FEE", From, To));
        Assert.Equal((150m, "fee deposit"), (paid.Amount, paid.Remark));
        // No payment was posted against HRDF, so that levy's list stays empty even though a
        // MARKET_FEE payment exists.
        Assert.Empty(await reports.GetLevyPaymentsAsync("HRDF", From, To));

        var form = await reports.FormL1Async(From, To, kisan);
        Assert.Equal("L1", form.StatutoryForm);
        // Form L1 for Kisan lists both purchase bills in bill-number order: the baseline K-1 and
        // then K-4.
        Assert.Equal(["K-1", "K-4"], form.Rows.Select(x => x["billno"]));
        Assert.Equal(("Rice", "22.50"), (form.Rows[1]["item"], form.Rows[1]["fees"]));
        // The quantity total is 20 from K-1 plus 10 from K-4, which is 30.
        Assert.Equal("30", form.Totals["qty"]);
        // Form E for Ram, the buyer, has no rows, since none of the vouchers here are Form E
        // documents.
        Assert.Empty((await reports.FormEAsync(From, To, ram)).Rows);
    }

    [Fact]
    public async Task Gstr1_SortsIntraInterB2cAndNoteIntoTheirTables_AndTheJsonCarriesThem()
    {
        var shah = TestBooks.AddParty(factory, "Shah Traders", "Sundry Debtors");
        var walkIn = TestBooks.AddParty(factory, "Walk In", "Sundry Debtors");
        using (var db = factory.CreateDbContext())
        {
            var p = db.Parties.Single(x => x.Id == shah);
            (p.Gstin, p.StateCode) = ("27AAACS3333C1Z2", "27");
            db.SaveChanges();
        }
        var inter = Line(wheat, 10, 100);
        (inter.CgstRate, inter.SgstRate, inter.IgstRate) = (0m, 0m, 5m);
        Save("SALE_BILL", shah, null, inter);
        // Walk In has no GSTIN, so this 4 × 200 = 800 sale is expected in B2CS as an intra-state
        // row at the combined 5% rate, not in B2B.
        Save("SALE_BILL", walkIn, null, Line(rice, 4, 200));
        Save("CREDIT_NOTE", ram, null, Line(wheat, 2, 100));

        var g = await reports.Gstr1BuildAsync(From, To, "06AAAAA0000A1Z5", "06");

        // The rows are ordered by place of supply so the check does not depend on the order the
        // builder emits them in. Ram has 50 CGST and no IGST, and Shah has the reverse.
        Assert.Equal([(RamGstin, "06", 2000m, 50m, 0m), ("27AAACS3333C1Z2", "27", 1000m, 0m, 50m)],
            g.B2b.Select(x => (x.Ctin, x.Pos, x.Taxable, x.Cgst, x.Igst)).OrderBy(x => x.Pos));
        var b2cs = Assert.Single(g.B2cs);
        Assert.Equal((false, "06", 5m, 800m), (b2cs.Inter, b2cs.Pos, b2cs.Rate, b2cs.Taxable));
        var note = Assert.Single(g.Cdnr);
        Assert.Equal(("C", 200m), (note.NoteType, note.Taxable));
        // No B2CL rows are expected: the only unregistered sale is intra-state and goes to B2CS.
        Assert.Empty(g.B2cl);
        var summary = await reports.Gstr1SummaryAsync(From, To, "06AAAAA0000A1Z5", "06");
        // Summary taxable is 2,000 (Ram) + 1,000 (Shah) + 800 (Walk In) − 200 (credit note) =
        // 3,600.
        Assert.Equal("3,600.00", summary.Totals["taxable"]);

        using var json = System.Text.Json.JsonDocument.Parse(Gstr1Json.Build(g));
        var root = json.RootElement;
        // The filing period "062025" corresponds to the June 2025 period end passed as To.
        Assert.Equal("062025", root.GetProperty("fp").GetString());
        Assert.Equal(2, root.GetProperty("b2b").GetArrayLength());
        Assert.Equal("INTRA", root.GetProperty("b2cs")[0].GetProperty("sply_ty").GetString());
        Assert.Equal(1, root.GetProperty("cdnr").GetArrayLength());

        var xlsx = Path.Combine(dir, "gstr1.xlsx");
        Gstr1Excel.Save(g, xlsx);
        using var wb = new ClosedXML.Excel.XLWorkbook(xlsx);
        // Subtracting one for the header row leaves the two B2B rows, one per GSTIN.
        Assert.Equal(2, wb.Worksheet("B2B").RowsUsed().Count() - 1);
    }

    [Fact]
    public async Task TdsStatement_ListsTheTaxDeductedOnAPurchase()
    {
        using (var db = factory.CreateDbContext())
        {
            // A rate of "0.1" is a percentage: 100 × 6,000 = 600,000 at 0.1% gives the 600.00
            // asserted below.
            db.Settings.Single(x => x.Key == "tds.rate.purchase_194q").Value = "0.1";
            db.SaveChanges();
        }
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "PURCHASE_BILL", DocDate = Day, PartyId = kisan, ApplyTds = true,
            Lines = [new() { ItemId = wheat, Qty = 100, Rate = 6000 }],
        });

        var r = await reports.TdsStatementAsync(From, To);

        var row = Assert.Single(r.Rows);
        Assert.Equal("600.00", row["amount"]);
        Assert.Equal("600.00", r.Totals["amount"]);
    }

    [Fact]
    public async Task MarketFeeFormJ_ListsTheFarmerLotWithTheFeeAtTheCommoditysSlab()
    {
        using (var db = factory.CreateDbContext())
        {
            var item = db.Items.Single(x => x.Id == wheat);
            (item.MarketFeeEnabled, item.MarketFeeRate) = (true, 2m);
            db.SaveChanges();
        }
        var farmer = TestBooks.AddParty(factory, "Hari Farmer", "Sundry Creditors");
        long marketFee;
        using (var db = factory.CreateDbContext())
            marketFee = db.ChargeTypes.Single(c => c.Code == "MARKET_FEE").Id;
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_J", DocDate = Day, PartyId = farmer,
            Lines = [new() { ItemId = wheat, Bags = 10, Qty = 10, Rate = 2000, BuyerPartyId = ram }],
            Charges = [new() { ChargeTypeId = marketFee, CalcBasis = ChargeCalcBasis.CommoditySlab }],
        });

        var r = await reports.MarketFeeFormJAsync(From, To, farmer, null);

        var lot = r.Rows.First();
        // The farmer is the party and Ram, named as BuyerPartyId on the line, is the purchaser.
        Assert.Equal(("Hari Farmer", "Ram Traders", "20,000.00", "400.00"), (lot["party"], lot["purchaser"], lot["amount"], lot["fee"]));
    }

    /// <summary>
    /// Upserts settings in one SaveChanges: an existing key has its value replaced and a missing
    /// key is added.
    /// </summary>
    private void Set(params (string Key, string Value)[] settings)
    {
        using var db = factory.CreateDbContext();
        foreach (var (k, v) in settings)
        {
            var row = db.Settings.SingleOrDefault(x => x.Key == k);
            if (row is null) db.Settings.Add(new() { Key = k, Value = v });
            else row.Value = v;
        }
        db.SaveChanges();
    }

    [Fact]
    public async Task GstSummary_NetsOutputTaxAgainstInputCredit_AndASalesReturnReducesTheOutput()
    {
        // The return cuts output CGST from 50 to 45. Input SGST stays 45 from the purchase, so
        // output 90 and input 90 net to zero.
        Save("CREDIT_NOTE", ram, null, Line(wheat, 2, 100));

        var r = await reports.GstSummaryAsync(From, To);

        Assert.Contains(r.Rows, x => x["side"] == "Output" && x["tax"] == "CGST" && x["amount"] == "45.00");
        Assert.Contains(r.Rows, x => x["side"] == "Input (ITC)" && x["tax"] == "SGST" && x["amount"] == "45.00");
        Assert.EndsWith("Net payable 0.00", r.Totals["amount"]);
    }

    [Fact]
    public async Task GstRegisters_ListOneRowPerBillOfTheirSide()
    {
        var sales = await reports.Gstr1Async(From, To);
        var bill = Assert.Single(sales.Rows);
        // There is one row per bill: 2,000 taxable, 50 CGST and 2,100 total for the baseline sale.
        Assert.Equal(("Ram Traders", "Regular", "2,000.00", "50.00", "2,100.00"), (bill["party"], bill["gsttype"], bill["taxable"], bill["cgst"], bill["total"]));
        Assert.Equal("Kisan Supplier", Assert.Single((await reports.Gstr2Async(From, To)).Rows)["party"]);
        Assert.Equal("2,100.00", Assert.Single((await reports.SaleRegisterAsync(From, To)).Rows)["amount"]);
        // The purchase register shows the bill total with tax, 1,800 + 90 = 1,890.
        Assert.Equal("1,890.00", Assert.Single((await reports.PurchaseRegisterAsync(From, To)).Rows)["amount"]);
    }

    [Fact]
    public async Task Gstr1Register_TotalsNetASalesReturnAndLeaveOutACancelledBill()
    {
        Save("CREDIT_NOTE", ram, null, Line(wheat, 2, 100));
        // The cancelled 7 × 100 = 700 bill must not count. Only the 200 credit note comes off:
        // 2,000 − 200 = 1,800 taxable and 50 − 5 = 45 on each tax.
        await docs.CancelAsync(Save("SALE_BILL", ram, null, Line(wheat, 7, 100)), "wrong party");

        var r = await reports.Gstr1Async(From, To);

        Assert.Equal(("1,800.00", "45.00", "45.00"), (r.Totals["taxable"], r.Totals["cgst"], r.Totals["sgst"]));
    }

    [Fact]
    public async Task TdsOnSale_TaxesAPartyOverTheLimit_InTheStatementAndItsDetail()
    {
        // Ram's 2,100 of sales passes the 1,000 threshold, and at 0.1% gives 2.10 of TDS.
        Set(("tds.enabled", "1"), ("tds.sale.enabled", "1"), ("tds.sale.threshold", "1000"), ("tds.sale.rate", "0.1"));

        var r = await reports.TdsOnSaleStatementAsync(From, To);
        var row = Assert.Single(r.Rows);
        Assert.Equal(("Ram Traders", "Over limit", "2.10"), (row["party"], row["status"], row["tds"]));

        var stmt = await reports.TdsStatementDetailAsync(true, null, From, To);
        // The detail's current amount is the sale total with tax (2,100), not the 2,000 taxable.
        Assert.Equal((ram, 2100m, 2.10m), (stmt.Rows.Single().PartyId, stmt.CurAmount, stmt.CurTds));
        var detail = await reports.TdsPartyDetailAsync(true, "", ram, From, To);
        Assert.Equal(2100m, Assert.Single(detail.Rows).Amount);
    }

    [Fact]
    public async Task TdsOnSale_WhenSwitchedOff_MarksNoPartyOverTheLimit()
    {
        Set(("tds.enabled", "1"), ("tds.sale.enabled", "0"), ("tds.sale.threshold", "1000"), ("tds.sale.rate", "0.1"));

        var r = await reports.TdsOnSaleStatementAsync(From, To);

        // The sale switch is off while the other settings match the previous test, and both status
        // and tds come out blank.
        Assert.Equal(("", ""), (Assert.Single(r.Rows)["status"], r.Rows[0]["tds"]));
        Assert.Equal("0.00", r.Totals["tds"]);
    }

    [Fact]
    public async Task TdsStatement_ForAnExpenseHeadSwitchedOff_ShowsNoTdsDue()
    {
        // The labour head is switched off even though a threshold of 0 and a rate of 1 would
        // otherwise tax the fixed 500 labour charge.
        Set(("tds.enabled", "1"), ("tds.labour.enabled", "0"), ("tds.labour.threshold", "0"), ("tds.labour.rate", "1"));
        long labour;
        using (var db = factory.CreateDbContext()) labour = db.ChargeTypes.First(c => c.Code == "LABOUR").Id;
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "PURCHASE_BILL", DocDate = Day, PartyId = kisan, PiNo = "K-2",
            Lines = [new() { ItemId = wheat, Bags = 10, Qty = 10, Rate = 100 }],
            Charges = [new() { ChargeTypeId = labour, CalcBasis = ChargeCalcBasis.Fixed, FixedAmount = 500 }],
        });

        var r = await reports.TdsStatementDetailAsync(false, "LABOUR", From, To);

        Assert.Empty(r.Rows);
    }

    [Fact]
    public async Task TcsStatement_ListsTheTaxCollectedOnASale()
    {
        // TCS at 0.1% on a 10 × 1,000 = 10,000 untaxed sale gives 10.00.
        Set(("tcs.rate", "0.1"));
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = Day, PartyId = ram, ApplyTcs = true,
            Lines = [new() { ItemId = wheat, Qty = 10, Rate = 1000 }],
        });

        var row = Assert.Single((await reports.TcsStatementAsync(From, To)).Rows);
        Assert.Equal("10.00", row["amount"]);
    }

    [Fact]
    public async Task MarketFeeIForm_ListsTheFarmersLineWithTheFeeAtTheCommoditysRate()
    {
        using (var db = factory.CreateDbContext())
        {
            var item = db.Items.Single(x => x.Id == rice);
            (item.MarketFeeEnabled, item.MarketFeeRate) = (true, 1.5m);
            db.SaveChanges();
        }
        var farmer = TestBooks.AddParty(factory, "Hari Farmer", "Sundry Creditors");
        Save("FORM_I_CR", kisan, null, new DocLineDto { ItemId = rice, Bags = 5, Qty = 5, Rate = 2000, FarmerPartyId = farmer });

        var r = await reports.MarketFeeIFormAsync(From, To, farmer, null, false);

        var line = r!.Rows.First();
        Assert.Equal(("Hari Farmer", "Rice", "150.00"), (line["party"], line["item"], line["fee"]));
    }

    [Fact]
    public async Task MarketFeeIForm_TakesTheCommoditysPurchaseRate_NotItsSaleRate()
    {
        long fee;
        using (var db = factory.CreateDbContext())
            fee = db.ChargeTypes.Single(c => c.Code == "MARKET_FEE").Id;
        await new MasterService(factory).SaveItemRulesAsync(rice, [
            new() { ItemId = rice, ChargeTypeId = fee, Side = ChargeSide.Purchase, Mode = ChargeRuleMode.Slab, Pct = 1m },
            new() { ItemId = rice, ChargeTypeId = fee, Side = ChargeSide.Sale, Mode = ChargeRuleMode.Slab, Pct = 2m }]);
        var farmer = TestBooks.AddParty(factory, "Hari Farmer", "Sundry Creditors");
        Save("FORM_I_CR", kisan, null, new DocLineDto { ItemId = rice, Bags = 5, Qty = 5, Rate = 2000, FarmerPartyId = farmer });

        var r = await reports.MarketFeeIFormAsync(From, To, farmer, null, false);

        Assert.Equal("100.00", r!.Totals["fee"]);
    }

    [Fact]
    public async Task SaleFormI_RowNetAddsTheBillsChargesAndTaxToTheGoods()
    {
        long labour;
        using (var db = factory.CreateDbContext())
            labour = db.ChargeTypes.Single(c => c.Code == "LABOUR").Id;
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_I_DR", DocDate = Day, PartyId = ram,
            Lines = [Line(wheat, 10, 100)],
            Charges = [new() { ChargeTypeId = labour, FixedAmount = 30m, CalcBasis = ChargeCalcBasis.Fixed }],
        });

        var row = Assert.Single(await reports.SaleFormIAsync(["FORM_I_DR"], From, To));
        // Net is the 1,000 of goods, plus the 30 fixed labour charge, plus the 50 of 5% tax on the
        // goods, which comes to 1,080.
        Assert.Equal((1000m, 30m, 50m, 1080m), (row.Amount, row.Labour, row.Tax, row.Net));
    }

    [Fact]
    public async Task SaleFormI_AFormIBillWithoutAPartyIsListedAsSelf()
    {
        long labour;
        using (var db = factory.CreateDbContext())
            labour = db.ChargeTypes.Single(c => c.Code == "LABOUR").Id;
        // SelfStock is set and no PartyId is given, and the row is expected under the name "Self".
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_I_DR", DocDate = Day, SelfStock = true,
            Lines = [Line(wheat, 10, 100)],
            Charges = [new() { ChargeTypeId = labour, FixedAmount = 30m, CalcBasis = ChargeCalcBasis.Fixed }],
        });

        var row = Assert.Single(await reports.SaleFormIAsync(["FORM_I_DR"], From, To));
        Assert.Equal(("Self", 1000m, 30m), (row.Party, row.Amount, row.Labour));
    }

    [Fact]
    public async Task Gstr1_ASalesReturnFromAnUnregisteredLocalBuyerNetsIntoB2cs_NotCdnur()
    {
        var walkIn = TestBooks.AddParty(factory, "Walk In", "Sundry Debtors");
        Save("SALE_BILL", walkIn, null, Line(rice, 4, 200));
        // Walk In's 800 sale less the 200 return gives a single B2CS row of 600 taxable with 15
        // CGST, and no CDNUR entry.
        Save("CREDIT_NOTE", walkIn, null, Line(rice, 1, 200));

        var g = await reports.Gstr1BuildAsync(From, To, "06AAAAA0000A1Z5", "06");

        Assert.Empty(g.Cdnur);
        Assert.Equal((600m, 15m), Assert.Single(g.B2cs) is var b ? (b.Taxable, b.Cgst) : default);
    }

    [Fact]
    public async Task Gstr1Json_WritesATwoRateBillAsOneInvoiceWithAnItemPerRate()
    {
        // Wheat is raised to 6% + 6% = 12% while rice keeps 5%, so one bill carries two rates.
        var twelve = Line(wheat, 10, 100);
        (twelve.CgstRate, twelve.SgstRate) = (6m, 6m);
        Save("SALE_BILL", ram, null, twelve, Line(rice, 5, 200));

        var g = await reports.Gstr1BuildAsync(From, To, "06AAAAA0000A1Z5", "06");
        using var json = System.Text.Json.JsonDocument.Parse(Gstr1Json.Build(g));

        var inv = json.RootElement.GetProperty("b2b")[0].GetProperty("inv");
        // Ram is the only B2B GSTIN, so b2b[0] holds both of his invoices: the baseline bill and
        // this one at index 1.
        Assert.Equal(2, inv.GetArrayLength());
        // The two-rate bill is one invoice with an item per rate, numbered from 1: 12% on wheat's
        // 1,000 and 5% on rice's 1,000.
        Assert.Equal([(1, 12m, 1000m), (2, 5m, 1000m)], inv[1].GetProperty("itms").EnumerateArray()
            .Select(i => (i.GetProperty("num").GetInt32(), i.GetProperty("itm_det").GetProperty("rt").GetDecimal(), i.GetProperty("itm_det").GetProperty("txval").GetDecimal())));
    }
}
