/*
 * Runs keyboard and mouse navigation for a company list, which is a search box above a data grid
 * whose rows open through the view model's OpenCommand. On load the view does one of three things:
 * it asks for a data path when the catalog reports the saved data root missing, moves focus into
 * the grid, or focuses the search box. FocusRow selects a row, scrolls to it and forces layout,
 * then searches the visual tree through GetCell and FindVisualChild to give keyboard focus to the
 * row's first cell. Down or Return in the search box jumps into the grid, Up on the first row goes
 * back, and Return or a double-click opens the selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class CompanyView : System.Windows.Controls.UserControl
{
    public CompanyView()
    {
        this.InitializeComponent();
        base.Loaded += delegate
        {
            if (CompanyCatalog.IsSavedDataRootMissing)
            {
                // This goes through the dispatcher so that the modal dialog does not run inside
                // the Loaded handler itself.
                base.Dispatcher.BeginInvoke(new Action(AskForDataPath), DispatcherPriority.Loaded);
            }
            else if (Grid.Items.Count > 0)
            {
                // Background priority lets the grid finish generating row containers before
                // FocusRow looks for them. An existing selection is kept; otherwise the first row
                // is used.
                base.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.FocusRow((Grid.SelectedIndex >= 0) ? Grid.SelectedIndex : 0);
                }), DispatcherPriority.Background);
            }
            else
            {
                SearchBox.Focus();
            }
        };
    }

    private CompanyViewModel? Vm => base.DataContext as CompanyViewModel;

    /// <summary>
    /// The dialog loop blocks until it ends. This method then reloads the view model and places
    /// focus as the Loaded handler does, except that it always starts at row 0.
    /// </summary>
    private void AskForDataPath()
    {
        DataPathDialog.AskUntilResolved(Window.GetWindow(this));
        CompanyViewModel? vm = Vm;
        if (vm != null)
        {
            vm.Load();
        }
        if (Grid.Items.Count > 0)
        {
            FocusRow(0);
        }
        else
        {
            SearchBox.Focus();
        }
    }

    private void FocusRow(int index)
    {
        if (Grid.Items.Count != 0)
        {
            // Out-of-range requests are clamped, so index 7 with 5 rows becomes 4.
            index = Math.Clamp(index, 0, Grid.Items.Count - 1);
            Grid.SelectedIndex = index;
            object item = Grid.Items[index];
            Grid.ScrollIntoView(item);
            if (Grid.Columns.Count > 0)
            {
                Grid.CurrentCell = new DataGridCellInfo(item, Grid.Columns[0]);
            }
            // Forcing layout gives the row that was just scrolled into view a generated container.
            // Without it, ContainerFromIndex can return null for virtualized rows.
            Grid.UpdateLayout();
            DataGridRow dataGridRow = Grid.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
            if (dataGridRow != null)
            {
                DataGridCell cell = GetCell(dataGridRow, 0);
                if (cell != null)
                {
                    cell.Focus();
                    Keyboard.Focus(cell);
                    return;
                }
            }
            // If the row or cell container is not available, the grid itself takes focus.
            Grid.Focus();
        }
    }

    /// <summary>
    /// Finds the cells presenter inside the row, applying the row template if it has not been built
    /// yet. It then asks the presenter for the cell container at the column. If there is none, it
    /// uses the first DataGridCell in the presenter's tree.
    /// </summary>
    private static DataGridCell? GetCell(DataGridRow row, int column)
    {
        DataGridCellsPresenter dataGridCellsPresenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (dataGridCellsPresenter == null)
        {
            row.ApplyTemplate();
            dataGridCellsPresenter = FindVisualChild<DataGridCellsPresenter>(row);
        }
        DataGridCell dataGridCell = dataGridCellsPresenter?.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
        if (dataGridCell == null)
        {
            if (dataGridCellsPresenter != null)
            {
                return FindVisualChild<DataGridCell>(dataGridCellsPresenter);
            }
            return null;
        }
        return dataGridCell;
    }

    /// <summary>
    /// Depth-first search that checks each child before descending into it. It returns the first
    /// descendant of type T, or null if there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }
            T found = FindVisualChild<T>(child);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Acts only while focus is in the search box and the grid has rows. Return both moves
        // focus to the row and opens it; every other key goes on to the base handler.
        if ((e.Key == Key.Down || e.Key == Key.Return) && SearchBox.IsKeyboardFocusWithin && Grid.Items.Count > 0)
        {
            FocusRow((Grid.SelectedIndex >= 0) ? Grid.SelectedIndex : 0);
            if (e.Key == Key.Return)
            {
                Vm?.OpenCommand.Execute(null);
            }
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Vm?.OpenCommand.Execute(null);
    }

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            Vm?.OpenCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && Grid.SelectedIndex <= 0)
        {
            // Up on the first row, or with nothing selected (index -1), returns to the search box
            // with the caret placed after the last character.
            SearchBox.Focus();
            SearchBox.CaretIndex = SearchBox.Text.Length;
            e.Handled = true;
        }
    }
}
