using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Data;
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// Shared body of the journal screens:
/// type filter + search row above the documents grid.
///
/// The search box is positioned over the grid's row-header +
/// Type-column gutter (no new layout column) and anchored to the left edge
/// of the Party column. See AlignSearchBox.
/// </summary>
public partial class DocumentListView : UserControl, IRowTickHost
{
    DocumentListViewModel? subscribed;

    private const double SearchBoxMaxWidth = 300;

    public DocumentListView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();

        // The search box is overlaid onto the row-header + Type
        // column band (no extra layout column, so the GST Type cell keeps
        // its full width). Whenever the grid lays itself out we re-position
        // the box so it stays anchored to the left edge of the Party column.
        DocGrid.LayoutUpdated += (_, _) => AlignSearchBox();
    }

    /// <summary>
    /// Called on every DataContext change and on grid load; the install calls run each time, while
    /// event subscription is guarded so the same view model is never subscribed twice and the
    /// previous one is unhooked.
    /// </summary>
    private void Attach()
    {
        if (DataContext is not DocumentListViewModel vm) return;
        GridColumnFilter.Install(DocGrid, vm, false);
        RowTicks.Install(DocGrid, this);
        if (ReferenceEquals(subscribed, vm)) return;

        if (subscribed is not null)
        {
            subscribed.ClearTicksRequested -= ClearTicks;
            subscribed.CursorRequested -= RestoreCursor;
        }
        vm.ClearTicksRequested += ClearTicks;
        vm.CursorRequested += RestoreCursor;
        subscribed = vm;
    }

    /// <summary>
    /// Only document rows can be ticked; the ticked set passed to the view model is filtered to
    /// them.
    /// </summary>
    public bool CanTick(object row) => row is DocumentListItem;

    public void TicksChanged(IReadOnlyList<object> ticked)
    {
        if (DataContext is not DocumentListViewModel vm) return;
        vm.SetTicked(ticked.OfType<DocumentListItem>().ToList());
    }

    private void ClearTicks() => RowTicks.Clear(DocGrid);

    /// <summary>
    /// Runs on every grid layout pass. Left is the row header plus the widths of visible columns
    /// before Party, less the filter bar width, and never under 12. Width is the Party width less
    /// 16, kept between 160 and 300; e.g. a 250 wide Party column gives 234.
    /// </summary>
    private void AlignSearchBox()
    {
        if (!IsLoaded || ColParty is null) return;
        double left = DocGrid.RowHeaderActualWidth;
        foreach (var col in DocGrid.Columns)
        {
            if (ReferenceEquals(col, ColParty)) break;
            if (col.Visibility == Visibility.Visible) left += col.ActualWidth;
        }
        double newLeft  = Math.Max(12, left - FilterBar.ActualWidth);
        double newWidth = Math.Clamp(ColParty.ActualWidth - 16, 160, SearchBoxMaxWidth);
        // Skips changes under half a pixel; setting Margin and Width triggers another layout, so
        // without this check each pass would loop.
        if (Math.Abs(newLeft - lastLeft) < 0.5 && Math.Abs(newWidth - lastWidth) < 0.5) return;
        lastLeft = newLeft; lastWidth = newWidth;
        SearchBox.Margin = new Thickness(newLeft, 0, 16, 0);
        SearchBox.Width  = newWidth;
    }

    private double lastLeft = -1, lastWidth = -1;

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not DocumentListViewModel vm) return;
        // Each shortcut fires only when its command can execute; otherwise the key is left for the
        // grid's default handling, so Ctrl+C is otherwise the grid's own copy.
        if (e.Key == Key.Enter && vm.OpenCommand.CanExecute(null))
        {
            vm.OpenCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                 && vm.CopyCommand.CanExecute(null))
        {
            vm.CopyCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.X && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                 && vm.CancelDocumentCommand.CanExecute(null))
        {
            vm.CancelDocumentCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        Attach();
        // Deferred to Loaded priority so rows are generated before a cell is looked up.
        Dispatcher.BeginInvoke(() => FocusSelectedRow(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Put the cursor back on the same row after a reload, so the
    /// arrow keys keep working without a mouse-click first.</summary>
    private void RestoreCursor()
    {
        // Keyboard focus is only taken back when the grid had it.
        bool hadFocus = DocGrid.IsKeyboardFocusWithin;
        // Focus state is captured now, before the reload moves it, and the focus is applied once
        // rows are regenerated.
        Dispatcher.BeginInvoke(() => FocusSelectedRow(hadFocus), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// On an empty grid nothing happens; with no selection the first row is used. UpdateLayout
    /// after scrolling makes the row container exist so GetCell can find it.
    /// </summary>
    private void FocusSelectedRow(bool takeFocus = true)
    {
        if (DocGrid.Items.Count == 0) return;
        var item = DocGrid.SelectedItem ?? DocGrid.Items[0];
        var col = DocGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible) ?? DocGrid.Columns[0];
        DocGrid.SelectedItem = item;
        DocGrid.ScrollIntoView(item);
        DocGrid.UpdateLayout();
        DocGrid.CurrentCell = new DataGridCellInfo(item, col);
        if (!takeFocus) return;
        var cell = GetCell(item, col);
        if (cell is not null) Keyboard.Focus(cell);
        else DocGrid.Focus();
    }

    /// <summary>
    /// Returns null when the row is virtualised away or its cells aren't built yet; the caller then
    /// focuses the grid instead.
    /// </summary>
    private DataGridCell? GetCell(object item, DataGridColumn column)
    {
        var row = DocGrid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
        if (row is null) return null;
        var presenter = FindChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
        if (presenter is null) return null;
        return presenter.ItemContainerGenerator.ContainerFromIndex(
            DocGrid.Columns.IndexOf(column)) as DataGridCell;
    }

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T hit) return hit;
            var deeper = FindChild<T>(child);
            if (deeper is not null) return deeper;
        }
        return default;
    }
}
