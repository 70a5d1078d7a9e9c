/*
 * Backs the company list screen. Load reads every company from CompanyCatalog into a private list,
 * and ApplyFilter copies the matching entries into the bound Companies collection and selects the
 * first one. Opening and creating are handed to MainViewModel. Delete, backup, restore and
 * data-folder changes each finish by calling Load, so the grid shows the catalog as it is
 * afterwards. Deleting a company runs a security dialog, a Yes/No confirmation and a backup
 * attempt before CompanyCatalog.Delete.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class CompanyViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Holds the full unfiltered list; Companies only ever shows a filtered copy of it.
    /// </summary>
    private List<CompanyEntry> _all = new();

    public CompanyViewModel(MainViewModel main)
    {
        _main = main;
        Companies = new ObservableCollection<CompanyEntry>();
        // Sets the field directly, so OnSearchChanged does not run here, and Companies stays empty
        // until Load is called.
        search = "";
    }

    public ObservableCollection<CompanyEntry> Companies { get; }

    /// <summary>Current location of the company data folder — show it on the screen.</summary>
    public string DataLocation => CompanyCatalog.DataRoot;

    [ObservableProperty] private CompanyEntry? selectedCompany;
    [ObservableProperty] private string search;

    public void Load()
    {
        _all = CompanyCatalog.LoadAll();
        // DataLocation is computed and raises no change of its own, so it is announced here in
        // case the data root has changed since the last load.
        OnPropertyChanged(nameof(DataLocation));
        ApplyFilter();
    }

    partial void OnSearchChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // A blank or whitespace-only search shows every company. Otherwise a case-insensitive
        // substring match on name or number is used, so "ab" matches a company named "Abc
        // Traders".
        var q = Search.Trim();
        var filtered = string.IsNullOrEmpty(q)
            ? _all
            : _all.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || c.Number.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        Companies.Clear();
        foreach (var c in filtered) Companies.Add(c);
        // Every filter pass resets the selection to the first match, or to null when nothing
        // matches, which makes Open and Delete do nothing on an empty list.
        SelectedCompany = Companies.FirstOrDefault();
    }

    [RelayCommand] private void Open()
    {
        if (SelectedCompany is null) return;
        _main.OpenCompany(SelectedCompany);
    }

    [RelayCommand] private void Create() => _main.ShowCreateCompany();

    [RelayCommand]
    private async Task DeleteCompanyAsync()
    {
        // Keeps the selection in a local because Load later resets SelectedCompany, while the
        // messages after deletion still need this company's name and number.
        var c = SelectedCompany;
        if (c is null) return;

        // Step 1: the delete dialog checks the company against its security data.
        var security = CompanyCatalog.ReadSecurity(c.DbPath);
        var check = new Views.DeleteCompanyDialog(c, security) { Owner = System.Windows.Application.Current.MainWindow };
        if (check.ShowDialog() != true) return;

        // Step 2: final, explicit confirmation.
        if (MessageBox.Show(
                $"Delete '{c.Name}' ({c.Number}) and ALL of its financial years?\n\nThis cannot be undone.",
                "Delete Company", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            // Safety net: always take a backup before deleting. If the backup
            // itself fails, warn and let the user decide rather than blocking.
            var safety = await BackupRunner.NowAsync(c.Number, "beforedelete");
            // A failed backup does not stop deletion; a second prompt, defaulting to No, decides.
            if (!safety.Took)
            {
                if (MessageBox.Show(
                        $"A safety backup could NOT be taken:\n\n{safety.Message}\n\nDelete '{c.Name}' anyway?",
                        "Delete Company", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }

            var backup = CompanyCatalog.Delete(c.Number);
            Load();
            _main.StatusText = $"Company '{c.Name}' ({c.Number}) deleted.";
            MessageBox.Show($"'{c.Name}' has been deleted.\n\n{backup}", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure in the backup, the delete or the reload ends up here, and no reload is
            // attempted after it.
            MessageBox.Show(ex.Message, "Delete Company", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand] private void Backup()
    {
        // Passes the selected company's number, or null when nothing is selected.
        var dlg = new Views.BackupSettingsDialog(SelectedCompany?.Number) { Owner = System.Windows.Application.Current.MainWindow };
        dlg.ShowDialog();
        AfterBackupScreen();
    }
    [RelayCommand] private void Restore()
    {
        var dlg = new Views.RestoreDialog { Owner = System.Windows.Application.Current.MainWindow };
        dlg.ShowDialog();
        AfterBackupScreen();
    }

    /// <summary>Reloads the company list, which a restore may have changed, and
    /// refreshes the backup notice bar since the dialog may also have changed the
    /// auto-backup setting.</summary>
    private void AfterBackupScreen()
    {
        Load();
        _main.RefreshBackupNotice();
    }

    [RelayCommand]
    private void ChangeDataLocation()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Data Location",
            InitialDirectory = Directory.Exists(CompanyCatalog.DataRoot)
                ? CompanyCatalog.DataRoot : AppContext.BaseDirectory
        };
        // Cancelling the folder picker leaves the data root and the list unchanged.
        if (dlg.ShowDialog() != true) return;

        // Switch to the chosen folder so the grid reads from it and shows its
        // company list.
        CompanyCatalog.SetDataRoot(dlg.FolderName);
        Load();
    }

    [RelayCommand] private void Exit() => System.Windows.Application.Current.MainWindow?.Close();
}
