using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>
/// Seeding helpers: the master-data bootstrap, individual ensure/migrate steps,
/// and the base account-group hierarchy.
/// </summary>
public static partial class SeedData
{
        /// <summary>Creates any missing base account groups and returns them by name.</summary>
        public static Dictionary<string, AccountGroup> EnsureAccountGroups(BrineZoDbContext db)
        {
                // Index EXISTING groups by NameNorm rather than assuming a pristine hierarchy, so
                // groups already present are reused and only the missing ones are added.
                var existing = db.AccountGroups.ToDictionary(g => g.NameNorm, StringComparer.Ordinal);
                // The returned map is case-insensitive so callers can look groups up by the seeded
                // spelling even when an existing group differs in case.
                var map = new Dictionary<string, AccountGroup>(StringComparer.OrdinalIgnoreCase);
                var addedAny = false;
                // Chart lists every parent before its children, so map[parent] is always filled by
                // the time a child needs it; reordering Chart would throw KeyNotFoundException.
                foreach (var (name, nature, parent, order) in Chart)
                {
                        if (existing.TryGetValue(BrineZoDbContext.Norm(name), out var found))
                        {
                                // An existing group is reused as is, so its nature, parent and
                                // sort order are never corrected here.
                                map[name] = found;   // reuse the existing group as this seeded name's parent
                                continue;
                        }
                        // New groups are only tracked until SaveChanges, so a child can point at a
                        // parent that has no Id yet.
                        var g = new AccountGroup { Name = name, Nature = nature, IsSystem = true, SortOrder = order,
                                Parent = parent is null ? null : map[parent] };
                        db.AccountGroups.Add(g);
                        map[name] = g;
                        addedAny = true; 
                }
                // One save for the whole batch, and none at all when every group already exists.
                if (addedAny)
                        db.SaveChanges();
                return map;
        }

/// <summary>
/// If the active fiscal year does not start in <paramref name="startYear"/> and nothing has been
/// posted yet, moves it to the April–March year beginning in that year.
/// </summary>
public static void EnsureFiscalYear(BrineZoDbContext db, int startYear)
{
	// Only the active year is considered; a database with no active year is left without one.
	var fy = db.FiscalYears.FirstOrDefault(f => f.IsActive);
	if(fy is null || fy.StartDate.Year == startYear)
		return;
	// Once any document or ledger entry exists, the dates are frozen, because moving them could
	// leave posted data outside its year.
	if(db.Documents.Any() || db.LedgerEntries.Any())
		return;   // a real year with activity — leave it alone
	// Example: startYear 2024 gives code "2024-25"; 2099 gives "2099-00" because of the modulo
	// 100.
	fy.Code = $"{startYear}-{((startYear + 1) % 100):D2}";
	fy.StartDate = new DateOnly(startYear, 4, 1);
	fy.EndDate = new DateOnly(startYear + 1, 3, 31);
	db.SaveChanges();
}

/// <summary>
/// Upgrades an existing DB: renames legacy ledgers and units, relinks Dami's income ledger
/// and adds any missing system ledgers.
/// </summary>
public static void EnsureSystemAccounts(BrineZoDbContext db)
{
	// An empty Accounts table means a fresh database, and EnsureSeeded creates these ledgers with
	// their final names.
	if(!db.Accounts.Any())
		return;   // a fresh DB gets them through EnsureSeeded

	bool NameFree(string name)
	{
		var norm = BrineZoDbContext.Norm(name);
		return !db.Accounts.Any(a => a.NameNorm == norm);
	}

	// The opening-balance ledger used to be named "Opening Balances A/c"; rename it to
	// "Suspense A/c" when that name is still free.
	var oldOpening = db.Accounts.FirstOrDefault(a => a.SystemTag == "OPENING_BALANCES");
	// The rename happens only when the ledger still has its exact old name, so a user's own rename
	// is kept.
	if(oldOpening is not null && oldOpening.Name == "Opening Balances A/c" && NameFree("Suspense A/c"))
	{
		oldOpening.Name = "Suspense A/c";
		db.SaveChanges();
	}

	string pcsNorm = BrineZoDbContext.Norm("Pcs/Nos");
	// The match is on the exact stored Name "Bag", not on NameNorm, so other spellings are not
	// renamed.
	var trayUnit = db.Units.FirstOrDefault(u => u.Name == "Bag");   // a pre-rename bootstrap's "Bag" unit = trays
	// The unit is skipped when a Pcs/Nos unit already exists, which avoids two units with the same
	// normalised name.
	if(trayUnit is not null && !db.Units.Any(u => u.NameNorm == pcsNorm))
	{
		trayUnit.Name = "Pcs/Nos";
		trayUnit.UqcCode = "PCS";
		db.SaveChanges();
	}

	// An older bootstrap multiplied a quintal's kg by 100 (20 bags of 50 kg read 100,000 quintals);
	// a quintal is the kg divided by 100.
	var quintal = db.Units.FirstOrDefault(u => u.Name == "Quintal" && u.ConversionOp == ConversionOp.Multiply && u.ConversionFactor == 100m);
	if(quintal is not null)
	{
		quintal.ConversionOp = ConversionOp.Divide;
		db.SaveChanges();
	}

	// Tags an untagged ledger of the same name, or adds a new ledger under a free name.
	void EnsureTagged(string name, string tag, Func<AccountGroup> group, string kind = "SYSTEM")
	{
		// The tag decides whether the ledger exists, so the step can be re-run and never adds a
		// second ledger with the same tag.
		if(db.Accounts.Any(a => a.SystemTag == tag))
			return;
		var nameNorm = BrineZoDbContext.Norm(name);
		var existing = db.Accounts.FirstOrDefault(a => a.NameNorm == nameNorm);
		// A same-named ledger that already carries another tag is never retagged; the else branch
		// adds a new ledger instead.
		if(existing is not null && existing.SystemTag is null)
		{
			existing.SystemTag = tag;
			if(existing.Kind == "GENERAL") existing.Kind = kind;   // don't clobber a CASH/SUNDRY kind
		}
		else
		{
				// Name missing or held by another system ledger — disambiguate rather than fail or link the wrong one.
				string n = name;
				// Example: with "TDS on Sale A/c" taken, the new ledger becomes "TDS on Sale A/c
				// (2)", then "(3)", and so on.
				int k = 2;
				while (!NameFree(n))
				{
						n = $"{name} ({k})";
						k++;
				}
				// The group delegate runs only here, so a fallback group is looked up only when a
				// ledger is actually created.
				db.Accounts.Add(new Account { Name = n, Kind = kind, SystemTag = tag, AccountGroup = group() });
		}
		db.SaveChanges();
	}
	// Each fallback uses First, not FirstOrDefault, so a database with no group of the needed
	// nature throws instead of adding an orphan ledger.
	EnsureTagged("Commission Expense A/c", "COMMISSION_EXPENSE",
		() => db.AccountGroups.FirstOrDefault(g => g.Name == "Direct Expenses")
			?? db.AccountGroups.First(g => g.Nature == AccountNature.Expense));
	// Repair Dami's income ledger: if the Dami charge posts its income to the Commission income
	// ledger, relink it to its own "Dami Income A/c" (created when missing).
	{
		var damiCharge = db.ChargeTypes.FirstOrDefault(c => c.Code == "DAMI");
		var commission = db.Accounts.FirstOrDefault(a => a.SystemTag == "COMMISSION_INCOME");
		// The relink happens only while Dami still shares the Commission income ledger, so any
		// other mapping the user chose is kept.
		if (damiCharge is not null && commission is not null && damiCharge.IncomeAccountId == commission.Id)
		{
			var want = BrineZoDbContext.Norm("Dami Income A/c");
			var dami = db.Accounts.FirstOrDefault(a => a.NameNorm == want);
			if (dami is null)
			{
				var grp = db.AccountGroups.FirstOrDefault(g => g.Name == "Direct Incomes")
					?? db.AccountGroups.First(g => g.Nature == AccountNature.Income);
				dami = new Account { Name = "Dami Income A/c", Kind = "GENERAL", AccountGroup = grp };
				db.Accounts.Add(dami);
				// The new ledger is saved first so that dami.Id is a real key before it is copied
				// into the charge.
				db.SaveChanges();
			}
			damiCharge.IncomeAccountId = dami.Id;
			db.SaveChanges();
		}
	}
	// "TDS on Sale A/c" goes under Duties & Taxes (or the first liability group).
	EnsureTagged("TDS on Sale A/c", "TDS_ON_SALE",
		() => db.AccountGroups.FirstOrDefault(g => g.Name == "Duties & Taxes")
			?? db.AccountGroups.First(g => g.Nature == AccountNature.Liability), "TAX");
	// The existing-name check in EnsureTagged works on NameNorm, so a "Profit & Loss A/c" the user
	// created earlier gets tagged rather than duplicated.
	EnsureTagged("Profit & Loss A/c", "PROFIT_LOSS",
		() => db.AccountGroups.FirstOrDefault(g => g.Name == "Capital")
			?? db.AccountGroups.First(g => g.Nature == AccountNature.Equity));
	EnsureTagged("Opening Stock A/c", "OPENING_STOCK",
		() => OpeningStockGroup(db));
}

/// <summary>Finds the Stock-in-Hand group, adding it when missing.</summary>
private static AccountGroup OpeningStockGroup(BrineZoDbContext db)
{
	// The lookup is on NameNorm, so a Stock-in-Hand group with different case or spacing is
	// reused.
	var stockNorm = BrineZoDbContext.Norm("Stock-in-Hand");
	var group = db.AccountGroups.FirstOrDefault(g => g.NameNorm == stockNorm);
	if(group is null)
	{
		// The added group has no parent and is not saved here; it is written by the SaveChanges in
		// EnsureTagged together with the ledger that uses it.
		group = new AccountGroup { Name = "Stock-in-Hand", Nature = AccountNature.Asset, IsSystem = true, SortOrder = 13 };
		db.AccountGroups.Add(group);
	}
	return group;
}
}
