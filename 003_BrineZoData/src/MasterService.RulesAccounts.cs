using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Domain;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BrineZo.Data;

/// <summary>Item/Party/Godown masters with full CRUD, backed by the database.</summary>
public partial class MasterService
{
    /// <summary>
    /// Rules are matched to existing rows by (ChargeTypeId, Side). Unmatched existing rows are
    /// deleted and new pairs are inserted.
    /// </summary>
    public async Task SaveItemRulesAsync(long itemId, IEnumerable<ItemChargeRule> rules)
    {
        // A non-positive item id is ignored without error.
        if (itemId <= 0) return;
        using var db = await _factory.CreateDbContextAsync();
        var wanted = rules.ToList();
        var mine = await db.ItemChargeRules.Where(r => r.ItemId == itemId).ToListAsync();
        foreach (var e in mine.Where(e => !wanted.Any(w => w.ChargeTypeId == e.ChargeTypeId && w.Side == e.Side)))
            db.ItemChargeRules.Remove(e);
        foreach (var w in wanted)
        {
            var row = mine.FirstOrDefault(e => e.ChargeTypeId == w.ChargeTypeId && e.Side == w.Side);
            if (row is null) { row = new ItemChargeRule { ItemId = itemId, ChargeTypeId = w.ChargeTypeId, Side = w.Side }; db.ItemChargeRules.Add(row); }
            row.Enabled = w.Enabled; row.Mode = w.Mode; row.Pct = w.Pct; row.Upto = w.Upto;
            row.PerQtl = w.PerQtl; row.PerUnit = w.PerUnit; row.PerQty = w.PerQty; row.Fixed = w.Fixed;
        }
        // Saving before mirroring matters because the mirror re-queries the rules table and must
        // see this write.
        await db.SaveChangesAsync();
        await MirrorRulesToItemAsync(db, itemId);
    }

    /// <summary>Flat Item market-fee/HRDF/labour fields mirrored from the purchase-side rules (Purchase before Both), kept as a
    /// fallback for cross-module readers that only look at the item row (WF-TC).</summary>
    private static async Task MirrorRulesToItemAsync(BrineZoDbContext db, long itemId)
    {
        // A failure here is swallowed. The rules are already saved, and only the flat item fields
        // are left stale.
        try
        {
            var item = await db.Items.FirstOrDefaultAsync(i => i.Id == itemId);
            if (item is null) return;
            // Only these three charge codes are mirrored onto the item row.
            var codes = await db.ChargeTypes.Where(c => c.Code == "MARKET_FEE" || c.Code == "HRDF" || c.Code == "LABOUR")
                .ToDictionaryAsync(c => c.Id, c => c.Code);
            var mine = await db.ItemChargeRules.Where(r => r.ItemId == itemId && r.Side != ChargeSide.Sale).OrderByDescending(r => r.Side).ToListAsync();
            // A rule whose charge type is not one of the three codes, or a code with no rule,
            // yields null. The item fields then become false or 0.
            ItemChargeRule? RuleFor(string code) => mine.FirstOrDefault(r => codes.TryGetValue(r.ChargeTypeId, out var c) && c == code);
            var fee = RuleFor("MARKET_FEE");
            item.MarketFeeEnabled = fee?.Enabled ?? false;    item.MarketFeeRate = fee?.Pct ?? 0; item.MarketFeeUpto = fee?.Upto ?? 0; item.MarketFeeElsePerQtl = fee?.PerQtl ?? 0;
            var h = RuleFor("HRDF");
            item.HrdfEnabled = h?.Enabled ?? false;           item.HrdfRate = h?.Pct ?? 0;        item.HrdfUpto = h?.Upto ?? 0;        item.HrdfElsePerQtl = h?.PerQtl ?? 0;
            var l = RuleFor("LABOUR");
            item.LabourEnabled = l?.Enabled ?? false;         item.LabourPerBag = l?.PerUnit ?? 0; item.LabourPerQty = l?.PerQty ?? 0; item.LabourFixed = l?.Fixed ?? 0;
            await db.SaveChangesAsync();
        }
        catch { /* mirror only — the rules table is the source of truth */ }
    }

    /// <summary>Per-item charge rules for the voucher pipeline (WF-TC) — purchase side for sale
    /// vouchers (pass-through charges), seller side for purchases.</summary>
    public async Task<Dictionary<long, Dictionary<long, BrineZo.Domain.Engines.ChargeRule>>> GetChargeRulesAsync(bool purchaseSide)
    {
        using var db = await _factory.CreateDbContextAsync();
        // Only enabled rules are read. An item with no enabled rule is absent from the result
        // rather than mapped to an empty set.
        var all = await db.ItemChargeRules.AsNoTracking().Where(r => r.Enabled).ToListAsync();
        return all.GroupBy(r => r.ItemId)
                  .ToDictionary(g => g.Key, g => BrineZo.Domain.Engines.ChargeRuleSet.For(g, purchaseSide));
    }

    /// <summary>Closing stock value = sum of every signed opening-stock move (P&L closing valuation).</summary>
    public async Task<decimal> GetOpeningStockValueAsync()
    {
        using var db = await _factory.CreateDbContextAsync();
        return await db.StockMoves.AsNoTracking().Where(m => m.IsOpening).SumAsync(m => m.Amount);
    }

    /// <summary>Writes today's market rate onto an item.</summary>
    public async Task SetMarketRateAsync(long itemId, decimal rate)
    {
        using var db = await _factory.CreateDbContextAsync();
        var item = await db.Items.SingleOrDefaultAsync(i => i.Id == itemId);
        if (item is null) return;
        item.MarketRate = rate;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The balance at the start of <paramref name="date"/>: every earlier day counts, the day
    /// itself does not (GetBalanceOnDateAsync counts only entries strictly before its date).
    /// </summary>
    public async Task<decimal> GetAccountBalanceBeforeAsync(long accountId, DateOnly date)
        => await GetBalanceOnDateAsync(accountId, date);

    // ---------- Accounts (chart of accounts) ----------
    public async Task<Account> SaveAccountAsync(string name, long groupId)
    {
        using var db = await _factory.CreateDbContextAsync();
        // The name is trimmed before storing, and new accounts always get Kind GENERAL.
        var a = new Account { Name = name.Trim(), Kind = "GENERAL", AccountGroupId = groupId };
        db.Accounts.Add(a);
        await db.SaveChangesAsync();
        return a;
    }

    public async Task<Account> UpdateAccountAsync(long id, string name, long groupId)
    {
        using var db = await _factory.CreateDbContextAsync();
        var a = await db.Accounts.Include(x => x.AccountGroup).SingleAsync(x => x.Id == id);
        a.Name = name.Trim();
        // A groupId of 0 leaves the group unchanged. Accounts with a SystemTag never change group
        // here.
        if (groupId != 0 && a.SystemTag == null) a.AccountGroupId = groupId; // system accounts keep their scalar group
        await db.SaveChangesAsync();
        // The account is re-read untracked so the returned account carries the saved AccountGroup.
        return await db.Accounts.Include(x => x.AccountGroup).AsNoTracking().SingleAsync(x => x.Id == id);
    }

    /// <summary>The party a personal account represents, if any (party-ness = a Party row, WF-PA).</summary>
    public async Task<Party?> GetPartyByAccountAsync(long accountId)
    {
        using var db = await _factory.CreateDbContextAsync();
        return await db.Parties.Include(p => p.Account).ThenInclude(a => a.AccountGroup).AsNoTracking()
                        .SingleOrDefaultAsync(p => p.AccountId == accountId);
    }

    /// <summary>Every id used anywhere downstream — a referenced master cannot be deleted.</summary>
    public async Task<HashSet<long>> GetUsedPartyIdsAsync()
    {
        using var db = await _factory.CreateDbContextAsync();
        var used = new HashSet<long>();
        // A party counts as used if any document, entry, document line or stock move refers to it
        // directly.
        used.UnionWith(await db.Documents.Where(d => d.PartyId != null).Select(d => d.PartyId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.LedgerEntries.Where(e => e.PartyId != null).Select(e => e.PartyId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.DocumentLines.Where(l => l.FarmerPartyId != null).Select(l => l.FarmerPartyId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.DocumentLines.Where(l => l.BuyerPartyId != null).Select(l => l.BuyerPartyId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.StockMoves.Where(m => m.CounterpartyId != null).Select(m => m.CounterpartyId!.Value).Distinct().ToListAsync());
        // Accounts in use elsewhere (entries, voucher legs) whose party record points at them.
        var usedAccounts = new HashSet<long>();
        usedAccounts.UnionWith(await db.LedgerEntries.Select(e => e.AccountId).Distinct().ToListAsync());
        usedAccounts.UnionWith(await db.JournalLines.Select(j => j.AccountId).Distinct().ToListAsync());
        usedAccounts.UnionWith(await db.DocumentCharges.Select(c => c.AccountId).Distinct().ToListAsync());
        usedAccounts.UnionWith(await db.DocumentTaxes.Select(t => t.AccountId).Distinct().ToListAsync());
        // A party also counts as used if its account appears in ledger entries, journal lines,
        // charges or taxes.
        if (usedAccounts.Count > 0)
            used.UnionWith(await db.Parties.Where(p => usedAccounts.Contains(p.AccountId)).Select(p => p.Id).ToListAsync());
        return used;
    }
}
