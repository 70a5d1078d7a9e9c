using System.Windows;
using System.Windows.Controls;
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// The commodity balance report. This view lets data rows be ticked, opens a row's detail on
/// Enter or double-click, and returns the keyboard to the drilled row when the user comes back.
/// </summary>
public partial class CommodityBalanceView : IRowTickHost
{
    public CommodityBalanceView()
    {
        InitializeComponent();
    }

    /// <summary>The view model is supplied as the DataContext.</summary>
    private CommodityBalanceViewModel? Vm => DataContext as CommodityBalanceViewModel;

    // --- Tick host ----------------------------------------------------

    public bool CanTick(object row) => row is CommodityBalRowVm { RowKind: "Data" };

    public void TicksChanged(IReadOnlyList<object> ticked)
    {
        // Ticks arriving with no view model as DataContext are dropped.
        if (Vm is not { } vm) return;
        var commodities = new List<CommodityBalRowVm>();
        commodities.AddRange(ticked.OfType<CommodityBalRowVm>());
        vm.SetTicked(commodities);
    }

    // --- Lifecycle ----------------------------------------------------

    private CommodityBalanceViewModel? subscribed;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
        {
            // Install runs on every Loaded, since the view is loaded again each time the user
            // returns from a drilled report.
            RowTicks.Install(BalGrid, this);

            // Subscribe once per view model so it can ask for the ticks to be cleared.
            if (subscribed != vm)
            {
                if (subscribed is not null) subscribed.ClearTicksRequested -= ClearTicks;
                vm.ClearTicksRequested += ClearTicks;
                subscribed = vm;
            }
        }

        // Back from a drilled report: put the keyboard on the drilled row; otherwise start in the
        // commodity picker.
        if (Vm is { } back && back.DrilledRow is { } drilled)
            Dispatcher.BeginInvoke(() => Behaviors.ReportNav.FocusRow(BalGrid, back.Rows.IndexOf(drilled)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        else
            Dispatcher.BeginInvoke(() => CommodityBox.FocusInput(), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ClearTicks() => RowTicks.Clear(BalGrid);

    // --- Drill-down on the grid itself ---------------------------------

    // PreviewKeyDown fires before the grid's own Enter handling, so Enter opens the row here.
    private void BalGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking Enter handled stops the grid from also moving to the next row.
        e.Handled = true;
        _ = OpenDetailAsync(BalGrid.CurrentItem as CommodityBalRowVm);
    }

    // Double-clicking a commodity cell drills in as well.
    private void BalGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        _ = OpenDetailAsync(BalGrid.CurrentItem as CommodityBalRowVm);

    private Task OpenDetailAsync(CommodityBalRowVm? row)
    {
        // Total rows have no single commodity to open, so they are ignored.
        if (row is null || row.RowKind == "Total" || Vm is null) return Task.CompletedTask;
        // Failures are shown as a message instead of escaping the key or mouse handler.
        try { Vm.OpenStockDetail(row); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
        return Task.CompletedTask;
    }

    /// <summary>Opens the highlighted commodity's movements in a window of their own.</summary>
    private async void Detail_Click(object sender, RoutedEventArgs e)
    {
        if (BalGrid.CurrentItem is not CommodityBalRowVm { RowKind: "Data" } row || Vm is not { } vm) return;
        var moves = await vm.GetDetailAsync(row.ItemId);
        new CommodityDetailWindow(row.Commodity, row.Summary, moves) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
