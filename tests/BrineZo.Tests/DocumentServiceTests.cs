/*
 * Exercises DocumentService end to end against a real seeded SQLite company database, one fresh
 * copy per test. Each test seeds parties, items or settings through TestBooks or a short-lived
 * context, saves documents through the service, then checks numbering, totals, ledger entries,
 * stock moves and pending lists by reading back through the service or straight from the database.
 * Several tests chain save, update, cancel or delete on one document to show what each later step
 * undoes or keeps. EntryGate.Blocked is process-wide static state, so any test that sets it must
 * leave it null again.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Xunit;

namespace BrineZo.Tests;

/// <summary>DocumentService on a seeded company-year database in a temp folder (year 2025-26).</summary>
public sealed class DocumentServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own temp
    /// folder and its own database file and no test sees another's documents or numbers.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("brinezo-docs-").FullName;
    private readonly IDbContextFactory<BrineZoDbContext> factory;
    private readonly DocumentService docs;
    /// <summary>
    /// A date inside the seeded 2025-26 year, so saves pass the open-year check unless a test moves
    /// the date on purpose.
    /// </summary>
    private static readonly DateOnly Day = new(2025, 6, 10);

    public DocumentServiceTests()
    {
        // The database file takes the name BackupService uses, inside the per-test folder.
        factory = TestBooks.Seeded(Path.Combine(dir, BackupService.DbFileName));
        docs = new DocumentService(factory);
    }

    /// <summary>
    /// Runs after each test and undoes what outlives the instance: the static gate, pooled
    /// connections and the temp folder.
    /// </summary>
    public void Dispose()
    {
        // The gate is static, so a test that failed before clearing it would otherwise block saves
        // in later tests.
        EntryGate.Blocked = null;
        // Pooled SQLite connections keep the database file open; clearing them first lets the
        // folder delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that still cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private long AddParty(string name, string group = "Sundry Debtors", decimal share = 0m) =>
        TestBooks.AddParty(factory, name, group, share);

    private long AddItem(string name) => TestBooks.AddItem(factory, name);

    /// <summary>
    /// Opens a new context for each read and disposes it at once, so each assertion sees committed
    /// data and no tracked entities carry over between steps.
    /// </summary>
    private T Read<T>(Func<BrineZoDbContext, T> read)
    {
        using var db = factory.CreateDbContext();
        return read(db);
    }

    /// <summary>
    /// A two-line journal debiting one account and crediting another; passing unequal amounts
    /// builds the unbalanced case.
    /// </summary>
    private static DocumentInput Journal(long drAccount, decimal debit, long crAccount, decimal credit) => new()
    {
        DocTypeCode = "JOURNAL", DocDate = Day,
        JournalLines = [new() { AccountId = drAccount, Debit = debit }, new() { AccountId = crAccount, Credit = credit }],
    };

    [Fact]
    public async Task SaleBill_SavesNumbersPostsUpdatesAndCancels()
    {
        var partyId = AddParty("Ram Traders");
        var wheat = AddItem("Wheat");
        var rice = AddItem("Rice");
        var marketFee = Read(db => db.ChargeTypes.Single(c => c.Code == "MARKET_FEE").Id);
        // Bags and Qty take the same value here; a later step changes only Qty, which is what the
        // goods total follows.
        DocLineDto Line(long item, decimal qty, decimal rate) =>
            new() { ItemId = item, Bags = qty, Qty = qty, Rate = rate, CgstRate = 2.5m, SgstRate = 2.5m };
        var input = new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = Day, PartyId = partyId,
            Lines = [Line(wheat, 10, 100), Line(rice, 5, 200)],
            Charges = [new() { ChargeTypeId = marketFee, Rate = 2m, CalcBasis = ChargeCalcBasis.PercentOfGoods }],
        };

        // Peeking before saving must give the number the save then takes, so peeking does not use
        // up a number.
        var peek = await docs.PeekNextDocNoAsync("SALE_BILL");
        var id = await docs.SaveNewAsync(input);
        var doc = await docs.GetAsync(id);

        Assert.Equal("SB-1", doc.DocNo);
        Assert.Equal(peek, doc.DocNo);
        // Wheat 10 × 100 plus rice 5 × 200 gives goods of 2000; the 2% market fee on goods is 40;
        // CGST 2.5% plus SGST 2.5% on 2000 is 100; together 2140.
        Assert.Equal(2000m, doc.GoodsTotal);
        Assert.Equal(40m, doc.ChargesTotal);
        Assert.Equal(100m, doc.TaxTotal);
        Assert.Equal(2140m, doc.GrandTotal);
        // Whatever entries are posted, the debits and credits of the bill must balance, and the
        // party must carry the full 2140 as a debit.
        Assert.Equal(doc.LedgerEntries.Sum(e => e.Debit), doc.LedgerEntries.Sum(e => e.Credit));
        Assert.Contains(doc.LedgerEntries, e => e.PartyId == partyId && e.Debit == 2140m);
        var moves = Read(db => db.StockMoves.Where(m => m.DocumentId == id).ToList());
        Assert.Equal(2, moves.Count);
        Assert.All(moves, m => Assert.Equal(StockDirection.Out, m.Direction));

        // Rice goes to 10 × 200 = 2000, so goods become 3000 while the bill keeps SB-1 and still
        // has two lines rather than extra copies.
        input.Lines[1].Qty = 10;
        await docs.UpdateAsync(id, input);
        doc = await docs.GetAsync(id);
        Assert.Equal("SB-1", doc.DocNo);
        Assert.Equal(3000m, doc.GoodsTotal);
        Assert.Equal(2, doc.Lines.Count);

        // Cancelling keeps the document and its number but removes every ledger entry and stock
        // move it posted.
        await docs.CancelAsync(id, "entered twice");
        doc = await docs.GetAsync(id);
        Assert.Equal(DocumentStatus.Cancelled, doc.Status);
        Assert.Equal("SB-1", doc.DocNo);
        Assert.Empty(doc.LedgerEntries);
        Assert.Equal(0, Read(db => db.StockMoves.Count(m => m.DocumentId == id)));
        var row = Assert.Single(await docs.GetListAsync("SALE_BILL"));
        Assert.Equal(("SB-1", "Ram Traders", "Cancelled", "Sale Bill"), (row.DocNo, row.PartyName, row.Status, row.TypeLabel));
        // The cancelled number stays taken: the next bill moves on.
        Assert.Equal("SB-2", await docs.PeekNextDocNoAsync("SALE_BILL"));
    }

    [Fact]
    public async Task ReceiptVoucher_DebitsCashAndCreditsTheParty()
    {
        var partyId = AddParty("Shyam & Co");
        var partyAccount = Read(db => db.Parties.Single(p => p.Id == partyId).AccountId);
        // The seeded cash account is found by its system tag, not by name or id.
        var cash = Read(db => db.Accounts.Single(a => a.SystemTag == "CASH").Id);

        var id = await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "RECEIPT", DocDate = Day,
            VoucherLines = [new() { AccountId = partyAccount, Amount = 500m, Remark = "on account" }],
        });
        var doc = await docs.GetAsync(id);

        Assert.Equal("RCT-1", doc.DocNo);
        Assert.Equal(500m, doc.GrandTotal);
        // A receipt voucher debits cash by the line amount and credits the account on the line,
        // tagging that entry with the owning party.
        Assert.Contains(doc.LedgerEntries, e => e.AccountId == cash && e.Debit == 500m);
        Assert.Contains(doc.LedgerEntries, e => e.AccountId == partyAccount && e.Credit == 500m && e.PartyId == partyId);
    }

    [Fact]
    public async Task Refusals_UnbalancedJournal_ClosedYear_RepeatedNumber()
    {
        var a = Read(db => db.Accounts.Single(x => x.SystemTag == "CASH").Id);
        var b = Read(db => db.Accounts.Single(x => x.SystemTag == "SALES").Id);

        // Debits of 100 against credits of 90 are refused, and the refusal must leave no document
        // behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => docs.SaveNewAsync(Journal(a, 100m, b, 90m)));
        Assert.Equal(0, Read(db => db.Documents.Count()));

        // Outside the open year: refused by the year check, and by the gate once the shell sets it.
        var outside = Journal(a, 100m, b, 100m);
        // One day past the 2026-03-31 year end, so the service's own year check refuses it even
        // with the gate clear.
        outside.DocDate = new DateOnly(2026, 4, 1);
        await Assert.ThrowsAsync<InvalidOperationException>(() => docs.SaveNewAsync(outside));
        // With the gate set, the same date now fails with the gate's own exception type and
        // message rather than the year-check error.
        EntryGate.Blocked = d => d is { } x && x > new DateOnly(2026, 3, 31) ? "The year 2025-26 is closed." : null;
        var blocked = await Assert.ThrowsAsync<EntriesBlockedException>(() => docs.SaveNewAsync(outside));
        Assert.Equal("The year 2025-26 is closed.", blocked.Message);
        EntryGate.Blocked = null;

        // Saves a balanced journal and takes the number it was given, JRN-1, so it can be typed
        // again by hand.
        var first = (await docs.GetAsync(await docs.SaveNewAsync(Journal(a, 100m, b, 100m)))).DocNo;
        var typed = Journal(a, 50m, b, 50m);
        typed.OverrideDocNo = first;
        // A typed number already used by the same document type is refused, and the exception
        // carries the type code and number.
        var dupe = await Assert.ThrowsAsync<DuplicateDocNoException>(() => docs.SaveNewAsync(typed));
        Assert.Equal(("JOURNAL", "JRN-1"), (dupe.DocTypeCode, dupe.DocNo));
        // An unused typed number is kept exactly as typed instead of the next number in the
        // series.
        typed.OverrideDocNo = "JRN-50";
        Assert.Equal("JRN-50", (await docs.GetAsync(await docs.SaveNewAsync(typed))).DocNo);
    }

    [Fact]
    public async Task NumberPrefix_FollowsTheYearAndFirmSettings()
    {
        // The two numbering options are written straight into the settings table before the peek
        // reads them.
        using (var db = factory.CreateDbContext())
        {
            db.Settings.AddRange(new Setting { Key = "opt.number_use_year", Value = "1" },
                new Setting { Key = "opt.number_use_firm_short", Value = "1" });
            db.SaveChanges();
        }
        // No saved short name: the initials of the company name ("LorriDex Demo Trading Co.").
        Assert.Equal("2025-26/LDTC/RCT-1", await docs.PeekNextDocNoAsync("RECEIPT"));
    }

    [Fact]
    public async Task FormJ_PendingDheri_BilledOnFormI_LeavesTheList()
    {
        // The farmer sits under Sundry Creditors and the buyer under the default Sundry Debtors
        // group.
        var farmer = AddParty("Kisan Lal", "Sundry Creditors");
        var buyer = AddParty("Mill Owner");
        var paddy = AddItem("Paddy");
        var formJ = await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_J", DocDate = Day, PartyId = farmer, CashPaid = 5000m,
            Lines = [new() { ItemId = paddy, Bags = 20, Qty = 10, Rate = 2000 }],
        });
        // The cash paid to the farmer is carried into that day's cash book.
        var cashBook = (await docs.GetCashBookForDateAsync(Day))!;
        // The day's cash book carries a journal line whose Source names the Form J id, debiting
        // the 5000 paid.
        Assert.Contains(cashBook.JournalLines, l => l.Source == $"FORMJ_CASH:{formJ}" && l.Debit == 5000m);

        // The Form J line is pending until billed; its amount 20000 is Qty 10 × Rate 2000, not
        // Bags × Rate.
        var pending = await docs.GetPendingDheriForFarmerAsync(farmer, null, true, Day);
        var dheri = Assert.Single(pending);
        Assert.Equal((await docs.GetAsync(formJ)).DocNo, dheri.FormJNo);
        Assert.Equal(20000m, dheri.Amount);
        Assert.Single(await docs.GetPendingDheriAsync(null, Day));

        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_I_DR", SubType = "DR", DocDate = Day, PartyId = buyer,
            Lines = [new() { ItemId = dheri.ItemId, Bags = dheri.Bags, Qty = dheri.Qty, Rate = dheri.Rate, SourceLineId = dheri.SourceLineId }],
        });

        Assert.Empty(await docs.GetPendingDheriForFarmerAsync(farmer, null, true, Day));
        Assert.Empty(await docs.GetPendingDheriAsync(null, Day));

        await docs.CancelAsync(formJ, "wrong farmer");
        // Cancelling the Form J also takes its cash line away, leaving that day with no cash book
        // at all.
        Assert.Null(await docs.GetCashBookForDateAsync(Day));
    }

    [Fact]
    public async Task FormJ_PendingDheriForFarmer_ListsOnlyThatFarmersLines()
    {
        var farmer = AddParty("Kisan Lal", "Sundry Creditors");
        var other = AddParty("Mohan Singh", "Sundry Creditors");
        var paddy = AddItem("Paddy");
        foreach (var (party, rate) in new[] { (farmer, 2000m), (other, 2100m) })
            await docs.SaveNewAsync(new DocumentInput
            {
                DocTypeCode = "FORM_J", DocDate = Day, PartyId = party,
                Lines = [new() { ItemId = paddy, Bags = 20, Qty = 10, Rate = rate }],
            });

        var dheri = Assert.Single(await docs.GetPendingDheriForFarmerAsync(farmer, null, true, Day));
        Assert.Equal(("Kisan Lal", 2000m), (dheri.FarmerName, dheri.Rate));
        // Asking with farmer 0 returns the pending lines of both farmers.
        Assert.Equal(2, (await docs.GetPendingDheriForFarmerAsync(0, null, true, Day)).Count);
    }

    [Fact]
    public async Task FormJ_EditedAfterBilling_ItsDheriStaysBilled_AndItsMarkStays()
    {
        var farmer = AddParty("Kisan Lal", "Sundry Creditors");
        var buyer = AddParty("Mill Owner");
        var paddy = AddItem("Paddy");
        DocumentInput FormJ(string? narration) => new()
        {
            DocTypeCode = "FORM_J", DocDate = Day, PartyId = farmer, Narration = narration,
            Lines = [new() { ItemId = paddy, Bags = 20, Qty = 10, Rate = 2000 }, new() { ItemId = paddy, Bags = 4, Qty = 2, Rate = 2200 }],
        };
        var formJ = await docs.SaveNewAsync(FormJ(null));
        // Binds the first and second pending entries from one call; the names assume the list
        // comes back in the Form J's own line order.
        var (billed, marked) = (await docs.GetPendingDheriAsync(null, Day)) switch { var p => (p[0], p[1]) };
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_I_DR", SubType = "DR", DocDate = Day, PartyId = buyer,
            Lines = [new() { ItemId = paddy, Bags = billed.Bags, Qty = billed.Qty, Rate = billed.Rate, SourceLineId = billed.SourceLineId }],
        });
        // The second line is set aside by marking rather than billing, so each line leaves the
        // pending list a different way.
        await docs.MarkDherisAsync([marked.SourceLineId], Day, "sold outside");

        // Re-saving the Form J with the same lines must not bring back either line: nothing
        // pending, and exactly one mark left.
        await docs.UpdateAsync(formJ, FormJ("vehicle number corrected"));

        Assert.Empty(await docs.GetPendingDheriAsync(null, Day));
        Assert.Single(await docs.GetMarkedDheriIdsAsync());
    }

    [Fact]
    public async Task FormIBulk_BillsEachBuyersLotOnce()
    {
        var farmer = AddParty("Kisan Lal", "Sundry Creditors");
        var buyer = AddParty("Mill Owner");
        var paddy = AddItem("Paddy");
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "FORM_J", DocDate = Day, PartyId = farmer,
            Lines = [new() { ItemId = paddy, Bags = 20, Qty = 10, Rate = 2000, BuyerPartyId = buyer }],
        });
        // The bulk service works through the same DocumentService instance the tests use.
        var bulk = new FormIBulkService(factory, docs);

        var lot = Assert.Single(await bulk.GetBuyerLotsAsync(Day));
        // A lot comes from a Form J line that names a buyer; billing it gives Qty 10 × Rate 2000 =
        // 20000.
        var outcome = Assert.Single(await bulk.GenerateAsync(new BulkFormIRequest { Lots = [lot], DocDate = Day, SeriesCode = "IJ" }));

        Assert.True(outcome.Saved, outcome.Error);
        Assert.Equal(20000m, outcome.GrandTotal);
        Assert.Empty(await bulk.GetBuyerLotsAsync(Day));
        // Once billed, the lot is no longer listed, and sending the same lot again is reported as
        // not saved instead of billing it twice.
        Assert.False(Assert.Single(await bulk.GenerateAsync(new BulkFormIRequest { Lots = [lot], DocDate = Day })).Saved);
    }

    [Fact]
    public async Task PurchaseWithSameBillNumber_IsFound_IgnoringCaseAndPunctuation()
    {
        var seller = AddParty("Seller", "Sundry Creditors");
        var item = AddItem("Mustard");
        var id = await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "PURCHASE_BILL", DocDate = Day, PartyId = seller, PiNo = "ab-12",
            Lines = [new() { ItemId = item, Bags = 4, Qty = 2, Rate = 5000 }],
        });

        // The reference typed as ab-12 is found from AB 12, so case and the dash against a space
        // do not count.
        var found = Assert.Single(await docs.FindPurchasesWithSameRefAsync(seller, "AB 12"));
        Assert.Equal(id, found.Id);
        // Passing the bill's own id leaves it out, so a bill being edited does not match itself.
        Assert.Empty(await docs.FindPurchasesWithSameRefAsync(seller, "AB 12", id));
        Assert.Empty(await docs.FindPurchasesWithSameRefAsync(seller, "AB 13"));
    }

    [Fact]
    public async Task ProfitTransfer_SplitsByShare_AndReplacesAnEarlierOne()
    {
        AddParty("Partner A", "Capital", 60m);
        AddParty("Partner B", "Capital", 40m);
        var end = new DateOnly(2026, 3, 31);

        await docs.TransferProfitToCapitalAsync(1000m, end);
        // The second transfer replaces the first rather than adding to it; a loss of 500 is split
        // 60/40 into debits of 300 and 200 on the partners against a 500 credit to profit and
        // loss, three lines in all.
        var no = await docs.TransferProfitToCapitalAsync(-500m, end);

        var book = (await docs.GetJournalBookForDateAsync(end))!;
        Assert.Equal("31-03-2026", no);
        Assert.Equal(3, book.JournalLines.Count);
        Assert.Equal(new[] { 300m, 200m }, book.JournalLines.Where(l => l.Account!.Name.StartsWith("Partner")).Select(l => l.Debit).Order().Reverse());
        Assert.Equal(500m, book.JournalLines.Single(l => l.Account!.SystemTag == "PROFIT_LOSS").Credit);
    }

    [Fact]
    public async Task InterestTransfer_ReplacedOnTheSameDay_KeepsItsJournalNumber()
    {
        var partyId = AddParty("Ram Traders");
        var account = Read(db => db.Parties.Single(p => p.Id == partyId).AccountId);
        var end = new DateOnly(2026, 3, 31);
        // Only the account, name and interest amount matter to this test; the other values stay
        // fixed.
        DocumentService.InterestTransferLine Line(decimal interest) => new(account, "Ram Traders", interest, true, 0m, 18m, 0m);

        var (first, _) = await docs.TransferGroupInterestAsync([Line(100m)], end, false);
        var posted = await docs.InterestAlreadyPostedAsync(end, account);
        // The id of the interest entry already posted for this account and date is passed back so
        // the new amount replaces it.
        var (second, _) = await docs.TransferGroupInterestAsync([Line(120m)], end, false, posted.Interest?.Item1);

        Assert.Equal(first, second);
        // Only 120 is debited, so the 100 posting was removed, and the journal number stayed the
        // same.
        Assert.Equal(120m, Read(db => db.LedgerEntries.Where(e => e.AccountId == account).Sum(e => e.Debit)));
    }

    [Fact]
    public async Task StockJournal_LowersWhatItConsumes_RaisesWhatItProduces_MillingTheOtherWay()
    {
        var wheat = AddItem("Wheat");
        var atta = AddItem("Atta");
        DocumentInput Input(string code) => new()
        {
            DocTypeCode = code, DocDate = Day,
            Lines = [new() { ItemId = wheat, Qty = 5m, Rate = 2500m }, new() { ItemId = atta, Qty = 4.8m, Rate = 2800m, IsOutput = true }],
        };

        var journal = await docs.SaveNewAsync(Input(DocTypes.StockJournal));
        var milling = await docs.SaveNewAsync(Input(DocTypes.Milling));

        StockDirection Moved(long doc, long item) => Read(db => db.StockMoves.Single(m => m.DocumentId == doc && m.ItemId == item).Direction);
        // A stock journal takes consumed lines out and brings IsOutput lines in; milling records
        // the same lines in the opposite directions.
        Assert.Equal([StockDirection.Out, StockDirection.In], [Moved(journal, wheat), Moved(journal, atta)]);
        Assert.Equal([StockDirection.In, StockDirection.Out], [Moved(milling, wheat), Moved(milling, atta)]);
    }

    [Fact]
    public async Task SaleAccountingEntry_WithCommissionOn_SavesTheTotalItsScreenShows()
    {
        using (var db = factory.CreateDbContext())
        {
            db.Settings.AddRange(new Setting { Key = "opt.commission.enabled", Value = "1" },
                new Setting { Key = "opt.commission.rate", Value = "2" });
            db.SaveChanges();
        }

        // Commission is switched on at 2% through settings before this sale accounting entry is
        // saved.
        var id = await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = DocTypes.SaleVoucher, DocDate = Day, PartyId = AddParty("Ram Traders"),
            DocGst = new DocGstRates(9m, 9m, 0m),
            Lines = [new() { ItemId = AddItem("Accounting"), Qty = 1m, Rate = 10000m }],
        });

        var doc = await docs.GetAsync(id);
        Assert.Equal(0m, doc.CommissionAmount);
        // The commission amount stays 0 and the total is 10000 plus 9% CGST and 9% SGST, so 11800.
        Assert.Equal(11800m, doc.GrandTotal);
    }

    [Fact]
    public async Task DeletingABill_RemovesTheFreightVouchersItsBiltyPosted()
    {
        using (var db = factory.CreateDbContext())
        {
            db.Settings.Add(new Setting { Key = "opt.transfer_freight_to_party", Value = "1" });
            db.SaveChanges();
        }
        var id = await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = Day, PartyId = AddParty("Ram Traders"),
            Lines = [new() { ItemId = AddItem("Wheat"), Bags = 1, Qty = 1, Rate = 100 }],
        });
        // With freight transfer on, a bilty of 500 freight and 200 advance posts two documents
        // linked to SB-1.
        await docs.SaveBiltyAsync(id, System.Text.Json.JsonSerializer.Serialize(new Bilty { TotalFreight = "500", AdvancePaid = "200" }));
        Assert.Equal(2, Read(db => db.Documents.Count(d => d.LinkedDocNo == "SB-1")));

        // Deleting the bill must also delete those linked vouchers, leaving no documents and no
        // ledger entries at all.
        await docs.DeleteAsync(id);

        Assert.Equal(0, Read(db => db.Documents.Count()));
        Assert.Equal(0, Read(db => db.LedgerEntries.Count()));
    }

    [Fact]
    public async Task CancellingABill_TakesTheFreightItsBiltyPostedOffTheParty()
    {
        using (var db = factory.CreateDbContext())
        {
            db.Settings.Add(new Setting { Key = "opt.transfer_freight_to_party", Value = "1" });
            db.SaveChanges();
        }
        var ram = AddParty("Ram Traders");
        var id = await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = Day, PartyId = ram,
            Lines = [new() { ItemId = AddItem("Wheat"), Bags = 1, Qty = 1, Rate = 100 }],
        });
        await docs.SaveBiltyAsync(id, System.Text.Json.JsonSerializer.Serialize(new Bilty { TotalFreight = "500" }));

        await docs.CancelAsync(id, "Cancelled from list");

        var account = Read(db => db.Parties.Single(p => p.Id == ram).AccountId);
        // After cancelling, no ledger entry is left on the party's account, neither the bill's nor
        // the 500 freight.
        Assert.Equal(0, Read(db => db.LedgerEntries.Count(e => e.AccountId == account)));
    }

    [Fact]
    public async Task EditingABillsParty_MovesTheFreightItsBiltyPosted()
    {
        using (var db = factory.CreateDbContext())
        {
            db.Settings.Add(new Setting { Key = "opt.transfer_freight_to_party", Value = "1" });
            db.SaveChanges();
        }
        var bill = new DocumentInput
        {
            DocTypeCode = "SALE_BILL", DocDate = Day, PartyId = AddParty("Ram Traders"),
            Lines = [new() { ItemId = AddItem("Wheat"), Bags = 1, Qty = 1, Rate = 100 }],
        };
        var id = await docs.SaveNewAsync(bill);
        await docs.SaveBiltyAsync(id, System.Text.Json.JsonSerializer.Serialize(new Bilty { TotalFreight = "500" }));

        // The bill is re-saved under a new party with the bilty already posted.
        bill.PartyId = AddParty("Shyam & Co");
        await docs.UpdateAsync(id, bill);

        var shyam = Read(db => db.Parties.Single(p => p.Id == bill.PartyId).AccountId);
        // The new party carries the 100 bill plus the 500 freight, 600, and there is still one
        // linked freight document rather than a second.
        Assert.Equal(600m, Read(db => db.LedgerEntries.Where(e => e.AccountId == shyam).Sum(e => e.Debit)));
        Assert.Equal(1, Read(db => db.Documents.Count(d => d.LinkedDocNo == "SB-1")));
    }

    [Fact]
    public async Task ResavingTheFirstOfTwoSameDayBills_KeepsItsExpenseTds()
    {
        using (var db = factory.CreateDbContext())
        {
            // Each TDS setting row is updated when the seed already has it and added otherwise.
            foreach (var (key, value) in new[] { ("tds.enabled", "1"), ("tds.labour.enabled", "1"), ("tds.labour.threshold", "15000"), ("tds.labour.rate", "1") })
            {
                var row = db.Settings.FirstOrDefault(s => s.Key == key);
                if (row is null) db.Settings.Add(new Setting { Key = key, Value = value }); else row.Value = value;
            }
            db.SaveChanges();
        }
        var labour = Read(db => db.ChargeTypes.Single(c => c.Code == "LABOUR").Id);
        var bill = new DocumentInput
        {
            DocTypeCode = "PURCHASE_BILL", DocDate = Day, PartyId = AddParty("Grain Supplier", "Sundry Creditors"),
            Lines = [new() { ItemId = AddItem("Wheat"), Bags = 10, Qty = 10, Rate = 1000 }],
            Charges = [new() { ChargeTypeId = labour, FixedAmount = 10000m, CalcBasis = ChargeCalcBasis.Fixed }],
        };
        var first = await docs.SaveNewAsync(bill);
        await docs.SaveNewAsync(bill);   // crosses the 15,000 threshold: TDS on the whole 20,000

        // Re-saving the first bill unchanged must not pick up TDS on its own labour.
        await docs.UpdateAsync(first, bill);

        Assert.Equal(0m, (await docs.GetAsync(first)).TdsAmount);
        // With the first bill left out, the party's labour base for TDS reads 0.
        Assert.Equal(0m, (await docs.GetPartyTdsBaseAsync(bill.PartyId!.Value, Day, first)).Labour);
    }

    [Fact]
    public async Task OpeningStock_CancelledFromTheList_StaysOffOnReopen_AndIsPostedWhenEnteredAgain()
    {
        var wheat = AddItem("Wheat");
        DocumentInput Opening(decimal qty) => new()
            { DocTypeCode = "OPENING_STOCK", DocDate = Day, Lines = [new() { ItemId = wheat, Bags = qty, Qty = qty, Rate = 100 }] };
        // Opening stock is saved through its own method rather than SaveNewAsync.
        var id = await docs.SaveOpeningStockAsync(Opening(10));
        await docs.CancelAsync(id, "Cancelled from list");

        await docs.RepostOpeningDocumentsAsync();   // as opening the company does
        Assert.Equal(0, Read(db => db.StockMoves.Count(m => m.DocumentId == id)));

        // Entering opening stock again reuses the cancelled document id and posts it once more.
        await docs.SaveOpeningStockAsync(Opening(5));
        Assert.Equal(DocumentStatus.Posted, (await docs.GetAsync(id)).Status);
    }

    [Fact]
    public async Task CashBookDay_CancelledFromTheList_ThenEnteredAgain_IsPostedInTheDayBook()
    {
        var partyAccount = Read(db => db.Parties.Single(p => p.Id == AddParty("Shyam & Co")).AccountId);
        DocumentInput Day_(decimal amount) => new()
            { DocTypeCode = "CASH_BOOK", DocDate = Day, VoucherLines = [new() { AccountId = partyAccount, Amount = amount }] };
        // The cash book for the day is saved and then cancelled at once, as the list screen does.
        await docs.CancelAsync(await docs.SaveCashBookAsync(Day_(100m)), "Cancelled from list");

        await docs.SaveCashBookAsync(Day_(70m));

        // Saving the same day again leaves one posted cash book in the list, not a cancelled and a
        // posted one.
        Assert.Equal("Posted", Assert.Single(await docs.GetListAsync("CASH_BOOK")).Status);
        var dayBook = await new ReportService(factory).DayBookAsync(Day, Day);
        // The day book report shows the new 70, formatted with two decimals.
        Assert.Contains(dayBook.Rows, r => r.GetValueOrDefault("dr_amount") == "70.00");
    }
}
