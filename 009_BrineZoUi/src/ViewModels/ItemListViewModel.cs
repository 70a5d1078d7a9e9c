/*
 * Backs the commodity list screen: it loads items from AppServices.Masters, narrows them by search
 * text, group and an unused-only flag, and writes the resulting count to the main view model's
 * status text. A change to any of the three filter properties reruns RefreshAsync, so the list
 * follows the user's typing and picks. Add and Edit open ItemDialog and pass its values to
 * SaveFromDialogAsync, which saves the item, then its charge rules under the saved id, then
 * refreshes. Export turns the currently filtered Items, plus a one-line summary of each item's
 * charge rules, into a report.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

public partial class ItemListViewModel : ObservableObject
{
    /// <summary>
    /// Shared main view model, used for status messages and for leaving this screen on Close.
    /// </summary>
    private readonly MainViewModel _main;

    public ItemListViewModel(MainViewModel main)
    {
        _main = main;
        Items = new ObservableCollection<Item>();
        Groups = new ObservableCollection<string>();
        // Sets the backing field directly, so the generated setter's change handler does not start
        // a refresh during construction.
        _searchText = "";
    }

    public ObservableCollection<Item> Items { get; }
    public ObservableCollection<string> Groups { get; }

    [ObservableProperty] private Item? _selectedItem;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private string? _selectedGroup;
    [ObservableProperty] private bool _showUnusedOnly;
    /// <summary>
    /// Sentinel placed first in Groups; when it is selected, no group filter applies.
    /// </summary>
    private const string AllGroups = "All Groups";
    /// <summary>
    /// True only while RefreshAsync sets the initial group, so OnSelectedGroupChanged does not
    /// start a second refresh inside the first.
    /// </summary>
    private bool _initializing;

    public async Task RefreshAsync()
    {
        // Groups are loaded on the first refresh only, and later refreshes keep that list.
        if (Groups.Count == 0)
        {
            Groups.Add(AllGroups);
            foreach (var g in await AppServices.Masters.GetItemGroupsAsync()) Groups.Add(g);
            _initializing = true;
            SelectedGroup = AllGroups;
            _initializing = false;
        }
        var all = await AppServices.Masters.GetItemsAsync();
        var filtered = all.AsEnumerable();
        // The search matches the name or the HSN code, ignoring case; a null HSN is treated as
        // empty, so for such an item only the name can match.
        if (!string.IsNullOrWhiteSpace(SearchText))
            filtered = filtered.Where(i => i.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || (i.HsnCode ?? "").Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        var grp = SelectedGroup;
        if (!string.IsNullOrEmpty(grp) && grp != AllGroups)
            filtered = filtered.Where(i => i.ItemGroup == grp);
        if (ShowUnusedOnly)
        {
            // The used-id set is fetched only when the unused-only filter is on.
            var used = await AppServices.Masters.GetUsedItemIdsAsync();
            filtered = filtered.Where(i => !used.Contains(i.Id));
        }
        // Items is get-only, so the bound collection is cleared and refilled in place rather than
        // replaced.
        Items.Clear();
        foreach (var i in filtered) Items.Add(i);
        _main.StatusText = ShowUnusedOnly ? $"{Items.Count} unused item(s)" : $"{Items.Count} item(s)";
    }

    /// <summary>
    /// Each filter change starts a refresh without awaiting it.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => _ = RefreshAsync();
    partial void OnSelectedGroupChanged(string? value) { if (!_initializing) _ = RefreshAsync(); }
    partial void OnShowUnusedOnlyChanged(bool value) => _ = RefreshAsync();

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        try
        {
            // With an empty list nothing is exported and the status stays unchanged.
            if (Items.Count == 0) return;
            // A null or empty group shows as "All Groups". Rates use "0.##", so 9 becomes "9" and
            // 2.5 becomes "2.5"; pack quantity keeps up to three decimals.
            var result = new BrineZo.Data.ReportResult { Title = "Commodities / Items",
                SubTitle = (SelectedGroup is { Length: > 0 } g ? g : AllGroups),
                Columns = new List<BrineZo.Data.ReportColumn>
                {
                    new("name", "Name", false, false, 2.4), new("type", "Type", false, false, 1.2), new("group", "Group", false, false, 1.2), new("unit", "Unit"),
                    new("hsn", "HSN"), new("nature", "GST Nature", false, false, 1.2), new("cgst", "CGST %", IsAmount: true), new("sgst", "SGST %", IsAmount: true),
                    new("igst", "IGST %", IsAmount: true), new("pack", "Pack Qty", IsQty: true), new("mktrate", "Market Rate", IsAmount: true),
                    new("conditions", "Charged as per this commodity", false, false, 4d)
                }
            };
            // The saved charge rules, summarised in words, so what the commodity charges
            // with is in the file.
            var conditions = await ItemConditionTextAsync();
            // Rows follow the filtered Items order. An item without rules gets an empty conditions
            // cell, and a null GST nature is written as "Taxable".
            foreach (var item in Items)
                result.Rows.Add(new Dictionary<string, string>
                {
                    ["name"] = item.Name, ["type"] = item.MaterialType ?? "", ["group"] = item.ItemGroup ?? "",
                    ["unit"] = item.Unit?.Name ?? "", ["hsn"] = item.HsnCode ?? "", ["nature"] = item.GstNature ?? "Taxable",
                    ["cgst"] = item.CgstRate.ToString("0.##"), ["sgst"] = item.SgstRate.ToString("0.##"), ["igst"] = item.IgstRate.ToString("0.##"),
                    ["pack"] = item.DefaultPackQty.ToString("0.###"), ["mktrate"] = item.MarketRate.ToString("0.##"),
                    ["conditions"] = conditions.GetValueOrDefault(item.Id, "")
                });
            var _mainVm = _main;
            var _path = await PdfExporter.ExportReportExcelAsync(result, true);
            _mainVm.StatusText = $"Exported: {_path}";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Does nothing without a selection.
        if (SelectedItem == null) return;
        if (MessageBox.Show($"Delete commodity '{SelectedItem.Name}'? This cannot be undone.",
                "Delete commodity", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await AppServices.Masters.DeleteItemAsync(SelectedItem.Id);
            await RefreshAsync();
            _main.StatusText = "Commodity deleted.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var units = await AppServices.Masters.GetUnitsAsync();
        var groupSetting = await AppServices.Masters.GetSettingAsync("opt.commodity_group_system");
        // Grouping counts as on only when the setting is exactly "1"; otherwise the dialog gets an
        // empty group list.
        bool groupOn = groupSetting == "1";
        var existingGroups = groupOn ? await AppServices.Masters.GetItemGroupsAsync() : new List<string>();
        var dialog = new ItemDialog(units, groupOn, existingGroups) { Owner = Application.Current.MainWindow };
        // Many commodities at once: each Save writes, then the dialog stays open for the next.
        dialog.SaveHandler = d => SaveFromDialogAsync(d, new Item());
        dialog.ShowDialog();
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (SelectedItem == null) return;
        var units = await AppServices.Masters.GetUnitsAsync();
        var groupSetting = await AppServices.Masters.GetSettingAsync("opt.commodity_group_system");
        bool groupOn = groupSetting == "1";
        var existingGroups = groupOn ? await AppServices.Masters.GetItemGroupsAsync() : new List<string>();
        var dialog = new ItemDialog(units, groupOn, existingGroups, SelectedItem) { Owner = Application.Current.MainWindow };
        // Unlike Add, Edit saves only after the dialog closes with a true result.
        if (dialog.ShowDialog() != true) return;
        // On failure SaveFromDialogAsync has already shown the error, so the confirmation appears
        // only on success.
        if (await SaveFromDialogAsync(dialog, SelectedItem))
            MessageBox.Show($"Commodity \"{dialog.ItemName}\" updated.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Every saved charge rule, per commodity, summarised in one readable
    /// line. Failure shows nothing.</summary>
    private static async Task<Dictionary<long, string>> ItemConditionTextAsync()
    {
        try
        {
            var rules = await AppServices.Masters.GetItemChargeRulesAsync();
            // Joins each commodity's rules with " · ". For example, a slab rule titled Fee with
            // Pct 1.5, Upto 100, PerQtl 2 and side Both reads "Fee 1.5% upto 100 else 2/Qtl".
            return rules.ToDictionary(kv => kv.Key, kv => string.Join(" · ", kv.Value.Select(x =>
            {
                var r = x.Rule;
                // The side suffix is left out for Both; any other side is appended as its enum
                // name in parentheses.
                var side = r.Side == BrineZo.Domain.ChargeSide.Both ? "" : $" ({r.Side})";
                if (r.Mode == BrineZo.Domain.ChargeRuleMode.Slab)
                    return $"{x.Title} {r.Pct:0.##}%" + (r.Upto > 0 ? $" upto {r.Upto:0.##} else {r.PerQtl:0.##}/Qtl" : "") + side;
                // A non-slab rule lists only its non-zero parts, so PerUnit 3 with Fixed 10 gives
                // "3/unit + 10 fixed". If all are zero, only the title and a trailing space
                // remain.
                var parts = new List<string>();
                if (r.PerUnit != 0) parts.Add($"{r.PerUnit:0.##}/unit");
                if (r.PerQty != 0) parts.Add($"{r.PerQty:0.##}/qty");
                if (r.Fixed != 0) parts.Add($"{r.Fixed:0.##} fixed");
                return x.Title + " " + string.Join(" + ", parts) + side;
            })));
        }
        catch { return new Dictionary<long, string>(); }
    }

    /// <summary>
    /// Copies every dialog field into a new Item that carries the target's Id. It returns false
    /// after showing the error, and true once the item, its rules and the refresh have all
    /// completed.
    /// </summary>
    private async Task<bool> SaveFromDialogAsync(ItemDialog dialog, Item target)
    {
        try
        {
            var saved = await AppServices.Masters.SaveItemAsync(new Item
            {
                Id = target.Id,
                Name = dialog.ItemName,
                UnitId = dialog.UnitId,
                MaterialType = dialog.MaterialType,
                ItemGroup = dialog.ItemGroup,
                GstNature = dialog.GstNature,
                HsnCode = dialog.Hsn,
                CgstRate = dialog.Cgst,
                SgstRate = dialog.Sgst,
                IgstRate = dialog.Igst,
                MarketFeeRate = dialog.MarketFee,
                MarketFeeEnabled = dialog.MarketFeeEnabled,
                MarketFeeUpto = dialog.MarketFeeUpto,
                MarketFeeElsePerQtl = dialog.MarketFeeElsePerQtl,
                HrdfRate = dialog.Hrdf,
                HrdfEnabled = dialog.HrdfEnabled,
                HrdfUpto = dialog.HrdfUpto,
                HrdfElsePerQtl = dialog.HrdfElsePerQtl,
                LabourEnabled = dialog.LabourEnabled,
                LabourPerBag = dialog.LabourPerBag,
                LabourPerQty = dialog.LabourPerQty,
                LabourFixed = dialog.LabourFixed,
                MarketRate = dialog.MarketRate,
                DefaultPackQty = dialog.DefaultPack
            });
            // Rules are keyed by the id returned from the save, not by target.Id, which for Add is
            // still the default.
            await AppServices.Masters.SaveItemRulesAsync(saved.Id, dialog.RulesFor(saved.Id));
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
    private void Close()
    {
        // Returns the main view to its documents screen.
        _main.ShowDocuments();
    }
}
