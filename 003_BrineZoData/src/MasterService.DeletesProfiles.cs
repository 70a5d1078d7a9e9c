using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Master-delete guards: deleting a party or item that a past
/// transaction touched would corrupt those documents. This checks references
/// first and refuses with the party/item name in the message — the UI shows it
/// verbatim — so the owner sees "'&lt;party&gt;' has transactions and cannot be
/// deleted" instead of a SQLite foreign-key error.
/// </summary>
public partial class MasterService
{
    /// <summary>
    /// Item ids already used on a sale/purchase line or a stock move — those
    /// lines are copies of the item (name/HSN/GST% stored on the line), and an
    /// item can't be edited or deleted once it has them. The books MUST stay
    /// showing what was really sold at the time, so once an item has
    /// transactions its details are locked.
    /// </summary>
    public async Task<HashSet<long>> GetUsedItemIdsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var used = new HashSet<long>();
        // DISTINCT runs in the database, and the set merges the item ids from the two sources.
        used.UnionWith(await db.DocumentLines.Select(l => l.ItemId).Distinct().ToListAsync());
        used.UnionWith(await db.StockMoves.Select(m => m.ItemId).Distinct().ToListAsync());
        return used;
    }

    public async Task DeletePartyAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var party = await db.Parties.Include(p => p.Account).SingleOrDefaultAsync(p => p.Id == id);
        // A missing id is not an error; the delete just does nothing.
        if (party is null) return;

        var acctId = party.AccountId;
        // A party can be referenced by its own id or through its ledger account, on documents,
        // ledger entries, lines, stock moves, journals, charges and taxes. Any one of these blocks
        // the delete. The checks stop at the first match.
        var used =
            await db.Documents.AnyAsync(d => d.PartyId == id || d.PartyAccountId == acctId
                                          || d.CashAccountId == acctId || d.GoodsAccountId == acctId)
            || await db.LedgerEntries.AnyAsync(e => e.PartyId == id || e.AccountId == acctId)
            || await db.DocumentLines.AnyAsync(l => l.FarmerPartyId == id || l.BuyerPartyId == id)
            || await db.StockMoves.AnyAsync(m => m.CounterpartyId == id)
            || await db.JournalLines.AnyAsync(j => j.AccountId == acctId)
            || await db.DocumentCharges.AnyAsync(c => c.AccountId == acctId)
            || await db.DocumentTaxes.AnyAsync(t => t.AccountId == acctId);

        if (used)
            throw new InvalidOperationException(
                $"'{party.Name}' has transactions and cannot be deleted.");

        db.Parties.Remove(party);
        // The party's account is deleted with it only when it has no SystemTag; tagged accounts
        // stay.
        if (party.Account is { SystemTag: null } account)
            db.Accounts.Remove(account);
        await db.SaveChangesAsync();
    }

    public async Task DeleteItemAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var item = await db.Items.SingleOrDefaultAsync(i => i.Id == id);
        if (item is null) return;

        var used = await db.DocumentLines.AnyAsync(l => l.ItemId == id)
                || await db.StockMoves.AnyAsync(m => m.ItemId == id);

        if (used)
            throw new InvalidOperationException(
                $"'{item.Name}' has transactions and cannot be deleted.");

        // Not a "transaction" — a Milling / Production setup refers to it.
        // Refuse clearly rather than letting the FK throw a raw error.
        if (await db.MillingBomLines.AnyAsync(l => l.ItemId == id))
            throw new InvalidOperationException(
                $"'{item.Name}' is used by a Milling / Production formula and cannot be deleted. " +
                "Take it off the formula first (Stock Journal → Assign Milling / Production).");

        db.Items.Remove(item);
        await db.SaveChangesAsync();
    }

    // ---------- Cheque Designer settings (cheque_profile) ----------

    public async Task<List<ChequeProfile>> GetChequeProfilesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The default profile sorts first, then the rest by bank name.
        return await db.ChequeProfiles.AsNoTracking()
            .OrderByDescending(p => p.IsDefault).ThenBy(p => p.BankName).ToListAsync();
    }

    /// <summary>Inserts or updates (Id==0 → insert). If this one is marked
    /// default, every other profile loses the flag.</summary>
    public async Task<ChequeProfile> SaveChequeProfileAsync(ChequeProfile input)
    {
        await using var db = await _factory.CreateDbContextAsync();
        ChequeProfile p;
        if (input.Id == 0)
        {
            p = new ChequeProfile();
            db.ChequeProfiles.Add(p);
        }
        else
        {
            // SingleAsync throws if the Id is not zero and no such row exists.
            p = await db.ChequeProfiles.SingleAsync(x => x.Id == input.Id);
        }
        var id = p.Id;
        // SetValues copies every scalar from the input, including its Id; for an insert that would
        // write the caller's Id over the new entity's key, so the tracked entity's own Id is
        // captured first and put back after the copy.
        db.Entry(p).CurrentValues.SetValues(input);   // copy simple props; no shared instances
        p.Id = id;
        await db.SaveChangesAsync();
        // Other profiles lose the default flag only after this one is saved, so a new profile
        // already has its generated Id to exclude. The bulk update runs straight in the database
        // and the returned entity is left as it is.
        if (input.IsDefault)
            await db.ChequeProfiles.Where(x => x.Id != p.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDefault, false));
        return p;
    }

    public async Task DeleteChequeProfileAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var p = await db.ChequeProfiles.SingleOrDefaultAsync(x => x.Id == id);
        if (p is null) return;
        db.ChequeProfiles.Remove(p);
        await db.SaveChangesAsync();
    }

    /// <summary>Adds every <see cref="ChequeLibrary"/> bank that isn't already
    /// saved (matched on bank name, ignore-case) — existing layouts/edits are
    /// never touched. Returns how many were added.</summary>
    public async Task<int> AddChequeLibraryAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Names are trimmed and compared ignore-case on both sides, so "SBI " and "sbi" count as
        // the same bank.
        var have = (await db.ChequeProfiles.Select(p => p.BankName).ToListAsync())
            .Select(n => n.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var toAdd = ChequeLibrary.Presets().Where(p => !have.Contains(p.BankName.Trim())).ToList();
        // When there is nothing to add, the method returns before any save.
        if (toAdd.Count == 0) return 0;
        foreach (var p in toAdd) p.IsDefault = false;   // don't steal the user's default
        db.ChequeProfiles.AddRange(toAdd);
        await db.SaveChangesAsync();
        return toAdd.Count;
    }

    // ---------- Cheque description profiles (tag_profile) ----------

    public async Task<List<TagProfile>> GetTagProfilesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.TagProfiles.AsNoTracking()
            .OrderByDescending(p => p.IsDefault).ThenBy(p => p.Name).ToListAsync();
    }

    public async Task<TagProfile> SaveTagProfileAsync(TagProfile input)
    {
        await using var db = await _factory.CreateDbContextAsync();
        TagProfile p;
        if (input.Id == 0)
        {
            p = new TagProfile();
            db.TagProfiles.Add(p);
        }
        else
        {
            p = await db.TagProfiles.SingleAsync(x => x.Id == input.Id);
        }
        var id = p.Id;
        db.Entry(p).CurrentValues.SetValues(input);
        p.Id = id;
        await db.SaveChangesAsync();
        // Same order as cheque profiles: save first so a newly inserted profile has its Id, then
        // clear the flag on every other row.
        if (input.IsDefault)
            await db.TagProfiles.Where(x => x.Id != p.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDefault, false));
        return p;
    }

    public async Task DeleteTagProfileAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var p = await db.TagProfiles.SingleOrDefaultAsync(x => x.Id == id);
        if (p is null) return;
        db.TagProfiles.Remove(p);
        await db.SaveChangesAsync();
    }

    // ---------- Milling / Production BOMs ----------

    public async Task<List<MillingBom>> GetMillingBomsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.MillingBoms.AsNoTracking()
            .Include(b => b.Lines.OrderBy(l => l.LineNo))
            .Where(b => b.IsActive)
            .OrderBy(b => b.Name).ToListAsync();
    }

    /// <summary>
    /// Saves the milling/production formulas. Names are compared ignore-case — a
    /// second one can't be made under the same name (that's how duplicates
    /// crept in); a formula that's gone is simply removed.
    /// </summary>
    public async Task SaveMillingBomsAsync(IReadOnlyList<MillingBom> boms)
    {
        // Names are compared after Norm on both sides, so two entries that differ only in the way
        // Norm ignores are still refused before anything is written.
        var dupe = boms.GroupBy(b => BrineZoDbContext.Norm(b.Name))
            .FirstOrDefault(g => g.Count() > 1);
        if (dupe is not null)
            throw new InvalidOperationException(
                $"Two formulas are both called \"{dupe.First().Name.Trim()}\". Each needs its own name.");

        await using var db = await _factory.CreateDbContextAsync();
        var existing = await db.MillingBoms.Include(b => b.Lines).ToListAsync();

        var keep = boms.Where(b => b.Id != 0).Select(b => b.Id).ToHashSet();
        // Only active formulas that are missing from the input are removed; inactive rows are left
        // alone. Every formula in the input is saved as active.
        db.MillingBoms.RemoveRange(existing.Where(b => b.IsActive && !keep.Contains(b.Id)));

        foreach (var input in boms)
        {
            var existed = input.Id != 0 ? existing.FirstOrDefault(b => b.Id == input.Id) : null;
            var bom = existed ?? db.MillingBoms.Add(new MillingBom()).Entity;
            bom.Name = input.Name.Trim();
            bom.Remark = string.IsNullOrWhiteSpace(input.Remark) ? null : input.Remark.Trim();
            bom.IsActive = true;

            // The raw total counts only input lines, never outputs, so each line's share is
            // measured against what goes in. For example, inputs of 60 and 40 give a total of 100,
            // and an output of 70 with no percent given gets MillingShare.Percent(70, 100).
            var rawTotal = input.Lines.Where(l => !l.IsOutput).Sum(l => l.Qty);
            // The old lines are dropped and rebuilt from the input, so line numbers always run 1,
            // 2, 3 in input order with no gaps.
            bom.Lines.Clear();
            var n = 0;
            foreach (var line in input.Lines)
                bom.Lines.Add(new MillingBomLine
                {
                    LineNo = ++n,
                    IsOutput = line.IsOutput,
                    ItemId = line.ItemId,
                    Bags = line.Bags,
                    PackQty = line.PackQty,
                    Qty = line.Qty,
                    Percent = line.Percent != 0
                        ? line.Percent
                        : MillingShare.Percent(line.Qty, rawTotal),
                });
        }
        await db.SaveChangesAsync();
    }

    private static readonly string[] TradingGroups = { "SUNDRY DEBTORS", "SUNDRY CREDITORS", "CASH & BANK" };
}
