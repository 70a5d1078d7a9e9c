/*
 * Reads and writes master data: account groups, app settings, the active fiscal year, parties with
 * their addresses, and trade items. Each method opens its own DbContext from _factory and disposes
 * it on return, so calls share no tracked state and returned entities are detached. Each write
 * loads the row or creates it, copies trimmed input onto it, and saves it. Party saves build an
 * Account together with its Party, replace the address list inside a transaction, and clear the
 * sale-bill bank flag on other parties when it is set on this one. Item saves persist the item
 * first, then pass it and the same context to AddChargeRulesAsync.
 */
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>Master data access.</summary>
public partial class MasterService
{
    // ---- Account Groups ----

    /// <summary>Delete a user group. Built-in groups can't be deleted, and
    /// neither can one that still has sub-groups or holds ledgers.</summary>
    public async Task DeleteAccountGroupAsync(long id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // SingleAsync throws when no group has this id, so a bad id surfaces as an exception
        // rather than a silent no-op.
        var group = await db.AccountGroups.SingleAsync(g => g.Id == id);
        if (group.IsSystem)
            throw new InvalidOperationException(
                $"\"{group.Name}\" is a built-in group and can't be deleted.");
        // The checks run in order (built-in, then sub-groups, then ledgers), so the caller only
        // sees the first one that fails. Only direct children, those with ParentId equal to id,
        // are checked here.
        if (await db.AccountGroups.AnyAsync(g => g.ParentId == id))
            throw new InvalidOperationException(
                $"\"{group.Name}\" has sub-groups under it. Move or delete those first.");
        // A count rather than Any lets the message report the number, e.g. 3 accounts gives "still
        // holds 3 ledger(s)".
        var used = await db.Accounts.CountAsync(a => a.AccountGroupId == id);
        if (used > 0)
            throw new InvalidOperationException(
                $"\"{group.Name}\" still holds {used} ledger(s). Move them to another group first.");
        db.AccountGroups.Remove(group);
        await db.SaveChangesAsync();
    }

    // ---- App settings ----

    /// <summary>Value of one setting, or empty if it isn't set.</summary>
    public async Task<string> GetSettingAsync(string key)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var s = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key);
        // A missing row and a row whose Value is null both come back as "", so callers can't tell
        // the two apart.
        return s?.Value ?? "";
    }

    public async Task<(DateOnly start, DateOnly end)> GetActiveFiscalYearAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // SingleAsync throws when no fiscal year is active or when more than one is, so exactly
        // one active row must exist.
        var f = await db.FiscalYears.AsNoTracking().SingleAsync(x => x.IsActive);
        return (f.StartDate, f.EndDate);
    }

    /// <summary>Whole settings table as a dictionary.</summary>
    public async Task<Dictionary<string, string>> GetSettingsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Building the dictionary throws if two rows share a key.
        return await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
    }

    public async Task SaveSettingAsync(string key, string value)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // This query is tracked, not AsNoTracking, so changing Value on a found row is written by
        // SaveChangesAsync. Otherwise a new row is inserted.
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key);
        if (row is null) db.Settings.Add(new Setting { Key = key, Value = value });
        else row.Value = value;
        await db.SaveChangesAsync();
    }

    public async Task SaveSettingsAsync(IEnumerable<KeyValuePair<string, string>> values)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The input is materialized once, so it is enumerated only once, and the key list can be
        // sent to the database through Contains.
        var pairs = values.ToList();
        var keys = pairs.Select(p => p.Key).ToList();
        // One query loads every existing row for the given keys, instead of one query per key.
        var existing = await db.Settings.Where(s => keys.Contains(s.Key))
                                        .ToDictionaryAsync(s => s.Key);
        // Known keys are updated in place and unknown ones are added. Everything is written by the
        // single SaveChangesAsync below.
        foreach (var (k, v) in pairs)
        {
            if (existing.TryGetValue(k, out var row)) row.Value = v;
            else db.Settings.Add(new Setting { Key = k, Value = v });
        }
        await db.SaveChangesAsync();
    }

    // ---- Party helpers ----

    /// <summary>Create or update a bill-to party — a row in the shared Account
    /// master joined to a Party row.</summary>
    public async Task<Party> SavePartyAsync(Party input, long groupId = 0, string? hsnCode = null, decimal gstRate = 0)
    {
        await using var db = await _factory.CreateDbContextAsync();
        Party party;
        // An Id of 0 marks a new party.
        if (input.Id == 0)
        {
            // New party — defaults to Sundry Debtors unless a group is given.
            var gid = groupId != 0
                ? groupId
                : (await db.AccountGroups.SingleAsync(g => g.NameNorm == "SUNDRY DEBTORS")).Id;
            // The Account is created as part of the new Party, so adding the party inserts both
            // rows when the context is saved.
            party = new Party
            {
                Account = new Account
                {
                    Name = input.Name.Trim(),
                    Kind = "PARTY",
                    AccountGroupId = gid,
                }
            };
            db.Parties.Add(party);
        }
        else
        {
            // Include loads the Account so its name and group can be edited on the same tracked
            // entity.
            party = await db.Parties
                .Include(p => p.Account)        // shared master lives here
                .SingleAsync(p => p.Id == input.Id);
            party.Account!.Name = input.Name.Trim();     // a party's name lives on its Account
            if (groupId != 0) party.Account.AccountGroupId = groupId;   // 0 = leave the group alone
        }

        // HSN + GST rate live on Account (they're ledger master data).
        party.Account!.HsnCode = string.IsNullOrWhiteSpace(hsnCode) ? null : hsnCode.Trim();
        party.Account.GstRate = gstRate;

        party.Name       = input.Name.Trim();
        party.Address    = input.Address?.Trim();
        party.City       = input.City?.Trim();
        party.District   = input.District?.Trim();
        party.Pincode    = input.Pincode?.Trim();
        party.State      = input.State?.Trim();
        // A blank state code falls back to "06".
        party.StateCode  = string.IsNullOrWhiteSpace(input.StateCode) ? "06" : input.StateCode.Trim();
        party.GstRegType = string.IsNullOrWhiteSpace(input.GstRegType) ? null : input.GstRegType.Trim();
        // "Un-Registered" = no GSTIN, whatever was left typed in the box.
        party.Gstin      = input.GstRegType == "Un-Registered" || string.IsNullOrWhiteSpace(input.Gstin)
                               ? null : input.Gstin.Trim().ToUpperInvariant();
        // PAN is stored trimmed and uppercased, or null if blank.
        party.Pan        = string.IsNullOrWhiteSpace(input.Pan) ? null : input.Pan.Trim().ToUpperInvariant();
        party.Phone      = input.Phone?.Trim();
        party.MobileNo   = input.MobileNo?.Trim();
        party.Email      = input.Email?.Trim();
        party.MandiCode  = input.MandiCode?.Trim();
        party.PropName   = input.PropName?.Trim();
        party.SharePercent     = input.SharePercent;
        party.IsFarmer         = input.IsFarmer;
        party.IsTransporter    = input.IsTransporter;
        party.DefaultDueDays   = input.DefaultDueDays;
        party.InterestRate     = input.InterestRate;
        // Clean turns a blank bank field into null, whereas Address and the fields above keep ""
        // for whitespace-only input.
        party.BankName       = Clean(input.BankName);
        party.BankBranch     = Clean(input.BankBranch);
        party.BankAccountNo  = Clean(input.BankAccountNo);
        party.BankIfsc       = Clean(input.BankIfsc)?.ToUpperInvariant();
        // When the flag is set, other parties' flags are cleared directly in the database, before
        // the transaction below. For a new party Id is still 0 here, so every other flagged party
        // is cleared.
        party.PrintBankInSaleBill = input.PrintBankInSaleBill;
        // Only one party's bank per bill — clear any other's flag.
        if (party.PrintBankInSaleBill)
            await db.Parties.Where(p => p.PrintBankInSaleBill && p.Id != party.Id)
                            .ExecuteUpdateAsync(s => s.SetProperty(p => p.PrintBankInSaleBill, false));

        // The transaction spans the address delete and the save. If SaveChangesAsync throws, the
        // transaction is disposed without commit and the old addresses remain.
        await using var tx = await db.Database.BeginTransactionAsync();
        // Only an existing party can have address rows. ExecuteDeleteAsync runs immediately and
        // does not wait for SaveChangesAsync.
        if (party.Id != 0)
            await db.PartyAddresses.Where(a => a.PartyId == party.Id).ExecuteDeleteAsync();
        // Addresses without HasAnything are dropped before indexing, so SortOrder counts only kept
        // rows: inputs [A, empty, B] get 0 and 1. Null text becomes "", and a blank Country
        // becomes "India".
        party.Addresses = input.Addresses
            .Where(a => a.HasAnything)
            .Select((a, i) => new PartyAddress
            {
                SortOrder   = i,
                Label       = (a.Label       ?? "").Trim(),
                MailingName = (a.MailingName ?? "").Trim(),
                Address     = (a.Address     ?? "").Trim(),
                City        = (a.City        ?? "").Trim(),
                District    = (a.District    ?? "").Trim(),
                MandiCode   = (a.MandiCode   ?? "").Trim(),
                Pan         = (a.Pan         ?? "").Trim().ToUpperInvariant(),
                State       = (a.State       ?? "").Trim(),
                StateCode   = (a.StateCode   ?? "").Trim(),
                Country     = string.IsNullOrWhiteSpace(a.Country) ? "India" : a.Country.Trim(),
                Pincode     = (a.Pincode     ?? "").Trim(),
                GstRegType  = (a.GstRegType  ?? "").Trim(),
                Gstin       = (a.Gstin       ?? "").Trim().ToUpperInvariant()
            })
            .ToList();

        // One save writes the Account, the Party and the new address rows together.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return party;
    }

    public async Task<List<PartyAddress>> GetPartyAddressesAsync(long partyId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Rows come back in SortOrder, with Id as the tie-breaker.
        return await db.PartyAddresses.AsNoTracking()
            .Where(a => a.PartyId == partyId)
            .OrderBy(a => a.SortOrder).ThenBy(a => a.Id)
            .ToListAsync();
    }

    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The party whose bank shows on sale bills ("Print bank
    /// in sale-bill" flag). Null → no bank on the bill.</summary>
    public async Task<Party?> GetSaleBillBankAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // If several parties carry the flag, the first one by name is returned.
        return await db.Parties.AsNoTracking()
                              .Where(p => p.PrintBankInSaleBill)
                              .OrderBy(p => p.Name)
                              .FirstOrDefaultAsync();
    }

    /// <summary>The built-in non-inventory "Accounting Entry" item — ledger
    /// lines point here. Created if missing.</summary>
    public async Task<long> GetAccountingItemIdAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var norm = BrineZoDbContext.Norm("Accounting Entry");
        // Exact normalized match only.
        var existing = await db.Items.Where(i => i.NameNorm == norm).Select(i => i.Id).FirstOrDefaultAsync();
        if (existing != 0) return existing;

        // The item gets the unit with the lowest Id. FirstAsync throws if the Units table is
        // empty.
        var unitId = await db.Units.OrderBy(u => u.Id).Select(u => u.Id).FirstAsync();
        // The item is created inactive.
        var item = new Item { Name = "Accounting Entry", NameNorm = norm, UnitId = unitId, IsActive = false };
        db.Items.Add(item);
        await db.SaveChangesAsync();
        return item.Id;
    }

    // ---- Trade Items ----

    /// <summary>Create or update a stock item.</summary>
    public async Task<Item> SaveItemAsync(Item input)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // A new Item is added to the context and filled in below. An existing item is loaded
        // tracked, and SingleAsync throws if its id is missing.
        var item = input.Id == 0
            ? db.Items.Add(new Item()).Entity
            : await db.Items.SingleAsync(i => i.Id == input.Id);

        // Every field is overwritten from input, so the caller must send the complete item, not
        // just changed fields.
        item.Name          = input.Name.Trim();
        item.UnitId        = input.UnitId;
        item.HsnCode       = string.IsNullOrWhiteSpace(input.HsnCode) ? null : input.HsnCode.Trim();
        item.CgstRate      = input.CgstRate;
        item.SgstRate      = input.SgstRate;
        item.IgstRate      = input.IgstRate;
        // Charges — stored as flat columns.
        item.MarketFeeRate      = input.MarketFeeRate;
        item.MarketFeeEnabled   = input.MarketFeeEnabled;
        item.MarketFeeUpto      = input.MarketFeeUpto;
        item.MarketFeeElsePerQtl= input.MarketFeeElsePerQtl;
        item.HrdfRate           = input.HrdfRate;
        item.HrdfEnabled        = input.HrdfEnabled;
        item.HrdfUpto           = input.HrdfUpto;
        item.HrdfElsePerQtl     = input.HrdfElsePerQtl;
        item.LabourEnabled      = input.LabourEnabled;
        item.LabourPerBag       = input.LabourPerBag;
        item.LabourPerQty       = input.LabourPerQty;
        item.LabourFixed        = input.LabourFixed;
        item.MarketRate         = input.MarketRate;
        item.DefaultPackQty     = input.DefaultPackQty;
        // Blank text fields are stored as null.
        item.MaterialType       = string.IsNullOrWhiteSpace(input.MaterialType) ? null : input.MaterialType.Trim();
        item.ItemGroup          = string.IsNullOrWhiteSpace(input.ItemGroup) ? null : input.ItemGroup.Trim();
        item.GstNature          = string.IsNullOrWhiteSpace(input.GstNature) ? null : input.GstNature.Trim();

        // Saving first gives a new item its generated Id before it is passed, with the same
        // context, to AddChargeRulesAsync.
        await db.SaveChangesAsync();
        await AddChargeRulesAsync(item, db);
        return item;
    }

    /// <summary>Charge rules for one item.</summary>
    public async Task<List<ItemChargeRule>> GetItemRulesAsync(long itemId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Rules are returned untracked and in no particular order.
        return await db.ItemChargeRules.AsNoTracking()
            .Where(r => r.ItemId == itemId)
            .ToListAsync();
    }
}
