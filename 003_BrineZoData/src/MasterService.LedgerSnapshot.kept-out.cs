// Kept out of the build (see README "kept out"): the Company, Godown and Currency CRUD, the Account and Item save/delete
// written against tables and columns this program does not have (Companies, Godowns, Currencies, ExchangeRates,
// VoucherLines, Account.CompanyId/Code, Item.Sku/Catalog/IsTcs, BrineZoDbContext().InitializedAsync()), and a
// nested LedgerSnapshotRow repeated from LedgerSnapshot.cs. No job of this program reaches them; MasterService.SettingsPartiesItems/.RulesAccounts/.DeletesProfiles
// hold the working SaveItemAsync, SaveAccountAsync and DeleteItemAsync.
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;


/// <summary>Archive management actions: create / edit / delete masters of all five types. All writes go through a short-lived
/// context so they cannot collide with the preview's long-lived one. Delete reports references instead of failing silently:
/// a parked doc blocks company / account / godown / carrier, an account posted on a round-off line cannot be deleted,
/// an item used anywhere is deactivated instead (TCS items), a company with company-scoped records cannot be deleted.</summary>
public partial class MasterService
{
    // ---------- company ----------
    public async Task SaveCompanyAsync(Company c)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        // An Id of 0 means a new record; any other Id updates the existing row in full.
        if (c.Id == 0) db.Companies.Add(c); else db.Companies.Update(c);
        await db.SaveChangesAsync();
    }

    public async Task<string?> DeleteCompanyAsync(long id)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        var docs  = await db.Documents.CountAsync(d => d.CompanyId == id);
        var accts = await db.Accounts.CountAsync(a => a.CompanyId == id);
        var items = await db.Items.CountAsync(i => i.CompanyId == id);
        // Only documents, accounts and items block the delete. The user links and godowns below
        // are removed with the company.
        if (docs + accts + items > 0) return $"Cannot delete: {docs} document(s), {accts} account(s), {items} item(s) belong to this company. Deactivate it instead.";
        // Dependent rows go first, then the company. These three deletes are not wrapped in a
        // transaction.
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM CompanyUsers WHERE CompanyId={id}");
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Godowns WHERE CompanyId={id}");
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Companies WHERE Id={id}");
        return null;
    }

    // ---------- account ----------
    public async Task<string?> SaveAccountAsync(Account a)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        if (a.Id == 0)
        {
            // The code is checked only when inserting. An edit that changes the code is not
            // checked here.
            if (await db.Accounts.AnyAsync(x => x.CompanyId == a.CompanyId && x.Code == a.Code))
                return $"Account code {a.Code} already exists in this company.";
            db.Accounts.Add(a);
        }
        else db.Accounts.Update(a);
        await db.SaveChangesAsync();
        return null;
    }

    public async Task<string?> DeleteAccountAsync(long id)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        // Round-off lines are counted too, so an account posted only on round-off lines cannot be
        // deleted.
        var lines = await db.VoucherLines.CountAsync(l => l.AccountId == id);
        if (lines > 0) return $"Account is used on {lines} voucher line(s). It cannot be deleted (part of its history); narrow it with Hide from picker instead.";
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Accounts WHERE Id={id}");
        return null;
    }

    // ---------- godown ----------
    public async Task<string?> SaveGodownAsync(Godown g)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        if (g.Id == 0)
        {
            // Same rule as for accounts: uniqueness per company is checked only on insert.
            if (await db.Godowns.AnyAsync(x => x.CompanyId == g.CompanyId && x.Code == g.Code))
                return $"Godown code {g.Code} already exists in this company.";
            db.Godowns.Add(g);
        }
        else db.Godowns.Update(g);
        await db.SaveChangesAsync();
        return null;
    }

    public async Task<string?> DeleteGodownAsync(long id)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        // A godown counts as used whether it is the source or the destination of a document.
        var n = await db.Documents.CountAsync(d => d.GodownId == id || d.DestGodownId == id);
        if (n > 0) return $"Godown is used on {n} document(s). Deactivate it instead.";
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Godowns WHERE Id={id}");
        return null;
    }

    // ---------- item (with charge rules) ----------
    public async Task<(bool Ok, string Message)> SaveItemAsync(Item item, List<ItemChargeRule> rules)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();

        // uniqueness
        var dup = await db.Items.FirstOrDefaultAsync(x => x.Id != item.Id &&
            (x.Name == item.Name || (x.Sku == item.Sku && x.Catalog == item.Catalog)));
        // The message blames the SKU whenever the SKU matches, even if the clash came from the
        // name.
        if (dup is not null) return (false, dup.Sku == item.Sku ? $"SKU '{item.Sku}' is already used by '{dup.Name}'." : $"Name '{item.Name}' is already used by another item.");

        // Update marks the whole item, so a new item (Id 0) is inserted here. It is saved first so
        // its rules are tied to the generated item.Id.
        db.Items.Update(item);
        await db.SaveChangesAsync();
        // TCS items keep no charge rules, so the rules passed in are ignored and any stored ones
        // are removed.
        if (item.IsTcs)
        {
            // TCS items do not use charge rules and have no HSN.
            item.HsnCode = null;
            var old = await db.ItemChargeRules.Where(r => r.ItemId == item.Id).ToListAsync();
            db.ItemChargeRules.RemoveRange(old);
        }
        else
        {
            var old = await db.ItemChargeRules.Where(r => r.ItemId == item.Id).ToListAsync();
            db.ItemChargeRules.RemoveRange(old);
            // Resetting Id to zero inserts each rule as a new row. Together with the removal
            // above, this replaces the item's whole rule set.
            foreach (var r in rules) { r.Id = 0; r.ItemId = item.Id; db.ItemChargeRules.Add(r); }
        }
        await db.SaveChangesAsync();
        return (true, "");
    }

    public async Task<string?> DeleteItemAsync(long id)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        var n = await db.DocumentLines.CountAsync(l => l.ItemId == id);
        if (n > 0) return $"Item is used on {n} document line(s). Deactivate it instead.";
        // Rules and item are removed in one transaction, so a failure leaves neither half deleted.
        await using var tx = await db.Database.BeginTransactionAsync();
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM ItemChargeRules WHERE ItemId={id}");
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Items WHERE Id={id}");
        await tx.CommitAsync();
        return null;
    }

    // ---------- currency ----------
    public async Task<string?> SaveCurrencyAsync(Currency c, List<ExchangeRate>? rates = null)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        var dup = await db.Currencies.FirstOrDefaultAsync(x => x.Id != c.Id && x.Code == c.Code);
        if (dup is not null) return $"Currency code '{c.Code}' already exists.";
        db.Currencies.Update(c);

        if (rates is not null)
        {
            // rule 1: one entry per date; rule 2: within the grid the dates must differ
            var clash = rates.GroupBy(r => r.RateDate).FirstOrDefault(g => g.Count() > 1);
            if (clash is not null) return $"Two entries are dated {clash.Key:dd-MMM-yyyy}. Use a different date for each.";
            // A new currency is saved first so its rates are tied to the generated c.Id.
            await db.SaveChangesAsync();

            var exRates = await db.ExchangeRates.Where(r => r.CurrencyId == c.Id).ToListAsync();
            // Existing rates are removed and the grid is inserted fresh. Passing null rates leaves
            // the stored grid untouched; an empty list clears it.
            db.ExchangeRates.RemoveRange(exRates);                 // replace the whole grid (rule 5)
            foreach (var r in rates) { r.Id = 0; r.CurrencyId = c.Id; db.ExchangeRates.Add(r); }
        }

        await db.SaveChangesAsync();
        return null;
    }

    public async Task<string?> DeleteCurrencyAsync(long id)
    {
        await using var db = await new BrineZoDbContext().InitializedAsync();
        var used = await db.Documents.CountAsync(d => d.CurrencyId == id);
        if (used > 0) return $"Currency is used on {used} document(s). Deactivate it instead.";
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM ExchangeRates WHERE CurrencyId={id}");
        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Currencies WHERE Id={id}");
        return null;
    }

    public sealed record LedgerSnapshotRow(DateOnly Date, string DocNo, string DocTypeShort, decimal Debit, decimal Credit, decimal RunningAfter);
}
