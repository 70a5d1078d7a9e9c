using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace BrineZo.Ui.ViewModels;

public partial class TdsConfigViewModel : ObservableObject
{
    private readonly MainViewModel main;

    [ObservableProperty] private bool tdsEnabled;

    // auto-TDS on commission, applied to the listed bill-types.
    [ObservableProperty] private bool commissionEnabled;
    [ObservableProperty] private string commissionThreshold;
    [ObservableProperty] private string commissionRate;
    [ObservableProperty] private bool onDami;
    [ObservableProperty] private bool onDalali;
    [ObservableProperty] private bool onAuction;
    [ObservableProperty] private bool onCommission;

    [ObservableProperty] private bool interestEnabled;
    [ObservableProperty] private string interestThreshold;
    [ObservableProperty] private string interestRate;
    [ObservableProperty] private bool labourEnabled;
    [ObservableProperty] private string labourThreshold;
    [ObservableProperty] private string labourRate;
    [ObservableProperty] private bool freightEnabled;
    [ObservableProperty] private string freightThreshold;
    [ObservableProperty] private string freightRate;
    [ObservableProperty] private bool otherEnabled;
    [ObservableProperty] private string otherThreshold;
    [ObservableProperty] private string otherRate;

    // TDS/TCS on Sale
    [ObservableProperty] private bool saleEnabled;
    [ObservableProperty] private string saleThreshold;
    [ObservableProperty] private string saleRate;
    [ObservableProperty] private bool tcsEnabled;
    [ObservableProperty] private string tcsThreshold;
    [ObservableProperty] private string tcsRate;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Anything has been typed or toggled since the screen opened.
    /// </summary>
    [ObservableProperty] private bool isDirty;

    // loading every field fires every property-changed - that must not read as the
    // operator having typed.
    private bool loading;

    /// <summary>any change to a settings field marks the screen dirty.
    /// IsBusy and IsDirty themselves are not settings fields.</summary>
    private static bool IsConfigField(string name)
        => name != nameof(IsBusy) && name != nameof(IsDirty);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Every setter in LoadAsync raises PropertyChanged; without this guard the screen would
        // open already dirty and Save would always ask about re-calculating.
        if (loading) return;
        // A null property name, which signals that all properties changed, becomes "" here, is not
        // IsBusy or IsDirty, and so counts as a settings change.
        if (IsConfigField(e.PropertyName ?? "")) IsDirty = true;
    }

    public TdsConfigViewModel(MainViewModel main)
    {
        this.main = main;
        // Boxes start as "0" rather than null so they show a number before InitializeAsync
        // replaces them.
        commissionThreshold = "0";
        commissionRate = "0";
        interestThreshold = "0";
        interestRate = "0";
        labourThreshold = "0";
        labourRate = "0";
        freightThreshold = "0";
        freightRate = "0";
        otherThreshold = "0";
        otherRate = "0";
        saleThreshold = "0";
        saleRate = "0";
        tcsThreshold = "0";
        tcsRate = "0";
    }

    public Action? OnClose { get; set; }

    private void Done()
    {
        // A host that sets OnClose takes over closing; otherwise the app returns to the main
        // config screen.
        if (OnClose is { } close) close();
        else main.ShowConfig();
    }

    /// <summary>loads every value asynchronously - must be awaited before the panel is shown.</summary>
    public async Task InitializeAsync()
    {
        loading = true;
        // Clearing IsDirty in finally, after loading is reset, means a failed or partial load
        // still opens clean rather than reading as operator edits.
        try { await LoadAsync(); } finally { loading = false; IsDirty = false; }
    }

    private async Task LoadAsync()
    {
        var s = await AppServices.Masters.GetSettingsAsync();

        TdsEnabled = Flag(s, "tds.enabled");

        CommissionEnabled = Flag(s, "tds.commission.enabled");
        CommissionThreshold = Txt(s, "tds.commission.threshold");
        CommissionRate = Txt(s, "tds.commission.rate");
        OnDami = Flag(s, "tds.commission.on.dami");
        OnDalali = Flag(s, "tds.commission.on.dalali");
        OnAuction = Flag(s, "tds.commission.on.auction");
        OnCommission = Flag(s, "tds.commission.on.commission");

        InterestEnabled = Flag(s, "tds.interest.enabled");
        InterestThreshold = Txt(s, "tds.interest.threshold");
        InterestRate = Txt(s, "tds.interest.rate");

        LabourEnabled = Flag(s, "tds.labour.enabled");
        LabourThreshold = Txt(s, "tds.labour.threshold");
        LabourRate = Txt(s, "tds.labour.rate");

        FreightEnabled = Flag(s, "tds.freight.enabled");
        FreightThreshold = Txt(s, "tds.freight.threshold");
        FreightRate = Txt(s, "tds.freight.rate");

        OtherEnabled = Flag(s, "tds.other.enabled");
        OtherThreshold = Txt(s, "tds.other.threshold");
        OtherRate = Txt(s, "tds.other.rate");

        SaleEnabled = Flag(s, "tds.sale.enabled");
        SaleThreshold = Txt(s, "tds.sale.threshold");
        SaleRate = Txt(s, "tds.sale.rate");
        TcsEnabled = Flag(s, "tcs.enabled");
        TcsThreshold = Txt(s, "tcs.threshold");
        TcsRate = Txt(s, "tcs.rate");
    }

    /// <summary>
    /// If anything changed, ASK first. re-calculating changes real money on every
    /// existing document.
    ///
    /// Yes      - save and re-calculate
    /// No       - save for NEW documents only, leave the past as it stands
    /// Cancel   - go back to the settings and keep editing
    ///
    /// nothing is saved on Cancel.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation comes before the question, so the operator is never asked to re-calculate on
        // figures that would be rejected. Nothing is asked or saved while a re-calculation runs.
        if (IsBusy || !FiguresAreValid()) return;

        // An unchanged screen skips the question and just saves for new documents.
        if (IsDirty)
        {
            var choice = MessageBox.Show(
                "The TDS / TCS settings have changed.\n\n" +
                "Existing documents still carry the old deduction. Re-calculate TDS on ALL existing documents now?\n\n" +
                "Yes - save and re-calculate\n" +
                "No  - save for new documents only\n" +
                "Cancel - go back to the settings",
                "Recalculate TDS", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (choice == MessageBoxResult.Cancel) return;

            if (choice == MessageBoxResult.Yes)
            {
                // Yes hands off to RunRecalculateAsync, which saves and re-calculates itself;
                // returning here stops the settings from being saved a second time below.
                await RunRecalculateAsync();
                return;
            }
        }

        try
        {
            await PersistAsync();
            // Cleared before Done so that OnClose, or the config screen, sees no pending edits.
            IsDirty = false;
            main.StatusText = "TDS / TCS deduction configuration saved.";
            Done();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    [RelayCommand]
    private async Task RecalculateAsync()
    {
        // Guards against a second run while a re-calculation is still going; SaveAsync
        // checks IsBusy too.
        if (IsBusy) return;
        if (!FiguresAreValid()) return;
        if (MessageBox.Show(
            "Save this configuration and re-calculate TDS on ALL existing documents?\n\n" +
            "Each affected document is re-posted so the party's net and the TDS Payable " +
            "ledger update. Goods, GST and stock are not changed.",
            "Recalculate TDS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        await RunRecalculateAsync();
    }

    private async Task RunRecalculateAsync()
    {
        IsBusy = true;
        try
        {
            // Settings are written before re-calculating so the documents are re-posted with the
            // new figures. If the re-calculation then fails, the new settings stay saved and the
            // screen stays dirty.
            await PersistAsync();
            var n = await AppServices.Documents.RecalculateAllAsync();
            // IsDirty is cleared and the screen closed only after both steps succeed; on failure
            // the operator stays on the screen with the edits.
            IsDirty = false;
            main.StatusText = $"TDS / TCS saved - re-calculated, {n} document(s) updated.";
            Done();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Recalculate failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    private async Task PersistAsync()
    {
        // Each key is awaited in turn, one call per key. The key names must match the ones
        // LoadAsync reads, or a value is saved but read back as off or 0.
        await Set("tds.enabled", TdsEnabled);
        await Set("tds.commission.enabled", CommissionEnabled);
        await Set("tds.commission.threshold", CommissionThreshold);
        await Set("tds.commission.rate", CommissionRate);
        await Set("tds.commission.on.dami", OnDami);
        await Set("tds.commission.on.dalali", OnDalali);
        await Set("tds.commission.on.auction", OnAuction);
        await Set("tds.commission.on.commission", OnCommission);
        await Set("tds.interest.enabled", InterestEnabled);
        await Set("tds.interest.threshold", InterestThreshold);
        await Set("tds.interest.rate", InterestRate);
        await Set("tds.labour.enabled", LabourEnabled);
        await Set("tds.labour.threshold", LabourThreshold);
        await Set("tds.labour.rate", LabourRate);
        await Set("tds.freight.enabled", FreightEnabled);
        await Set("tds.freight.threshold", FreightThreshold);
        await Set("tds.freight.rate", FreightRate);
        await Set("tds.other.enabled", OtherEnabled);
        await Set("tds.other.threshold", OtherThreshold);
        await Set("tds.other.rate", OtherRate);
        await Set("tds.sale.enabled", SaleEnabled);
        await Set("tds.sale.threshold", SaleThreshold);
        await Set("tds.sale.rate", SaleRate);
        await Set("tcs.enabled", TcsEnabled);
        await Set("tcs.threshold", TcsThreshold);
        await Set("tcs.rate", TcsRate);
    }

    [RelayCommand] private void Close() => Done();

    // ---- helpers ----

    private static bool Flag(IReadOnlyDictionary<string, string> s, string key)
        => s.TryGetValue(key, out var v) && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));

    private static decimal Num(IReadOnlyDictionary<string, string> s, string key)
        => s.TryGetValue(key, out var v) && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static string Txt(IReadOnlyDictionary<string, string> s, string key)
        => Num(s, key).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses one threshold / rate box. An empty box reads as 0.
    /// CultureInfo.InvariantCulture - period decimal everywhere.
    /// </summary>
    private static bool TryNum(string? text, out decimal value)
    {
        value = 0m;
        var t = (text ?? "").Trim();
        if (t.Length == 0) return true;
        // NumberStyles.Any with the invariant culture accepts "1,000" as 1000 and "(2)" as -2; the
        // negative case is caught by FirstBadFigure.
        return decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private bool FiguresAreValid()
    {
        //validate every threshold and rate. Only a box that actually holds text
        //is judged; an empty box counts as 0.
        var bad = FirstBadFigure();
        if (bad is not null)
        {
            MessageBox.Show(bad, "Check the figure", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The first box that does not hold a non-negative number - or null if
    /// all of them do.
    ///
    /// Checks every box EVERY TIME, enabled flag or not - a deduction that is off
    /// today still has a box to validate now.
    /// </summary>
    private string? FirstBadFigure()
    {
        (string Label, string Text)[] boxes =
        {
            ("Commission threshold", CommissionThreshold), ("Commission %", CommissionRate),
            ("Interest threshold", InterestThreshold), ("Interest %", InterestRate),
            ("Labour threshold", LabourThreshold), ("Labour %", LabourRate),
            ("Freight threshold", FreightThreshold), ("Freight %", FreightRate),
            ("Other Expenses threshold", OtherThreshold), ("Other Expenses %", OtherRate),
            ("TDS on Sale threshold", SaleThreshold), ("TDS on Sale %", SaleRate),
            ("TCS on Sale threshold", TcsThreshold), ("TCS on Sale %", TcsRate),
        };
        foreach (var (label, text) in boxes)
        {
            // An empty or whitespace box passes as 0, so only text that is not a number, or a
            // negative number, is rejected.
            if (!TryNum(text, out var n))
                return $"{label}: '{text}' is not a number.";
            if (n < 0)
                return $"{label}: '{text}' cannot be negative.";
        }
        return null;
    }

    private static Task Set(string key, bool value) => AppServices.Masters.SaveSettingAsync(key, value ? "1" : "0");
    private static Task Set(string key, decimal value) => AppServices.Masters.SaveSettingAsync(key, value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// TryNum's result is ignored: text that fails to parse is saved as "0". Callers run
    /// FiguresAreValid first so this only sees numbers or empty boxes.
    /// </summary>
    private static Task Set(string key, string text) { TryNum(text, out var n); return Set(key, n); }
}
