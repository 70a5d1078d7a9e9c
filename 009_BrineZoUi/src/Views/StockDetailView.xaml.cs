/*
 * Hosts the stock-movement grid, supports ticking bill rows, and opens the document behind a row.
 * RowTicks is installed on each load and reports ticked rows back through TicksChanged, which
 * passes them to the view model. The view model can ask for ticks to be cleared through an event,
 * and the view subscribes to it once for each distinct view model. On load, focus goes either to a
 * row in the grid or to the commodity input.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

using BrineZo.Ui.Behaviors;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class StockDetailView : System.Windows.Controls.UserControl, IRowTickHost
{
    /// <summary>
    /// Records which view model the ClearTicks handler is attached to, so reloading the view does
    /// not subscribe twice. When the DataContext changes, the handler is moved from the old view
    /// model to the new one.
    /// </summary>
    private StockDetailViewModel? subscribed;

    public StockDetailView()
    {
        InitializeComponent();
    }

    // Only bill rows are select-able.
    public bool CanTick(object row) => row is StockDetailRowVm r && r.RowKind == "Data";

    public void TicksChanged(System.Collections.Generic.IReadOnlyList<object> ticked)
    {
        if (DataContext is not StockDetailViewModel vm) return;
        // The ticked list may hold any objects, so only StockDetailRowVm items are passed on.
        vm.SetTicked([.. ticked.OfType<StockDetailRowVm>()]);
    }

    private void ClearTicks() => RowTicks.Clear(MoveGrid);

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is StockDetailViewModel vm)
        {
            RowTicks.Install(MoveGrid, this);   // select mode + tick column
            if (!ReferenceEquals(subscribed, vm))
            {
                if (subscribed != null) subscribed.ClearTicksRequested -= ClearTicks;
                vm.ClearTicksRequested += ClearTicks;   // a bill-changing action cleared the ticks
                subscribed = vm;
            }
        }

        if (DataContext is StockDetailViewModel d && d.LandOnRows)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (MoveGrid.Items.Count == 0) return;
                // Lands on the row the user drilled from if there is one, otherwise on row 0. The
                // call is queued at ApplicationIdle so the grid has generated its rows first.
                int i = d.DrilledRow is { } row ? d.Rows.IndexOf(row) : 0;
                Behaviors.ReportNav.FocusRow(MoveGrid, i);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(() => CommodityBox.FocusInput()),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private void MoveGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenCurrent();
        // Marking the key handled stops the DataGrid's default Enter behaviour, which moves the
        // selection down one row.
        e.Handled = true;
    }

    private void MoveGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenCurrent();

    private void OpenCurrent()
    {
        if (DataContext is StockDetailViewModel vm)
            vm.OpenDocument(MoveGrid.CurrentItem as StockDetailRowVm);
    }
}
