/*
 * Code-behind for the interest report view. It keeps the totals strip in step with the view
 * model's TotalRow, moving its handler whenever DataContext changes. It acts as the row-tick host,
 * passing ticked rows to the view model, and opens a row's document on Enter or double-click. On
 * load it may hide the interest date column, links the view model's clear-ticks request to
 * clearing the grid ticks, and sets the starting focus.
 */
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.Controls;
using BrineZo.Ui.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using UserControl = System.Windows.Controls.UserControl;

namespace BrineZo.Ui.Views;

public partial class InterestView : UserControl, IRowTickHost
{
    /// <summary>
    /// The view model whose ClearTicksRequested this view is attached to; kept so that a later load
    /// can detach it.
    /// </summary>
    private InterestViewModel? subscribed;

    public InterestView()
    {
        InitializeComponent();
        // Moves the PropertyChanged handler from the old context to the new one and rebuilds
        // totals straight away.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is INotifyPropertyChanged o) o.PropertyChanged -= OnVmChanged;
            if (e.NewValue is INotifyPropertyChanged n) n.PropertyChanged += OnVmChanged;
            BuildTotals();
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    { if (e.PropertyName == "TotalRow") BuildTotals(); }

    private void BuildTotals() =>
        GridTotals.Build(TotalsStrip, TotalsBar, ReportGrid,
            (DataContext as InterestViewModel)?.TotalRow, "Total");

    // ── Row ticking ──

    public bool CanTick(object row) => row is InterestRowVm;

    /// <summary>
    /// Only InterestRowVm items are kept, copied into a new list before being passed to SetTicked.
    /// </summary>
    public void TicksChanged(System.Collections.Generic.IReadOnlyList<object> ticked)
    {
        if (DataContext is not InterestViewModel vm) return;
        var rows = new System.Collections.Generic.List<InterestRowVm>();
        rows.AddRange(ticked.OfType<InterestRowVm>());
        vm.SetTicked(rows);
    }

    private void ClearTicks() => RowTicks.Clear(ReportGrid);

    private void ReportGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenCurrent();
        e.Handled = true;
    }

    // Double-click on the grid opens the selected (or current) row.
    private void ReportGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        => OpenCurrent();

    /// <summary>
    /// SelectedItem wins over CurrentItem; if neither is an InterestRowVm, null is passed to
    /// OpenDocument.
    /// </summary>
    private void OpenCurrent()
    {
        if (DataContext is InterestViewModel vm)
            vm.OpenDocument((ReportGrid.SelectedItem ?? ReportGrid.CurrentItem)
                as InterestRowVm);
    }

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // With Condition false the interest date column is collapsed.
        if (DataContext is InterestViewModel vmC && !vmC.Condition)
            IntDateCol.Visibility = Visibility.Collapsed;
        if (DataContext is InterestViewModel vm)
        {
            RowTicks.Install(ReportGrid, this);
            // Loaded may run again with the same view model; this check stops a second ClearTicks
            // handler from being added.
            if (!ReferenceEquals(subscribed, vm))
            {
                if (subscribed != null) subscribed.ClearTicksRequested -= ClearTicks;
                vm.ClearTicksRequested += ClearTicks;
                subscribed = vm;
            }
        }
        BuildTotals();
        if (DataContext is InterestViewModel landing && landing.LandOnRows)
            Dispatcher.BeginInvoke(() =>
            {
                // An empty grid has nothing to focus. Otherwise the drilled row's index is used,
                // or the first row. IndexOf gives -1 if the drilled row is not in Rows.
                if (ReportGrid.Items.Count == 0) return;
                int i = landing.DrilledRow is { } dr
                    ? landing.Rows.IndexOf(dr) : 0;
                Behaviors.ReportNav.FocusRow(ReportGrid, i);
            },
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        else
            Dispatcher.BeginInvoke(() => PartyField.FocusInput(),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
