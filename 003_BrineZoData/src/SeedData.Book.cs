using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>
/// Seeding helpers: the master-data bootstrap, individual ensure/migrate steps,
/// and the base account-group hierarchy.
/// </summary>
public static partial class SeedData
{
/// <summary>Makes a year's database ready as the program opens a year: creates the tables, patches an
/// older schema, and seeds the masters, the fiscal year (when given), the groups, the system ledgers
/// and the cheque and tag profiles.</summary>
public static void EnsureBook(BrineZoDbContext db, int? fyStartYear)
{
	db.Database.EnsureCreated();
	SchemaPatch.Apply(db);
	EnsureSeeded(db, fyStartYear);
	if (fyStartYear is int year) EnsureFiscalYear(db, year);
	EnsureAccountGroups(db);
	EnsureSystemAccounts(db);
	EnsureChequeProfile(db);
	EnsureTagProfile(db);
	SchemaPatch.Apply(db);   // the one-time patches run on a newly seeded book now, not over the user's first changes at its next opening
}

/// <summary>Adds the default tag sheet, or brings legacy tag profiles up to the current font sizes.</summary>
public static void EnsureTagProfile(BrineZoDbContext db)
{
	// A4 portrait (210x297mm), five tags across.
	if(!db.TagProfiles.Any())
	{
		// Five 39mm tags with 1mm gaps plus a 6mm left margin take 6 + 5×39 + 4×1 = 205mm of the
		// 210mm page width.
		db.TagProfiles.Add(new TagProfile { Name = "A4 5-up", IsDefault = true,
			PageWidthMm = 210, PageHeightMm = 297, MarginLeftMm = 6, MarginTopMm = 10,
			Columns = 5, TagWidthMm = 39, TagHeightMm = 25, ColGapMm = 1, RowGapMm = 2,
			FontName = "Segoe UI", FontSize = 8, DateFontSize = 6.5m, NameFontSize = 7,
			PadXMm = 2, PadYMm = 1.5m, LineGapMm = 3.8m });
		db.SaveChanges();
	}
	else
	{
		// existing DBs pointing at the installed legacy tag sheet
		var legacy = db.TagProfiles.Where(t => t.DateFontSize == 9.5m).ToList();
		if(legacy.Count > 0)
		{
			foreach(var t in legacy)
			{
				t.DateFontSize = 6.5m;   // batch & date on one line now
				t.NameFontSize = 7;
				// The line gap and padding are changed only while they still hold the legacy
				// values, so the user's own tweaks survive.
				if(t.LineGapMm == 5m) t.LineGapMm = 3.8m;
				if(t.PadYMm == 2m) t.PadYMm = 1.5m;
			}
			db.SaveChanges();
		}
	}
}
}
