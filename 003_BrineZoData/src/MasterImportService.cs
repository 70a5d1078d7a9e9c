/*
 * Copies ledgers and commodities from another company's database into the open book by name.
 * ListAsync reads the other book and marks each master whose normalized name this book already
 * has. ImportAsync then walks the picks with a fresh context for each and gathers counts, created
 * groups and units, and failures into one MasterImportResult. A ledger's group comes from
 * GroupFor, which reuses a group of the same name or builds one under its parent's match. A
 * commodity reuses or creates its unit and remaps its charge rules by charge-type code. Copy
 * clones scalar values, keys included, so every caller zeroes the ids before adding.
 */
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public enum MasterImportKind { Ledger, Commodity }

/// <summary>One ledger or commodity of another book, and whether this book has its name already.</summary>
public sealed record ImportMaster(MasterImportKind Kind, long SourceId, string Name, string FiledUnder, string Detail, bool AlreadyHere)
{
    public string KindText => Kind == MasterImportKind.Ledger ? "Ledger" : "Commodity";
    public string Status => AlreadyHere ? "Already here" : "New";
}

/// <summary>How far an import has got: <paramref name="Done"/> of <paramref name="Total"/>, the master just brought over.</summary>
public sealed record MasterImportStep(int Done, int Total, string KindText, string Name);

public sealed class MasterImportResult
{
    public int Ledgers { get; set; }
    public int Commodities { get; set; }
    public List<string> GroupsCreated { get; } = new();
    public List<string> UnitsCreated { get; } = new();
    public List<string> Problems { get; } = new();
    /// <summary>
    /// With 3 ledgers, 2 commodities and 1 problem this reads "3 ledger(s) and 2 commodity(ies)
    /// brought over; 1 could not be."
    /// </summary>
    public string Summary => $"{Ledgers} ledger(s) and {Commodities} commodity(ies) brought over"
                             + (Problems.Count > 0 ? $"; {Problems.Count} could not be." : ".");
}

/// <summary>
/// Copies ledgers (with their party details and group) and commodities (with their unit and
/// charge rules) from another company's book into the open one. Names only - no balance, stock
/// or entry - and a name already here is never touched.
/// </summary>
public class MasterImportService
{
    private readonly IDbContextFactory<BrineZoDbContext> _factory;

    public MasterImportService(IDbContextFactory<BrineZoDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>Every ledger a user made and every commodity of the other book, ledgers first.</summary>
    public async Task<List<ImportMaster>> ListAsync(IDbContextFactory<BrineZoDbContext> source)
    {
        await using var src = await source.CreateDbContextAsync();
        await using var db = await _factory.CreateDbContextAsync();
        // This book's normalized names are compared with Norm of each source name to set
        // AlreadyHere.
        var accounts = await db.Accounts.AsNoTracking().Select(a => a.NameNorm).ToHashSetAsync();
        var items = await db.Items.AsNoTracking().Select(i => i.NameNorm).ToHashSetAsync();

        var list = new List<ImportMaster>();
        // Only accounts with no SystemTag are offered, so system ledgers never appear in the list.
        foreach (var a in await src.Accounts.AsNoTracking().Include(a => a.AccountGroup)
                     .Where(a => a.SystemTag == null).OrderBy(a => a.Name).ToListAsync())
        {
            // There is one party query per ledger. The detail joins city and GSTIN with two spaces
            // and drops blanks, so a party with only a city shows just the city.
            var party = await src.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.AccountId == a.Id);
            var detail = party is null ? "" : string.Join("  ", new[] { party.City, party.Gstin }.Where(s => !string.IsNullOrWhiteSpace(s)));
            list.Add(new ImportMaster(MasterImportKind.Ledger, a.Id, a.Name, a.AccountGroup?.Name ?? "", detail,
                accounts.Contains(BrineZoDbContext.Norm(a.Name))));
        }
        // Only active commodities are listed.
        foreach (var i in await src.Items.AsNoTracking().Include(i => i.Unit).Where(i => i.IsActive).OrderBy(i => i.Name).ToListAsync())
            list.Add(new ImportMaster(MasterImportKind.Commodity, i.Id, i.Name, i.ItemGroup ?? "",
                string.Join("  ", new[] { i.Unit?.Name, i.HsnCode }.Where(s => !string.IsNullOrWhiteSpace(s))),
                items.Contains(BrineZoDbContext.Norm(i.Name))));
        return list;
    }

    /// <summary>Brings the picked masters over, each saved on its own so one that fails does not stop the rest.</summary>
    public async Task<MasterImportResult> ImportAsync(IDbContextFactory<BrineZoDbContext> source,
        IReadOnlyList<ImportMaster> picks, Action<MasterImportStep>? progress = null)
    {
        var result = new MasterImportResult();
        await using var src = await source.CreateDbContextAsync();
        // All source groups are loaded once, so GroupFor can climb parent chains without further
        // queries on the source.
        var srcGroups = await src.AccountGroups.AsNoTracking().ToDictionaryAsync(g => g.Id);
        var done = 0;
        foreach (var pick in picks)
        {
            // Each pick gets its own context, so entities added by a failed pick are thrown away
            // with it and are not saved again by the next pick.
            await using var db = await _factory.CreateDbContextAsync();
            try
            {
                // A false return means the name was already here; it counts nothing and is not a
                // problem.
                if (pick.Kind == MasterImportKind.Ledger) { if (await ImportLedgerAsync(src, db, srcGroups, pick.SourceId, result)) result.Ledgers++; }
                else if (await ImportCommodityAsync(src, db, pick.SourceId, result)) result.Commodities++;
            }
            catch (Exception ex)
            {
                // The message of the inner exception is used when there is one, prefixed with the
                // master's name. The loop then moves on to the next pick.
                result.Problems.Add($"{pick.Name}: {(ex.InnerException ?? ex).Message}");
            }
            // Progress fires after every pick, failed or not, so Done ends equal to Total.
            progress?.Invoke(new MasterImportStep(++done, picks.Count, pick.KindText, pick.Name));
        }
        return result;
    }

    private static async Task<bool> ImportLedgerAsync(BrineZoDbContext src, BrineZoDbContext db,
        Dictionary<long, AccountGroup> srcGroups, long sourceId, MasterImportResult result)
    {
        // SingleAsync throws if the source row has gone; ImportAsync records that as a problem.
        var a = await src.Accounts.AsNoTracking().SingleAsync(x => x.Id == sourceId);
        var norm = BrineZoDbContext.Norm(a.Name);
        // The name is checked again at import time, so a pick listed twice or a name added since
        // listing is skipped.
        if (await db.Accounts.AnyAsync(x => x.NameNorm == norm)) return false;

        var account = Copy(db, a);
        account.Id = 0;
        account.SystemTag = null;
        // GroupFor saves any new groups at once, so they stay even if the account's own save later
        // fails.
        account.AccountGroupId = a.AccountGroupId is { } gid ? await GroupFor(db, srcGroups, gid, result) : null;

        var p = await src.Parties.AsNoTracking().Include(x => x.Addresses).FirstOrDefaultAsync(x => x.AccountId == sourceId);
        // Without a party the account is added alone; with one, adding the party also adds the
        // account through its navigation.
        if (p is null) db.Accounts.Add(account);
        else
        {
            var party = Copy(db, p);
            party.Id = 0;
            // The zero key plus the Account navigation lets EF fill AccountId from the new account
            // when both save together.
            party.AccountId = 0;
            party.Account = account;
            party.PrintBankInSaleBill = false;   // the bank on sale bills stays this book's choice
            // The addresses are copied with their keys zeroed and hang off the new party, so they
            // save with it.
            party.Addresses = p.Addresses.Select(x => { var c = Copy(db, x); c.Id = 0; c.PartyId = 0; return c; }).ToList();
            db.Parties.Add(party);
        }
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>This book's group of the same name, or a new one made under its parent's match.</summary>
    private static async Task<long> GroupFor(BrineZoDbContext db, Dictionary<long, AccountGroup> srcGroups, long srcId, MasterImportResult result, int depth = 0)
    {
        var g = srcGroups[srcId];
        var norm = BrineZoDbContext.Norm(g.Name);
        // Groups are matched by normalized name anywhere in this book, not by their place in the
        // tree.
        var here = await db.AccountGroups.FirstOrDefaultAsync(x => x.NameNorm == norm);
        if (here is not null) return here.Id;

        // The parent is resolved first, so missing ancestors are created from the top down. Once
        // depth reaches GroupTree.MaxDepth, or the parent is not among the source groups, the
        // group is made with no parent.
        long? parentId = g.ParentId is { } pid && srcGroups.ContainsKey(pid) && depth < GroupTree.MaxDepth
            ? await GroupFor(db, srcGroups, pid, result, depth + 1) : null;
        var created = new AccountGroup { Name = g.Name, Nature = g.Nature, ParentId = parentId, IsSystem = false, SortOrder = g.SortOrder };
        db.AccountGroups.Add(created);
        // The group is saved at once so created.Id is known to the child group or account that
        // asked for it.
        await db.SaveChangesAsync();
        result.GroupsCreated.Add(g.Name);
        return created.Id;
    }

    private static async Task<bool> ImportCommodityAsync(BrineZoDbContext src, BrineZoDbContext db, long sourceId, MasterImportResult result)
    {
        var i = await src.Items.AsNoTracking().Include(x => x.Unit).SingleAsync(x => x.Id == sourceId);
        var norm = BrineZoDbContext.Norm(i.Name);
        if (await db.Items.AnyAsync(x => x.NameNorm == norm)) return false;

        var unitNorm = BrineZoDbContext.Norm(i.Unit?.Name ?? "");
        // A source unit is matched to this book's unit of the same normalized name; if there is no
        // match, a copy is added and its name recorded.
        var unit = await db.Units.FirstOrDefaultAsync(u => u.NameNorm == unitNorm);
        if (unit is null)
        {
            // An item with no unit and no match fails here, which shows up as "name: it has no
            // unit." in Problems.
            if (i.Unit is null) throw new InvalidOperationException("it has no unit.");
            unit = Copy(db, i.Unit);
            unit.Id = 0;
            db.Units.Add(unit);
            result.UnitsCreated.Add(i.Unit.Name);
        }

        var item = Copy(db, i);
        item.Id = 0;
        // Setting the navigation, whether to a reused or a new unit, ties the item to it when
        // saved.
        item.Unit = unit;
        db.Items.Add(item);

        // Charge rules follow their charge head by code; a head this book lacks is left out.
        var codes = await src.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Code);
        // Two lookups remap each rule: source head id to code, then code to this book's head id.
        // For example, source head 4 with code C becomes this book's head with code C.
        var heads = await db.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Code, c => c.Id);
        foreach (var r in await src.ItemChargeRules.AsNoTracking().Where(r => r.ItemId == sourceId).ToListAsync())
        {
            if (!codes.TryGetValue(r.ChargeTypeId, out var code) || !heads.TryGetValue(code, out var headId)) continue;
            var rule = Copy(db, r);
            rule.Id = 0;
            rule.ItemId = 0;
            // The rule points at the unsaved item, so it receives the new item's Id in the same
            // save.
            rule.Item = item;
            rule.ChargeTypeId = headId;
            db.ItemChargeRules.Add(rule);
        }
        // Unit, item and rules go in one SaveChanges, so either all of them land or none do.
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>A detached copy of every scalar value of <paramref name="from"/>.</summary>
    private static T Copy<T>(BrineZoDbContext db, T from) where T : class, new()
    {
        var copy = new T();
        // SetValues copies properties by name onto the new instance, keys included, and leaves
        // navigations out, so related rows are copied separately by the callers.
        db.Entry(copy).CurrentValues.SetValues(from);
        return copy;
    }
}
