/*
 * Backs a list screen of parties and their ledgers. It loads parties through AppServices.Masters
 * and filters them by search text, by selected account group and, optionally, to parties whose ids
 * are not in the used set. The results go into the bound Parties collection, and the main view
 * model's status text shows the count. Changing the search text, group or unused flag each starts
 * a new RefreshAsync without awaiting it. Commands open PartyDialog to add or edit, delete the
 * selected party after a confirmation, export the current list to Excel, and go back to the
 * documents view.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class PartyListViewModel : ObservableObject
{
    /// <summary>
    /// Target for status messages and for switching back to the documents view.
    /// </summary>
    private readonly MainViewModel mainViewModel;

    [ObservableProperty]
    private Party? selectedParty;

    [ObservableProperty]
    private string searchText;

    [ObservableProperty]
    private AccountGroup? selectedGroup;

    /// <summary>Filter to parties that are not in use.</summary>
    [ObservableProperty]
    private bool showUnusedOnly;

    /// <summary>
    /// Set while RefreshAsync picks the default group on first load, so OnSelectedGroupChanged does
    /// not start a second refresh inside the one already running.
    /// </summary>
    private bool initializing;

    public PartyListViewModel(MainViewModel main)
    {
        mainViewModel = main;
        Parties = new ObservableCollection<Party>();
        Groups = new ObservableCollection<AccountGroup>();
        // Assigned through the backing field, so OnSearchTextChanged does not fire and no refresh
        // starts during construction.
        searchText = "";
    }

    public ObservableCollection<Party> Parties { get; }

    /// <summary>Account groups for the group filter dropdown.</summary>
    public ObservableCollection<AccountGroup> Groups { get; }

    /// <summary>
    /// Rebuilds Parties from a fresh fetch each time. Filters are combined lazily and run only when
    /// the list is refilled below.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Groups load only on the first refresh, so this method never reloads later changes to
        // account groups.
        if (Groups.Count == 0)
        {
            // Placeholder with Id 0 meaning no group filter; the group filter below applies only
            // when Id > 0.
            Groups.Add(new AccountGroup { Id = 0, Name = "All Groups" });
            foreach (var g in await AppServices.Masters.GetAccountGroupsAsync())
            {
                Groups.Add(g);
            }
            initializing = true;
            SelectedGroup = Groups[0];
            initializing = false;
        }
        var all = await AppServices.Masters.GetPartiesAsync();
        IEnumerable<Party> filtered = all;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Case-insensitive substring match on name or city, with a null city treated as empty;
            // for example "pur" matches the city "Jaipur".
            filtered = filtered.Where(p => p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || (p.City ?? "").Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }
        if (SelectedGroup is { Id: > 0 } group)
        {
            // Drops the Id 0 placeholder before calling GroupTree.WithDescendants; the ids it
            // returns are the accepted group ids.
            var wanted = GroupTree.WithDescendants(Groups.Where(g => g.Id > 0), group.Id);
            // When a real group is chosen, parties whose account has no group id are excluded.
            filtered = filtered.Where(p => p.Account.AccountGroupId is { } gid && wanted.Contains(gid));
        }
        if (ShowUnusedOnly)
        {
            // The used-id set is fetched on every refresh, but only while the flag is on.
            var used = await AppServices.Masters.GetUsedPartyIdsAsync();
            filtered = filtered.Where(p => !used.Contains(p.Id));
        }
        // Cleared and refilled in place, so bindings keep the same collection instance.
        Parties.Clear();
        foreach (var party in filtered)
        {
            Parties.Add(party);
        }
        // For example, three matches give "3 part(ies)", or "3 unused part(ies)" when the unused
        // filter is on.
        mainViewModel.StatusText = ShowUnusedOnly ? $"{Parties.Count} unused part(ies)" : $"{Parties.Count} part(ies)";
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        try
        {
            // An empty list exports nothing and shows no message.
            if (Parties.Count == 0)
            {
                return;
            }
            // The subtitle is the selected group's name, or "All Groups" for the placeholder or no
            // selection.
            var result = new ReportResult { Title = "Parties / Ledgers", SubTitle = SelectedGroup is { Id: > 0 } g ? g.Name : "All Groups" };
            // Each column's first argument is the key that the row dictionaries below must use;
            // column order here is the export order.
            result.Columns.AddRange(
            [
                new("name", "Name", false, false, 2.4, 0, 0, false, false),
                new("prop", "Prop. Name", false, false, 1.6, 0, 0, false, false),
                new("group", "Group", false, false, 1.4, 0, 0, false, false),
                new("address", "Address", false, false, 2.4, 0, 0, false, false),
                new("city", "City", false, false, 1.0, 0, 0, false, false),
                new("district", "District", false, false, 1.0, 0, 0, false, false),
                new("pin", "PIN Code", false, false, 1.0, 0, 0, false, false),
                new("state", "State", false, false, 1.0, 0, 0, false, false),
                new("statecode", "State Code", false, false, 1.0, 0, 0, false, false),
                new("gsttype", "GST Reg. Type", false, false, 1.0, 0, 0, false, false),
                new("gstin", "GSTIN", false, false, 1.0, 0, 0, false, false),
                new("pan", "PAN", false, false, 1.0, 0, 0, false, false),
                new("mobile", "Mobile", false, false, 1.0, 0, 0, false, false),
                new("email", "Email", false, false, 1.6, 0, 0, false, false),
                new("mandi", "Mandi Code", false, false, 1.0, 0, 0, false, false),
                new("hsn", "HSN", false, false, 1.0, 0, 0, false, false),
                new("gstrate", "GST %", true, false, 1.0, 0, 0, false, false),
                new("share", "Share %", true, false, 1.0, 0, 0, false, false),
                new("duedays", "Due Days", false, true, 1.0, 0, 0, false, false),
                new("interest", "Interest %", true, false, 1.0, 0, 0, false, false),
                new("farmer", "Farmer", false, false, 1.0, 0, 0, false, false),
                new("transporter", "Transporter", false, false, 1.0, 0, 0, false, false),
                new("bank", "Bank Name", false, false, 1.6, 0, 0, false, false),
                new("branch", "Branch", false, false, 1.4, 0, 0, false, false),
                new("acno", "A/c No.", false, false, 1.4, 0, 0, false, false),
                new("ifsc", "IFSC", false, false, 1.0, 0, 0, false, false),
                new("printbank", "Print in Sale Bill", false, false, 1.0, 0, 0, false, false)
            ]);
            // Exports only what the current filters left in Parties, not every stored party.
            foreach (var p in Parties)
            {
                // Null text becomes an empty cell. Percentages use "0.##", so 18.50 gives "18.5"
                // and 5 gives "5", and a missing GST rate gives "0".
                result.Rows.Add(new Dictionary<string, string>
                {
                    ["name"] = p.Name,
                    ["prop"] = p.PropName ?? "",
                    ["group"] = p.Account?.AccountGroup?.Name ?? "",
                    ["address"] = p.Address ?? "",
                    ["city"] = p.City ?? "",
                    ["district"] = p.District ?? "",
                    ["pin"] = p.Pincode ?? "",
                    ["state"] = p.State ?? "",
                    ["statecode"] = p.StateCode,
                    ["gsttype"] = p.GstRegType ?? "",
                    ["gstin"] = p.Gstin ?? "",
                    ["pan"] = p.Pan ?? "",
                    ["mobile"] = p.MobileNo ?? "",
                    ["email"] = p.Email ?? "",
                    ["mandi"] = p.MandiCode ?? "",
                    ["hsn"] = p.Account?.HsnCode ?? "",
                    ["gstrate"] = (p.Account?.GstRate ?? 0).ToString("0.##"),
                    ["share"] = p.SharePercent.ToString("0.##"),
                    ["duedays"] = p.DefaultDueDays.ToString(),
                    ["interest"] = p.InterestRate.ToString("0.##"),
                    ["farmer"] = Yn(p.IsFarmer),
                    ["transporter"] = Yn(p.IsTransporter),
                    ["bank"] = p.BankName ?? "",
                    ["branch"] = p.BankBranch ?? "",
                    ["acno"] = p.BankAccountNo ?? "",
                    ["ifsc"] = p.BankIfsc ?? "",
                    ["printbank"] = Yn(p.PrintBankInSaleBill)
                });
            }
            // The status shows "Exported: " followed by the string the exporter returns.
            mainViewModel.StatusText = "Exported: " + await PdfExporter.ExportReportExcelAsync(result, true);
        }
        catch (Exception ex)
        {
            // Any export failure is shown as a warning box and not rethrown.
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedParty is null)
        {
            return;
        }
        // Any answer other than Yes cancels the deletion.
        if (MessageBox.Show($"Delete '{SelectedParty.Name}' and its ledger? This cannot be undone.",
                "Delete party", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The list is refreshed only after the delete succeeds; a thrown error skips the
            // refresh and the status update.
            await AppServices.Masters.DeletePartyAsync(SelectedParty.Id);
            await RefreshAsync();
            mainViewModel.StatusText = "Party deleted.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Add passes settings and no existing party. Saving goes through SaveHandler with a fresh
        // Party, so the saved Id stays at its default, and the dialog's return value is not
        // checked here.
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        var settings = await AppServices.Masters.GetSettingsAsync();
        var dialog = new PartyDialog(groups, null, null, settings)
        { Owner = Application.Current.MainWindow, SaveHandler = d => SaveFromDialogAsync(d, new Party()) };
        dialog.ShowDialog();
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (SelectedParty is null)
        {
            return;
        }
        var groups = await AppServices.Masters.GetAccountGroupsAsync();
        // Edit passes the selected party with its stored addresses and existing address types, but
        // no settings. Saving happens here only when ShowDialog returns true.
        var dialog = new PartyDialog(groups, SelectedParty,
            await AppServices.Masters.GetPartyAddressesAsync(SelectedParty.Id),
            await AppServices.Masters.ExistingPartyAddressTypesAsync(SelectedParty.Id))
        { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The confirmation appears only on success; on failure, SaveFromDialogAsync has already
        // shown the error.
        if (await SaveFromDialogAsync(dialog, SelectedParty))
        {
            MessageBox.Show($"Ledger \"{dialog.PartyName}\" updated.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Returns true after saving and refreshing, or false after showing the error. Only the Id is
    /// copied from target. Other fields come from the dialog, through the initializer or
    /// WithExtras, and group id, HSN and GST rate are passed to SavePartyAsync separately.
    /// </summary>
    private async Task<bool> SaveFromDialogAsync(PartyDialog dialog, Party target)
    {
        try
        {
            await AppServices.Masters.SavePartyAsync(dialog.WithExtras(new Party
            {
                Id = target.Id,
                Name = dialog.PartyName,
                PropName = dialog.PropName,
                Address = dialog.Address,
                City = dialog.City,
                District = dialog.District,
                Pincode = dialog.Pincode,
                State = dialog.State,
                StateCode = dialog.StateCode,
                GstRegType = dialog.GstRegType,
                Gstin = dialog.Gstin,
                Pan = dialog.Pan,
                MobileNo = dialog.MobileNo,
                Email = dialog.Email,
                MandiCode = dialog.MandiCode,
                SharePercent = dialog.SharePercent,
                DefaultDueDays = dialog.DefaultDueDays,
                InterestRate = dialog.InterestRate,
                IsFarmer = dialog.IsFarmer,
                IsTransporter = dialog.IsTransporter
            }), dialog.GroupId, dialog.Hsn, dialog.GstRate);
            // Refresh follows a successful save so the list and count show the change.
            await RefreshAsync();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    [RelayCommand]
    private void Close() => mainViewModel.ShowDocuments();

    /// <summary>
    /// False becomes an empty cell, not "No".
    /// </summary>
    internal static string Yn(bool v) => v ? "Yes" : "";

    /// <summary>
    /// Each text change, such as each keystroke, starts its own refresh without awaiting it.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = RefreshAsync();
    partial void OnSelectedGroupChanged(AccountGroup? value)
    {
        // Skipped during the first-load default selection; user selections refresh normally.
        if (!initializing)
        {
            _ = RefreshAsync();
        }
    }

    partial void OnShowUnusedOnlyChanged(bool value) => _ = RefreshAsync();
}
