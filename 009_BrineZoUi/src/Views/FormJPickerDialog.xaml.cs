using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Data;
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.Views;

/// <summary>
/// Pull-many-dheri picker. Every offered Form-J dheri is shown with a
/// checkbox; the operator ticks the lot the new bill is for, and the
/// ticked set is handed back in <see cref="Selected"/>. The chosen
/// dheri's Units/Qty/Amount are totalled live above the Add button.
/// </summary>
public partial class FormJPickerDialog : Window, IColumnFilterSource
{
    /// <summary>One row of the picker grid.</summary>
    public partial class PickRow : ObservableObject
    {
        /// <summary>The dheri the checkbox picks or skips.</summary>
        public PendingDheri Dheri { get; init; } = null!;

        /// <summary>The operator's include/exclude tick.</summary>
        [ObservableProperty]
        private bool pick;
    }

    public List<PendingDheri> Selected { get; private set; } = new();

    // ---- column filter + sort -------------------------------------------
    //
    // The funnel serves the Date, Farmer and Commodity columns (the tick
    // and the Units/Qty/Amount stay plain: none is a category). Every
    // filter value is text the row model already owns. Ticks survive a
    // re-filter: a tick belongs to the dheri, not to the grid row.
    private readonly ColumnFilterSet<PickRow> filters;
    private readonly List<PickRow> all;
    private readonly ObservableCollection<PickRow> rows;

    public FormJPickerDialog(List<PendingDheri> dheris, string? title = null,
                             string? heading = null,
                             string? sourceHeader = null, string? partyHeader = null)
    {
        InitializeComponent();
        if (title is not null) Title = title;
        if (heading is not null) Description.Text = heading;
        // Callers may rename the "#" and "Farmer" columns.
        if (sourceHeader is not null) SourceCol.Header = sourceHeader;
        if (partyHeader is not null) PartyCol.Header = partyHeader;
        all = dheris.Select(d => new PickRow { Dheri = d }).ToList();
        rows = new ObservableCollection<PickRow>(all);
        // Every tick change recalculates the totals, including the bulk ticks from Space and
        // Ctrl+A.
        foreach (var r in all)
            r.PropertyChanged += (_, _) => ShowTotals();
        Grid.ItemsSource = rows;
        // Click anywhere on a row toggles its checkbox.
        Grid.PreviewMouseLeftButtonUp += Grid_RowClick;
        ShowTotals();

        filters = new ColumnFilterSet<PickRow>(new Dictionary<string,
            ColumnFilterSet<PickRow>.Column>
        {
            ["Dheri.FormJDate"] = new("Date",
                r => r.Dheri.FormJDate.ToString("dd/MM/yyyy"),
                r => r.Dheri.FormJDate),
            ["Dheri.FarmerName"] = new(PartyCol.Header?.ToString() ?? "Farmer",
                r => r.Dheri.FarmerName, r => r.Dheri.FarmerName),
            ["Dheri.ItemName"] = new("Commodity",
                r => r.Dheri.ItemName, r => r.Dheri.ItemName),
        });
        GridColumnFilter.Install(Grid, this, true);
        // The hint mentions the funnel only while column filtering is enabled.
        if (GridColumnFilter.Enabled)
        {
            Hint.Text += "  ·  the funnel on Date / "
                + filters.Title("Dheri.FarmerName") + " / Commodity narrows the list.";
        }

        // Keyboard-first: land on the first row.
        Loaded += (_, _) => FocusFirstRow();
    }

    private void FocusFirstRow()
    {
        // An empty list, or a filter that hides every row, leaves nothing to focus.
        if (rows.Count == 0)
            return;
        Grid.Focus();
        Grid.SelectedIndex = 0;
        // Column 1 is the first text column; the checkbox column is not focusable.
        Grid.CurrentCell = new DataGridCellInfo(rows[0], Grid.Columns[1]);
    }

    /// <summary>
    /// Re-filter and re-sort, keeping each surviving row's tick.
    /// </summary>
    private void Rebuild()
    {
        // Filters and sorts the full list, not the shown rows, so a loosened filter brings back
        // rows an earlier filter removed, with their ticks intact.
        var kept = filters.Order(filters.Apply(all, null).ToList());
        rows.Clear();
        foreach (var r in kept) rows.Add(r);
        FilterBar.Visibility = filters.Any ? Visibility.Visible : Visibility.Collapsed;
        FilterNote.Text = filters.Note(kept.Count, all.Count);
        ShowTotals();
        // Refilling the collection drops the grid's selection and current cell; this puts the
        // keyboard back on the first shown row.
        FocusFirstRow();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilds only when something was actually cleared; the repaint runs either way so the
        // funnel icons match the filter state.
        if (filters.Clear()) Rebuild();
        GridColumnFilter.Repaint(Grid);
    }

    // IColumnFilterSource — the grid's funnel panel reads these.
    public System.Collections.Generic.IReadOnlyList<string> ValuesFor(string key)
        => filters.Values(all, key);
    public System.Collections.Generic.IReadOnlyCollection<string> ChosenValues(string key)
        => filters.Chosen(key);
    public bool IsColumnFiltered(string key) => filters.IsOn(key);
    public bool KnowsColumn(string key) => filters.Knows(key);
    public bool CanSortFromFunnel => true;
    public void SetColumnFilter(string key, System.Collections.Generic.IReadOnlyList<string> values)
    { if (filters.Set(key, values)) Rebuild(); }
    public void SortColumn(string key, bool ascending)
    { if (filters.Sort(key, ascending)) Rebuild(); }

    private void Grid_RowClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject src)
            return;
        // The click may land on a cell's text or border; climb the visual tree to the owning row.
        // Clicks outside any row, such as on a header, reach null and do nothing.
        while (src is not null && src is not DataGridRow)
            src = VisualTreeHelper.GetParent(src);
        if (src is DataGridRow row && row.Item is PickRow r)
            r.Pick = !r.Pick;
    }

    /// <summary>
    /// Space flips the checkbox of every selected row even with a whole
    /// range highlighted — DataGrid only toggles the anchor cell — and
    /// Ctrl+A ticks every SHOWN row, so the filter decides which rows a
    /// bulk tick reaches.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            var selected = Grid.SelectedItems.OfType<PickRow>().ToList();
            // With nothing selected, Space still acts on the current row.
            if (selected.Count == 0 && Grid.CurrentItem is PickRow cur) selected.Add(cur);
            if (selected.Count > 0)
            {
                // One target value for the whole selection: all selected rows end up equal, set
                // opposite to the current row's tick (or the first selected row's).
                bool target = !(Grid.CurrentItem as PickRow ?? selected[0]).Pick;
                foreach (var r in selected) r.Pick = target;
                // Marking the key handled stops the grid's own Space handling from toggling the
                // anchor row a second time.
                e.Handled = true;
            }
            return;
        }
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // If any visible row is unticked the whole view goes ticked;
            // otherwise it clears. Ticks on rows the filter hides are kept.
            bool target = rows.Any(r => !r.Pick);
            foreach (var r in rows) r.Pick = target;
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    private void ShowTotals()
    {
        // Totals run over every row, not just the shown ones, so a filter never changes what Add
        // will hand back.
        var ticked = all.Where(r => r.Pick).ToList();
        var chosen = ticked.Select(r => r.Dheri).ToList();
        SummaryBar.Visibility = chosen.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (chosen.Count == 0)
            return;
        // Counts ticked rows the current filter leaves out of the grid, so the operator sees that
        // the totals include rows not on screen.
        int hidden = ticked.Count(r => !rows.Contains(r));
        SummaryText.Text =
            $"{chosen.Count} dheri ticked   ·   Units {chosen.Sum(d => d.Bags):N0}" +
            $"   ·   Qty {chosen.Sum(d => d.Qty):N3}   ·   Amount {chosen.Sum(d => d.Amount):N2}" +
            (hidden > 0 ? $"   ·   {hidden} of them hidden by the filter" : "");
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Commits any pending grid edit before the ticks are read.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Reads from the full list, so ticks on rows the filter hides are still returned.
        Selected = all.Where(r => r.Pick).Select(r => r.Dheri).ToList();
        // An empty pick keeps the dialog open rather than closing with nothing chosen.
        if (Selected.Count == 0)
        {
            MessageBox.Show("Tick at least one dheri to add.", "Pull from Form-J",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }
}
