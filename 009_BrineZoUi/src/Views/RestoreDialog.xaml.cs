/*
 * Lists the backups found in a chosen folder, lets the user check one, and restores it either into
 * a newly created company or over one financial year of an existing company. The constructor fills
 * the folder box and the target list, then wires grid selection so that picking a backup refills
 * the year list and re-evaluates the target; the folder itself is read once the window has loaded.
 * OnTargetPicked is the single place that sets the hint text and the Restore button's state, and
 * it runs again after every restore attempt. Replacing a year needs the typed word RESTORE, then
 * unpacks the backup, takes a safety backup of the company and swaps in the year's database.
 */
using System.IO;
using System.Windows;
using BrineZo.Data;
using BrineZo.Ui.ViewModels;
using Microsoft.Win32;

namespace BrineZo.Ui.Views;

/// <summary>
/// Get an old copy back. A backup is restored either as a NEW company — so nothing that
/// already exists is touched — or, deliberately, over one financial year of a company you
/// named: never over the company that is open right now, only after a backup of it, and with
/// the database being replaced renamed aside rather than deleted.
/// </summary>
public partial class RestoreDialog : Window
{
    /// <summary>The company that is open right now, by NUMBER (null = none).</summary>
    private readonly string? openCompany;

    public RestoreDialog()
    {
        InitializeComponent();
        // Read once, before FillTargets, because both the target labels and OnTargetPicked compare
        // against it; a company opened or closed while the dialog is up is not picked up.
        openCompany = Current();

        foreach (var d in BackupConfig.Load().LiveDestinations)
            FolderBox.Items.Add(d);
        // With no configured live destinations, the folder box falls back to the default
        // destination.
        if (FolderBox.Items.Count > 0)
            FolderBox.SelectedIndex = 0;
        else
            FolderBox.Text = BackupConfig.DefaultDestination;

        FillTargets();
        BackupGrid.SelectionChanged += (_, _) => OnBackupPicked();
        Loaded += (_, _) => LoadFolder();
    }

    /// <summary>
    /// Yields a number only when the main window's DataContext is a MainViewModel with
    /// IsCompanyOpen true; any exception is swallowed and read as no company open.
    /// </summary>
    private static string? Current()
    {
        try
        {
            return Application.Current?.MainWindow?.DataContext is MainViewModel { IsCompanyOpen: true } m
                ? m.CurrentCompanyNumber : null;
        }
        catch { return null; }
    }

    private string Folder => (FolderBox.Text ?? "").Trim();

    private Row? Picked => BackupGrid.SelectedItem as Row;

    // ───── Finding the backups ─────

    private void LoadFolder()
    {
        Verdict(null, false);
        // Each backup becomes a display Row with its local time as day-month-year and 24-hour
        // time; an empty or whitespace tag shows as blank, any other tag goes through Reason.
        var rows = BackupService.List(Folder).Select(b => new Row(
            b, b.TakenLocal.ToString("dd-MM-yyyy HH:mm"),
            b.CompanyName, b.CompanyNumber,
            string.IsNullOrWhiteSpace(b.Tag) ? "" : Reason(b.Tag),
            BackupRunner.Size(b.Bytes))).ToList();

        BackupGrid.ItemsSource = rows;
        // Selecting the first row raises SelectionChanged, so the year list and button state
        // follow the new list; an empty list selects null.
        BackupGrid.SelectedItem = rows.FirstOrDefault();

        // An empty result is explained differently depending on whether the folder exists at all.
        if (rows.Count == 0)
            Verdict(Directory.Exists(Folder)
                ? "No Manditally backups in this folder."
                : "That folder is not reachable right now.", false);
    }

    /// <summary>
    /// Known tags get readable labels; any other tag is shown exactly as stored.
    /// </summary>
    private static string Reason(string tag) => tag switch
    {
        "yearend"       => "Year End",
        "dbupdate"      => "DB Update",
        "beforedelete"  => "Before delete",
        "beforerestore" => "Before restore",
        _               => tag,
    };

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadFolder();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Which folder holds the backups?" };
        if (Directory.Exists(Folder)) dlg.InitialDirectory = Folder;
        // Cancelling leaves the folder unchanged and does not reload.
        if (dlg.ShowDialog(this) != true) return;
        FolderBox.Text = dlg.FolderName;
        LoadFolder();
    }

    // ───── Where it goes ─────

    private void FillTargets()
    {
        // The entry with a null number stands for a new company and is selected first, so the
        // default choice touches nothing existing.
        TargetBox.Items.Add(new Target(null, "➕  A new company (nothing existing is touched)"));
        foreach (var c in CompanyCatalog.LoadAll())
            TargetBox.Items.Add(new Target(c.Number,
                c.Name + "  (" + c.Number + ")" + (c.Number == openCompany ? "  — open right now" : "")));
        TargetBox.SelectedIndex = 0;
    }

    private void Target_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => OnTargetPicked();

    /// <summary>
    /// Any earlier verdict belonged to the previous backup, so it is hidden before the years and
    /// target are re-evaluated.
    /// </summary>
    private void OnBackupPicked()
    {
        Verdict(null, false);
        FillYears();
        OnTargetPicked();
    }

    /// <summary>Only the chosen backup's OWN years are offered — never a year it does not hold.</summary>
    private void FillYears()
    {
        YearBox.Items.Clear();
        if (Picked is null) return;

        // A missing manifest gives an empty list; only financial entries with a start year count.
        // For start years 2023, 2022, 2023 the list becomes 2022, 2023.
        var years = (BackupService.ReadManifest(Picked.Info.Path)?.Files ?? new List<BackupEntry>())
                  .Where(f => f.Kind == BackupService.Kind.Financial && f.StartYear.HasValue)
                  .Select(f => f.StartYear!.Value).Distinct().OrderBy(y => y).ToList();

        foreach (var y in years)
            YearBox.Items.Add(new YearChoice(y, CompanyCatalog.FyPeriod(y)));

        // With no years, Count - 1 is -1, which leaves nothing selected.
        YearBox.SelectedIndex = YearBox.Items.Count - 1; // the most recent year
    }

    private void OnTargetPicked()
    {
        var t = TargetBox.SelectedItem as Target;
        // No selection at all is treated the same as choosing a new company.
        bool isNew = t?.Number is null;

        // Hidden, not Collapsed, so the layout keeps its space when the year box is not needed.
        YearBox.Visibility = YearLabel.Visibility = isNew ? Visibility.Hidden : Visibility.Visible;

        if (isNew)
        {
            TargetHint.Text = "Every financial year in the backup is put into a brand-new company."
                            + " Nothing that already exists is changed - open it, check the figures,"
                            + " and only then decide what to do with the old one.";
            RestoreBtn.IsEnabled = Picked is not null;
        }
        else if (t!.Number == openCompany)
        {
            TargetHint.Text = "This company is open right now. Close it first (Company → Close),"
                            + " then come back - a database in use must not be replaced underneath it.";
            RestoreBtn.IsEnabled = false;
        }
        else
        {
            TargetHint.Text = "The chosen year of this company will be REPLACED by the backup. A backup of"
                            + " that company is taken first, and the database being replaced is renamed"
                            + " aside rather than deleted.";
            // Replacing needs both a backup and at least one year from that backup.
            RestoreBtn.IsEnabled = Picked is not null && YearBox.Items.Count > 0;
        }
    }

    private void Verdict(string? text, bool good)
    {
        // Null hides the box; otherwise good picks one of two colour sets for background, border
        // and text.
        if (text is null) { VerdictBox.Visibility = Visibility.Collapsed; return; }

        VerdictBox.Visibility = Visibility.Visible;
        VerdictBox.Background = new System.Windows.Media.SolidColorBrush(good ? System.Windows.Media.Color.FromRgb(220, 252, 231) : System.Windows.Media.Color.FromRgb(254, 226, 226));
        VerdictBox.BorderBrush = new System.Windows.Media.SolidColorBrush(good ? System.Windows.Media.Color.FromRgb(22, 163, 74) : System.Windows.Media.Color.FromRgb(220, 38, 38));
        VerdictText.Foreground = new System.Windows.Media.SolidColorBrush(good ? System.Windows.Media.Color.FromRgb(20, 83, 45) : System.Windows.Media.Color.FromRgb(127, 29, 29));
        VerdictText.Text = text;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        var row = Picked;
        if (row is null) return;

        // The button is disabled while checking and always restored in finally, even when the
        // check throws.
        CheckBtn.IsEnabled = false;
        CheckBtn.Content = "Checking…";
        try
        {
            var check = await RestoreService.CheckAsync(row.Info.Path!);
            // A failed check lists each problem on its own bulleted line after the verdict.
            Verdict(check.Ok
                    ? check.Verdict + "  This backup can be restored."
                    : check.Verdict + (check.Problems.Count > 0 ? "\n• " + string.Join("\n• ", check.Problems) : ""),
                check.Ok);

            // Only a successful check is recorded in the backup configuration.
            if (check.Ok) BackupConfig.Load().RememberRestoreCheck();
        }
        catch (Exception ex)
        {
            Verdict("This backup could not be checked: " + ex.Message, false);
        }
        finally { CheckBtn.Content = "Check this backup"; CheckBtn.IsEnabled = true; }
    }

    // ───── Restoring ─────

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var row = Picked;
        if (row is null || TargetBox.SelectedItem is not Target target) return;

        RestoreBtn.IsEnabled = false;
        // Text is saved so it can be put back in finally.
        var wasContent = RestoreBtn.Content;
        RestoreBtn.Content = "Restoring…";
        try
        {
            if (target.Number is null) await RestoreAsNew(row);
            else await RestoreOver(row, target.Number);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Restore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { RestoreBtn.Content = wasContent; OnTargetPicked(); }
    }

    /// <summary>The safe one: a copy, under a new name and number, that disturbs nothing.</summary>
    private async Task RestoreAsNew(Row row)
    {
        // Suggests the backup's company name plus today's date as day-month-two-digit-year.
        string suggested = $"{row.Company} (restored {DateTime.Now:dd-MM-yy})";
        string? name = TextPrompt.Ask("Restore as a new company",
            "Name for the restored company:", suggested);
        // A null answer means the prompt was cancelled; nothing is created.
        if (name is null) return;

        // Unpacking runs off the UI thread; the package is disposed when the method ends, after
        // its year databases have been handed over.
        using var pkg = await Task.Run(() => RestoreService.Open(row.Info.Path!));
        // Every year in the package goes to the new company as a start year and database path
        // pair.
        var created = CompanyCatalog.RestoreAsNewCompany(
            name, [.. pkg.Years.Select(y => (y.StartYear, y.DbPath))]);

        MessageBox.Show(
            $"Restored as '{created.Name}' ({created.Number}) with {pkg.Years.Count} financial year(s).\n\n" +
            "Open it from Select Company and check the figures before you rely on it.",
            "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes the dialog as successful.
        DialogResult = true;
    }

    /// <summary>The deliberate one: that year of an existing company, after a backup of it.</summary>
    private async Task RestoreOver(Row row, string number)
    {
        if (YearBox.SelectedItem is not YearChoice year) return;

        var company = CompanyCatalog.LoadAll().FirstOrDefault(c => c.Number == number);
        // A number missing from the catalog is shown as the number itself.
        string companyName = company?.Name ?? number;

        string typed = TextPrompt.Ask("Replace a financial year",
            $"This REPLACES {year.Label} of '{companyName}' with the backup taken {row.Taken}.\n\n" +
            "A backup of that company is taken first, and the database being replaced is kept aside.\n\n" +
            "Type RESTORE to go ahead:", "")?.Trim() ?? "";
        // Only the word RESTORE, in any case and trimmed, proceeds; a cancelled prompt becomes an
        // empty string and stops here.
        if (!string.Equals(typed, "RESTORE", StringComparison.OrdinalIgnoreCase)) return;

        // Unpacked first: the safety backup's pruning may delete a chosen backup of the same day.
        using var pkg = await Task.Run(() => RestoreService.Open(row.Info.Path!));

        // Before anything is replaced: a good backup of the company as it stands now, so the worst
        // case is recoverable rather than final.
        var safety = await BackupRunner.NowAsync(number, "beforerestore");

        // The year chosen in the box is matched by start year against what the unpacked package
        // holds.
        var chosen = pkg.Years.FirstOrDefault(y => y.StartYear == year.StartYear);
        if (chosen is null)
        {
            MessageBox.Show($"This backup does not hold {year.Label}.", "Restore",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Returns the path where the replaced database was set aside, which is shown to the user.
        string kept = CompanyCatalog.ReplaceYearDatabase(number, year.StartYear, chosen.DbPath);

        MessageBox.Show(
            $"{year.Label} of '{companyName}' has been restored.\n\n" +
            $"The database that was there is kept at:\n{kept}\n\n" +
            (safety.Took ? "A safety backup was taken first.\n" + safety.Message : safety.Message),
            "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    // ───── view rows ─────

    private sealed record Row(BackupInfo Info, string Taken, string Company, string Number,
                              string Reason, string Size);

    /// <summary>
    /// A null number marks the new-company choice.
    /// </summary>
    private sealed record Target(string? Number, string Label);

    private sealed record YearChoice(int StartYear, string Label);
}
