/*
 * Backs a list screen of account groups: RefreshAsync loads every group and its account count,
 * filters by the search text and rebuilds Rows, keeping the earlier selection when that group is
 * still listed. The add, edit and delete commands gather input through a dialog or a confirmation,
 * call the masters service, then reload through RefreshAsync. The loaded groups stay in a field so
 * dialogs can offer parent choices without fetching again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class AccountGroupListViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty] private AccountGroupRowVm? selectedRow;

    /// <summary>Filters by group path text.</summary>
    [ObservableProperty] private string searchText = "";

    /// <summary>
    /// Replaced on each refresh and handed to the dialogs; it stays empty until the first refresh
    /// finishes.
    /// </summary>
    private List<AccountGroup> all = new();

    public AccountGroupListViewModel(MainViewModel main)
    {
        _main = main;
        Rows = new ObservableCollection<AccountGroupRowVm>();
    }

    public ObservableCollection<AccountGroupRowVm> Rows { get; }

    public async Task RefreshAsync()
    {
        try
        {
            all = await AppServices.Masters.GetAccountGroupsAsync();
            var counts = await AppServices.Masters.GetAccountCountsByGroupAsync();
            // Resolves parent names; a duplicate Id makes ToDictionary throw, which ends in the
            // warning below.
            var byId = all.ToDictionary(g => g.Id);
            // Taken before Rows.Clear, because the old row objects are thrown away and rebuilt.
            var keepId = SelectedRow?.Id;
            Rows.Clear();
            foreach (var g in all)
            {
                // A blank or whitespace-only search keeps every group; otherwise the trimmed text
                // must occur in Path, ignoring case.
                if (SearchText.Trim().Length > 0
                    && !g.Path.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // Groups with no accounts get 0, which is shown as an empty cell rather than "0".
                int n = counts.GetValueOrDefault(g.Id);
                // Under is the parent's name, or "-- Primary --" when there is no ParentId or the
                // parent is not among the loaded groups.
                Rows.Add(new AccountGroupRowVm
                {
                    Group = g,
                    Under = g.ParentId is long p && byId.TryGetValue(p, out var parent) ? parent.Name : "-- Primary --",
                    Ledgers = n == 0 ? "" : n.ToString()
                });
            }
            // Falls back to the first row, or null when no row passes the filter.
            SelectedRow = Rows.FirstOrDefault(r => r.Id == keepId) ?? Rows.FirstOrDefault();
            _main.StatusText = $"{Rows.Count} account group(s).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var dialog = new AccountGroupDialog(all) { Owner = Application.Current.MainWindow };
        if (SelectedRow != null) dialog.PreselectUnder(SelectedRow.Id);
        if (dialog.ShowDialog() != true) return;
        // An id of 0 marks a new group, which the status message below also relies on.
        await SaveAsync(0, dialog.GroupName, dialog.UnderId);
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        var row = SelectedRow;
        if (row == null) return;
        var dialog = new AccountGroupDialog(all, row.Group) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        await SaveAsync(row.Id, dialog.GroupName, dialog.UnderId);
    }

    private async Task SaveAsync(long id, string name, long underId)
    {
        try
        {
            await AppServices.Masters.SaveAccountGroupAsync(id, name, underId);
            // Refresh first, since RefreshAsync writes its own count message into StatusText.
            await RefreshAsync();
            _main.StatusText = id == 0 ? $"Group \"{name}\" created." : $"Group \"{name}\" saved.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var row = SelectedRow;
        if (row == null) return;
        if (MessageBox.Show($"Delete the group \"{row.Group.Name}\"?", "Delete group",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await AppServices.Masters.DeleteAccountGroupAsync(row.Id);
            await RefreshAsync();
            _main.StatusText = "Group deleted.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void Close() => _main.GoBack();

    /// <summary>
    /// Every change to the search text starts a refresh without awaiting it; its failures show
    /// through RefreshAsync's own warning.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = RefreshAsync();
}
