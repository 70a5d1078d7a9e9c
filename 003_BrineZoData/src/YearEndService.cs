using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BrineZo.Data;

/// <summary>
/// Year-end carry-forward: makes (or refreshes) the next year's database from the year being
/// closed - its masters and settings, the closing balances of the balance-sheet ledgers as the new
/// year's opening balances (income and expense closed into Profit &amp; Loss A/c, with the closing
/// stock), and the closing stock of each commodity as the new year's opening stock.
/// </summary>
public static class YearEndService
{
    public static async Task CarryForwardAsync(string srcDbPath, string dstDbPath, int nextStartYear,
        YearEndOptions options, Action<string> log)
    {
        var source = Open(srcDbPath);
        var target = Open(dstDbPath);
        var fresh = !File.Exists(dstDbPath);
        await using (var db = await target.CreateDbContextAsync())
            SeedData.EnsureBook(db, nextStartYear);   // its one-time patches run there, before anything is carried in
        log(fresh ? $"Created the book for {nextStartYear}-{nextStartYear + 1}." : "The next year's book exists; its own entries are kept.");

        // Masters: only names the new book lacks are brought over.
        var import = new MasterImportService(target);
        var picks = (await import.ListAsync(source))
            .Where(m => !m.AlreadyHere && (m.Kind == MasterImportKind.Ledger ? options.Ledgers : options.Items)).ToList();
        if (picks.Count > 0)
        {
            var result = await import.ImportAsync(source, picks);
            log(result.Summary);
            foreach (var p in result.Problems) log("  " + p);
        }

        await using var src = await source.CreateDbContextAsync();
        await using var dst = await target.CreateDbContextAsync();
        if (fresh) await CopySettingsAsync(src, dst, nextStartYear, options.Settings, log);

        var stock = await ClosingStockAsync(src);
        var docs = new DocumentService(target);
        if (options.OpeningBalances)
        {
            var lines = await OpeningLinesAsync(src, dst, stock.Sum(s => s.Value), log);
            if (lines.Count > 0) await docs.SaveOpeningBalanceAsync(new DocumentInput { DocTypeCode = DocTypes.OpeningBalance, JournalLines = lines });
            log($"Opening balances: {lines.Count} ledger(s) carried forward.");
        }
        if (options.OpeningStock)
        {
            var ids = await dst.Items.AsNoTracking().ToDictionaryAsync(i => i.NameNorm, i => i.Id);
            var lines = new List<DocLineDto>();
            foreach (var s in stock)
            {
                if (ids.TryGetValue(s.NameNorm, out var id)) lines.Add(new DocLineDto { ItemId = id, Qty = s.Qty, Bags = s.Bags, Rate = s.Rate });
                else log($"  {s.Name}: not in the new book - its stock is not carried.");
            }
            if (lines.Count > 0) await docs.SaveOpeningStockAsync(new DocumentInput { DocTypeCode = DocTypes.OpeningStock, Lines = lines });
            log($"Opening stock: {lines.Count} commodity(ies) carried forward.");
        }
    }

    private static PooledDbContextFactory<BrineZoDbContext> Open(string path)
        => new(new DbContextOptionsBuilder<BrineZoDbContext>().UseSqlite(DbKey.ConnString(path)).Options);

    private sealed record ItemStock(string Name, string NameNorm, decimal Qty, decimal Bags, decimal Rate, decimal Value);

    /// <summary>Each commodity's own stock left at the year's end, valued at the average rate of what came in.</summary>
    private static async Task<List<ItemStock>> ClosingStockAsync(BrineZoDbContext src)
    {
        var moves = await src.StockMoves.AsNoTracking().Where(m => m.Ownership == StockOwnership.Own)
            .Select(m => new { m.ItemId, m.Direction, m.Qty, m.Bags, m.Amount }).ToListAsync();
        var items = await src.Items.AsNoTracking().ToDictionaryAsync(i => i.Id);
        var list = new List<ItemStock>();
        foreach (var g in moves.GroupBy(m => m.ItemId))
        {
            var inwards = g.Where(m => m.Direction == StockDirection.In).ToList();
            var qty = inwards.Sum(m => m.Qty) - g.Where(m => m.Direction == StockDirection.Out).Sum(m => m.Qty);
            if (qty <= 0m || !items.TryGetValue(g.Key, out var item)) continue;
            var bags = inwards.Sum(m => m.Bags) - g.Where(m => m.Direction == StockDirection.Out).Sum(m => m.Bags);
            var inQty = inwards.Sum(m => m.Qty);
            var rate = inQty > 0m ? MoneyMath.Round2(inwards.Sum(m => m.Amount) / inQty) : 0m;
            list.Add(new ItemStock(item.Name, item.NameNorm, qty, Math.Max(0m, bags), rate, MoneyMath.Round2(qty * rate)));
        }
        return list;
    }

    /// <summary>
    /// One journal line per balance-sheet ledger with a closing balance, matched in the new book by
    /// system tag or by name. Income and expense ledgers and the old Opening Stock A/c close into
    /// Profit &amp; Loss A/c, less the closing stock; what does not balance lands in Suspense A/c,
    /// which the opening stock then squares.
    /// </summary>
    private static async Task<List<JournalLineDto>> OpeningLinesAsync(BrineZoDbContext src, BrineZoDbContext dst, decimal closingStock, Action<string> log)
    {
        var closing = await src.LedgerEntries.AsNoTracking().GroupBy(e => e.AccountId)
            .Select(g => new { g.Key, Net = g.Sum(e => e.Debit) - g.Sum(e => e.Credit) })
            .ToDictionaryAsync(x => x.Key, x => x.Net);
        var byTag = await dst.Accounts.AsNoTracking().Where(a => a.SystemTag != null).ToDictionaryAsync(a => a.SystemTag!, a => a.Id);
        var byName = await dst.Accounts.AsNoTracking().ToDictionaryAsync(a => a.NameNorm, a => a.Id);

        var nets = new Dictionary<long, decimal>();
        decimal profitAndLoss = -closingStock;
        foreach (var a in await src.Accounts.AsNoTracking().Include(a => a.AccountGroup).ToListAsync())
        {
            var net = closing.GetValueOrDefault(a.Id);
            if (net == 0m || a.SystemTag == SystemTags.OpeningBalances) continue;
            if (a.SystemTag == SystemTags.OpeningStock || a.AccountGroup?.Nature is AccountNature.Income or AccountNature.Expense)
            {
                profitAndLoss += net;
                continue;
            }
            var id = a.SystemTag is { } tag && byTag.TryGetValue(tag, out var t) ? t : byName.GetValueOrDefault(a.NameNorm);
            if (id == 0) { log($"  {a.Name}: not in the new book - its balance is not carried."); continue; }
            nets[id] = nets.GetValueOrDefault(id) + net;
        }
        var pl = byTag[SystemTags.ProfitLoss];
        nets[pl] = nets.GetValueOrDefault(pl) + profitAndLoss;

        return nets.Where(n => MoneyMath.Round2(n.Value) != 0m)
            .Select(n => new JournalLineDto
            {
                AccountId = n.Key,
                Debit = n.Value > 0m ? MoneyMath.Round2(n.Value) : 0m,
                Credit = n.Value < 0m ? MoneyMath.Round2(-n.Value) : 0m,
                Remark = "Brought forward",
            }).ToList();
    }

    /// <summary>The company's own details always; with <paramref name="all"/> also the other settings, each form's due days,
    /// the user's charge heads the new book lacks (on its ledgers of the same names) and each form's default charges
    /// (matched by charge code).</summary>
    private static async Task CopySettingsAsync(BrineZoDbContext src, BrineZoDbContext dst, int nextStartYear, bool all, Action<string> log)
    {
        var mine = await dst.Settings.ToDictionaryAsync(s => s.Key);
        foreach (var s in await src.Settings.AsNoTracking().Where(s => !s.Key.StartsWith("patch.") && (all || s.Key.StartsWith("company."))).ToListAsync())
        {
            // The new book begins on its own 1 April, not on the closed year's.
            var value = s.Key == Domain.Entities.SettingKeys.CompanyStartDate ? $"{nextStartYear}-04-01" : s.Value;
            if (mine.TryGetValue(s.Key, out var row)) row.Value = value;
            else dst.Settings.Add(new Domain.Entities.Setting { Key = s.Key, Value = value });
        }
        if (!all)
        {
            await dst.SaveChangesAsync();
            log("Company details carried forward.");
            return;
        }
        var forms = await dst.FormSettings.ToDictionaryAsync(f => f.DocTypeCode);
        foreach (var f in await src.FormSettings.AsNoTracking().ToListAsync())
        {
            if (forms.TryGetValue(f.DocTypeCode, out var row)) row.DueDays = f.DueDays;
            else dst.FormSettings.Add(new Domain.Entities.FormSetting { DocTypeCode = f.DocTypeCode, DueDays = f.DueDays });
        }
        var srcHeads = await src.ChargeTypes.AsNoTracking().Include(c => c.ExpenseAccount).Include(c => c.IncomeAccount).ToListAsync();
        var codes = srcHeads.ToDictionary(c => c.Id, c => c.Code);
        var heads = await dst.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Code, c => c.Id);
        var ledgers = await dst.Accounts.AsNoTracking().ToDictionaryAsync(a => a.NameNorm, a => a.Id);
        foreach (var c in srcHeads.Where(c => !heads.ContainsKey(c.Code)))
            if (ledgers.TryGetValue(c.ExpenseAccount!.NameNorm, out var exp) && ledgers.TryGetValue(c.IncomeAccount!.NameNorm, out var inc))
                dst.ChargeTypes.Add(new Domain.Entities.ChargeType { Code = c.Code, Name = c.Name, CalcBasis = c.CalcBasis, DefaultRate = c.DefaultRate,
                    SortOrder = c.SortOrder, IsActive = c.IsActive, ExpenseAccountId = exp, IncomeAccountId = inc });
        await dst.SaveChangesAsync();
        heads = await dst.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Code, c => c.Id);
        var defaults = await src.FormChargeDefaults.AsNoTracking().ToListAsync();
        dst.FormChargeDefaults.RemoveRange(dst.FormChargeDefaults);
        foreach (var d in defaults)
            if (codes.TryGetValue(d.ChargeTypeId, out var code) && heads.TryGetValue(code, out var head))
                dst.FormChargeDefaults.Add(new Domain.Entities.FormChargeDefault
                    { DocTypeCode = d.DocTypeCode, ChargeTypeId = head, Rate = d.Rate, CalcBasis = d.CalcBasis, SortOrder = d.SortOrder });
        await dst.SaveChangesAsync();
        log("Settings, due days and form charges carried forward.");
    }
}
