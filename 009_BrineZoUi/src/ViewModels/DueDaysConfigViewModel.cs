using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Domain;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

public partial class DueDaysConfigViewModel : ObservableObject
{
    private readonly MainViewModel _app;
    public ObservableCollection<DueDaysRow> DueDaysRows { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonthDaysAsPer))]
    private bool monthDays30;                        // Settings opt.due_month_basis
    /// <summary>
    /// Radio-button pair with MonthDays30: only a true assignment acts, switching to calendar
    /// basis; false is ignored because the other button's true does the work.
    /// </summary>
    public bool MonthDaysAsPer { get => !MonthDays30; set { if (value) MonthDays30 = false; } }

    public DueDaysConfigViewModel(MainViewModel main)
    {
        _app = main;
        DueDaysRows = new ObservableCollection<DueDaysRow>();
    }

    public Action? OnClose { get; set; }

    public async Task InitializeAsync()
    {
        // '30 Days' or As Per Calendar - basis for month-based due dates
        MonthDays30 = await AppServices.Masters.GetSettingAsync("opt.due_month_basis") == "30";

        // Keyed by document code, so a duplicate code in saved settings throws here. A form with
        // no saved row shows the book's due days, which its bills take.
        var saved = (await AppServices.Config.GetFormSettingsAsync()).ToDictionary(s => s.DocTypeCode);
        int.TryParse(await AppServices.Masters.GetSettingAsync(Domain.Entities.SettingKeys.BillingDueDays), out var bookDueDays);
        DueDaysRows.Clear();

        // Only documents where a credit / due period actually applies get a row
        var eligible = DocTypes.All.Values
            .Where(c => c.Kind == DocKind.Goods && c.PartySide != PartySide.None && !c.IsCashDoc);

        foreach (var t in eligible)
        {
            DueDaysRows.Add(new DueDaysRow
            {
                DocTypeCode = t.Code,
                FormName = t.Name,
                DueDays = saved.TryGetValue(t.Code, out var s) ? s.DueDays : bookDueDays
            });
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            foreach (var row in DueDaysRows)
                await AppServices.Config.SaveFormSettingAsync(row.DocTypeCode, row.DueDays);
            // Calendar basis is stored as an empty string rather than a second value; on load only
            // "30" counts as the 30-day basis.
            await AppServices.Masters.SaveSettingAsync("opt.due_month_basis", MonthDays30 ? "30" : "");
            // Reload the cached options so screens using the month basis pick up the change
            // without a restart.
            await AppServices.RefreshOptionsAsync();
            _app.StatusText = "Due days saved.";
            Close();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Falls back to the main config screen when no caller set OnClose.
    /// </summary>
    [RelayCommand]
    private void Close() => (OnClose ?? _app.ShowConfig)();
}
