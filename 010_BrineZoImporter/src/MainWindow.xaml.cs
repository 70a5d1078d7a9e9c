/*
 * Lists the legacy companies found under the chosen old data folder and migrates the selected one
 * on a worker thread, showing each Migrator log line and percentage. RootBox holds the folder
 * scanned for companies, and DataRootBox holds the destination, prefilled by CompanyLocator; the
 * two are separate folders.
 */
using System.Windows;
using BrineZo.Sync;

namespace BrineZo.Importer;

/// <summary>The graphical migrator: pick the old data folder, a company and a mode, and migrate every
/// year of that company with the log shown.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataRootBox.Text = CompanyLocator.ResolveDataRoot(null);
        ModeBox.ItemsSource = Migrator.Modes;
        ModeBox.SelectedIndex = 0;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "The old program's data folder" };
        if (dlg.ShowDialog(this) != true) return;
        RootBox.Text = dlg.FolderName;
        // Picking a folder lists its companies at once.
        OnList(sender, e);
    }

    private void OnList(object sender, RoutedEventArgs e)
    {
        try
        {
            var companies = Migrator.ListCompanies(RootBox.Text.Trim());
            CompanyList.ItemsSource = companies;
            // One company reads "1 company", and three read "3 companies".
            Log($"{companies.Count} compan{(companies.Count == 1 ? "y" : "ies")} under {RootBox.Text.Trim()}");
        }
        catch (Exception ex) { Log("ERROR: " + ex.Message); }
    }

    private async void OnMigrate(object sender, RoutedEventArgs e)
    {
        if (CompanyList.SelectedItem is not LegacyCompany company)
        {
            MessageBox.Show(this, "Pick a company first.", Title);
            return;
        }
        var mode = (string)ModeBox.SelectedItem;
        var dataRoot = DataRootBox.Text.Trim();
        var progress = new Progress<int>(p => Progress.Value = p);
        // The button is disabled so no second migration starts meanwhile; the finally block
        // re-enables it after success or error.
        MigrateButton.IsEnabled = false;
        Progress.Value = 0;
        try
        {
            await Task.Run(() => Migrator.MigrateCompanyAsync(company.Folder, company.Years, dataRoot, mode, Log, progress));
            Log("Done.");
        }
        catch (Exception ex) { Log("ERROR: " + ex.Message); }
        finally { MigrateButton.IsEnabled = true; }
    }

    /// <summary>
    /// Dispatcher.Invoke lets the worker thread write to the log box and waits until the line has
    /// been added.
    /// </summary>
    private void Log(string line) => Dispatcher.Invoke(() =>
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });
}
