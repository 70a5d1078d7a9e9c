/*
 * Attached properties that place keyboard focus in report views. Landing focuses its element after
 * load unless focus already sits inside a DataGrid. FocusRows watches a grid's items and focuses
 * the first row each time the list goes from empty to filled. FocusRow selects and focuses a row.
 * It picks cell or row selection by SelectionUnit, scrolls to the row and forces layout so the row
 * container exists. It then focuses the row's first cell, or the grid itself when no cell can be
 * found.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrineZo.Ui.Behaviors
{
    public static class ReportNav
    {
        public static readonly DependencyProperty LandingProperty =
            DependencyProperty.RegisterAttached("Landing", typeof(bool), typeof(ReportNav),
                new PropertyMetadata(false, OnLandingChanged));

        public static bool GetLanding(DependencyObject o) => (bool)o.GetValue(LandingProperty);
        public static void SetLanding(DependencyObject o, bool v) => o.SetValue(LandingProperty, v);

        private static void OnLandingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a true value on a FrameworkElement wires anything; a false value returns
            // without touching handlers.
            if (d is not FrameworkElement fe || !(bool)e.NewValue) return;
            // The handler runs on every Loaded, so focus is tried again each time the element is
            // loaded. ContextIdle priority defers the focus until pending layout and input work
            // has run.
            fe.Loaded += (_, _) => fe.Dispatcher.BeginInvoke(() =>
            {
                // Focus already inside a grid is left alone, for example a row that FocusRows has
                // just focused.
                if (Keyboard.FocusedElement is DependencyObject dob && FindAncestor<DataGrid>(dob) != null) return;
                fe.Focus();
                Keyboard.Focus(fe);
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Walks toward the root, using the visual parent for Visual and Visual3D nodes and the
        /// logical parent for others; returns null when no ancestor of type T is found.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
        {
            while (node != null)
            {
                if (node is T match) return match;
                node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        public static readonly DependencyProperty FocusRowsProperty =
            DependencyProperty.RegisterAttached("FocusRows", typeof(bool), typeof(ReportNav),
                new PropertyMetadata(false, OnFocusRowsChanged));

        public static bool GetFocusRows(DependencyObject o) => (bool)o.GetValue(FocusRowsProperty);
        public static void SetFocusRows(DependencyObject o, bool v) => o.SetValue(FocusRowsProperty, v);

        /// <summary>
        /// Remembers whether the item list was empty at the last change; it defaults to true, so a
        /// new grid's first fill counts as going from empty to filled.
        /// </summary>
        private static readonly DependencyProperty WasEmptyProperty =
            DependencyProperty.RegisterAttached("WasEmpty", typeof(bool), typeof(ReportNav), new PropertyMetadata(true));
        /// <summary>
        /// Marks a grid whose collection handler is already attached, so later Loaded events do not
        /// stack more handlers.
        /// </summary>
        private static readonly DependencyProperty HookedProperty =
            DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(ReportNav), new PropertyMetadata(false));

        private static void OnFocusRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid || !(bool)e.NewValue) return;

            grid.Loaded += (_, _) =>
            {
                if ((bool)grid.GetValue(HookedProperty)) return;
                grid.SetValue(HookedProperty, true);
                if (grid.Items is System.Collections.Specialized.INotifyCollectionChanged incc)
                    incc.CollectionChanged += (_, _) =>
                    {
                        // Example: a list cleared and then refilled refocuses row 0, while items
                        // added to a list that already has rows do not move focus.
                        bool isEmpty = grid.Items.Count == 0;
                        bool wasEmpty = (bool)grid.GetValue(WasEmptyProperty);
                        grid.SetValue(WasEmptyProperty, isEmpty);
                        // Background priority lets the grid process the new items before
                        // FocusFirstRow looks for row containers.
                        if (!isEmpty && wasEmpty)
                            grid.Dispatcher.BeginInvoke(() => FocusFirstRow(grid), System.Windows.Threading.DispatcherPriority.Background);
                    };
            };
        }

        public static void FocusFirstRow(DataGrid grid) => FocusRow(grid, 0);

        public static void FocusRow(DataGrid grid, int index)
        {
            // With no rows or no columns there is no cell to focus.
            if (grid.Items.Count == 0 || grid.Columns.Count == 0) return;
            // An out-of-range index falls back to the first row; index 5 with 3 items focuses row
            // 0.
            if (index < 0 || index >= grid.Items.Count) index = 0;

            var item = grid.Items[index];
            var cell = new DataGridCellInfo(item, grid.Columns[0]);
            if (grid.SelectionUnit == DataGridSelectionUnit.Cell)
            {
                grid.SelectedCells.Clear();
                grid.SelectedCells.Add(cell);
            }
            else
            {
                grid.SelectedIndex = index;
            }
            grid.ScrollIntoView(item);
            grid.CurrentCell = cell;
            // Forcing layout lets ContainerFromIndex return the row just scrolled into view; a
            // virtualized row that was never generated would give null.
            grid.UpdateLayout();

            if (grid.ItemContainerGenerator.ContainerFromIndex(index) is DataGridRow row)
            {
                var c = GetCell(row);
                if (c != null) { c.Focus(); Keyboard.Focus(c); return; }
            }
            // Fallback when the row or its cell could not be realized.
            grid.Focus();
        }

        /// <summary>
        /// Looks for the row's cells presenter, applying the row template and searching again if
        /// none is found yet. Returns the container at column index 0, or else the first
        /// DataGridCell in the presenter's visual tree.
        /// </summary>
        private static DataGridCell? GetCell(DataGridRow row)
        {
            var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
            if (presenter == null)
            {
                row.ApplyTemplate();
                presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
            }
            return (presenter?.ItemContainerGenerator.ContainerFromIndex(0) as DataGridCell)
                   ?? (presenter != null ? FindVisualChild<DataGridCell>(presenter) : null);
        }

        /// <summary>
        /// Depth-first search that returns the first match in visual-tree order, or null when the
        /// subtree has none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                var found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
