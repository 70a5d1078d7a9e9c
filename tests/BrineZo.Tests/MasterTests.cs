/*
 * Runs the master, merge, configuration, search, import, report and year-end services against real
 * SQLite files in a temp directory owned by the test. Each test calls NewBook for a seeded book,
 * builds services over its factory, often posts bills and receipts through DocumentService, and
 * then checks balances, stock or stored rows. Year-end tests build a 2025 book, carry it into a
 * 2026 file, and reopen that file with a new pooled factory. Dispose clears the SQLite connection
 * pools before deleting the folder, so no pooled connection still holds a database file while it
 * is removed.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Xunit;

namespace BrineZo.Tests;

/// <summary>Masters, merge, ledger snapshot, configuration, search and master import, each through
/// its service over a company-year database made the way the program makes one.</summary>
public sealed class MasterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own folder and books.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("brinezo-masters-").FullName;
    /// <summary>
    /// Falls inside the financial year that starts 1 April 2025, the year the 2025 books in the
    /// year-end tests cover.
    /// </summary>
    private static readonly DateOnly Day = new(2025, 5, 10);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// The book goes under dir/name with the program's own database file name, so tests that need
    /// two books keep them in separate folders. TestBooks.Seeded creates the database, and the two
    /// Ensure calls then add account groups and system accounts.
    /// </summary>
    private IDbContextFactory<BrineZoDbContext> NewBook(string name = "book")
    {
        var path = Path.Combine(dir, name, BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var factory = TestBooks.Seeded(path);
        using var db = factory.CreateDbContext();
        SeedData.EnsureAccountGroups(db);
        SeedData.EnsureSystemAccounts(db);
        return factory;
    }

    private static async Task<long> UnitIdAsync(IDbContextFactory<BrineZoDbContext> f)
    {
        await using var db = await f.CreateDbContextAsync();
        // The seeded book must hold exactly one unit named Quintal; SingleAsync throws on none or
        // several.
        return await db.Units.Where(u => u.Name == "Quintal").Select(u => u.Id).SingleAsync();
    }

    /// <summary>
    /// Posts a one-line sale bill against the party's own ledger and returns the new document id;
    /// ReceiptAsync below posts an amount with no lines.
    /// </summary>
    private static Task<long> SaleAsync(DocumentService docs, Party p, long itemId, decimal qty, decimal rate, DateOnly day)
        => docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = DocTypes.SaleBill, DocDate = day, PartyId = p.Id, PartyAccountId = p.AccountId,
            Lines = { new DocLineDto { ItemId = itemId, Qty = qty, Rate = rate } },
        });

    private static Task<long> ReceiptAsync(DocumentService docs, Party p, decimal amount, DateOnly day)
        => docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = DocTypes.Receipt, DocDate = day, PartyId = p.Id, PartyAccountId = p.AccountId, Amount = amount,
        });

    [Fact]
    public async Task SaveParty_MakesItsLedgerUnderSundryDebtors_AndASecondOfTheSameNameIsRefused()
    {
        var masters = new MasterService(NewBook());
        // The spaces around the name and the lower-case GSTIN show that saving trims the name,
        // upper-cases the GSTIN and takes its first two characters, 06, as the state code.
        var p = await masters.SavePartyAsync(new Party { Name = " Ram Lal ", City = "Karnal", Gstin = "06aabcm9999a1z1", GstRegType = "Regular" });

        var saved = (await masters.GetPartiesAsync()).Single(x => x.Id == p.Id);
        Assert.Equal("Ram Lal", saved.Account!.Name);
        Assert.Equal("PARTY", saved.Account.Kind);
        Assert.Equal("Sundry Debtors", saved.Account.AccountGroup!.Name);
        Assert.Equal("06AABCM9999A1Z1", saved.Gstin);
        Assert.Equal("06", saved.StateCode);
        // This name differs only in case and a doubled inner space, yet saving it fails with
        // DbUpdateException, so names are compared in that normalised form.
        await Assert.ThrowsAsync<DbUpdateException>(() => masters.SavePartyAsync(new Party { Name = "RAM  LAL" }));
    }

    [Fact]
    public async Task SaveParty_RefusedRename_KeepsItsAddresses()
    {
        var masters = new MasterService(NewBook());
        await masters.SavePartyAsync(new Party { Name = "Ram Lal" });
        // The rename to a name already in use fails on save, and the address sent with that failed
        // call must not replace the stored one.
        var p = await masters.SavePartyAsync(new Party { Name = "Shyam Lal", Addresses = [new PartyAddress { Address = "Karnal" }] });
        await Assert.ThrowsAsync<DbUpdateException>(() => masters.SavePartyAsync(
            new Party { Id = p.Id, Name = "Ram Lal", Addresses = [new PartyAddress { Address = "Panipat" }] }));
        Assert.Equal("Karnal", Assert.Single(await masters.GetPartyAddressesAsync(p.Id)).Address);
    }

    [Fact]
    public async Task SaveItem_WithMarketFee_WritesItsPurchaseSideChargeRule()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        // The item's market-fee fields become an enabled purchase-side rule of 2 percent up to
        // 500, and the sale side gets no rule at all.
        var item = await masters.SaveItemAsync(new Item
        {
            Name = "Wheat", UnitId = await UnitIdAsync(f), MarketFeeEnabled = true, MarketFeeRate = 2m, MarketFeeUpto = 500m,
        });

        // Rules come back keyed first by item id and then by charge type id.
        var rules = await masters.GetChargeRulesAsync(purchaseSide: true);
        await using var db = await f.CreateDbContextAsync();
        var fee = await db.ChargeTypes.SingleAsync(c => c.Code == ChargeCodes.MarketFee);
        var rule = rules[item.Id][fee.Id];
        Assert.True(rule.Enabled);
        Assert.Equal(2m, rule.Pct);
        Assert.Equal(500m, rule.Upto);
        Assert.Empty((await masters.GetChargeRulesAsync(purchaseSide: false))[item.Id]);
    }

    [Fact]
    public async Task CommodityFeeOnBothSides_FormL1ShowsTheFeeThePurchaseLevied()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var kisan = TestBooks.AddParty(f, "Kisan", "Sundry Creditors");
        long fee;
        await using (var db = await f.CreateDbContextAsync())
            fee = (await db.ChargeTypes.SingleAsync(c => c.Code == ChargeCodes.MarketFee)).Id;
        // As the Commodity screen saves: the item with its form's figures, then its condition rows (Both by default).
        var saved = await masters.SaveItemAsync(new Item { Name = "Mustard", UnitId = await UnitIdAsync(f), MarketFeeEnabled = true, MarketFeeRate = 1m });
        // Side Both lets this rule apply to purchases too. Ten quintals at 5000 come to 50000, and
        // 1 percent of that is 500, which Form L1 shows in its fees total with two decimals.
        await masters.SaveItemRulesAsync(saved.Id, [new ItemChargeRule { ItemId = saved.Id, ChargeTypeId = fee, Side = ChargeSide.Both, Mode = ChargeRuleMode.Slab, Pct = 1m }]);
        await new DocumentService(f).SaveNewAsync(new DocumentInput
        {
            DocTypeCode = "PURCHASE_BILL", DocDate = Day, PartyId = kisan,
            Lines = [new() { ItemId = saved.Id, Bags = 10, Qty = 10, Rate = 5000 }],
            Charges = [new() { ChargeTypeId = fee, CalcBasis = ChargeCalcBasis.CommoditySlab }],
        });

        Assert.Equal("500.00", (await new ReportService(f).FormL1Async(Day, Day)).Totals["fees"]);
    }

    [Fact]
    public async Task NewBook_CommodityFormOffersItsGroups_TheGroupSystemIsSeededOn()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        // The item's ItemGroup is what GetItemGroupsAsync lists back.
        await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f), ItemGroup = "Grains" });

        // As the Commodity screen asks: the group list is offered only when the setting reads "1".
        var groupOn = await masters.GetSettingAsync(SettingKeys.OptCommodityGroupSystem) == "1";
        // On a new book the setting must already read 1; otherwise the expected list would be
        // empty and the assertion would fail.
        Assert.Equal(["Grains"], groupOn ? await masters.GetItemGroupsAsync() : []);
    }

    [Fact]
    public async Task QuintalCommodity_TwentyBagsOfFiftyKg_EnterAsTenQuintals()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var item = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f), DefaultPackQty = 50m });

        var unit = (await masters.GetItemsAsync()).Single(i => i.Id == item.Id).Unit;
        // Twenty bags of 50 kg make 1000 kg, which at 100 kg a quintal is 10; the Quintal unit's
        // own op and factor do the conversion, and the last argument is zero.
        Assert.Equal(10m, BrineZo.Domain.Engines.DocumentCalculator.ComputeQty(20m, 50m, unit.ConversionOp, unit.ConversionFactor, 0m));
    }

    [Fact]
    public async Task AccountGroups_NewOneTakesItsParentsNature_BuiltInOnesCannotBeDeletedOrRenamed()
    {
        var masters = new MasterService(NewBook());
        var groups = await masters.GetAccountGroupsAsync();
        var debtors = groups.Single(g => g.Name == "Sundry Debtors");

        // An id of 0 asks for a new group, which takes its Nature from the parent.
        var local = await masters.SaveAccountGroupAsync(0, "Local Buyers", debtors.Id);
        Assert.Equal(debtors.Nature, local.Nature);
        Assert.Equal(debtors.Id, local.ParentId);
        // Group names also ignore case and spacing, but a duplicate here fails with
        // InvalidOperationException instead of a database error as with parties.
        await Assert.ThrowsAsync<InvalidOperationException>(() => masters.SaveAccountGroupAsync(0, "local  buyers", debtors.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => masters.SaveAccountGroupAsync(debtors.Id, "Debtors", debtors.ParentId ?? 0));
        await Assert.ThrowsAsync<InvalidOperationException>(() => masters.DeleteAccountGroupAsync(debtors.Id));
        // Moving the built-in group under its own new child is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => masters.SaveAccountGroupAsync(debtors.Id, debtors.Name, local.Id));

        // A user-made group with no members can be deleted.
        await masters.DeleteAccountGroupAsync(local.Id);
        Assert.DoesNotContain(await masters.GetAccountGroupsAsync(), g => g.Id == local.Id);
    }

    [Fact]
    public async Task DeleteParty_WithABill_IsRefused_WithoutOne_RemovesItsLedgerToo()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var docs = new DocumentService(f);
        var item = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f) });
        var used = await masters.SavePartyAsync(new Party { Name = "Used Buyer" });
        var idle = await masters.SavePartyAsync(new Party { Name = "Idle Buyer" });
        // This one sale puts both the party and the item in use, so neither can be deleted.
        await SaleAsync(docs, used, item.Id, 10m, 2000m, Day);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => masters.DeletePartyAsync(used.Id));
        Assert.Contains("Used Buyer", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => masters.DeleteItemAsync(item.Id));

        await masters.DeletePartyAsync(idle.Id);
        Assert.Null(await masters.GetPartyAsync(idle.Id));
        // Deleting the party also removes the ledger that SavePartyAsync made for it.
        Assert.DoesNotContain(await masters.GetAccountsAsync(), a => a.Id == idle.AccountId);
    }

    [Fact]
    public async Task MergeLedgers_MovesEntriesAndDocuments_AndDeletesTheSource()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var docs = new DocumentService(f);
        var item = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f) });
        var from = await masters.SavePartyAsync(new Party { Name = "Ram Lal" });
        var into = await masters.SavePartyAsync(new Party { Name = "Ram Lal & Sons" });
        var bill = await SaleAsync(docs, from, item.Id, 10m, 2000m, Day);
        // The target ledger has no entries of its own, so after the merge it must show exactly
        // this balance.
        var before = await masters.CalculateBalanceAsync(from.AccountId);

        var plan = await new MergeService(f).MergeAsync(MergeKind.Ledger, from.AccountId, into.AccountId);

        Assert.True(plan.LinesMoved > 0);
        Assert.Equal(1, plan.DocumentsRepointed);
        Assert.Equal(before, await masters.CalculateBalanceAsync(into.AccountId));
        Assert.Null(await masters.GetPartyAsync(from.Id));
        await using var db = await f.CreateDbContextAsync();
        Assert.Equal(into.Id, (await db.Documents.SingleAsync(d => d.Id == bill)).PartyId);
        Assert.False(await db.Accounts.AnyAsync(a => a.Id == from.AccountId));
        // Merging a ledger into itself is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new MergeService(f).MergeAsync(MergeKind.Ledger, into.AccountId, into.AccountId));
    }

    [Fact]
    public async Task MergeCommodities_OneOnAMillingFormula_AddsUpTheStock_AndTheFormulaNamesTheKeptOne()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var docs = new DocumentService(f);
        var wheat = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f) });
        var desi = await masters.SaveItemAsync(new Item { Name = "Wheat Desi", UnitId = await UnitIdAsync(f) });
        var seller = await masters.SavePartyAsync(new Party { Name = "Farmer Co" });
        // Purchases give 10 of the first commodity and 7 of the second.
        foreach (var (id, qty) in new[] { (wheat.Id, 10m), (desi.Id, 7m) })
            await docs.SaveNewAsync(new DocumentInput
            {
                DocTypeCode = DocTypes.PurchaseBill, DocDate = Day, PartyId = seller.Id, PartyAccountId = seller.AccountId,
                Lines = { new DocLineDto { ItemId = id, Qty = qty, Rate = 100m } },
            });
        // The formula uses the commodity that the merge removes, so the merge has to point the
        // formula's line at the kept one.
        await masters.SaveMillingBomsAsync([new MillingBom { Name = "Atta", Lines = { new MillingBomLine { ItemId = desi.Id, Qty = 100m } } }]);

        await new MergeService(f).MergeAsync(MergeKind.Commodity, desi.Id, wheat.Id);

        // 10 + 7 = 17.
        Assert.Equal(17m, await masters.GetStockOnHandAsync(wheat.Id));
        Assert.Equal(wheat.Id, Assert.Single(Assert.Single(await masters.GetMillingBomsAsync()).Lines).ItemId);
    }

    [Fact]
    public async Task LedgerSnapshot_AfterTwoBillsAndAReceipt_ShowsTheClosingAndTheOldestOpenBill()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var docs = new DocumentService(f);
        var item = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f) });
        var p = await masters.SavePartyAsync(new Party { Name = "Ram Lal" });
        var first = await SaleAsync(docs, p, item.Id, 10m, 100m, Day);
        await SaleAsync(docs, p, item.Id, 5m, 100m, Day.AddDays(1));
        await ReceiptAsync(docs, p, 400m, Day.AddDays(2));

        var snap = await masters.GetLedgerSnapshotAsync(p.AccountId, Day.AddDays(2), null);

        // Sales of 10 × 100 = 1000 and 5 × 100 = 500, less the 400 receipt, close at 1100. The
        // receipt is set against the oldest bill first, leaving 600 of the first bill's 1000 open,
        // so the oldest open date is Day.
        Assert.Equal(1100m, snap.Closing);
        Assert.Equal(3, snap.TotalEntries);
        Assert.Equal(1100m, snap.Rows[^1].Running);
        Assert.Equal(Day, snap.OldestOpenDate);
        Assert.Equal((await docs.GetAsync(first))!.DocNo, snap.OldestOpenDocNo);
        Assert.Equal(600m, snap.OldestOpenAmount);
        // The day's own receipt is left out of the balance the day opens with; the day before counts.
        Assert.Equal(1500m, await masters.GetAccountBalanceBeforeAsync(p.AccountId, Day.AddDays(2)));
        // Balances up to Day+1 also give 1500: both sales are counted and the receipt is not.
        Assert.Equal(1500m, (await masters.GetAccountBalancesAsync([p.AccountId], Day.AddDays(1), null))[p.AccountId]);
    }

    [Fact]
    public async Task NumberSeries_AddSaveAndDeleteASet()
    {
        var config = new ConfigService(NewBook());
        // AddSeriesSetAsync makes one sequence for each Main sequence, so the number added equals
        // main.Count.
        var main = (await config.GetSequencesAsync()).Where(s => s.Name == "Main").ToList();

        var added = await config.AddSeriesSetAsync("Branch", "B");
        Assert.Equal(main.Count, added);
        var branch = (await config.GetSequencesAsync()).Where(s => s.Name == "Branch").ToList();
        var sale = branch.Single(s => s.DocTypeCode == main.Single(m => m.DocTypeCode == DocTypes.SaleBill).DocTypeCode);
        // The new set's sale prefix starts with the letter passed in, and a new set is not the
        // default.
        Assert.Equal("BSB-", sale.Prefix);
        Assert.False(sale.IsDefault);
        // Set names compare ignoring case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => config.AddSeriesSetAsync("branch", "C"));

        // The reread shows the first three values after the id land in Prefix, NextNumber and
        // Digits.
        await config.SaveSequenceAsync(sale.Id, "BR-", 41, 4, "Branch", false);
        var reread = (await config.GetSequencesAsync()).Single(s => s.Id == sale.Id);
        Assert.Equal(("BR-", 41, 4), (reread.Prefix, reread.NextNumber, reread.Digits));

        // Main cannot be deleted; deleting Branch returns how many sequences it removed, the same
        // number that were added.
        await Assert.ThrowsAsync<InvalidOperationException>(() => config.DeleteSeriesSetAsync("Main"));
        Assert.Equal(added, await config.DeleteSeriesSetAsync("Branch"));
        Assert.DoesNotContain(await config.GetSequencesAsync(), s => s.Name == "Branch");
    }

    [Fact]
    public async Task FormChargeDefaults_AndANewChargeHeadWithItsTwoLedgers()
    {
        var f = NewBook();
        var config = new ConfigService(f);
        // The head's code is its name upper-cased with an underscore for the space, and it gets an
        // expense ledger and an income ledger named after it.
        var head = await config.AddChargeTypeAsync("Cold Storage", ChargeCalcBasis.PerBag, 3m);
        await Assert.ThrowsAsync<InvalidOperationException>(() => config.AddChargeTypeAsync("cold storage", ChargeCalcBasis.Fixed, 0m));

        // A new book has exactly one Form J preset; its charge id is reused in the list saved
        // below.
        var labour = Assert.Single(await config.GetFormChargeDefaultsAsync(DocTypes.FormJ)).ChargeTypeId;
        // Saving replaces the presets, and reading back gives the same charges, rates and bases in
        // the same order.
        await config.SaveFormChargeDefaultsAsync(DocTypes.FormJ, [(head.Id, 4m, ChargeCalcBasis.PerQty), (labour, 1m, ChargeCalcBasis.PerBag)]);
        var presets = await config.GetFormChargeDefaultsAsync(DocTypes.FormJ);
        Assert.Equal([(head.Id, 4m, ChargeCalcBasis.PerQty), (labour, 1m, ChargeCalcBasis.PerBag)],
            presets.Select(p => (p.ChargeTypeId, p.Rate, p.CalcBasis!.Value)));

        await using var db = await f.CreateDbContextAsync();
        var ct = await db.ChargeTypes.Include(c => c.ExpenseAccount).Include(c => c.IncomeAccount).SingleAsync(c => c.Id == head.Id);
        Assert.Equal("COLD_STORAGE", ct.Code);
        Assert.Equal("Cold Storage A/c", ct.ExpenseAccount!.Name);
        Assert.Equal("Cold Storage Income A/c", ct.IncomeAccount!.Name);
    }

    [Fact]
    public async Task Search_FindsABillByItsNumber_AndAPartyByPartOfItsName()
    {
        var f = NewBook();
        var masters = new MasterService(f);
        var docs = new DocumentService(f);
        var item = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(f) });
        var p = await masters.SavePartyAsync(new Party { Name = "Shyam Traders" });
        var bill = await SaleAsync(docs, p, item.Id, 10m, 2000m, Day);
        var docNo = (await docs.GetAsync(bill))!.DocNo;
        var search = new SearchService(f);

        // The document-type list filters voucher hits. With sale bills allowed, the number finds
        // the bill matched in No.; with only purchase bills allowed, it finds no voucher.
        var byNo = await search.SearchAsync(docNo, [DocTypes.SaleBill]);
        var hit = Assert.Single(byNo, h => h.Kind == SearchKind.Voucher);
        Assert.Equal((bill, "No."), (hit.Id, hit.MatchedIn));
        Assert.DoesNotContain(await search.SearchAsync(docNo, [DocTypes.PurchaseBill]), h => h.Kind == SearchKind.Voucher);

        // A lower-case fragment from inside the name finds both the party's ledger and the bill,
        // matched through its party.
        var byName = await search.SearchAsync("hyam tra", [DocTypes.SaleBill]);
        Assert.Contains(byName, h => h.Kind == SearchKind.Ledger && h.Id == p.AccountId);
        Assert.Contains(byName, h => h.Kind == SearchKind.Voucher && h.Id == bill && h.MatchedIn == "Party");
    }

    [Fact]
    public async Task MasterImport_CopiesLedgersWithTheirGroupAndCommodities_AndSkipsNamesAlreadyHere()
    {
        var source = NewBook("other");
        var here = NewBook();
        var srcMasters = new MasterService(source);
        var debtors = (await srcMasters.GetAccountGroupsAsync()).Single(g => g.Name == "Sundry Debtors");
        var outstation = await srcMasters.SaveAccountGroupAsync(0, "Outstation Buyers", debtors.Id);
        // The second argument puts the party under the new group, so importing has to create that
        // group in the target.
        await srcMasters.SavePartyAsync(new Party { Name = "Shyam Traders", City = "Panipat" }, outstation.Id);
        await srcMasters.SaveItemAsync(new Item { Name = "Mustard", UnitId = await UnitIdAsync(source), MarketFeeEnabled = true, MarketFeeRate = 1m });
        await new MasterService(here).SavePartyAsync(new Party { Name = "Ram Lal" });
        // The same party name now exists in both books, so it is listed as already here and
        // importing it adds nothing.
        await srcMasters.SavePartyAsync(new Party { Name = "Ram Lal" });
        var import = new MasterImportService(here);

        var list = await import.ListAsync(source);
        // System ledgers such as Cash A/c are not offered for import.
        Assert.DoesNotContain(list, m => m.Name == "Cash A/c");
        Assert.True(list.Single(m => m.Name == "Ram Lal").AlreadyHere);
        var picks = list.Where(m => m.Name is "Shyam Traders" or "Mustard" or "Ram Lal").ToList();
        var steps = new List<MasterImportStep>();

        // Progress goes through the callback. Three picks end with Done at 3, even though one of
        // them is skipped.
        var result = await import.ImportAsync(source, picks, steps.Add);

        Assert.Equal((1, 1), (result.Ledgers, result.Commodities));
        Assert.Equal(["Outstation Buyers"], result.GroupsCreated);
        Assert.Empty(result.Problems);
        Assert.Equal(3, steps[^1].Done);
        var masters = new MasterService(here);
        var shyam = (await masters.GetPartiesAsync()).Single(x => x.Name == "Shyam Traders");
        Assert.Equal(("Panipat", "Outstation Buyers"), (shyam.City, shyam.Account!.AccountGroup!.Name));
        var mustard = (await masters.GetItemsAsync()).Single(i => i.Name == "Mustard");
        // The commodity's market-fee rule is carried with it.
        Assert.Contains(await masters.GetItemRulesAsync(mustard.Id), r => r.Enabled && r.Pct == 1m);
        // Listing again marks the imported names as already here.
        Assert.All((await import.ListAsync(source)).Where(m => m.Name is "Shyam Traders" or "Mustard"), m => Assert.True(m.AlreadyHere));
    }

    [Fact]
    public async Task YearEnd_CarriesClosingBalancesAndStock_AndClosesIncomeAndExpenseIntoProfitAndLoss()
    {
        var src = NewBook("2025");
        var masters = new MasterService(src);
        var docs = new DocumentService(src);
        var item = await masters.SaveItemAsync(new Item { Name = "Wheat", UnitId = await UnitIdAsync(src) });
        var seller = await masters.SavePartyAsync(new Party { Name = "Farmer Co" });
        var buyer = await masters.SavePartyAsync(new Party { Name = "Ram Lal" });
        await docs.SaveNewAsync(new DocumentInput
        {
            DocTypeCode = DocTypes.PurchaseBill, DocDate = Day, PartyId = seller.Id, PartyAccountId = seller.AccountId,
            Lines = { new DocLineDto { ItemId = item.Id, Qty = 10m, Rate = 100m } },
        });
        await SaleAsync(docs, buyer, item.Id, 4m, 150m, Day.AddDays(1));
        var next = Path.Combine(dir, "2026", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(next)!);
        var log = new List<string>();

        for (var run = 0; run < 2; run++)   // a second run refreshes the openings and changes nothing
            await YearEndService.CarryForwardAsync(Path.Combine(dir, "2025", BackupService.DbFileName), next, 2026, new YearEndOptions(), log.Add);

        // A fresh factory over the new file, not made by TestBooks, so everything read comes from
        // what CarryForwardAsync wrote.
        var book = new PooledDbContextFactory<BrineZoDbContext>(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(next)).Options);
        var after = new MasterService(book);
        Assert.Equal(new DateOnly(2026, 4, 1), (await after.GetActiveFiscalYearAsync()).start);
        var accounts = await after.GetAccountsAsync();
        Task<decimal> Balance(string name) => after.CalculateBalanceAsync(accounts.Single(a => a.Name == name).Id);
        // Debtors carry positive balances and creditors negative ones: the buyer owes 600 and the
        // seller is owed 1000.
        Assert.Equal(600m, await Balance("Ram Lal"));
        Assert.Equal(-1000m, await Balance("Farmer Co"));
        // Sales of 600 less the cost of the 4 sold at 100, which is 400, leave 200 profit, a
        // credit, hence minus 200.
        Assert.Equal(-200m, await Balance("Profit & Loss A/c"));      // bought 10 for 1000, sold 4 for 600, 6 left at 100
        Assert.Equal(0m, await Balance("Sales A/c"));
        Assert.Equal(0m, await Balance("Suspense A/c"));
        // Closing stock of 10 − 4 = 6 becomes the new year's opening.
        Assert.Equal(6m, await after.GetStockOnHandAsync((await after.GetItemsAsync()).Single(i => i.Name == "Wheat").Id));
    }

    [Fact]
    public async Task YearEnd_OfAnEmptyYear_CarriesAUserChargeHeadAndItsDefault_AndOpensByItsStartYear()
    {
        var src = NewBook("2025");
        var config = new ConfigService(src);
        var sutli = await config.AddChargeTypeAsync("Sutli", ChargeCalcBasis.PerBag, 2m);
        await config.SaveFormChargeDefaultsAsync(DocTypes.SaleBill, [(sutli.Id, 2m, ChargeCalcBasis.PerBag)]);
        var next = Path.Combine(dir, "2026", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(next)!);
        // The 2025 book has no entries, yet the user-added head and its Sale Bill preset must
        // still be carried.
        await YearEndService.CarryForwardAsync(Path.Combine(dir, "2025", BackupService.DbFileName), next, 2026, new YearEndOptions(), _ => { });

        var book = new PooledDbContextFactory<BrineZoDbContext>(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(next)).Options);
        using (var db = book.CreateDbContext()) SeedData.EnsureBook(db, 2026);   // the year switched to, opened as AppServices.Initialize opens it
        // The new year opens on 1 April of the start year passed to CarryForwardAsync.
        Assert.Equal(new DateOnly(2026, 4, 1), (await new MasterService(book).GetActiveFiscalYearAsync()).start);
        var carried = Assert.Single(await new ConfigService(book).GetFormChargeDefaultsAsync(DocTypes.SaleBill));
        using var after = book.CreateDbContext();
        var head = after.ChargeTypes.Include(c => c.ExpenseAccount).Single(c => c.Id == carried.ChargeTypeId);
        // The carried preset points at the carried head, which keeps its expense ledger and its
        // rate.
        Assert.Equal(("Sutli", "Sutli A/c", 2m), (head.Name, head.ExpenseAccount!.Name, carried.Rate));
    }

    [Fact]
    public async Task YearEnd_AFormsLevyChargeKeepsTheBasisItWasCarriedWith_WhenTheNewYearIsOpened()
    {
        var src = NewBook("2025");
        var config = new ConfigService(src);
        var labour = (await new MasterService(src).GetChargeTypesAsync()).Single(c => c.Code == ChargeCodes.Labour);
        await config.SaveFormChargeDefaultsAsync(DocTypes.SaleBill, [(labour.Id, 2m, ChargeCalcBasis.PerBag)]);   // as the Expenses screen saves a ticked row
        var next = Path.Combine(dir, "2026", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(next)!);
        await YearEndService.CarryForwardAsync(Path.Combine(dir, "2025", BackupService.DbFileName), next, 2026, new YearEndOptions(), _ => { });

        var book = new PooledDbContextFactory<BrineZoDbContext>(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(next)).Options);
        using (var db = book.CreateDbContext()) SeedData.EnsureBook(db, 2026);   // the program opens the new year
        var carried = Assert.Single(await new ConfigService(book).GetFormChargeDefaultsAsync(DocTypes.SaleBill));
        // Opening the new year with EnsureBook must leave a seeded head's carried preset at rate 2
        // on a per-bag basis.
        Assert.Equal((2m, ChargeCalcBasis.PerBag), (carried.Rate, carried.CalcBasis));
    }

    [Fact]
    public async Task YearEnd_NewBookBeginsOnItsOwnFirstApril()
    {
        var src = NewBook("2025");
        await new MasterService(src).SaveSettingAsync(SettingKeys.CompanyStartDate, "2025-04-01");   // as the Company Information screen saves it
        var next = Path.Combine(dir, "2026", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(next)!);
        await YearEndService.CarryForwardAsync(Path.Combine(dir, "2025", BackupService.DbFileName), next, 2026, new YearEndOptions(), _ => { });

        var book = new PooledDbContextFactory<BrineZoDbContext>(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(next)).Options);
        // The company start date moves to 1 April of the new year instead of staying at
        // 2025-04-01.
        Assert.Equal("2026-04-01", await new MasterService(book).GetSettingAsync(SettingKeys.CompanyStartDate));
    }

    [Fact]
    public async Task YearEnd_WithSettingsUnticked_StillCarriesTheCompanysOwnDetails()
    {
        var src = new MasterService(NewBook("2025"));
        await src.SaveSettingAsync(SettingKeys.CompanyName, "Ganesh Agro");   // as the Company Information screen saves them
        await src.SaveSettingAsync(SettingKeys.CompanyGstin, "08AAACG1234F1Z5");
        await src.SaveSettingAsync(SettingKeys.BillingDueDays, "45");
        var next = Path.Combine(dir, "2026", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(next)!);
        await YearEndService.CarryForwardAsync(Path.Combine(dir, "2025", BackupService.DbFileName), next, 2026, new YearEndOptions { Settings = false }, _ => { });

        var after = new MasterService(new PooledDbContextFactory<BrineZoDbContext>(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(next)).Options));
        // Even with Settings off, the company's name and GSTIN are carried, while the billing due
        // days set to 45 are not.
        Assert.Equal("Ganesh Agro", await after.GetSettingAsync(SettingKeys.CompanyName));
        Assert.Equal("08AAACG1234F1Z5", await after.GetSettingAsync(SettingKeys.CompanyGstin));
        Assert.NotEqual("45", await after.GetSettingAsync(SettingKeys.BillingDueDays));   // the box still decides the rest
    }
}
