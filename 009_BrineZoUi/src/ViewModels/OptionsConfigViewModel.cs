using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// The Options screen (the vendor's "Option Configuration" form): a tick per on/off option and a box per
/// value option that the program reads and no other screen writes, saved together in the form their readers parse.
/// </summary>
public partial class OptionsConfigViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public OptionsConfigViewModel(MainViewModel main) => _main = main;

    /// <summary>Set by the Configuration hub; Close calls it.</summary>
    public Action? OnClose { get; set; }

    /// <summary>The on/off options, written "1"/"0" unless given their own values.</summary>
    public List<OptionSwitch> Switches { get; } =
    [
        new(SettingKeys.OptNewSaleBillFormat, "GST sale / purchase bill format (in the Entry menu)"),
        new(SettingKeys.OptBillColDescription, "Bill column: Description"),
        new(SettingKeys.OptBillColUnit, "Bill column: Unit"),
        new(SettingKeys.OptBillColPack, "Bill column: Pack"),
        new(SettingKeys.OptBillColRateIncTax, "Bill column: Rate incl. tax"),
        new(SettingKeys.OptBillColDisc, "Bill column: Discount"),
        new(SettingKeys.OptBillToShipTo, "Bill-to / ship-to on bills"),
        new(SettingKeys.OptBatchExpiry, "Batch no. and expiry on sale lines"),
        new(SettingKeys.OptCouponNumber, "Coupon number on bill lines"),
        new(SettingKeys.OptGatePassFormI, "Gate pass number on Form I"),
        new(SettingKeys.OptPackingMaterial, "Packing material on bills"),
        new(SettingKeys.OptCommissionEnabled, "Commission on the bill"),
        new(SettingKeys.OptCommissionWithExpenses, "Commission on expenses too", onUnlessOff: true),
        new(SettingKeys.RoundingMode, "Round the bill net to the nearest rupee", "NearestRupee", "None"),
        new(SettingKeys.OptEwayBill, "E-way bill (number on the bill, export after saving)"),
        new(SettingKeys.OptEInvoice, "E-invoice (IRN on the bill, export after saving)"),
        new(SettingKeys.OptBilty, "Bilty after saving a sale bill or transfer"),
        new(SettingKeys.OptTransferFreightToParty, "Transfer the bilty freight to the party (freight voucher)"),
        new(SettingKeys.OptPrintFreightDetail, "Print freight detail on sale bill / transfer challan"),
        new(SettingKeys.OptPrintAvgRate, "Print average rate"),
        new(SettingKeys.OptCommodityGroupSystem, "Commodity group system"),
        new(SettingKeys.OptGridFilters, "Filter row on every list"),
        new(SettingKeys.OptFitColumnText, "Fit printed report columns to their text", onUnlessOff: true),
        new(SettingKeys.OptEntryBalance, "Show balances while entering", onUnlessOff: true),
    ];

    /// <summary>The value options, shown as their readers default them when not saved.</summary>
    public List<OptionValue> Values { get; } =
    [
        new(SettingKeys.OptCommissionRate, "Commission rate %", "0"),
        new(SettingKeys.InterestDefaultRate, "Default interest rate %", "0"),
        new(SettingKeys.OptInterestDays, "Days in a year for interest", "365", whole: true),
    ];

    /// <summary>The commodities the bill offers as packing material.</summary>
    [ObservableProperty] private List<Item> packingMaterials = [];
    /// <summary>The default packing material of a new bill, saved as its item id.</summary>
    [ObservableProperty] private long? packingMaterialId;

    public async Task InitializeAsync()
    {
        var s = await AppServices.Masters.GetSettingsAsync();
        foreach (var o in Switches)
            o.IsOn = o.OnUnlessOff ? s.GetValueOrDefault(o.Key) != o.OffValue : s.GetValueOrDefault(o.Key) == o.OnValue;
        foreach (var v in Values)
            v.Value = s.GetValueOrDefault(v.Key, v.Default);
        PackingMaterials = (await AppServices.Masters.GetItemsAsync())
            .Where(i => i.MaterialType == "Packing Material" || (i.ItemGroup ?? "").Contains("packing", StringComparison.OrdinalIgnoreCase))
            .ToList();
        PackingMaterialId = long.TryParse(s.GetValueOrDefault(SettingKeys.PackingMaterialDefault), out var pm) && pm > 0 ? pm : null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            foreach (var v in Values)
                if (v.Whole ? !int.TryParse(v.Value, out _) : !decimal.TryParse(v.Value, out _))
                {
                    MessageBox.Show($"{v.Label}: enter a number.", "Options", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            var opts = Switches.ToDictionary(o => o.Key, o => o.IsOn ? o.OnValue : o.OffValue);
            foreach (var v in Values) opts[v.Key] = v.Value.Trim();
            opts[SettingKeys.PackingMaterialDefault] = (PackingMaterialId ?? 0).ToString();
            await AppServices.Masters.SaveSettingsAsync(opts);
            // Reload the cached options (grid filters, GST bill format, entry balances) and the Entry menu.
            await AppServices.RefreshOptionsAsync();
            _main.RefreshEntryMenu();
            _main.StatusText = "Options saved.";
            Close();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Options", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    [RelayCommand]
    private void Close() => OnClose?.Invoke();
}

/// <summary>One on/off option of the Options screen.</summary>
public partial class OptionSwitch(string key, string label, string onValue = "1", string offValue = "0", bool onUnlessOff = false) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string OnValue { get; } = onValue;
    public string OffValue { get; } = offValue;
    /// <summary>The reader takes anything but the off value as on (a missing key too).</summary>
    public bool OnUnlessOff { get; } = onUnlessOff;
    [ObservableProperty] private bool isOn;
}

/// <summary>One value option of the Options screen.</summary>
public partial class OptionValue(string key, string label, string @default, bool whole = false) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Default { get; } = @default;
    /// <summary>The reader parses a whole number (else a decimal).</summary>
    public bool Whole { get; } = whole;
    [ObservableProperty] private string value = "";
}
