/*
 * Runs the database layer against real files in a temporary folder for each test. It covers
 * creating and seeding an encrypted company year, the one-time schema patch, encrypting a plain
 * file in place, building, checking and restoring zipped backups, and pruning backups by a day,
 * week and month policy. CreateYear repeats the start-up steps, so a test begins from the state a
 * fresh year has on disk. TwoYearCompany wraps two such years and a company info file into a
 * BackupSource. Files are read through DbKey.ConnString or through a bare "Data Source" string,
 * and the bare string must fail on an encrypted file.
 */
using System.IO.Compression;
using BrineZo.Data;
using BrineZo.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BrineZo.Tests;

public sealed class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own folder and
    /// no test sees another's databases or backups.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("brinezo-db-").FullName;

    public void Dispose()
    {
        // Pooled connections can keep database files open. Clearing every pool first releases
        // them, so the recursive delete below is not blocked by a handle still in use.
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Every context opens through DbKey.ConnString, the same string Count uses for keyed reads, so
    /// EF and raw SQL see the file in the same way.
    /// </summary>
    private static BrineZoDbContext Open(string path) => new(new DbContextOptionsBuilder<BrineZoDbContext>()
        .UseSqlite(DbKey.ConnString(path)).Options);

    // The program's own start-up sequence (App.Initialize) for a company year.
    private string CreateYear(string folder, int startYear)
    {
        // The year file uses BackupService.DbFileName inside a folder named per year, which is the
        // name the backup code looks for.
        var path = Path.Combine(dir, folder, BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Leftover temp files are cleared before EnsureEncrypted runs. On a path with no file yet,
        // EnsureEncrypted must report false because there is nothing to convert.
        DbCipher.CleanupTemp(path);
        Assert.False(DbCipher.EnsureEncrypted(path));
        using var db = Open(path);
        // The order matters: the schema comes first, the patch runs on the empty schema, and the
        // seeding calls follow.
        db.Database.EnsureCreated();
        SchemaPatch.Apply(db);
        SeedData.EnsureSeeded(db, startYear);
        SeedData.EnsureAccountGroups(db);
        SeedData.EnsureSystemAccounts(db);
        return path;
    }

    /// <summary>
    /// Count opens a separate connection with whatever string it is given, so one file can be
    /// probed both with and without the key.
    /// </summary>
    private static long Count(string connString, string sql)
    {
        using var conn = new SqliteConnection(connString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    [Fact]
    public void NewCompanyYear_IsEncryptedAndSeeded()
    {
        var path = CreateYear("2025", 2025);
        // Without the key, even reading sqlite_master throws, which shows the whole file is
        // encrypted and not only some tables.
        Assert.Throws<SqliteException>(() => Count($"Data Source={path};Pooling=False", "SELECT COUNT(*) FROM sqlite_master;"));
        Assert.True(Count(DbKey.ConnString(path), "SELECT COUNT(*) FROM Accounts;") > 0);

        using var db = Open(path);
        Assert.True(db.AccountGroups.Count() > 5);
        var tags = db.Accounts.Where(a => a.SystemTag != null).Select(a => a.SystemTag).ToList();
        Assert.Contains(SystemTags.GstOutCgst, tags);
        Assert.Contains(SystemTags.Cash, tags);
        Assert.Contains(SystemTags.RoundOff, tags);
        Assert.Equal(1, db.Parties.Count(p => p.Name == "Cash"));
        Assert.Contains(db.ChargeTypes, c => c.Code == ChargeCodes.MarketFee);
        // One start year gives exactly one fiscal year. A start of 2025 gives the code "2025-26".
        var fy = Assert.Single(db.FiscalYears);
        Assert.Equal("2025-26", fy.Code);
        Assert.Contains(db.DocSequences, s => s.FiscalYearId == fy.Id && s.DocTypeCode == DocTypes.SaleBill);
    }

    [Fact]
    public void SchemaPatch_SwitchesLeviesOnce_ThenChangesNothing()
    {
        var path = CreateYear("2025", 2025);
        using var db = Open(path);
        // CreateYear already ran Apply before seeding. This call after seeding must still report
        // the commodity-slab switch, and the call at the end must report nothing.
        var first = SchemaPatch.Apply(db);
        Assert.Contains(first, l => l.Contains("commodity slab"));
        Assert.All(db.ChargeTypes.Where(c => c.Code == ChargeCodes.Hrdf || c.Code == ChargeCodes.Labour).ToList(),
            c => Assert.Equal(ChargeCalcBasis.CommoditySlab, c.CalcBasis));
        Assert.Empty(SchemaPatch.Apply(db));
    }

    [Fact]
    public void NewBook_BasisChosenInItsFirstSession_SurvivesReopening()
    {
        // This bypasses CreateYear and EnsureEncrypted and goes straight to EnsureBook on a new
        // file.
        var path = Path.Combine(dir, "2025", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var db = Open(path))
        {
            SeedData.EnsureBook(db, 2025);
            // The basis is changed in the same session that created the book. The second
            // EnsureBook session must not reset it, and the third session reads PerBag back.
            db.ChargeTypes.Single(c => c.Code == ChargeCodes.MarketFee).CalcBasis = ChargeCalcBasis.PerBag;
            db.SaveChanges();
        }
        using (var db = Open(path)) SeedData.EnsureBook(db, 2025);
        using (var db = Open(path))
            Assert.Equal(ChargeCalcBasis.PerBag, db.ChargeTypes.Single(c => c.Code == ChargeCodes.MarketFee).CalcBasis);
    }

    [Fact]
    public void EnsureEncrypted_TurnsPlainFileIntoEncryptedOneWithItsRows()
    {
        // Builds a plain, unencrypted file. AUTOINCREMENT makes SQLite create sqlite_sequence, so
        // the conversion has to carry that table along with the index and rows. Pooling is off so
        // no handle stays open on the file.
        var path = Path.Combine(dir, "plain.db");
        using (var conn = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE T (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT); CREATE INDEX IX_T ON T (Name); INSERT INTO T (Name) VALUES ('a'), ('b');";
            cmd.ExecuteNonQuery();
        }
        // The first call converts the file and returns true. The second finds it already encrypted
        // and returns false.
        Assert.True(DbCipher.EnsureEncrypted(path));
        Assert.False(DbCipher.EnsureEncrypted(path));
        Assert.Equal(2, Count(DbKey.ConnString(path), "SELECT COUNT(*) FROM T;"));
        Assert.Equal(1, Count(DbKey.ConnString(path), "SELECT COUNT(*) FROM sqlite_master WHERE name = 'IX_T';"));
        Assert.Throws<SqliteException>(() => Count($"Data Source={path};Pooling=False", "SELECT COUNT(*) FROM T;"));
        // After the conversion only the database file is left in the folder, with no temporary
        // copy beside it.
        Assert.Single(Directory.GetFiles(dir));
    }

    private BackupSource TwoYearCompany()
    {
        // Two years, 2024 and 2025, are each created in a folder named after the year. The source
        // uses company number "7", which the retention test below also filters on.
        var years = new[] { 2024, 2025 }.Select(y => new BackupYear(y, y.ToString(), CreateYear(y.ToString(), y))).ToList();
        var info = Path.Combine(dir, "company.json");
        File.WriteAllText(info, "{\"Name\":\"Test Traders\"}");
        return new BackupSource("7", "Test Traders", info, years);
    }

    [Fact]
    public void Backup_OfTwoYears_ChecksAndRestores()
    {
        var outcome = BackupService.Create(TwoYearCompany(), Path.Combine(dir, "backups"));
        Assert.Equal(2, outcome.Years);
        // The manifest lists the financial files in year order, and each one carries its start
        // year.
        var manifest = BackupService.ReadManifest(outcome.Path)!;
        Assert.Equal([2024, 2025], manifest.Files.Where(f => f.Kind == BackupService.Kind.Financial).Select(f => f.StartYear!.Value));

        var check = RestoreService.Check(outcome.Path);
        // The joined problem list is passed as the failure message, so a failed check shows its
        // reasons.
        Assert.True(check.Ok, string.Join("; ", check.Problems));
        using var pkg = RestoreService.Open(outcome.Path);
        Assert.Equal(2, pkg.Years.Count);
        // Years[1] is the 2025 year, so its restored database must hold the fiscal year "2025-26".
        using var db = Open(pkg.Years[1].DbPath);
        Assert.Equal("2025-26", db.FiscalYears.Single().Code);
    }

    [Fact]
    public void Backup_LeavesNothingDue()
    {
        var source = TwoYearCompany();
        var outcome = BackupService.Create(source, Path.Combine(dir, "backups"));
        // IsDue compares the source against the time the backup was taken. Right after the backup
        // nothing is newer.
        Assert.False(BackupService.IsDue(source, outcome.TakenAtUtc));
    }

    [Fact]
    public void Backup_IsDueAgain_AfterAnEntryStillInTheWal()
    {
        var source = TwoYearCompany();
        var outcome = BackupService.Create(source, Path.Combine(dir, "backups"));
        // The write goes to year 2024 after the backup. As the test name says, it is still in the
        // WAL, and IsDue must count it as a change.
        using (var db = Open(source.Years[0].DbPath))
        {
            db.Settings.Add(new BrineZo.Domain.Entities.Setting { Key = "test.after_backup", Value = "1" });
            db.SaveChanges();
        }
        Assert.True(BackupService.IsDue(source, outcome.TakenAtUtc));
    }

    [Fact]
    public void Backup_OfAYearStillInThePlainForm_Restores()
    {
        // This 2023 year is created with the bare connection string and is never encrypted, so the
        // backup and restore must handle a plain file as well.
        var plain = Path.Combine(dir, "2023", BackupService.DbFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(plain)!);
        using (var db = new BrineZoDbContext(new DbContextOptionsBuilder<BrineZoDbContext>()
            .UseSqlite($"Data Source={plain};Pooling=False").Options))
        {
            db.Database.EnsureCreated();
            SeedData.EnsureSeeded(db, 2023);
        }
        var source = new BackupSource("7", "Test Traders", Path.Combine(dir, "company.json"), [new BackupYear(2023, "2023", plain)]);
        var outcome = BackupService.Create(source, Path.Combine(dir, "backups"));
        Assert.False(BackupService.IsDue(source, outcome.TakenAtUtc));
        using var pkg = RestoreService.Open(outcome.Path);
        using var restored = Open(pkg.Years[0].DbPath);
        Assert.Equal("2023-24", restored.FiscalYears.Single().Code);
    }

    [Fact]
    public void SameDayBackup_OpenedBeforeTheSafetyBackupPrunesIt_StillRestores()
    {
        var source = TwoYearCompany();
        var folder = Path.Combine(dir, "backups");
        var chosen = BackupService.Create(source, folder);
        // The package is opened before the safety backup and the prune run. The prune then deletes
        // the chosen zip, and the package's 2025 database must still open, so reading it must not
        // need the zip to stay on disk.
        using var pkg = RestoreService.Open(chosen.Path);   // as RestoreDialog.RestoreOver, before its safety backup
        BackupService.Create(source, folder, tag: "beforerestore");
        BackupRetention.Prune(folder, "7", new RetentionPolicy(7, 4, 12));
        Assert.False(File.Exists(chosen.Path));
        using var db = Open(pkg.Years[1].DbPath);
        Assert.Equal("2025-26", db.FiscalYears.Single().Code);
    }

    [Fact]
    public void Backup_WithAlteredSnapshot_FailsTheCheck()
    {
        var outcome = BackupService.Create(TwoYearCompany(), Path.Combine(dir, "backups"));
        // The zip is opened in Update mode, so the byte change is written back into the 2024 entry
        // when the archive is disposed.
        using (var zip = ZipFile.Open(outcome.Path, ZipArchiveMode.Update))
        {
            using var s = zip.GetEntry("2024/" + BackupService.DbFileName)!.Open();
            s.Seek(5000, SeekOrigin.Begin);
            var b = s.ReadByte();
            s.Seek(5000, SeekOrigin.Begin);
            // Inverting every bit always changes the byte: 0x41 becomes 0xBE. The snapshot then no
            // longer matches what the manifest recorded.
            s.WriteByte((byte)~b);
        }
        var check = RestoreService.Check(outcome.Path);
        Assert.False(check.Ok);
        Assert.Contains(check.Problems, p => p.StartsWith("2024/"));
        // Open refuses a package that fails its check and throws instead of handing out the
        // altered files.
        Assert.Throws<InvalidOperationException>(() => RestoreService.Open(outcome.Path));
    }

    [Fact]
    public void ZipWithSomeoneElsesManifest_IsNotABackup()
    {
        var folder = Path.Combine(dir, "downloads");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "extension.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry(BackupService.ManifestName).Open()))
            w.Write("{\"manifest_version\":3,\"name\":\"Some Extension\",\"version\":\"1.0\"}");
        Assert.Empty(BackupService.List(folder));
        Assert.False(RestoreService.Check(path).Ok);
    }

    [Fact]
    public void RetentionPrune_KeepsNewestPerDayWeekAndMonth()
    {
        var folder = Path.Combine(dir, "backups");
        Directory.CreateDirectory(folder);
        var now = new DateTime(2025, 6, 18, 10, 0, 0, DateTimeKind.Utc);
        // Two a day for ten days, then one a month back over a year.
        var taken = Enumerable.Range(0, 20).Select(i => now.AddHours(-12 * i))
            .Concat(Enumerable.Range(1, 12).Select(m => now.AddMonths(-m))).ToList();
        foreach (var (t, i) in taken.Select((t, i) => (t, i)))
        {
            using var zip = ZipFile.Open(Path.Combine(folder, $"b{i}.zip"), ZipArchiveMode.Create);
            using var w = new StreamWriter(zip.CreateEntry(BackupService.ManifestName).Open());
            // "O" writes the round-trip ISO form. Doubled braces are literal braces in the
            // interpolated string. Company number and time are enough for List and Prune.
            w.Write($"{{\"CompanyNumber\":\"7\",\"TakenAtUtc\":\"{t:O}\"}}");
        }
        // The policy keeps 3 days, 2 weeks and 4 months.
        var (removed, kept) = BackupRetention.Prune(folder, "7", new RetentionPolicy(3, 2, 4));
        var left = BackupService.List(folder, "7").Select(b => b.TakenLocal.ToUniversalTime()).ToList();
        Assert.Equal(taken.Count, removed + kept);
        Assert.Equal(kept, left.Count);
        // List returns the newest backup first, and the newest one always survives.
        Assert.Equal(now, left[0]);
        Assert.Equal(3, left.Select(t => t.ToLocalTime().Date).Distinct().Count(d => d > now.AddDays(-3)));
        Assert.True(left.Count <= 3 + 2 + 4);
        // With a monthly count of 4, the backup three months back is kept and the one four months
        // back is removed.
        Assert.Contains(now.AddMonths(-3), left);
        Assert.DoesNotContain(now.AddMonths(-4), left);
    }
}
