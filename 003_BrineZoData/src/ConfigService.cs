using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// The configuration screens' data: each form's default charges, the charge heads' bases, the
/// per-form settings (due days) and the number series of the active fiscal year.
/// </summary>
public class ConfigService
{
    private readonly IDbContextFactory<BrineZoDbContext> _factory;

    public ConfigService(IDbContextFactory<BrineZoDbContext> factory)
    {
        _factory = factory;
    }

    // ---------- form charge defaults ----------

    /// <summary>The charges a form loads by default, in their column order.</summary>
    public async Task<List<FormChargeDefault>> GetFormChargeDefaultsAsync(string docTypeCode)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.FormChargeDefaults.AsNoTracking()
            .Where(d => d.DocTypeCode == docTypeCode)
            .OrderBy(d => d.SortOrder).ThenBy(d => d.Id)
            .ToListAsync();
    }

    /// <summary>Replaces a form's whole default list; the order given is the column order.</summary>
    public async Task SaveFormChargeDefaultsAsync(string docTypeCode,
        IEnumerable<(long ChargeTypeId, decimal Rate, ChargeCalcBasis Basis)> charges)
    {
        await using var db = await _factory.CreateDbContextAsync();
        db.FormChargeDefaults.RemoveRange(db.FormChargeDefaults.Where(d => d.DocTypeCode == docTypeCode));
        var i = 0;
        foreach (var (id, rate, basis) in charges)
            db.FormChargeDefaults.Add(new FormChargeDefault
            {
                DocTypeCode = docTypeCode, ChargeTypeId = id, Rate = rate, CalcBasis = basis, SortOrder = ++i
            });
        await db.SaveChangesAsync();
    }

    /// <summary>Stores the basis each charge head is calculated on by default.</summary>
    public async Task SaveChargeBasesAsync(IEnumerable<(long ChargeTypeId, ChargeCalcBasis Basis)> bases)
    {
        var wanted = bases.GroupBy(b => b.ChargeTypeId).ToDictionary(g => g.Key, g => g.Last().Basis);
        if (wanted.Count == 0) return;
        await using var db = await _factory.CreateDbContextAsync();
        foreach (var ct in await db.ChargeTypes.Where(c => wanted.Keys.Contains(c.Id)).ToListAsync())
            ct.CalcBasis = wanted[ct.Id];
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Adds a charge head with its own expense ledger (Direct Expenses) and income ledger (Direct
    /// Incomes), the way the seed creates the built-in ones. A name already used is refused.
    /// </summary>
    public async Task<ChargeType> AddChargeTypeAsync(string name, ChargeCalcBasis basis, decimal rate)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Enter the expense name.");
        var code = string.Join('_', BrineZoDbContext.Norm(name).Split(' '));

        await using var db = await _factory.CreateDbContextAsync();
        if (await db.ChargeTypes.AnyAsync(c => c.Code == code))
            throw new InvalidOperationException($"An expense named \"{name}\" already exists.");

        var expNorm = BrineZoDbContext.Norm(name + " A/c");
        var incNorm = BrineZoDbContext.Norm(name + " Income A/c");
        if (await db.Accounts.AnyAsync(a => a.NameNorm == expNorm || a.NameNorm == incNorm))
            throw new InvalidOperationException($"A ledger named \"{name} A/c\" or \"{name} Income A/c\" already exists.");

        var expGroup = await db.AccountGroups.SingleAsync(g => g.NameNorm == "DIRECT EXPENSES");
        var incGroup = await db.AccountGroups.SingleAsync(g => g.NameNorm == "DIRECT INCOMES");
        var sort = (await db.ChargeTypes.MaxAsync(c => (int?)c.SortOrder) ?? 0) + 1;
        var ct = new ChargeType
        {
            Code = code,
            Name = name,
            CalcBasis = basis,
            DefaultRate = rate,
            SortOrder = sort,
            ExpenseAccount = new Account { Name = name + " A/c", Kind = "GENERAL", AccountGroupId = expGroup.Id },
            IncomeAccount = new Account { Name = name + " Income A/c", Kind = "GENERAL", AccountGroupId = incGroup.Id },
        };
        db.ChargeTypes.Add(ct);
        await db.SaveChangesAsync();
        return ct;
    }

    // ---------- form settings ----------

    public async Task<List<FormSetting>> GetFormSettingsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.FormSettings.AsNoTracking().OrderBy(f => f.DocTypeCode).ToListAsync();
    }

    /// <summary>Inserts or updates the due days of one form.</summary>
    public async Task SaveFormSettingAsync(string docTypeCode, int dueDays)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var row = await db.FormSettings.SingleOrDefaultAsync(f => f.DocTypeCode == docTypeCode);
        if (row is null) db.FormSettings.Add(new FormSetting { DocTypeCode = docTypeCode, DueDays = dueDays });
        else row.DueDays = dueDays;
        await db.SaveChangesAsync();
    }

    // ---------- number series ----------

    /// <summary>Every numbering book of the active fiscal year.</summary>
    public async Task<List<DocSequence>> GetSequencesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.AsNoTracking().SingleAsync(f => f.IsActive);
        return await db.DocSequences.AsNoTracking()
            .Where(s => s.FiscalYearId == fy.Id)
            .OrderBy(s => s.SeriesCode)
            .ToListAsync();
    }

    public async Task SaveSequenceAsync(long id, string prefix, int nextNumber, int digits, string name, bool isDefault)
    {
        if (nextNumber < 1) throw new InvalidOperationException("The next number must be 1 or more.");
        await using var db = await _factory.CreateDbContextAsync();
        var seq = await db.DocSequences.SingleAsync(s => s.Id == id);
        seq.Prefix = (prefix ?? "").Trim();
        seq.NextNumber = nextNumber;
        seq.Digits = Math.Max(0, digits);
        seq.Name = string.IsNullOrWhiteSpace(name) ? seq.Name : name.Trim();
        seq.IsDefault = isDefault;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Adds a named series set: one book for every series of the "Main" set, numbered from 1, its
    /// prefix the given one put before the Main book's. Returns how many books were added.
    /// </summary>
    public async Task<int> AddSeriesSetAsync(string name, string prefix)
    {
        name = (name ?? "").Trim();
        prefix = (prefix ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("Enter a name for the series.");
        if (prefix.Length == 0) throw new InvalidOperationException("Enter a prefix, so its numbers differ from the Main series.");

        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        var books = await db.DocSequences.Where(s => s.FiscalYearId == fy.Id).ToListAsync();
        if (books.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A series named \"{name}\" already exists.");

        var codes = books.Select(s => s.SeriesCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var main in books.Where(s => s.Name == "Main"))
        {
            var code = main.SeriesCode + "/" + name.ToUpperInvariant();
            if (!codes.Add(code)) continue;
            db.DocSequences.Add(new DocSequence
            {
                FiscalYearId = fy.Id,
                DocTypeCode = main.DocTypeCode,
                SeriesCode = code,
                Name = name,
                IsDefault = false,
                Prefix = prefix + main.Prefix,
                NextNumber = 1,
                Digits = main.Digits,
            });
            added++;
        }
        await db.SaveChangesAsync();
        return added;
    }

    /// <summary>
    /// Removes a series set from every document type. The Main set, and a set a document of this
    /// year was numbered in, stay. Returns how many books were removed.
    /// </summary>
    public async Task<int> DeleteSeriesSetAsync(string name)
    {
        if (name == "Main") throw new InvalidOperationException("The Main series cannot be removed.");
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.SingleAsync(f => f.IsActive);
        var books = await db.DocSequences.Where(s => s.FiscalYearId == fy.Id && s.Name == name).ToListAsync();
        var codes = books.Select(s => s.SeriesCode).ToList();
        var used = await db.Documents.CountAsync(d => d.FiscalYearId == fy.Id && codes.Contains(d.SeriesCode));
        if (used > 0)
            throw new InvalidOperationException($"{used} document(s) of this year are numbered in \"{name}\"; it cannot be removed.");
        db.DocSequences.RemoveRange(books);
        await db.SaveChangesAsync();
        return books.Count;
    }
}
