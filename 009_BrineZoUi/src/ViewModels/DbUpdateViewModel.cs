/*
 * Lists every registered company's financial-year database files as grid rows, then, on Run,
 * optionally asks for a password, backs up each distinct company number and migrates each file in
 * turn on a background thread. Row Status and Summary and the progress counters are updated
 * between awaits, so the grid shows each outcome as it arrives. The static local worker opens one
 * file, patches its schema, reseeds it, and reports either the changes made or the exception
 * message. InitializeAsync must fill Rows first, because Run returns at once on an empty grid.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui.ViewModels;

/// <summary>One database file in the update grid and its outcome.</summary>
public partial class DbUpdateRow : ObservableObject
{
    /// <summary>
    /// These three are fixed when the row is built, and only Status and Summary change afterwards.
    /// </summary>
    public string Company { get; init; } = "";
    public string Period { get; init; } = "";
    public string DbPath { get; init; } = "";

    /// <summary>
    /// Run moves this from Pending to Running… and then to Done or Failed.
    /// </summary>
    [ObservableProperty]
    private string status = "Pending";

    [ObservableProperty]
    private string summary = "";
}

/// <summary>
/// Version-to-version migration (Settings → Database Update): migrates every registered
/// company's every financial-year database to the current schema — applies any pending
/// patches, then seeds/repairs what's missing. A backup of every company is taken first.
/// </summary>
public partial class DbUpdateViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ObservableCollection<DbUpdateRow> Rows { get; } = new();

    [ObservableProperty]
    private bool isRunning;

    [ObservableProperty]
    private string progressText = "";

    [ObservableProperty]
    private int progressValue;

    [ObservableProperty]
    private int progressMax;

    public DbUpdateViewModel(MainViewModel main)
    {
        _main = main;
        ProgressText = "";
    }

    /// <summary>Builds the grid from every registered company's FY databases.</summary>
    public async Task InitializeAsync()
    {
        // Cleared first so that calling this again does not duplicate rows.
        Rows.Clear();
        // The catalog scan runs off the UI thread, and the rows are added to the bound collection
        // only after the await.
        var all = await Task.Run(() =>
        {
            var list = new List<DbUpdateRow>();
            foreach (var co in CompanyCatalog.LoadAll())
                foreach (var (_, label, path) in CompanyCatalog.FinancialYearDbs(co.Number))
                    list.Add(new DbUpdateRow { Company = co.Name, Period = label, DbPath = path });
            return list;
        });
        foreach (var r in all) Rows.Add(r);
        // The maximum is the row count: for example, 3 companies with 2 years each give 6.
        ProgressMax = Rows.Count;
        ProgressText = $"{Rows.Count} database(s) found. Click Update All to migrate every company's data.";
    }

    [RelayCommand]
    private async Task Run()
    {
        // Stops a second run from starting while one is in progress, and does nothing when the
        // grid is empty.
        if (IsRunning || Rows.Count == 0) return;

        var s = await AppServices.Masters.GetSettingsAsync();
        // The password prompt appears only when the setting is exactly "1", and cancelling it
        // leaves every file untouched.
        if (s.GetValueOrDefault("security.enabled", "") == "1")
        {
            var dlg = new PasswordConfirmDialog(
                "Database Update will modify every company's data files. " +
                "Enter the company password to continue.",
                s.GetValueOrDefault("security.password_hash", ""))
            { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) return;
        }

        IsRunning = true;
        ProgressValue = 0;
        try
        {
            ProgressText = "Backing up every company before the update…";
            // Distinct means a company number listed twice is backed up only once.
            foreach (var num in CompanyCatalog.LoadAll().Select(c => c.Number).Distinct())
            {
                var backup = await BackupRunner.NowAsync(num, "dbupdate");
                // When a backup fails, the default answer is No, and any answer but Yes returns
                // before any row is processed; the finally block still clears IsRunning.
                if (!backup.Took &&
                    MessageBox.Show(
                        $"A backup of {num} could NOT be taken:\n\n{backup.Message}\n\n" +
                        "Run the database update anyway?",
                        "Database Update", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No)
                    != MessageBoxResult.Yes)
                    return;
            }

            foreach (var row in Rows)
            {
                row.Status = "Running…";
                var path = row.DbPath;
                // Files are processed one at a time, and one failure does not stop the rest
                // because ProcessOne catches every exception.
                var (ok, msg) = await Task.Run(() => ProcessOne(path));
                row.Status = ok ? "Done" : "Failed";
                row.Summary = msg;
                // Failed rows count towards progress too, so the value ends at ProgressMax.
                ProgressValue++;
                ProgressText = $"Updating… {ProgressValue} / {ProgressMax}";
            }

            ProgressText = $"Completed. {ProgressMax} database(s) processed.";
            _main.StatusText = "Database update finished.";
        }
        finally
        {
            IsRunning = false;
        }

        // ---- per-database worker ----------------------------------------------
        static (bool ok, string message) ProcessOne(string path)
        {
            try
            {
                DbCipher.CleanupTemp(path);

                // Encrypt first if the file is still plaintext, then
                // open the encrypted copy with the file's key and migrate it.
                var wasConverted = DbCipher.EnsureEncrypted(path);
                var opts = new DbContextOptionsBuilder<BrineZoDbContext>()
                    .UseSqlite(DbKey.ConnString(path)).Options;
                using var db = new BrineZoDbContext(opts);
                // Opening the context this way creates the schema when the file has none, before
                // any patches run.
                db.Database.EnsureCreated();
                // Additive patches first (adds the columns/tables the seed repair then needs).
                var patched = SchemaPatch.Apply(db).ToList();
                SeedData.EnsureSeeded(db);
                SeedData.EnsureSystemAccounts(db);
                // Inserted at index 0 so the summary reads, for example, "encrypted (SQLCipher);
                // <patch names>".
                if (wasConverted) patched.Insert(0, "encrypted (SQLCipher)");
                return (true, patched.Count == 0 ? "Already up to date"
                                                 : string.Join("; ", patched));
            }
            catch (Exception ex)
            {
                // The exception message becomes the row's Summary, and the row is shown as Failed.
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Hands navigation back to the main view model.
    /// </summary>
    [RelayCommand]
    private void Close() => _main.GoBack();
}
