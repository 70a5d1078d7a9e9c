using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>
/// Seeding helpers: the master-data bootstrap, individual ensure/migrate steps,
/// and the base account-group hierarchy.
/// </summary>
public static partial class SeedData
{
/// <summary>
/// Adds the bank cheque presets from ChequeLibrary that are still missing; on an empty table the
/// CTS-2010 standard preset (or else the first one) becomes the default.
/// </summary>
public static void EnsureChequeProfile(BrineZoDbContext db)
{
	// Names are trimmed, nulls become empty, and matching ignores case, so "SBI " and "sbi" count
	// as the same bank.
	var have = db.ChequeProfiles.Select(p => p.BankName)
		.ToList().Select(n => (n ?? "").Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
	// This must be worked out before anything is added, because a default is picked only for a
	// table that started out empty.
	bool empty = have.Count == 0;
	var missing = ChequeLibrary.Presets()
		.Where(p => !have.Contains(p.BankName.Trim()))
		.ToList();
	if (missing.Count == 0)
		return;
	// Presets are forced to non-default first, so on an existing table the user's default is never
	// joined by a second one.
	foreach (var p in missing)
		p.IsDefault = false;
	if (empty)
		(missing.FirstOrDefault(p => string.Equals(p.BankName, "CTS-2010 Standard (any bank)", StringComparison.OrdinalIgnoreCase)) ?? missing[0]).IsDefault = true;
	db.ChequeProfiles.AddRange(missing);
	db.SaveChanges();
}
}
