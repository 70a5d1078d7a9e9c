/*
 * Code-behind for the group interest report view. On load it subscribes to the view model's
 * property changes so the totals strip is rebuilt whenever TotalRow changes. It then moves focus
 * to the previously drilled row if there is one, or else to the group field. Enter on a read-only
 * cell opens that row's ledger detail.
 */
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.Controls;
using BrineZo.Ui.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrineZo.Ui.Views;

public partial class GroupInterestView : UserControl
{
    private GroupInterestViewModel? subscribed;
    public GroupInterestView() => InitializeComponent();

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is GroupInterestViewModel vm)
        {
            // Loaded can fire again for the same view, so the old handler is removed first;
            // without this, each reload would add another handler and rebuild totals once per
            // copy.
            if (subscribed != null) subscribed.PropertyChanged -= OnVmChanged;
            vm.PropertyChanged += OnVmChanged;
            subscribed = vm;
        }
        BuildTotals();
        // A set DrilledRow means the view is being returned to after opening a row.
        // ApplicationIdle waits until pending layout work is done, so the grid has rows to focus.
        if (DataContext is GroupInterestViewModel back && back.DrilledRow is { } drilled)
            Dispatcher.BeginInvoke(() =>
                Behaviors.ReportNav.FocusRow(ReportGrid, back.Rows.IndexOf(drilled)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        else
            Dispatcher.BeginInvoke(() => GroupField.Focus(),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // Enter on a row opens its ledger detail. An editable column keeps
    // its own Enter.
    private void ReportGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on an editable column is left alone so the cell editor keeps it.
        if (e.Key != Key.Enter || ReportGrid.CurrentColumn is { IsReadOnly: false }
            || ReportGrid.CurrentItem is not GroupInterestRowVm row
            || DataContext is not GroupInterestViewModel vm) return;
        vm.OpenLedgerDetail(row);
        e.Handled = true;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    { if (e.PropertyName == "TotalRow") BuildTotals(); }

    /// <summary>
    /// When DataContext is not this view model, null is passed as the total row.
    /// </summary>
    private void BuildTotals() =>
        GridTotals.Build(TotalsStrip, TotalsBar, ReportGrid,
            (DataContext as GroupInterestViewModel)?.TotalRow, "Total");
}
