using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class MasterService
{
    private readonly IDbContextFactory<BrineZoDbContext> _factory;

    public MasterService(IDbContextFactory<BrineZoDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<List<Party>> GetPartiesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Parties
            .AsNoTracking()
            .Include(p => p.Account).ThenInclude(a => a.AccountGroup)
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Parties whose ledger group is Sundry Debtors or Sundry Creditors (or a group inside it).
    /// When neither group exists, every active party is returned instead.
    /// </summary>
    public async Task<List<Party>> GetTradingPartiesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var groups = await db.AccountGroups.AsNoTracking().ToListAsync();
        var tradingRoots = groups
            .Where(g => TradingGroups.Contains(g.NameNorm))
            .Select(g => g.Id)
            .ToArray();
        // With no Sundry Debtors or Sundry Creditors group in the chart, the method falls back to
        // the full active party list rather than returning nothing.
        if (tradingRoots.Length == 0)
            return await GetPartiesAsync();

        // Includes every group nested under a trading root at any depth, so a party filed in a
        // subgroup still counts.
        var wanted = GroupTree.WithDescendants(groups, tradingRoots);
        return await db.Parties
            .AsNoTracking()
            .Include(p => p.Account).ThenInclude(a => a.AccountGroup)
            .Where(p => p.IsActive && p.Account.AccountGroupId != null
                        && wanted.Contains(p.Account.AccountGroupId.Value))
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<Party?> GetPartyAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Parties
            .AsNoTracking()
            .Include(p => p.Account).ThenInclude(a => a.AccountGroup)
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    public async Task<List<Item>> GetItemsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Items
            .AsNoTracking()
            .Include(i => i.Unit)
            .Where(i => i.IsActive)
            .OrderBy(i => i.Name)
            .ToListAsync();
    }

    public async Task<List<string>> GetItemGroupsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Only non-empty group names are returned, each once, in sorted order. Inactive items
        // count too, since IsActive is not filtered.
        return await db.Items
            .AsNoTracking()
            .Where(i => i.ItemGroup != null && i.ItemGroup != "")
            .Select(i => i.ItemGroup!)
            .Distinct()
            .OrderBy(g => g)
            .ToListAsync();
    }

    public async Task<List<ChargeType>> GetChargeTypesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.ChargeTypes
            .AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    public async Task<List<Unit>> GetUnitsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Units have no active flag in this query, so all of them are returned.
        return await db.Units.AsNoTracking().OrderBy(u => u.Name).ToListAsync();
    }

    public async Task<List<Account>> GetAccountsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Accounts
            .AsNoTracking()
            .Include(a => a.AccountGroup)
            .Where(a => a.IsActive)
            .OrderBy(a => a.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Active accounts that hold cash or money at a bank: those of kind <c>CASH</c> or <c>BANK</c>,
    /// or filed under a group whose name contains CASH or BANK. Ordered by kind, then name.
    /// </summary>
    public async Task<List<Account>> GetCashBankAccountsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Accounts
            .AsNoTracking()
            .Include(a => a.AccountGroup)
            .Where(a => a.IsActive &&
                        (a.Kind == "CASH" || a.Kind == "BANK" ||
                         (a.AccountGroup != null &&
                          (a.AccountGroup.NameNorm.Contains("CASH") || a.AccountGroup.NameNorm.Contains("BANK")))))
            .OrderBy(a => a.Kind)
            .ThenBy(a => a.Name)
            .ToListAsync();
    }

    /// <summary>
    /// The active chart accounts a sale is posted to - tagged <c>SALES</c>, or filed under a group
    /// whose name contains "SALES".
    /// </summary>
    public async Task<List<Account>> GetSalesAccountsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Accounts
            .AsNoTracking()
            .Include(a => a.AccountGroup)
            .Where(a => a.IsActive &&
                        (a.SystemTag == "SALES" ||
                         (a.AccountGroup != null && a.AccountGroup.NameNorm.Contains("SALES"))))
            .OrderBy(a => a.Name)
            .ToListAsync();
    }

    /// <summary>
    /// The active chart accounts a purchase bill is posted to - same idea as
    /// <see cref="GetSalesAccountsAsync"/>, keyed off <c>PURCHASES</c> / "PURCHASE" instead.
    /// </summary>
    public async Task<List<Account>> GetPurchaseAccountsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Accounts
            .AsNoTracking()
            .Include(a => a.AccountGroup)
            .Where(a => a.IsActive &&
                        (a.SystemTag == "PURCHASES" ||
                         (a.AccountGroup != null && a.AccountGroup.NameNorm.Contains("PURCHASE"))))
            .OrderBy(a => a.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Every ledger group, arranged into tree order by <see cref="GroupTree"/>.
    /// </summary>
    public async Task<List<AccountGroup>> GetAccountGroupsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var all = await db.AccountGroups.AsNoTracking().ToListAsync();

        return GroupTree.Arrange(all);
    }

    /// <summary>
    /// Saves a chart-of-accounts group: creates one when <paramref name="id"/> is 0, renames/refiles
    /// one otherwise. The built-in groups can only be re-filed, not renamed, while the ones a firm
    /// makes itself can be renamed freely. Group names are unique across the whole chart, so a
    /// duplicate is refused up front rather than left to fail on insert.
    /// </summary>
    /// <param name="sortOrder">0 means "put it last among its siblings" on create and "leave the existing order alone" on rename.</param>
    public async Task<AccountGroup> SaveAccountGroupAsync(long id, string name, long parentId, int sortOrder = 0)
    {
        // Trimmed before the empty check and the duplicate check, so a name of spaces alone is
        // refused and a name with padding matches its trimmed twin.
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Enter a group name.");

        await using var db = await _factory.CreateDbContextAsync();

        var all = await db.AccountGroups.AsNoTracking().ToListAsync();
        var norm = BrineZoDbContext.Norm(name);
        // The check runs on the normalized name, so two names that normalize alike count as a
        // duplicate. Leaving out the group being saved lets a rename keep its own name or change
        // only its spelling.
        if (all.Any(g => g.Id != id && g.NameNorm == norm))
            throw new InvalidOperationException($"A group named \"{name}\" already exists. Group names are unique across the whole chart, exactly as in Tally.");

        AccountGroup? parent = null;
        if (parentId != 0)
        {
            parent = all.FirstOrDefault(g => g.Id == parentId)
                     ?? throw new InvalidOperationException("The group you chose in \"Under\" no longer exists.");
            // Only an existing group can form a loop; a new one has no descendants yet. This check
            // also refuses making a group its own parent.
            if (id != 0 && GroupTree.WouldLoop(all, id, parentId))
                throw new InvalidOperationException($"\"{name}\" cannot sit under \"{parent.Name}\" - that group is inside it.");
        }

        if (id == 0)
        {
            if (parent is null)
                throw new InvalidOperationException("Choose the group this one comes Under. New primary groups can't be created - file it under one of the seeded primary groups instead.");

            // The new group takes its parent's nature, so it lands on the same side of the Balance
            // Sheet.
            var sort = sortOrder != 0 ? sortOrder : NextSort(all, parent.Id);
            var created = new AccountGroup
            {
                Name = name,
                Nature = parent.Nature,
                IsSystem = false,
                ParentId = parent.Id,
                SortOrder = sort,
            };
            db.AccountGroups.Add(created);
            await db.SaveChangesAsync();
            return created;
        }

        // Loaded again with tracking because the rows in all are AsNoTracking and changes to them
        // would not be saved.
        var group = await db.AccountGroups.SingleAsync(g => g.Id == id);
        // Ordinal comparison means even a change of letter case counts as a rename of a built-in
        // group.
        if (group.IsSystem && !group.Name.Equals(name, StringComparison.Ordinal))
            throw new InvalidOperationException($"\"{group.Name}\" is a built-in group - it can be re-filed under another group, but not renamed.");

        if (parent is not null && parent.Nature != group.Nature)
        {
            if (group.IsSystem)
                throw new InvalidOperationException(
                    $"\"{group.Name}\" is {group.Nature} and \"{parent.Name}\" is {parent.Nature}. " +
                    "A built-in group can only sit under one of the same kind, or the Balance Sheet would move it to the wrong side.");

            // Re-filing under a parent of the other nature flips the whole branch, not just this
            // group, so a child never keeps a nature different from its ancestor's. Built-in
            // groups never get here, since they were refused above.
            var subtree = GroupTree.WithDescendants(all, new[] { group.Id });
            // These rows are tracked, unlike the list in all, so the nature change is written by
            // the save below.
            foreach (var child in await db.AccountGroups.Where(g => subtree.Contains(g.Id)).ToListAsync())
                child.Nature = parent.Nature;
        }

        group.Name = name;
        // A parentId of 0 makes an existing group a top-level group; only creating one needs a
        // parent.
        group.ParentId = parent?.Id;
        if (sortOrder != 0)
            group.SortOrder = sortOrder;
        await db.SaveChangesAsync();
        return group;
    }

    /// <summary>Next free sort slot after <paramref name="parentId"/>'s existing children.</summary>
    private static int NextSort(IEnumerable<AccountGroup> all, long? parentId)
    {
        var siblings = all.Where(g => g.ParentId == parentId).ToList();
        // Gaps are kept: with siblings at 1, 2 and 7 the next slot is 8. A parent with no children
        // starts at 1.
        return siblings.Count == 0 ? 1 : siblings.Max(g => g.SortOrder) + 1;
    }
}
