using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public sealed record MergePlan(
    int LinesMoved,               // ledger entries OR stock-movement legs
    int DocumentsRepointed,       // goods lines for a commodity merge
    string Summary);

/// <summary>
/// Folds one master into another. Scoped to the two built-in kinds - ledgers and commodities.
/// Every reference to the source is re-pointed at the target and then the emptied source is deleted.
/// </summary>
public class MergeService
{
    private readonly IDbContextFactory<BrineZoDbContext> _factory;
    public MergeService(IDbContextFactory<BrineZoDbContext> factory) => _factory = factory;

    /// <summary>Every ledger, for the picker. Name and its account group, which is what tells
    /// two ledgers of the same name apart.</summary>
    public async Task<List<MergeMaster>> GetLedgersAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Accounts.AsNoTracking().OrderBy(a => a.Name)
            .Select(a => new MergeMaster(a.Id, a.Name, a.AccountGroup != null ? a.AccountGroup.Name : null))
            .ToListAsync();
    }

    public async Task<List<MergeMaster>> GetCommoditiesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Items.AsNoTracking().OrderBy(i => i.Name)
            .Select(i => new MergeMaster(i.Id, i.Name, i.Unit != null ? i.Unit.Name : null))
            .ToListAsync();
    }

    public async Task<List<MergeEntry>> GetLedgerEntriesAsync(long accountId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var rows = await db.LedgerEntries.AsNoTracking().Where(e => e.AccountId == accountId)
            .Join(db.Documents.AsNoTracking(), e => e.DocumentId, d => d.Id, (e, d) => new { e, d })
            .OrderBy(x => x.e.EntryDate).ThenBy(x => x.e.DocumentId).ThenBy(x => x.e.EntryNo)
            .Select(x => new { x.e.EntryDate, x.d.DocNo, x.d.DocTypeCode, Party = x.d.Party != null ? x.d.Party.Name : null, x.e.Debit, x.e.Credit })
            .ToListAsync();
        // Formatting runs in memory after the query, since the document-type lookup and string
        // formats are not translated to SQL.
        return rows.Select(r => new MergeEntry(
                r.EntryDate.ToString("dd-MM-yyyy"), r.DocNo,
                r.Party ?? (DocTypes.All.TryGetValue(r.DocTypeCode, out var dt) ? dt.Name : r.DocTypeCode),
                r.Debit == 0m ? "" : r.Debit.ToString("N2"),
                r.Credit == 0m ? "" : r.Credit.ToString("N2"))).ToList();
    }

    public async Task<List<MergeEntry>> GetCommodityEntriesAsync(long itemId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var rows = await db.StockMoves.AsNoTracking().Where(m => m.ItemId == itemId)
            .Join(db.Documents.AsNoTracking(), m => m.DocumentId, d => d.Id, (m, d) => new { m, d })
            .OrderBy(x => x.m.MoveDate).ThenBy(x => x.m.DocumentId).ThenBy(x => x.m.Id)
            .Select(x => new { x.m.MoveDate, x.d.DocNo, x.d.DocTypeCode, Party = x.d.Party != null ? x.d.Party.Name : null, x.m.Direction, x.m.Bags, x.m.Qty })
            .ToListAsync();
        return rows.Select(r => new MergeEntry(
                r.MoveDate.ToString("dd-MM-yyyy"), r.DocNo,
                (r.Party ?? (DocTypes.All.TryGetValue(r.DocTypeCode, out var dt) ? dt.Name : r.DocTypeCode))
                    + (r.Direction == StockDirection.In ? "  (In)" : "  (Out)"),
                r.Bags == 0m ? "" : r.Bags.ToString("0.##"),
                r.Qty == 0m ? "" : r.Qty.ToString("0.###"))).ToList();
    }

    /// <summary>
    /// Folds <paramref name="sourceId"/> into <paramref name="targetId"/>; the source ceases to
    /// exist. Every reference is re-pointed and the now-empty source is deleted - all in one
    /// transaction, so a failure part-way leaves both masters exactly as they were.
    /// </summary>
    public async Task<MergePlan> MergeAsync(MergeKind kind, long sourceId, long targetId)
    {
        // Merging a master into itself would re-point nothing and then delete it, so this is
        // refused before any database work.
        if (sourceId == targetId)
            throw new InvalidOperationException("Both sides are the same master. Pick two different ones.");

        return kind == MergeKind.Commodity
            ? await MergeCommodityAsync(sourceId, targetId)
            : await MergeLedgerAsync(sourceId, targetId);
    }

    private async Task<MergePlan> MergeLedgerAsync(long sourceId, long targetId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // Both sides are read untracked; only their names and tags are needed, and nothing here is
        // saved through the change tracker.
        var src = await db.Accounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == sourceId)
            ?? throw new InvalidOperationException("The ledger to merge from no longer exists.");
        var tgt = await db.Accounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == targetId)
            ?? throw new InvalidOperationException("The ledger to merge into no longer exists.");

        // A SystemTag marks a built-in ledger, so merging one away would leave the app
        // without a ledger it is entitled to expect.
        if (!string.IsNullOrEmpty(src.SystemTag))
            throw new InvalidOperationException(
                $"\"{src.Name}\" is a built-in ledger and cannot be merged away. You can merge another ledger INTO it instead.");

        // FirstOrDefault on a nullable id gives null when the ledger has no party row, which is
        // what the party checks below rely on.
        var srcPartyId = await db.Parties.Where(p => p.AccountId == sourceId).Select(p => (long?)p.Id).FirstOrDefaultAsync();
        var tgtPartyId = await db.Parties.Where(p => p.AccountId == targetId).Select(p => (long?)p.Id).FirstOrDefaultAsync();

        // A party ledger owns its own row in the parties table; merging it into a ledger that has
        // none would orphan every document pointing at that party. Refuse rather than guess.
        if (srcPartyId != null && tgtPartyId == null)
            throw new InvalidOperationException(
                $"\"{src.Name}\" is a party ledger but \"{tgt.Name}\" is not, so the documents that name " +
                $"\"{src.Name}\" as their party have nowhere to go. Merge it into another party ledger.");

        // Counted before the transaction opens, so the reported figure can differ from the rows
        // actually moved if entries are written in between.
        var entries = await db.LedgerEntries.CountAsync(e => e.AccountId == sourceId);

        // Counts and checks above run outside the transaction; everything from here to the commit
        // succeeds or fails together.
        await using var tx = await db.Database.BeginTransactionAsync();

        // ExecuteUpdateAsync sets columns directly in SQL and bypasses change tracking, so
        // there is no risk here of EF re-inserting stale copies of these rows on SaveChanges.
        await db.LedgerEntries.Where(e => e.AccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.AccountId, targetId));

        await db.JournalLines.Where(l => l.AccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.AccountId, targetId));

        await db.DocumentCharges.Where(c => c.AccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.AccountId, targetId));

        await db.DocumentTaxes.Where(t => t.AccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.AccountId, targetId));

        await db.Documents.Where(d => d.PartyAccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.PartyAccountId, targetId));

        await db.Documents.Where(d => d.CashAccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.CashAccountId, targetId));

        await db.Documents.Where(d => d.GoodsAccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.GoodsAccountId, targetId));

        await db.ChargeTypes.Where(c => c.ExpenseAccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.ExpenseAccountId, targetId));

        await db.ChargeTypes.Where(c => c.IncomeAccountId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.IncomeAccountId, targetId));

        // Documents are counted inside the transaction, just before they are re-pointed,
        // which is the count the summary reports.
        var documents = 0;
        // Party rows move only when both sides are party ledgers; a plain ledger merged into a
        // party ledger leaves the target's party untouched and has no party row to fold.
        if (srcPartyId is long sp && tgtPartyId is long tp)
        {
            documents = await db.Documents.CountAsync(d => d.PartyId == sp);
            await db.Documents.Where(d => d.PartyId == sp).ExecuteUpdateAsync(s => s.SetProperty(d => d.PartyId, tp));
            await db.DocumentLines.Where(l => l.FarmerPartyId == sp).ExecuteUpdateAsync(s => s.SetProperty(l => l.FarmerPartyId, tp));
            await db.DocumentLines.Where(l => l.BuyerPartyId == sp).ExecuteUpdateAsync(s => s.SetProperty(l => l.BuyerPartyId, tp));
            await db.LedgerEntries.Where(e => e.PartyId == sp).ExecuteUpdateAsync(s => s.SetProperty(e => e.PartyId, tp));
            await db.StockMoves.Where(m => m.CounterpartyId == sp).ExecuteUpdateAsync(s => s.SetProperty(m => m.CounterpartyId, tp));
            // The source party's addresses are deleted rather than moved, so the target keeps only
            // its own addresses. They must go before the party row they belong to.
            await db.PartyAddresses.Where(a => a.PartyId == sp).ExecuteDeleteAsync();
            await db.Parties.Where(p => p.Id == sp).ExecuteDeleteAsync();
        }

        // The ledger row is deleted last, after every column above has been re-pointed, so nothing
        // in this transaction still names the source when it disappears.
        await db.Accounts.Where(a => a.Id == sourceId).ExecuteDeleteAsync();

        await tx.CommitAsync();
        return new MergePlan(entries, documents,
            $"\"{src.Name}\" merged into \"{tgt.Name}\" - {entries} ledger entr{(entries == 1 ? "y" : "ies")} moved" +
            (documents > 0 ? $" and {documents} document(s) re-pointed" : "") + $". \"{src.Name}\" has been deleted.");
    }

    private async Task<MergePlan> MergeCommodityAsync(long sourceId, long targetId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        var src = await db.Items.AsNoTracking().SingleOrDefaultAsync(i => i.Id == sourceId)
            ?? throw new InvalidOperationException("The commodity to merge from no longer exists.");
        var tgt = await db.Items.AsNoTracking().SingleOrDefaultAsync(i => i.Id == targetId)
            ?? throw new InvalidOperationException("The commodity to merge into no longer exists.");

        // Both counts are taken before the transaction and only feed the summary; the updates
        // below move whatever matches at the time they run.
        var lines = await db.DocumentLines.CountAsync(l => l.ItemId == sourceId);
        var moves = await db.StockMoves.CountAsync(m => m.ItemId == sourceId);

        await using var tx = await db.Database.BeginTransactionAsync();

        // Goods lines, stock moves and packing-material references must all move before the item
        // row is deleted below.
        await db.DocumentLines.Where(l => l.ItemId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.ItemId, targetId));

        await db.StockMoves.Where(m => m.ItemId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.ItemId, targetId));

        await db.Documents.Where(d => d.PackingMaterialItemId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.PackingMaterialItemId, targetId));

        await db.MillingBomLines.Where(l => l.ItemId == sourceId)
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.ItemId, targetId));

        // This setting holds the default packing material; left pointing at a deleted
        // commodity it would hand the user a stale choice.
        var key = "opt.packing_material_default";
        // The setting stores the item id as text, so the match compares strings: a source id of 42
        // matches only the exact value "42".
        var pref = await db.Settings.FirstOrDefaultAsync(s => s.Key == key);
        if (pref is not null && pref.Value == sourceId.ToString())
        {
            pref.Value = targetId.ToString();
            // This is the one tracked change in the merge; SaveChangesAsync runs inside the open
            // transaction, so a later failure rolls it back with the bulk updates.
            await db.SaveChangesAsync();
        }

        await db.Items.Where(i => i.Id == sourceId).ExecuteDeleteAsync();

        await tx.CommitAsync();
        // LinesMoved carries the stock-movement count and DocumentsRepointed the goods-line count
        // for a commodity merge, matching the record's field notes.
        return new MergePlan(moves, lines,
            $"\"{src.Name}\" merged into \"{tgt.Name}\" - {lines} goods line(s) and {moves} stock movement(s) " +
            $"moved. \"{src.Name}\" has been deleted.");
    }
}
