using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Enums;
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
        using var db = await avw.CreateDbContextAsync();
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

    /// <summary>Flat Item market-fee/HRDF/labour fields mirrored from the purchase-side rules, kept as a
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
            var mine = await db.ItemChargeRules.Where(r => r.ItemId == itemId && r.Side == ChargeSide.Purchase).ToListAsync();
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
        using var db = await avw.CreateDbContextAsync();
        // Only enabled rules are read. An item with no enabled rule is absent from the result
        // rather than mapped to an empty set.
        var all = await db.ItemChargeRules.AsNoTracking().Where(r => r.Enabled).ToListAsync();
        return all.GroupBy(r => r.ItemId)
                  .ToDictionary(g => g.Key, g => BrineZo.Domain.Engines.ChargeRuleSet.For(g, purchaseSide));
    }

    /// <summary>Closing stock value = sum of every signed opening-stock move (P&L closing valuation).</summary>
    public async Task<decimal> GetOpeningStockValueAsync()
    {
        using var db = await avw.CreateDbContextAsync();
        return await db.StockMoves.AsNoTracking().Where(m => m.IsOpening).SumAsync(m => m.Amount);
    }

    /// <summary>Writes today's market rate onto an item.</summary>
    public async Task SetMarketRateAsync(long itemId, decimal rate)
    {
        using var db = await avw.CreateDbContextAsync();
        var item = await db.Items.SingleOrDefaultAsync(i => i.Id == itemId);
        if (item is null) return;
        item.MarketRate = rate;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Delegates with the day before the given date. The Upto overload counts only entries strictly
    /// before the date it receives.
    /// </summary>
    public async Task<decimal> GetAccountBalanceBeforeAsync(long accountId, DateOnly date)
        => await GetAccountBalanceUptoAsync(accountId, date.AddDays(-1));

    public Task<decimal> GetAccountBalanceUptoAsync(long accountId, DateOnly date)
        => GetAccountBalanceUptoAsync(accountId, date, null);

    public async Task<decimal> GetAccountBalanceUptoAsync(long accountId, DateOnly date, long? excludeDocumentId)
    {
        using var db = await avw.CreateDbContextAsync();
        // SingleAsync throws if the account does not exist. The opening balance is the starting
        // point.
        decimal bal = (await db.Accounts.AsNoTracking().SingleAsync(a => a.Id == accountId)).OpeningBalance;
        var le = db.LedgerEntries.AsNoTracking().Where(e => e.AccountId == accountId && e.EntryDate < date);
        // Excluding a document lets a voucher being edited be left out of its own "balance before"
        // figure.
        if (excludeDocumentId is { } ex) le = le.Where(e => e.DocumentId != ex);
        // The nullable cast makes an account with no entries before the date sum to null, which
        // becomes 0 instead of failing on an empty set.
        bal += await le.SumAsync(e => (decimal?)(e.Side == EntrySide.Debit ? e.Amount : -e.Amount)) ?? 0;
        // Stock moves to a Farmer or Buyer are loaded so they can be credited to the party's
        // account. The party-to-account mapping happens in memory below.
        var moves = await db.StockMoves.AsNoTracking()
            .Where(m => (m.ToType == "Farmer" || m.ToType == "Buyer") && m.CounterpartyId != null && m.MoveDate < date
                        && (excludeDocumentId == null || m.DocumentId != excludeDocumentId))
            .Select(m => new { m.CounterpartyId, m.Amount }).ToListAsync();
        // Counterparties reported by SecondaryPartyIdsAsync are left out of the farmer set, so
        // their moves never reduce this balance.
        var secondary = await SecondaryPartyIdsAsync(db, moves.Select(m => m.CounterpartyId!.Value).Distinct());
        var farmerIds = moves.Select(m => m.CounterpartyId!.Value).Where(id => !secondary.Contains(id)).Distinct().ToList();
        if (farmerIds.Count > 0)
        {
            var map = await db.Parties.AsNoTracking().Where(p => farmerIds.Contains(p.Id))
                .Select(p => new { p.Id, p.AccountId }).ToDictionaryAsync(p => p.Id, p => p.AccountId);
            // Each matching move is a credit and lowers the Dr-positive balance. For example,
            // moves of 1200 and 300 to this account's party subtract 1500.
            bal -= moves.Where(m => map.TryGetValue(m.CounterpartyId!.Value, out var acId) && acId == accountId).Sum(m => m.Amount);
        }
        var settle = await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && !c.Document.IsDeleted && c.Document.DocumentDate < date
                        && (c.ToPartyAccountId == accountId || c.FromPartyAccountId == accountId)
                        && (excludeDocumentId == null || c.DocumentId != excludeDocumentId))
            .Select(c => new { ToId = c.ToPartyAccountId, FromId = c.FromPartyAccountId, c.Amount }).ToListAsync();
        var stax = await db.DocumentTaxes.AsNoTracking()
            .Where(t => !t.Document.IsDeleted && t.Document.DocumentDate < date
                        && (t.ToAccountId == accountId || t.FromAccountId == accountId)
                        && (excludeDocumentId == null || t.DocumentId != excludeDocumentId))
            .Select(t => new { ToId = t.ToAccountId, FromId = t.FromAccountId, t.Amount }).ToListAsync();
        // For party-effect charges and document taxes, the To side counts as a debit (+) and the
        // From side as a credit (−). A row with both sides on this account nets to 0.
        bal += settle.Sum(c => c.ToId == accountId ? c.Amount : -c.Amount) + stax.Sum(t => t.ToId == accountId ? t.Amount : -t.Amount);
        // This Kind filter is repeated in the other balance, snapshot and entries-in-period
        // queries. Keep all copies identical or the figures will disagree.
        var vouchers = await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate < date && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27))
                        && (excludeDocumentId == null || d.Id != excludeDocumentId)).ToListAsync();
        // Voucher impact is computed in memory by CashImpact, so the whole filtered voucher set is
        // loaded here.
        foreach (var d in vouchers) bal += BrineZo.Domain.Engines.CashImpact.SignedFor(d, accountId);
        return bal;
    }

    public async Task<Dictionary<long, decimal>> GetAccountBalancesUptoAsync(IReadOnlyCollection<long> accountIds, DateOnly date, long? excludeDocumentId = null)
    {
        using var db = await avw.CreateDbContextAsync();
        var ids = accountIds;
        var result = new Dictionary<long, decimal>();
        // Adds to any existing total, so an id picks up ledger, voucher and charge amounts even if
        // it has no opening row.
        void add(long id, decimal v) => result[id] = result.GetValueOrDefault(id) + v;

        foreach (var a in await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id))
                                 .Select(a => new { a.Id, a.OpeningBalance }).ToListAsync())
            add(a.Id, a.OpeningBalance);

        // Same strict "before date" rule and document exclusion as the single-account overload.
        var le = db.LedgerEntries.AsNoTracking().Where(e => ids.Contains(e.AccountId) && e.EntryDate < date);
        if (excludeDocumentId is { } ex) le = le.Where(e => e.DocumentId != ex);
        foreach (var row in await le.GroupBy(e => e.AccountId)
                                 .Select(g => new {
                                     Id = g.Key,
                                     Sum = g.Sum(e => (decimal?)(e.Side == EntrySide.Debit ? e.Amount : -e.Amount))
                                 }).ToListAsync())
            add(row.Id, row.Sum ?? 0);

        var vouchers = await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate < date && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27))
                        && (excludeDocumentId == null || d.Id != excludeDocumentId)).ToListAsync();
        // Only ids actually referenced by some voucher leg, charge, tax or gain/loss account get
        // CashImpact applied. The others skip the per-voucher loop.
        var hit = vouchers.SelectMany(d => d.Exchanges.Select(x => (long?)x.AccountId)
                        .Concat(d.Charges.Select(c => (long?)c.AccountId))
                        .Concat(d.Charges.Where(c => c.EffectOn == ChargeEffectOn.Party)
                                .SelectMany(c => new[] { c.ToPartyAccountId, c.FromPartyAccountId }))
                        .Concat(d.DocumentTaxes.SelectMany(t => new[] { t.ToAccountId, t.FromAccountId }))
                        .Concat(new[] { d.GainAccountId, d.LossAccountId }))
                    .Where(x => x != null && ids.Contains(x.Value)).Select(x => x!.Value)
                .ToHashSet();
        // Every loaded voucher is evaluated for each hit id, so the cost is ids × vouchers.
        foreach (var id in hit)
            foreach (var d in vouchers) add(id, CashImpact.SignedFor(d, id));

        foreach (var row in await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && !c.Document.IsDeleted && c.Document.DocumentDate < date
                        && ((c.ToPartyAccountId != null && ids.Contains(c.ToPartyAccountId.Value))
                            || (c.FromPartyAccountId != null && ids.Contains(c.FromPartyAccountId.Value)))
                        && (excludeDocumentId == null || c.DocumentId != excludeDocumentId))
            .Select(c => new { ToId = c.ToPartyAccountId, FromId = c.FromPartyAccountId, c.Amount }).ToListAsync())
        {
            // The To and From checks are independent, so both sides apply when both accounts are
            // in the requested set.
            if (row.ToId is { } t && ids.Contains(t)) add(t, row.Amount);
            if (row.FromId is { } f && ids.Contains(f)) add(f, -row.Amount);
        }
        foreach (var row in await db.DocumentTaxes.AsNoTracking()
            .Where(t => !t.Document.IsDeleted && t.Document.DocumentDate < date
                        && ((t.ToAccountId != null && ids.Contains(t.ToAccountId.Value))
                            || (t.FromAccountId != null && ids.Contains(t.FromAccountId.Value)))
                        && (excludeDocumentId == null || t.DocumentId != excludeDocumentId))
            .Select(t => new { ToId = t.ToAccountId, FromId = t.FromAccountId, t.Amount }).ToListAsync())
        {
            if (row.ToId is { } t && ids.Contains(t)) add(t, row.Amount);
            if (row.FromId is { } f && ids.Contains(f)) add(f, -row.Amount);
        }
        return result;
    }

    /// <summary>Accounts that actually have entries in a period.</summary>
    public async Task<List<(long Id, string Name)>> GetAccountsWithEntriesAsync(DateOnly from, DateOnly to, bool skipSquaredOffSuspense = false)
    {
        using var db = await avw.CreateDbContextAsync();
        var ids = new HashSet<long>();
        ids.UnionWith(await db.LedgerEntries.AsNoTracking().Where(e => e.EntryDate >= from && e.EntryDate <= to).Select(e => e.AccountId).Distinct().ToListAsync());
        // Ids of live documents in the period. Journal lines, charges and taxes are reached
        // through these.
        var exIds = await db.Documents.AsNoTracking().Where(d => d.DocumentDate >= from && d.DocumentDate <= to && !d.IsDeleted).Select(d => d.Id).ToListAsync();
        ids.UnionWith(await db.JournalLines.AsNoTracking().Where(l => exIds.Contains(l.DocumentId)).Select(l => l.AccountId).Distinct().ToListAsync());
        ids.UnionWith(await db.DocumentCharges.AsNoTracking().Where(c => exIds.Contains(c.DocumentId)).Select(c => c.AccountId).Distinct().ToListAsync());
        ids.UnionWith(await db.DocumentTaxes.AsNoTracking().Where(t => exIds.Contains(t.DocumentId)).SelectMany(t => new long?[] { t.ToAccountId, t.FromAccountId }).Where(x => x != null).Select(x => x!.Value).Distinct().ToListAsync());
        ids.UnionWith(await db.DocumentCharges.AsNoTracking().Where(c => exIds.Contains(c.DocumentId) && c.EffectOn == ChargeEffectOn.Party && c.ToPartyAccountId != null).Select(c => c.ToPartyAccountId!.Value).Distinct().ToListAsync());
        ids.UnionWith(await db.Documents.AsNoTracking().Where(d => exIds.Contains(d.Id) && (d.GainAccountId != null || d.LossAccountId != null))
            .SelectMany(d => new long?[] { d.GainAccountId, d.LossAccountId }).Where(x => x != null).Select(x => x!.Value).Distinct().ToListAsync());
        // Accounts linked by party-effect charges in the period. Parties whose account name equals
        // one of them are also counted as having entries.
        var settleLinkIds = (await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && exIds.Contains(c.DocumentId))
            .Select(c => new { t = c.ToPartyAccountId, f = c.FromPartyAccountId }).ToListAsync())
            .SelectMany(x => new long?[] { x.t, x.f }).Where(x => x != null).Select(x => x!.Value).Distinct().ToList();
        if (settleLinkIds.Count > 0)
        {
            var centre = await db.Accounts.AsNoTracking().Where(a => settleLinkIds.Contains(a.Id)).Select(a => a.Name).ToHashSetAsync();
            ids.UnionWith(await db.Parties.AsNoTracking().Where(p => centre.Contains(p.Account.Name)).Select(p => p.AccountId).ToListAsync());
        }
        ids.UnionWith(await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate >= from && d.DocumentDate <= to && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27)))
            .SelectMany(d => d.Exchanges.Select(x => x.AccountId).Concat(d.Charges.Select(c => c.AccountId)
                               .Concat(d.Charges.Where(c => c.EffectOn == ChargeEffectOn.Party)
                                       .SelectMany(c => new[] { c.ToPartyAccountId, c.FromPartyAccountId })
                                       .Where(x => x > 0).Select(x => x!.Value))
                               .Concat(d.DocumentTaxes.SelectMany(t => new[] { t.ToAccountId, t.FromAccountId }).Where(x => x > 0).Select(x => x!.Value))))
            .Distinct().ToListAsync());

        // If any company-owned account is present, every account with no owner company is added as
        // well.
        var owned = await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id) && a.OwnerCompanyId != null).Select(a => a.Id).ToListAsync();
        if (owned.Count > 0) ids.UnionWith(await db.Accounts.AsNoTracking().Where(a => a.OwnerCompanyId == null).Select(a => a.Id).ToListAsync());
        var partAccIds = await db.Parties.AsNoTracking().Select(p => p.AccountId).Distinct().ToListAsync();
        var suspenseFing = await db.SystemState.AsNoTracking().Where(s => s.Key.StartsWith("account:suspense_")).Select(s => s.Value).ToListAsync();
        // SystemState values that are not numeric are skipped rather than failing.
        var suspenseIds = suspenseFing.Select(s => long.TryParse(s, out var v) ? v : (long?)null).Where(v => v != null).Select(v => v!.Value).ToHashSet();
        var formGrp = await db.AccountGroups.AsNoTracking()
            .Where(g => g.Name.ToUpper().Contains("SETTLE") || g.Code.StartsWith("FC")).Select(g => g.Id).ToListAsync();
        // The result excludes party accounts, suspense accounts listed in SystemState, and
        // accounts in settlement groups (name containing SETTLE or code starting FC). When asked,
        // it also excludes suspense companions. Names are sorted in memory.
        return (await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id) && !partAccIds.Contains(a.Id) && !suspenseIds.Contains(a.Id)
                           && !(a.AccountGroupId != null && formGrp.Contains(a.AccountGroupId.Value))
                           && (!skipSquaredOffSuspense || a.SystemTag == null || !a.SystemTag.StartsWith("SuspenseCompanion:")))
            .Select(a => new { a.Id, a.Name }).ToListAsync()).OrderBy(a => a.Name).Select(a => (a.Id, a.Name)).ToList();
    }

    public async Task<LedgerSnapshot?> GetLedgerSnapshotAsync(long accountId, DateOnly date, long? excludeDocumentId = null, int rowCount = 5)
    {
        using var db = await avw.CreateDbContextAsync();
        var acc = await db.Accounts.AsNoTracking().Include(a => a.AccountGroup)
                          .FirstOrDefaultAsync(a => a.Id == accountId);
        if (acc is null) return null;

        var lines = new List<(DateOnly D, string Narr, decimal Dr, decimal Cr, string Src, long? RowId)>();
        var le = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < date && (excludeDocumentId == null || e.DocumentId != excludeDocumentId))
            .Select(e => new { e.EntryDate, e.DocumentId, e.Side, e.Amount, e.Narration }).ToListAsync();
        var docs = le.Select(e => e.DocumentId).Distinct().ToList();
        var voucherNo = await db.Documents.AsNoTracking().Where(d => docs.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.VoucherNo);
        // Narration falls back to the voucher number. A document not found yields the default id 0
        // in the text.
        lines.AddRange(le.Select(e => (e.EntryDate, !string.IsNullOrWhiteSpace(e.Narration) ? e.Narration! : $"Voucher No.{voucherNo.GetValueOrDefault(e.DocumentId)}",
            e.Side == BrineZo.Domain.Enums.EntrySide.Debit ? e.Amount : 0m, e.Side != BrineZo.Domain.Enums.EntrySide.Debit ? e.Amount : 0m, "LED", (long?)e.DocumentId)));

        var moves = await db.StockMoves.AsNoTracking()
            .Where(m => (m.ToType == "Farmer" || m.ToType == "Buyer") && m.CounterpartyId != null && m.MoveDate < date && (excludeDocumentId == null || m.DocumentId != excludeDocumentId))
            .Select(m => new { m.MoveDate, m.DocumentId, m.CounterpartyId, m.Qty, m.Unit, m.Amount, m.Narration, m.EntryByName, m.RecordedAt }).ToListAsync();
        var secondary = await SecondaryPartyIdsAsync(db, moves.Select(m => m.CounterpartyId!.Value).Distinct());
        var farmerIds = moves.Select(m => m.CounterpartyId!.Value).Where(id => !secondary.Contains(id)).Distinct().ToList();
        var mapped = await db.Parties.AsNoTracking().Where(p => farmerIds.Contains(p.Id)).Select(p => new { p.Id, p.AccountId }).ToDictionaryAsync(p => p.Id, p => p.AccountId);
        foreach (var m in moves)
        {
            var narr = m.Narration ?? $"{m.EntryByName}: {m.Qty:0.000}{(string.IsNullOrWhiteSpace(m.Unit) ? "" : " " + m.Unit)} @ {m.Amount:0.00}";
            // Moves enter the snapshot only as credits, and only for the party whose account is
            // this one.
            if (mapped.TryGetValue(m.CounterpartyId!.Value, out var acId) && acId == accountId) lines.Add((m.MoveDate, narr, 0m, m.Amount, "MOV", null));
        }
        var vdocs = await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate < date && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27))
                        && (excludeDocumentId == null || d.Id != excludeDocumentId)).ToListAsync();
        foreach (var d in vdocs)
        {
            var ex = d.Exchanges.FirstOrDefault(x => x.AccountId == accountId);
            // A non-zero Entry on this account's exchange leg takes precedence over CashImpact.
            // Positive means debit, negative means credit.
            var sign = ex != null && ex.Entry != 0 ? ex.Entry : CashImpact.SignedFor(d, accountId);
            if (sign != 0) lines.Add((d.DocumentDate, $"Voucher No.{d.VoucherNo}", sign > 0 ? sign : 0m, sign < 0 ? -sign : 0m, "LED", d.Id));
        }
        foreach (var c in await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && c.Document.DocumentDate < date
                        && (c.ToPartyAccountId == accountId || c.FromPartyAccountId == accountId)
                        && (excludeDocumentId == null || c.DocumentId != excludeDocumentId))
            .Select(c => new { c.Document.DocumentDate, c.Document.VoucherNo, c.DocumentId, c.ToPartyAccountId, c.FromPartyAccountId, c.Amount }).ToListAsync())
        {
            if (c.ToPartyAccountId == accountId) lines.Add((c.DocumentDate, $"Voucher No.{c.VoucherNo}", c.Amount, 0m, "LED", c.DocumentId));
            if (c.FromPartyAccountId == accountId) lines.Add((c.DocumentDate, $"Voucher No.{c.VoucherNo}", 0m, c.Amount, "LED", c.DocumentId));
        }
        foreach (var t in await db.DocumentTaxes.AsNoTracking()
            .Where(t => t.Document.DocumentDate < date
                        && (t.ToAccountId == accountId || t.FromAccountId == accountId)
                        && (excludeDocumentId == null || t.DocumentId != excludeDocumentId))
            .Select(t => new { t.Document.DocumentDate, t.Document.VoucherNo, t.DocumentId, t.ToAccountId, t.FromAccountId, t.Amount }).ToListAsync())
        {
            if (t.ToAccountId == accountId) lines.Add((t.DocumentDate, $"Voucher No.{t.VoucherNo}", t.Amount, 0m, "LED", t.DocumentId));
            if (t.FromAccountId == accountId) lines.Add((t.DocumentDate, $"Voucher No.{t.VoucherNo}", 0m, t.Amount, "LED", t.DocumentId));
        }

        // List.Sort is not stable, so lines sharing a date may come out in any relative order.
        lines.Sort((a, b) => a.D.CompareTo(b.D));

        // bal stays at the opening balance. The running balance on each row is opening plus the
        // cumulative Dr − Cr.
        decimal bal = acc.OpeningBalance, shown = 0m, deal = 0m;
        var rows = new List<TransactionRow>();
        foreach (var l in lines)
        {
            deal += l.Dr - l.Cr;
            shown += l.Dr - l.Cr;
            rows.Add(new TransactionRow(l.D, l.Narr, l.Dr, l.Cr, acc.Name, acc.Name, bal + shown, AccountNames.AccountGroup(acc), l.Src, l.RowId));
        }
        // Only the last rowCount rows are returned. For example, 12 rows with rowCount 5 skips 7.
        // The closing balance still covers every line.
        return new LedgerSnapshot(rows.Skip(Math.Max(0, rows.Count - rowCount)).ToList(), bal, bal + shown, acc.OpeningBalance, deal, date);
    }

    public async Task<decimal> GetItemStockBalanceAsync(long itemId)
    {
        using var db = await avw.CreateDbContextAsync();
        return await ItemStockBalance.Compute(db, itemId);
    }

    /// <summary>Whole-account ledger balance, Dr positive / Cr negative.</summary>
    public async Task<decimal> GetAccountBalanceAsync(long accountId)
    {
        using var db = await avw.CreateDbContextAsync();
        decimal bal = (await db.Accounts.AsNoTracking().SingleAsync(a => a.Id == accountId)).OpeningBalance;
        // This counts ledger entries only. Vouchers, stock moves, charges and taxes are not
        // included, unlike the dated balance methods.
        bal += await db.LedgerEntries.AsNoTracking().Where(e => e.AccountId == accountId)
            .SumAsync(e => (decimal?)(e.Side == EntrySide.Debit ? e.Amount : -e.Amount)) ?? 0;
        return bal;
    }

    public async Task<List<ItemBatch>> GetItemBatchesAsync(long itemId)
    {
        using var db = await avw.CreateDbContextAsync();
        var moves = await db.StockMoves.AsNoTracking().Where(m => m.ItemId == itemId).ToListAsync();
        return StockBalanceEngine.Evaluate(moves).ToList();
    }

    // ---------- Accounts (chart of accounts) ----------
    public async Task<Account> SaveAccountAsync(string name, long groupId)
    {
        using var db = await avw.CreateDbContextAsync();
        // The name is trimmed before storing, and new accounts always get Kind GENERAL.
        var a = new Account { Name = name.Trim(), Kind = "GENERAL", AccountGroupId = groupId };
        db.Accounts.Add(a);
        await db.SaveChangesAsync();
        return a;
    }

    public async Task<Account> UpdateAccountAsync(long id, string name, long groupId)
    {
        using var db = await avw.CreateDbContextAsync();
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
        using var db = await avw.CreateDbContextAsync();
        return await db.Parties.Include(p => p.Account).ThenInclude(a => a.AccountGroup).AsNoTracking()
                        .SingleOrDefaultAsync(p => p.AccountId == accountId);
    }

    /// <summary>Every id used anywhere downstream — a referenced master cannot be deleted.</summary>
    public async Task<HashSet<long>> GetUsedPartyIdsAsync()
    {
        using var db = await avw.CreateDbContextAsync();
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
