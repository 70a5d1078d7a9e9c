// Kept out of the build (see README "kept out"): these members of MasterService.RulesAccounts.cs are written against
// another schema (LedgerEntry.Side/Amount/Narration, Account.OpeningBalance, Document.DocumentDate/Kind/
// Exchanges/VoucherNo/IsDeleted, DocumentCharge.EffectOn, CashImpact, StockBalanceEngine, ItemStockBalance,
// SystemState, OwnerCompanyId). Their callers use the working copies: GetBalanceOnDateAsync (.Balance),
// GetAccountBalancesAsync (.AccountBalances), GetTradeAccountNamesAsync (.TradeAccountNames), GetLedgerSnapshotAsync (.LedgerSnapshot),
// GetStockOnHandAsync and GetBatchesAsync (.Stock), CalculateBalanceAsync (.Balance).
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Enums;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BrineZo.Data;


public partial class MasterService
{
    /// <summary>
    /// Convenience overload that passes a null exclusion, so every document dated before the
    /// cut-off counts toward the balance.
    /// </summary>
    public Task<decimal> GetAccountBalanceUptoAsync(long accountId, DateOnly date)
        => GetAccountBalanceUptoAsync(accountId, date, null);

    /// <summary>
    /// Builds the balance as it stood before the given date, with debits positive and credits
    /// negative. It starts from the opening balance and adds ledger entries, subtracts stock moves
    /// to parties, and adds party charges, taxes and each voucher's CashImpact result, all dated
    /// strictly before date. Example: opening 100, a ledger debit of 50 and a credit of 20 give
    /// 130; a 30 move to a farmer whose party account is this one leaves 100.
    /// </summary>
    public async Task<decimal> GetAccountBalanceUptoAsync(long accountId, DateOnly date, long? excludeDocumentId)
    {
        // Each call opens its own context, which is disposed when the method returns.
        using var db = await avw.CreateDbContextAsync();
        // SingleAsync throws when no account has this id, so callers must pass an existing
        // account.
        decimal bal = (await db.Accounts.AsNoTracking().SingleAsync(a => a.Id == accountId)).OpeningBalance;
        var le = db.LedgerEntries.AsNoTracking().Where(e => e.AccountId == accountId && e.EntryDate < date);
        // When an id is given, that document's rows drop out of every source below, so a document
        // being edited does not count toward its own starting balance.
        if (excludeDocumentId is { } ex) le = le.Where(e => e.DocumentId != ex);
        // The cast to decimal? makes SumAsync yield null rather than fail on an empty set, and the
        // null becomes 0.
        bal += await le.SumAsync(e => (decimal?)(e.Side == EntrySide.Debit ? e.Amount : -e.Amount)) ?? 0;
        // Only moves to a Farmer or Buyer that carry a counterparty are read; their amounts are
        // later subtracted from the party's account, acting as credits.
        var moves = await db.StockMoves.AsNoTracking()
            .Where(m => (m.ToType == "Farmer" || m.ToType == "Buyer") && m.CounterpartyId != null && m.MoveDate < date
                        && (excludeDocumentId == null || m.DocumentId != excludeDocumentId))
            .Select(m => new { m.CounterpartyId, m.Amount }).ToListAsync();
        // Counterparties returned by SecondaryPartyIdsAsync are left out of the party mapping
        // below, so their moves never reduce this balance.
        var secondary = await SecondaryPartyIdsAsync(db, moves.Select(m => m.CounterpartyId!.Value).Distinct());
        var farmerIds = moves.Select(m => m.CounterpartyId!.Value).Where(id => !secondary.Contains(id)).Distinct().ToList();
        // Skips the party lookup when no move has a qualifying counterparty.
        if (farmerIds.Count > 0)
        {
            var map = await db.Parties.AsNoTracking().Where(p => farmerIds.Contains(p.Id))
                .Select(p => new { p.Id, p.AccountId }).ToDictionaryAsync(p => p.Id, p => p.AccountId);
            // A move counts only if its party maps to this account; moves whose party is not found
            // in the map are ignored.
            bal -= moves.Where(m => map.TryGetValue(m.CounterpartyId!.Value, out var acId) && acId == accountId).Sum(m => m.Amount);
        }
        // Party-effect charges on non-deleted documents where this account is the receiving or the
        // paying side.
        var settle = await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && !c.Document.IsDeleted && c.Document.DocumentDate < date
                        && (c.ToPartyAccountId == accountId || c.FromPartyAccountId == accountId)
                        && (excludeDocumentId == null || c.DocumentId != excludeDocumentId))
            .Select(c => new { ToId = c.ToPartyAccountId, FromId = c.FromPartyAccountId, c.Amount }).ToListAsync();
        // Taxes follow the same To/From rule as the party charges above.
        var stax = await db.DocumentTaxes.AsNoTracking()
            .Where(t => !t.Document.IsDeleted && t.Document.DocumentDate < date
                        && (t.ToAccountId == accountId || t.FromAccountId == accountId)
                        && (excludeDocumentId == null || t.DocumentId != excludeDocumentId))
            .Select(t => new { ToId = t.ToAccountId, FromId = t.FromAccountId, t.Amount }).ToListAsync();
        // The To side adds and the From side subtracts; a row naming this account on both sides
        // adds once. Example: a 40 charge To this account and a 10 tax From it change the balance
        // by +30.
        bal += settle.Sum(c => c.ToId == accountId ? c.Amount : -c.Amount) + stax.Sum(t => t.ToId == accountId ? t.Amount : -t.Amount);
        // Loads entire documents whose Kind value falls in the listed numeric ranges; every such
        // document before date is read into memory and passed to CashImpact.
        var vouchers = await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate < date && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27))
                        && (excludeDocumentId == null || d.Id != excludeDocumentId)).ToListAsync();
        foreach (var d in vouchers) bal += BrineZo.Domain.Engines.CashImpact.SignedFor(d, accountId);
        return bal;
    }

    /// <summary>
    /// Batch form for many accounts. It sums opening balances, ledger entries, voucher impacts,
    /// party charges and taxes per id, with the same date cut-off and exclusion. The dictionary
    /// holds only ids that received at least one contribution.
    /// </summary>
    public async Task<Dictionary<long, decimal>> GetAccountBalancesUptoAsync(IReadOnlyCollection<long> accountIds, DateOnly date, long? excludeDocumentId = null)
    {
        using var db = await avw.CreateDbContextAsync();
        var ids = accountIds;
        var result = new Dictionary<long, decimal>();
        // Accumulates into the dictionary, starting an id at 0 the first time it is seen.
        void add(long id, decimal v) => result[id] = result.GetValueOrDefault(id) + v;

        // Ids with no matching account get no opening entry, though later sources can still add
        // them.
        foreach (var a in await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id))
                                 .Select(a => new { a.Id, a.OpeningBalance }).ToListAsync())
            add(a.Id, a.OpeningBalance);

        var le = db.LedgerEntries.AsNoTracking().Where(e => ids.Contains(e.AccountId) && e.EntryDate < date);
        if (excludeDocumentId is { } ex) le = le.Where(e => e.DocumentId != ex);
        // Grouping runs in the query, so one summed row comes back per account. A null group sum
        // counts as 0.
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
        // Collects the requested ids that appear in any voucher's exchanges, charges, party links,
        // taxes or gain and loss accounts. This limits the CashImpact calls to accounts that a
        // voucher actually touches.
        var hit = vouchers.SelectMany(d => d.Exchanges.Select(x => (long?)x.AccountId)
                        .Concat(d.Charges.Select(c => (long?)c.AccountId))
                        .Concat(d.Charges.Where(c => c.EffectOn == ChargeEffectOn.Party)
                                .SelectMany(c => new[] { c.ToPartyAccountId, c.FromPartyAccountId }))
                        .Concat(d.DocumentTaxes.SelectMany(t => new[] { t.ToAccountId, t.FromAccountId }))
                        .Concat(new[] { d.GainAccountId, d.LossAccountId }))
                    .Where(x => x != null && ids.Contains(x.Value)).Select(x => x!.Value)
                .ToHashSet();
        // Every hit id is evaluated against every voucher, so the work grows as hits times
        // vouchers.
        foreach (var id in hit)
            foreach (var d in vouchers) add(id, CashImpact.SignedFor(d, id));

        // Reads each party charge where either side is a requested account.
        foreach (var row in await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && !c.Document.IsDeleted && c.Document.DocumentDate < date
                        && ((c.ToPartyAccountId != null && ids.Contains(c.ToPartyAccountId.Value))
                            || (c.FromPartyAccountId != null && ids.Contains(c.FromPartyAccountId.Value)))
                        && (excludeDocumentId == null || c.DocumentId != excludeDocumentId))
            .Select(c => new { ToId = c.ToPartyAccountId, FromId = c.FromPartyAccountId, c.Amount }).ToListAsync())
        {
            // A charge whose two sides are both requested accounts credits one and debits the
            // other in the same pass.
            if (row.ToId is { } t && ids.Contains(t)) add(t, row.Amount);
            if (row.FromId is { } f && ids.Contains(f)) add(f, -row.Amount);
        }
        // Taxes are applied with the same two-sided rule as the party charges.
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
        // The period is inclusive at both ends.
        using var db = await avw.CreateDbContextAsync();
        // Gathers candidate account ids from several sources, then filters them once at the end.
        var ids = new HashSet<long>();
        ids.UnionWith(await db.LedgerEntries.AsNoTracking().Where(e => e.EntryDate >= from && e.EntryDate <= to).Select(e => e.AccountId).Distinct().ToListAsync());
        // Non-deleted documents in the period; journal lines, charges, taxes and gain or loss
        // accounts are picked up only through these ids.
        var exIds = await db.Documents.AsNoTracking().Where(d => d.DocumentDate >= from && d.DocumentDate <= to && !d.IsDeleted).Select(d => d.Id).ToListAsync();
        ids.UnionWith(await db.JournalLines.AsNoTracking().Where(l => exIds.Contains(l.DocumentId)).Select(l => l.AccountId).Distinct().ToListAsync());
        ids.UnionWith(await db.DocumentCharges.AsNoTracking().Where(c => exIds.Contains(c.DocumentId)).Select(c => c.AccountId).Distinct().ToListAsync());
        ids.UnionWith(await db.DocumentTaxes.AsNoTracking().Where(t => exIds.Contains(t.DocumentId)).SelectMany(t => new long?[] { t.ToAccountId, t.FromAccountId }).Where(x => x != null).Select(x => x!.Value).Distinct().ToListAsync());
        // Adds the receiving party account of party-effect charges.
        ids.UnionWith(await db.DocumentCharges.AsNoTracking().Where(c => exIds.Contains(c.DocumentId) && c.EffectOn == ChargeEffectOn.Party && c.ToPartyAccountId != null).Select(c => c.ToPartyAccountId!.Value).Distinct().ToListAsync());
        ids.UnionWith(await db.Documents.AsNoTracking().Where(d => exIds.Contains(d.Id) && (d.GainAccountId != null || d.LossAccountId != null))
            .SelectMany(d => new long?[] { d.GainAccountId, d.LossAccountId }).Where(x => x != null).Select(x => x!.Value).Distinct().ToListAsync());
        // Both sides of the period's party charges, used only to find accounts by name below.
        var settleLinkIds = (await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && exIds.Contains(c.DocumentId))
            .Select(c => new { t = c.ToPartyAccountId, f = c.FromPartyAccountId }).ToListAsync())
            .SelectMany(x => new long?[] { x.t, x.f }).Where(x => x != null).Select(x => x!.Value).Distinct().ToList();
        if (settleLinkIds.Count > 0)
        {
            // Names of the linked accounts; any party whose own account has one of these names is
            // added. The match is by name, not by id.
            var centre = await db.Accounts.AsNoTracking().Where(a => settleLinkIds.Contains(a.Id)).Select(a => a.Name).ToHashSetAsync();
            ids.UnionWith(await db.Parties.AsNoTracking().Where(p => centre.Contains(p.Account.Name)).Select(p => p.AccountId).ToListAsync());
        }
        // Also adds accounts touched by the period's documents whose Kind value falls in the
        // listed ranges. The x > 0 test is false for null, so it drops null links as well as
        // non-positive ids.
        ids.UnionWith(await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate >= from && d.DocumentDate <= to && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27)))
            .SelectMany(d => d.Exchanges.Select(x => x.AccountId).Concat(d.Charges.Select(c => c.AccountId)
                               .Concat(d.Charges.Where(c => c.EffectOn == ChargeEffectOn.Party)
                                       .SelectMany(c => new[] { c.ToPartyAccountId, c.FromPartyAccountId })
                                       .Where(x => x > 0).Select(x => x!.Value))
                               .Concat(d.DocumentTaxes.SelectMany(t => new[] { t.ToAccountId, t.FromAccountId }).Where(x => x > 0).Select(x => x!.Value))))
            .Distinct().ToListAsync());

        // If any collected account has an owner company, every account with no owner company is
        // added as well.
        var owned = await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id) && a.OwnerCompanyId != null).Select(a => a.Id).ToListAsync();
        if (owned.Count > 0) ids.UnionWith(await db.Accounts.AsNoTracking().Where(a => a.OwnerCompanyId == null).Select(a => a.Id).ToListAsync());
        // Every account tied to a party is removed from the result.
        var partAccIds = await db.Parties.AsNoTracking().Select(p => p.AccountId).Distinct().ToListAsync();
        // Suspense account ids come from state values whose keys start with the suspense prefix.
        var suspenseFing = await db.SystemState.AsNoTracking().Where(s => s.Key.StartsWith("account:suspense_")).Select(s => s.Value).ToListAsync();
        // Values that do not parse as a long are skipped.
        var suspenseIds = suspenseFing.Select(s => long.TryParse(s, out var v) ? v : (long?)null).Where(v => v != null).Select(v => v!.Value).ToHashSet();
        // Groups whose upper-cased name contains SETTLE or whose code starts with FC; their
        // accounts are excluded.
        var formGrp = await db.AccountGroups.AsNoTracking()
            .Where(g => g.Name.ToUpper().Contains("SETTLE") || g.Code.StartsWith("FC")).Select(g => g.Id).ToListAsync();
        // Applies the exclusions; when skipSquaredOffSuspense is set, accounts tagged
        // SuspenseCompanion: are dropped too. The result is sorted by name after loading.
        return (await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id) && !partAccIds.Contains(a.Id) && !suspenseIds.Contains(a.Id)
                           && !(a.AccountGroupId != null && formGrp.Contains(a.AccountGroupId.Value))
                           && (!skipSquaredOffSuspense || a.SystemTag == null || !a.SystemTag.StartsWith("SuspenseCompanion:")))
            .Select(a => new { a.Id, a.Name }).ToListAsync()).OrderBy(a => a.Name).Select(a => (a.Id, a.Name)).ToList();
    }

    /// <summary>
    /// Returns null for an unknown account. Otherwise it merges ledger entries, party stock moves,
    /// vouchers, party charges and taxes dated before date into one date-sorted list with a running
    /// balance. It keeps the last rowCount rows.
    /// </summary>
    public async Task<LedgerSnapshot?> GetLedgerSnapshotAsync(long accountId, DateOnly date, long? excludeDocumentId = null, int rowCount = 5)
    {
        using var db = await avw.CreateDbContextAsync();
        var acc = await db.Accounts.AsNoTracking().Include(a => a.AccountGroup)
                          .FirstOrDefaultAsync(a => a.Id == accountId);
        if (acc is null) return null;

        // Each line holds a date, narration, debit, credit, source tag (LED or MOV) and the
        // document id used as the row id.
        var lines = new List<(DateOnly D, string Narr, decimal Dr, decimal Cr, string Src, long? RowId)>();
        var le = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate < date && (excludeDocumentId == null || e.DocumentId != excludeDocumentId))
            .Select(e => new { e.EntryDate, e.DocumentId, e.Side, e.Amount, e.Narration }).ToListAsync();
        var docs = le.Select(e => e.DocumentId).Distinct().ToList();
        // Voucher numbers for the entries' documents; an entry whose document is missing shows the
        // default value in its fallback text.
        var voucherNo = await db.Documents.AsNoTracking().Where(d => docs.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.VoucherNo);
        // A blank narration falls back to the text Voucher No. followed by the document's number.
        lines.AddRange(le.Select(e => (e.EntryDate, !string.IsNullOrWhiteSpace(e.Narration) ? e.Narration! : $"Voucher No.{voucherNo.GetValueOrDefault(e.DocumentId)}",
            e.Side == BrineZo.Domain.Enums.EntrySide.Debit ? e.Amount : 0m, e.Side != BrineZo.Domain.Enums.EntrySide.Debit ? e.Amount : 0m, "LED", (long?)e.DocumentId)));

        var moves = await db.StockMoves.AsNoTracking()
            .Where(m => (m.ToType == "Farmer" || m.ToType == "Buyer") && m.CounterpartyId != null && m.MoveDate < date && (excludeDocumentId == null || m.DocumentId != excludeDocumentId))
            .Select(m => new { m.MoveDate, m.DocumentId, m.CounterpartyId, m.Qty, m.Unit, m.Amount, m.Narration, m.EntryByName, m.RecordedAt }).ToListAsync();
        // Party mapping follows the same rules as the balance method: secondary counterparties are
        // excluded.
        var secondary = await SecondaryPartyIdsAsync(db, moves.Select(m => m.CounterpartyId!.Value).Distinct());
        var farmerIds = moves.Select(m => m.CounterpartyId!.Value).Where(id => !secondary.Contains(id)).Distinct().ToList();
        var mapped = await db.Parties.AsNoTracking().Where(p => farmerIds.Contains(p.Id)).Select(p => new { p.Id, p.AccountId }).ToDictionaryAsync(p => p.Id, p => p.AccountId);
        foreach (var m in moves)
        {
            // Without a narration, text is built from the entry name, quantity and amount.
            // Example: quantity 2.5, blank unit and amount 120 give "{EntryByName}: 2.500 @
            // 120.00".
            var narr = m.Narration ?? $"{m.EntryByName}: {m.Qty:0.000}{(string.IsNullOrWhiteSpace(m.Unit) ? "" : " " + m.Unit)} @ {m.Amount:0.00}";
            // A matching move is a credit with no row id.
            if (mapped.TryGetValue(m.CounterpartyId!.Value, out var acId) && acId == accountId) lines.Add((m.MoveDate, narr, 0m, m.Amount, "MOV", null));
        }
        var vdocs = await db.Documents.AsNoTracking()
            .Where(d => d.DocumentDate < date && !d.IsDeleted
                        && ((int)d.Kind <= 4 || (int)d.Kind == 9 || (int)d.Kind == 10 || ((int)d.Kind >= 20 && (int)d.Kind <= 27))
                        && (excludeDocumentId == null || d.Id != excludeDocumentId)).ToListAsync();
        foreach (var d in vdocs)
        {
            var ex = d.Exchanges.FirstOrDefault(x => x.AccountId == accountId);
            // Uses the exchange's own nonzero Entry when there is one, otherwise CashImpact. A
            // positive value becomes a debit and a negative one a credit, so -75 shows as Cr 75.
            var sign = ex != null && ex.Entry != 0 ? ex.Entry : CashImpact.SignedFor(d, accountId);
            if (sign != 0) lines.Add((d.DocumentDate, $"Voucher No.{d.VoucherNo}", sign > 0 ? sign : 0m, sign < 0 ? -sign : 0m, "LED", d.Id));
        }
        foreach (var c in await db.DocumentCharges.AsNoTracking()
            .Where(c => c.EffectOn == ChargeEffectOn.Party && !c.Document.IsDeleted && c.Document.DocumentDate < date
                        && (c.ToPartyAccountId == accountId || c.FromPartyAccountId == accountId)
                        && (excludeDocumentId == null || c.DocumentId != excludeDocumentId))
            .Select(c => new { c.Document.DocumentDate, c.Document.VoucherNo, c.DocumentId, c.ToPartyAccountId, c.FromPartyAccountId, c.Amount }).ToListAsync())
        {
            // The receiving side posts a debit and the paying side a credit; an account on both
            // sides gets two lines.
            if (c.ToPartyAccountId == accountId) lines.Add((c.DocumentDate, $"Voucher No.{c.VoucherNo}", c.Amount, 0m, "LED", c.DocumentId));
            if (c.FromPartyAccountId == accountId) lines.Add((c.DocumentDate, $"Voucher No.{c.VoucherNo}", 0m, c.Amount, "LED", c.DocumentId));
        }
        foreach (var t in await db.DocumentTaxes.AsNoTracking()
            .Where(t => !t.Document.IsDeleted && t.Document.DocumentDate < date
                        && (t.ToAccountId == accountId || t.FromAccountId == accountId)
                        && (excludeDocumentId == null || t.DocumentId != excludeDocumentId))
            .Select(t => new { t.Document.DocumentDate, t.Document.VoucherNo, t.DocumentId, t.ToAccountId, t.FromAccountId, t.Amount }).ToListAsync())
        {
            // Taxes post lines in the same way as the charges above.
            if (t.ToAccountId == accountId) lines.Add((t.DocumentDate, $"Voucher No.{t.VoucherNo}", t.Amount, 0m, "LED", t.DocumentId));
            if (t.FromAccountId == accountId) lines.Add((t.DocumentDate, $"Voucher No.{t.VoucherNo}", 0m, t.Amount, "LED", t.DocumentId));
        }

        // List.Sort is not stable, so lines sharing a date can come out in any order among
        // themselves.
        lines.Sort((a, b) => a.D.CompareTo(b.D));

        // bal stays at the opening balance, while shown and deal each accumulate Dr minus Cr.
        decimal bal = acc.OpeningBalance, shown = 0m, deal = 0m;
        var rows = new List<TransactionRow>();
        foreach (var l in lines)
        {
            deal += l.Dr - l.Cr;
            shown += l.Dr - l.Cr;
            // The running balance is opening plus movement so far. Example: opening 100, then Dr
            // 50 and Cr 30, show 150 and 120.
            rows.Add(new TransactionRow(l.D, l.Narr, l.Dr, l.Cr, acc.Name, acc.Name, bal + shown, AccountNames.AccountGroup(acc), l.Src, l.RowId));
        }
        // Math.Max keeps the skip count at least 0 when there are fewer rows than rowCount. The
        // balance fields use the full history, not just the returned window.
        return new LedgerSnapshot(rows.Skip(Math.Max(0, rows.Count - rowCount)).ToList(), bal, bal + shown, acc.OpeningBalance, deal, date);
    }

    /// <summary>
    /// Delegates to ItemStockBalance.Compute using a context that lives only for this call.
    /// </summary>
    public async Task<decimal> GetItemStockBalanceAsync(long itemId)
    {
        using var db = await avw.CreateDbContextAsync();
        return await ItemStockBalance.Compute(db, itemId);
    }

    /// <summary>Whole-account ledger balance, Dr positive / Cr negative.</summary>
    public async Task<decimal> GetAccountBalanceAsync(long accountId)
    {
        // Opening balance plus every ledger entry, with no date limit and no exclusion;
        // SingleAsync throws for an unknown id.
        using var db = await avw.CreateDbContextAsync();
        decimal bal = (await db.Accounts.AsNoTracking().SingleAsync(a => a.Id == accountId)).OpeningBalance;
        bal += await db.LedgerEntries.AsNoTracking().Where(e => e.AccountId == accountId)
            .SumAsync(e => (decimal?)(e.Side == EntrySide.Debit ? e.Amount : -e.Amount)) ?? 0;
        return bal;
    }

    public async Task<List<ItemBatch>> GetItemBatchesAsync(long itemId)
    {
        using var db = await avw.CreateDbContextAsync();
        // Loads all of the item's moves into memory and hands them to StockBalanceEngine.Evaluate,
        // then copies the result into a list.
        var moves = await db.StockMoves.AsNoTracking().Where(m => m.ItemId == itemId).ToListAsync();
        return StockBalanceEngine.Evaluate(moves).ToList();
    }

}
