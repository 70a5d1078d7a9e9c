/*
 * Lets the user pick a goods form that allows charges, lists every charge type returned by
 * GetChargeTypesAsync with a tick, basis and rate for that form, and saves those choices. Setting
 * SelectedForm, in InitializeAsync or from the view, runs OnSelectedFormChanged, which starts
 * LoadChargeMatrixAsync without awaiting it. A counter lets only the newest load fill ChargeRows.
 * SaveAsync stores the basis of unticked rows on their charge types and stores ticked rows as the
 * form's defaults, while AddExpenseAsync creates a charge type and reloads the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

public partial class ExpensesConfigViewModel : ObservableObject
{
    private readonly MainViewModel _app;

    public List<NavEntry> ChargeForms { get; }
    public ObservableCollection<ChargeConfigRow> ChargeRows { get; }
    public List<string> BasisOptions { get; }

    [ObservableProperty] private NavEntry? selectedForm;
    [ObservableProperty] private string newExpenseName = "";
    [ObservableProperty] private string newExpenseBasis = "% Value";
    [ObservableProperty] private string newExpenseRate = "0";

    public ExpensesConfigViewModel(MainViewModel main)
    {
        _app = main;
        ChargeForms = DocTypes.All.Values.Where(c => c.AllowsCharges &&
                c.Kind == DocKind.Goods)
            .Select(c => new NavEntry(c.Code, c.Name, c.Module)).ToList();
        ChargeRows = new ObservableCollection<ChargeConfigRow>();
        BasisOptions = ChargeBasis.Options;
    }

    public Action? OnClose { get; set; }
    public Task InitializeAsync(string? preferredFormCode = null)
    {
        // The form is chosen in this order: the preferred code, then "FORM_J", then the first
        // form. It is null only when ChargeForms is empty, and then no load runs. The load is
        // started by the change hook and is not awaited here.
        SelectedForm = (preferredFormCode == null ? null
                            : ChargeForms.FirstOrDefault(f => f.Code == preferredFormCode))
                       ?? ChargeForms.FirstOrDefault(f => f.Code == "FORM_J")
                       ?? ChargeForms.FirstOrDefault();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The task is discarded, so LoadChargeMatrixAsync catches and shows its own errors.
    /// </summary>
    partial void OnSelectedFormChanged(NavEntry? value) => _ = LoadChargeMatrixAsync();

    /// <summary>
    /// Each load takes the next value of this counter as its ticket.
    /// </summary>
    private int matrixLoad;

    private async Task LoadChargeMatrixAsync()
    {
        if (SelectedForm == null) return;
        // Only the latest load fills the rows, so Save never writes one form's list to another.
        var load = ++matrixLoad;
        try
        {
            var allTypes = await AppServices.Masters.GetChargeTypesAsync();                // ALL charge types (active)
            var defaults = (await AppServices.Config.GetFormChargeDefaultsAsync(SelectedForm.Code))
                           .ToDictionary(d => d.ChargeTypeId);
            // If another load began during the awaits above, this one stops without touching the
            // rows. For example, load 1 finds the counter at 2 and returns, leaving the rows to
            // load 2.
            if (load != matrixLoad) return;

            ChargeRows.Clear();
            foreach (var ct in allTypes)
            {
                var row = new ChargeConfigRow { ChargeType = ct, loading = true };
                // The basis comes from the form's default when that default has a non-null basis,
                // and otherwise from the charge type. The rate comes from the form's default
                // whenever one exists, even one with no basis.
                row.Basis = ChargeBasis.ToLabel(defaults.TryGetValue(ct.Id, out var d) && d.CalcBasis != null
                                                    ? d.CalcBasis.Value : ct.CalcBasis);
                row.Enabled = defaults.ContainsKey(ct.Id);            // tick = included by default
                row.Rate = defaults.TryGetValue(ct.Id, out var dd) ? dd.Rate : ct.DefaultRate;
                row.loading = false;
                ChargeRows.Add(row);
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedForm == null) return;
        try
        {
            // unticked charges keep their basis on the charge type itself; ticked ones
            // are saved with their rate and basis as this form's defaults.
            await AppServices.Config.SaveChargeBasesAsync(
                ChargeRows.Where(r => !r.Enabled)
                          .Select(r => (r.ChargeType.Id, r.BasisEnum)).ToList());
            await AppServices.Config.SaveFormChargeDefaultsAsync(SelectedForm.Code,
                ChargeRows.Where(r => r.Enabled)                          // only ticked are included
                          .Select(r => (r.ChargeType.Id, r.Rate, r.BasisEnum)).ToList());
            _app.StatusText = "Expenses saved for " + SelectedForm.Name + ".";
            Close();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    /// <summary>Add an expense / charge type (e.g. Logistics and Warehousing) with its
    /// default basis and rate, then reload the list so it can be ticked per form.</summary>
    [RelayCommand]
    private async Task AddExpenseAsync()
    {
        if (string.IsNullOrWhiteSpace(NewExpenseName))
        {
            MessageBox.Show("Enter the expense name.", "Ralbevel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        try
        {
            var basis = ChargeBasis.FromLabel(NewExpenseBasis);
            // A rate that does not parse leaves rate at 0, so "abc" adds the type with a rate of
            // 0.
            decimal.TryParse(NewExpenseRate, out var rate);
            await AppServices.Config.AddChargeTypeAsync(NewExpenseName, basis, rate);

            // NewExpenseBasis is not reset, so the next expense keeps the basis picked last.
            NewExpenseName = "";
            NewExpenseRate = "0";
            // Rows are rebuilt from the saved defaults, so ticks changed on this form but not yet
            // saved are lost.
            await LoadChargeMatrixAsync();
            _app.StatusText = "Expense added - enable it per form above.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Ralbevel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Falls back to the main config screen when no OnClose handler is set.
    /// </summary>
    [RelayCommand]
    private void Close() => (OnClose ?? _app.ShowConfig)();
}
