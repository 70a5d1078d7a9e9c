using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Data;
using BrineZo.Ui.Behaviors;
using BrineZo.Ui.Controls;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class ReportHostView : UserControl, IColumnFilterSource, IRowTickHost
{
    // The data behind the grid as a plain list — the grid view itself can't be
    // counted without re-enumerating it.
    private List<Dictionary<string, string>>? gridRows;
    // The overall totals row — kept so a rate edit can refresh its value.
    private Dictionary<string, string>? totalRow;
    // First column's key — what the Contains filter matches against.
    private string? nameKey;
    private ReportResult? lastResult;
    // What the balances strip shows when nothing is filtered — parked aside when
    // the row-filter summary takes over, put back when the filter clears.
    private Dictionary<string, string>? stripValues;

    // Excel-style per-column filters.
    // Key → the values that column is limited to.
    private readonly Dictionary<string, HashSet<string>> colFilters = new();

    public ReportHostView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ReportHostViewModel oldVm) oldVm.PropertyChanged -= VmPropertyChanged;
        if (e.NewValue is ReportHostViewModel vm)
        {
            vm.PropertyChanged += VmPropertyChanged;
            BindResult(vm.Result);
        }
    }

    private void VmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReportHostViewModel.Result))
            BindResult((sender as ReportHostViewModel)?.Result);
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down from the pickers / filter box / totals strip returns the focus to
        // the rows (inside the rows it is handled by the grid itself).
        if (e.Key == Key.Down && ResultGrid.Items.Count > 0)
        {
            // The key is left alone while a search dropdown list is open, so Down can move through
            // its entries.
            if (!ResultGrid.IsKeyboardFocusWithin && SearchDropdown.FindOpen(this) == null)
            {
                Behaviors.ReportNav.FocusFirstRow(ResultGrid);
                e.Handled = true;
            }
        }
    }

    // Every report ends by putting the cursor where it will be wanted next: the
    // list when there are rows, otherwise wherever this report's input lives.
    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // ContextIdle runs after the deferred first-row focus that BindResult queues at Background
        // priority. This choice therefore overrides that one.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, FocusInitial);
    }

    private void FocusInitial()
    {
        if (DataContext is not ReportHostViewModel vm) return;
        if (vm.NeedsRowFilter) { FilterBox.Focus(); return; }
        // Re-entered from a drilled-into voucher: leave the focus where the user
        // was instead of the usual start-of-report landing.
        if (vm.ReturningFromDrill)
        {
            // The flag is consumed once, so the next load lands normally. A pending row-filter
            // focus still takes precedence over it.
            vm.ReturningFromDrill = false;
            return;
        }
        if (vm.NeedsAccount) { AccountField.FocusInput(); return; }
        if (vm.NeedsItem) { ItemField.FocusInput(); return; }
        if (vm.NeedsRange) { FromField.Focus(); return; }
        // Rows with something behind them: land on row 0. A summary screen with
        // nothing behind its rows goes to the To date instead.
        bool hasRowTargets = gridRows?.Any(r => r.ContainsKey("__docid") || r.ContainsKey("__accountid")
            || r.ContainsKey("__ledgername") || r.ContainsKey("__gstrsection")) == true;
        if (ResultGrid.Items.Count > 0 && hasRowTargets) FocusFirstRow();
        else ToField.Focus();
    }

    private void Date_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The first binding (before Loaded) is left to the view model's own first run. The run
        // waits for the binding to carry the date over, and a From/To pair set together runs once.
        if (!IsLoaded) return;
        // This is skipped while a run is in progress, so a date change made during a run does not
        // start a second one.
        Dispatcher.BeginInvoke(() => { if (DataContext is ReportHostViewModel vm && !vm.IsBusy) vm.RunAsync(); },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ResultGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedRow();
    }

    private void ResultGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Edit mode keeps its own keys: the rate editor commits on Enter,
                // which must not be swallowed into an open drill.
                if (!(ResultGrid.CurrentColumn?.IsReadOnly ?? true)) return;
                OpenSelectedRow();
                e.Handled = true;
                break;
            case Key.Tab:
                // Tab moves between rows rather than cells, and stops at the first and last row
                // instead of wrapping.
                MoveRow(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                e.Handled = true;
                break;
            case Key.F4:
                if (DataContext is ReportHostViewModel seven && seven.IsStatutoryFeeForm)
                {
                    _ = OpenFeesDetailAsync();
                    e.Handled = true;
                }
                break;
            case Key.B when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                if (DataContext is ReportHostViewModel vm && vm.NeedsPrintBilty)
                {
                    PrintSelectedBilty();
                    e.Handled = true;
                }
                break;
            // Ctrl+C copies the document behind the row; without one the key is
            // left to the grid.
            case Key.C:
                // Handled only when a document was copied. Otherwise the grid's own copy runs.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) e.Handled = CopySelectedRow();
                break;
        }
    }

    private void PrintBilty_Click(object sender, RoutedEventArgs e) => PrintSelectedBilty();

    private void PrintSelectedBilty()
    {
        if (DataContext is not ReportHostViewModel vm) return;
        var row = (ResultGrid.SelectedItem ?? ResultGrid.CurrentItem) as Dictionary<string, string>;
        // Bilty printing takes the id from whatever document sits on the row. The kind is not
        // checked here.
        if (row is null || DocumentOnRow(row) is not (long id, _))
        {
            vm.StatusMessage("Stand on a bilty row first, then print.");
            return;
        }
        vm.PrintBiltyAsync(id);
    }

    /// True when a document sat on the row and was handed to the copy.
    private bool CopySelectedRow()
    {
        if (DataContext is not ReportHostViewModel vm) return false;
        var row = (ResultGrid.SelectedItem ?? ResultGrid.CurrentItem) as Dictionary<string, string>;
        if (row is null || DocumentOnRow(row) is not (long id, var kind)) return false;
        vm.CopyDocument(id, kind);
        return true;
    }

    /// <summary>The voucher or bilty behind a row. On a Journal's paired sides the
    /// cell the cursor is in decides — clicking the right-hand DocNo opens the
    /// right-hand voucher.</summary>
    private (long Id, string Kind)? DocumentOnRow(Dictionary<string, string> row)
    {
        if (DataContext is not ReportHostViewModel vm) return null;
        string docKey = "__docid", kindKey = "__doctype";
        if (vm.IsPairedSides)
        {
            int mid = ResultGrid.Columns.Count / 2;
            // Paired sides split the columns in half by display position. With 6 columns, indexes
            // 3 to 5 are the right side. The right side is used only if the row carries __docid2.
            if (mid > 0 && (ResultGrid.CurrentColumn?.DisplayIndex ?? 0) >= mid && row.ContainsKey("__docid2"))
            {
                docKey = "__docid2";
                kindKey = "__doctype2";
            }
            // Only the right-hand side is filled: that side must still open or
            // copy — same rule as OpenSelectedRow.
            else if (!row.ContainsKey("__docid") && row.ContainsKey("__docid2"))
            {
                docKey = "__docid2";
                kindKey = "__doctype2";
            }
        }
        if (!row.TryGetValue(docKey, out string? id) || !long.TryParse(id, out long key)
            || !row.TryGetValue(kindKey, out var kind) || string.IsNullOrEmpty(kind))
            return null;
        return (key, kind);
    }

    private async void FeesDetail_Click(object sender, RoutedEventArgs e) => await OpenFeesDetailAsync();

    private async Task OpenFeesDetailAsync()
    {
        if (DataContext is not ReportHostViewModel vm || !vm.IsStatutoryFeeForm) return;
        string title = vm.FeesDetailTitle;
        List<MarketFeePayment> payments;
        try { payments = await vm.GetFeePaymentsAsync(); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (payments.Count == 0)
        {
            MessageBox.Show($"No {title} vouchers found in this period.\n\nRecord the fee deposit as a Payment / Journal voucher debiting the levy account, then try again.",
                title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Receipts already used are passed in so the dialog can tell them apart from the rest.
        var used = await vm.GetUsedReceiptDocIdsAsync();
        var dlg = new FeesDetailDialog(payments, used, title) { Owner = Window.GetWindow(this) };
        // Cancelling the dialog leaves the receipt details unchanged.
        if (dlg.ShowDialog() is not true) return;

        await vm.SetReceiptDetailsAsync(dlg.Selected);
    }

    private void OpenSelectedRow()
    {
        if (DataContext is not ReportHostViewModel vm) return;
        var row = (ResultGrid.SelectedItem ?? ResultGrid.CurrentItem) as Dictionary<string, string>;
        if (row is null) return;

        // GSTR summary screens: the section's drill-down (B2B → the buyers, HSN →
        // one code's vouchers, …). Checked first — GSTR rows carry no ledger, so
        // they'd just fall through to the bare voucher handling below.
        if (row.TryGetValue("__gstrsection", out var section) && !string.IsNullOrEmpty(section))
        {
            vm.OpenGstrSectionDetailAsync(section);
            return;
        }

        string accountKey = "__accountid";
        if (vm.IsPairedSides)
        {
            int mid = ResultGrid.Columns.Count / 2;
            // If the grid has no current column, index 0 is assumed, which picks the left side.
            bool right = mid > 0 && (ResultGrid.CurrentColumn?.DisplayIndex ?? 0) >= mid;
            accountKey = right ? "__accountid2" : "__accountid";
            // Only one side filled: fall back to the key the row does carry.
            if (!row.ContainsKey(accountKey)) accountKey = right ? "__accountid" : "__accountid2";
        }
        if (row.TryGetValue(accountKey, out var acctId) && long.TryParse(acctId, out var accountId))
        {
            vm.OpenLedger(accountId);
            return;
        }

        // A stock item's row opens that item's detail — the __itemid key.
        if (row.TryGetValue("__itemid", out var itemIdText) && long.TryParse(itemIdText, out var itemKey))
        {
            vm.OpenStockDetail(itemKey);
            return;
        }

        // A trading-account row without a document switches to the detailed view.
        if (vm.NeedsTradingDetailed && !vm.Detailed && !row.ContainsKey("__docid"))
        {
            vm.ToggleDetailedCommand.Execute(null);
            return;
        }

        // Income/expenditure analysis rows carry the ledger's own name — a separate
        // key, since everything else in these rows is an amount, not a click target.
        if (row.TryGetValue("__ledgername", out var onlyName) && !string.IsNullOrEmpty(onlyName))
        {
            vm.OpenMultiYearLedger(onlyName);
            return;
        }

        if (DocumentOnRow(row) is (long id, var kind))
        {
            vm.OpenDocument(id, kind);
            return;
        }

        // Totals, date-group headers, balance rows — nothing behind them.
    }

    /// True on a bold row reading TOTAL in its first column.
    private static bool IsTotalRow(Dictionary<string, string> row, ReportResult result)
        => row.GetValueOrDefault("__bold") == "1" && result.Columns.Count > 0
            && row.GetValueOrDefault(result.Columns[0].Key, "").Trim().Equals("TOTAL", StringComparison.OrdinalIgnoreCase);

    /// The totals strip: one bold cell per grid column, the first reading Total
    /// unless it has a label of its own — each cell exactly the width of the grid
    /// column, so the figures line up.
    private void FillTotalsStrip(ReportResult result, Dictionary<string, string>? values)
    {
        TotalsBar.Children.Clear();
        if (values is null || ResultGrid.Columns.Count == 0) { TotalsStrip.Visibility = Visibility.Collapsed; return; }
        // Row-header gutter (check mark per row): swallow its width so the strip's
        // columns line up under the grid's own.
        var gutter = new Border();
        // Binding to the live gutter width keeps the strip aligned when row headers resize.
        gutter.SetBinding(WidthProperty, new Binding("RowHeaderActualWidth") { Source = ResultGrid });
        TotalsBar.Children.Add(gutter);

        // Cells pair by index. If the grid and result column counts differ, the extra columns get
        // no strip cell.
        int count = Math.Min(ResultGrid.Columns.Count, result.Columns.Count);
        // Laid out in display order, so a column the user dragged keeps its figure under it.
        foreach (int i in Enumerable.Range(0, count).OrderBy(c => ResultGrid.Columns[c].DisplayIndex))
        {
            var col = result.Columns[i];
            bool numeric = col.IsAmount || col.IsQty;
            string raw = values.GetValueOrDefault(col.Key, "");
            string text = i == 0
                ? (raw.Trim().Length == 0 || raw.Trim().Equals("TOTAL", StringComparison.OrdinalIgnoreCase) ? "Total" : raw)
                : raw;
            var cell = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = numeric ? TextAlignment.Right : TextAlignment.Left,
                Padding = numeric ? new Thickness(0, 0, 6, 0) : new Thickness(4, 0, 2, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Each cell's width follows its grid column, so resizing a column keeps the figures
            // under it.
            cell.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = ResultGrid.Columns[i] });
            TotalsBar.Children.Add(cell);
        }
        TotalsStrip.Visibility = Visibility.Visible;
    }

    private void FocusFirstRow()
    {
        if (ResultGrid.Items.Count == 0 || ResultGrid.Columns.Count == 0) return;
        ResultGrid.SelectedIndex = 0;
        var item = ResultGrid.Items[0];
        ResultGrid.ScrollIntoView(item);
        // Setting the current cell to column 0 gives keyboard navigation an anchor even when the
        // cell container cannot be found.
        ResultGrid.CurrentCell = new DataGridCellInfo(item, ResultGrid.Columns[0]);
        ResultGrid.UpdateLayout();
        // Focus can reach the grid before any row container exists — without this,
        // the arrow keys stayed dead until a mouse click generated the cell.
        if (ResultGrid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row
            && GetCell(row, 0) is DataGridCell cell)
        {
            cell.Focus();
            Keyboard.Focus(cell);
        }
        else ResultGrid.Focus();
    }

    private static DataGridCell? GetCell(DataGridRow row, int column)
    {
        if (FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row) is not { } presenter)
        {
            // Rows realized off-screen may not have applied their template yet, so the cells
            // presenter would not exist.
            row.ApplyTemplate();
            presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row)!;
        }
        return presenter?.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell
            ?? (presenter is null ? null : FindVisualChild<DataGridCell>(presenter));
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindVisualChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    private void MoveRow(int delta)
    {
        int count = ResultGrid.Items.Count;
        if (count == 0) return;
        int current = ResultGrid.SelectedIndex;
        // With no selection, Tab starts at the first row and Shift+Tab at the last.
        int next = current < 0 ? (delta > 0 ? 0 : count - 1) : current + delta;
        if (next < 0) next = 0;
        if (next >= count) next = count - 1;
        ResultGrid.SelectedIndex = next;
        var target = ResultGrid.Items[next];
        ResultGrid.ScrollIntoView(target);
        if (ResultGrid.Columns.Count > 0)
            ResultGrid.CurrentCell = new DataGridCellInfo(target, ResultGrid.Columns[0]);
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e) => RefreshRows();

    /// <summary>True for the total/balance/group rows — left out of the column
    /// filters, their distinct values and the ticks.</summary>
    private static bool IsSummary(Dictionary<string, string> row) =>
        row.ContainsKey("__bold") || row.ContainsKey("__boldtext") || row.ContainsKey("__group");

    /// <summary>The column filters as a selection over any collection of rows —
    /// shared by RefreshRows and the per-column distinct-values popup.
    /// <paramref name="skip"/> leaves one column out: the distinct list under its
    /// own funnel shows every value that column can still be — the choices a
    /// user had already made there would otherwise shrink that list to them.</summary>
    private IEnumerable<Dictionary<string, string>> ApplyColumnFilters(
        IEnumerable<Dictionary<string, string>> rows, string? skip = null)
    {
        foreach (var (key, chosen) in colFilters)
            if (key != skip) rows = rows.Where(r => chosen.Contains(r.GetValueOrDefault(key, "")));
        return rows;
    }

    // ── picked-value tally ────────────────────────────────────────
    public bool CanTick(object row) => row is Dictionary<string, string> r && !IsSummary(r);

    public void TicksChanged(IReadOnlyList<object> ticked)
    {
        var rows = ticked.OfType<Dictionary<string, string>>().ToList();
        var ticksVm = DataContext as ReportHostViewModel;
        if (rows.Count == 0 || lastResult is null)
        {
            TickBar.Visibility = Visibility.Collapsed;
            // A cleared pick must stop shaping the next export.
            if (ticksVm is not null)
            {
                ticksVm.TickedRows = null;
                ticksVm.TickedTotals = null;
                ticksVm.TickedNote = "";
            }
            return;
        }

        // Sum every amount/quantity column over the ticked rows.
        var sums = new Dictionary<string, string>();
        var pieces = new List<string>();
        foreach (var col in lastResult.Columns)
        {
            if (!col.IsAmount && !col.IsQty) continue;
            decimal total = 0;
            bool any = false;
            foreach (var row in rows)
                if (decimal.TryParse(row.GetValueOrDefault(col.Key), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal v))
                {
                    total += v;
                    any = true;
                }
            // A column whose ticked sum is exactly zero is left out of both the summary and the
            // export totals, the same as a column with nothing parseable.
            if (!any || total == 0) continue;
            var text = total.ToString(col.IsQty ? "N3" : "N2");
            sums[col.Key] = text;
            // The bar text shows at most four column sums. The export totals still carry every
            // one.
            if (pieces.Count < 4) pieces.Add(col.Header + " " + text);
        }
        // The first column is overwritten with the label. If it is also an amount column, its sum
        // is replaced by this text.
        if (lastResult.Columns.Count > 0) sums[lastResult.Columns[0].Key] = $"Ticked ({rows.Count})";

        TickSummary.Text = $"{rows.Count} row(s) ticked" + (pieces.Count > 0 ? "   ·   " + string.Join("   ·   ", pieces) : "");
        TickBar.Visibility = Visibility.Visible;

        // So an export carries just the picked lines, with their sums.
        if (ticksVm is not null)
        {
            ticksVm.TickedRows = rows;
            ticksVm.TickedTotals = sums;
            ticksVm.TickedNote = $"{rows.Count} selected row(s)";
        }
    }

    private void ClearTicks_Click(object sender, RoutedEventArgs e) => RowTicks.Clear(ResultGrid);

    private async void MarkDheri_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportHostViewModel vm) return;
        var rows = RowTicks.Ticked(ResultGrid).OfType<Dictionary<string, string>>().ToList();
        // With no ticks, the selected row alone is marked.
        if (rows.Count == 0 && ResultGrid.SelectedItem is Dictionary<string, string> sel) rows.Add(sel);
        await vm.MarkDherisAsync(rows);
    }
    // ── per-column filters (IColumnFilterSource) ──────────────────
    public bool KnowsColumn(string key) => true;
    public bool IsColumnFiltered(string key) => colFilters.ContainsKey(key);
    public IReadOnlyCollection<string>? ChosenValues(string key) => colFilters.TryGetValue(key, out var v) ? v : null;

    public IReadOnlyList<string> ValuesFor(string key)
    {
        if (gridRows is null) return Array.Empty<string>();
        // The values the other columns' filters leave — the Contains box doesn't
        // narrow this list.
        var values = ApplyColumnFilters(gridRows.Where(r => !IsSummary(r)), skip: key)
            .Select(r => r.GetValueOrDefault(key, "")).Distinct().ToList();
        // Dates must stay chronological (dd-MM-yyyy collates wrong as text); numbers
        // too (ordering qty "5" above "12"); the rest case-insensitively by name.
        values.Sort(CompareCellText);
        return values;
    }

    // The report dates come as dd/MM/yyyy; a few lists write dd-MM-yyyy.
    private static readonly string[] DateForms = ["dd-MM-yyyy", "dd/MM/yyyy"];

    private static int CompareCellText(string a, string b)
    {
        // Two values compare as dates or numbers only when both parse. A mixed pair falls back to
        // text, so a list mixing types may not sort consistently.
        if (DateTime.TryParseExact(a, DateForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var da)
            && DateTime.TryParseExact(b, DateForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var db))
            return da.CompareTo(db);
        if (decimal.TryParse(a, NumberStyles.Any, CultureInfo.CurrentCulture, out var na)
            && decimal.TryParse(b, NumberStyles.Any, CultureInfo.CurrentCulture, out var nb))
            return na.CompareTo(nb);
        return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
    }

    public void SetColumnFilter(string key, IReadOnlyList<string>? values)
    {
        // Removing a filter that was never set returns early, so no needless refresh runs.
        if (values is null) { if (!colFilters.Remove(key)) return; }
        else
        {
            var s = new HashSet<string>();
            foreach (var v in values) s.Add(v);
            colFilters[key] = s;
        }
        RefreshRows();
    }

    // Sorting is left to the grid's own header click — there is nothing custom
    // to sort by.
    public bool CanSortFromFunnel => false;
    public void SortColumn(string key, bool ascending) { }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        if (colFilters.Count == 0) return;
        colFilters.Clear();
        RefreshRows();
    }

    // ── the one filter path — re-enumerates gridRows ──
    private void RefreshRows()
    {
        if (gridRows is null) return;

        bool colFiltersActive = colFilters.Count > 0;
        var rows = gridRows.AsEnumerable();
        // Summary rows are dropped only while a column filter is on. With just the name box, bold
        // rows stay, through the __bold check below.
        if (colFiltersActive) rows = ApplyColumnFilters(rows.Where(r => !IsSummary(r)));

        string text = FilterBox?.Text?.Trim() ?? "";
        if (text.Length > 0 && nameKey != null)
            rows = rows.Where(r => r.ContainsKey("__bold")
                || r.TryGetValue(nameKey, out var n) && n.Contains(text, StringComparison.OrdinalIgnoreCase));

        var shown = rows.ToList();
        // A fresh list each time means the grid never holds a lazy query over gridRows. That query
        // would re-run on every enumeration.
        ResultGrid.ItemsSource = shown;
        // Re-tally the ticks against the rows now shown.
        TicksChanged(RowTicks.Ticked(ResultGrid));

        string note = "";
        // The balances strip follows the filtered set.
        var stripValues = this.stripValues;
        // Under a column filter the strip is recounted over the rows shown; the
        // name box leaves it as it is.
        if (colFiltersActive && lastResult is not null)
        {
            // Without a captured totals row the strip stays hidden. A recount needs the rendered
            // format to copy.
            if (this.stripValues != null) stripValues = Recount(lastResult, shown);
            var cols = colFilters.Keys.Select(k => lastResult.Columns.FirstOrDefault(c => c.Key == k)?.Header ?? k);
            int totalRows = gridRows.Count(r => !IsSummary(r));
            // The count excludes summary rows, for example "(12 of 40 rows)".
            note = $"Filtered on {string.Join(", ", cols)}  ({shown.Count} of {totalRows} rows)";
        }
        if (lastResult is not null) FillTotalsStrip(lastResult, stripValues);
        FilterNote.Text = note;
        FilterNote.Visibility = ClearFiltersBtn.Visibility =
            colFiltersActive ? Visibility.Visible : Visibility.Collapsed;

        // What the export should carry: while a column filter is on, the same rows
        // as on screen — not the full result.
        if (DataContext is ReportHostViewModel vm)
        {
            // Null means export the full result. A name-box filter alone does not narrow the
            // export.
            vm.VisibleRows = colFiltersActive ? shown : null;
            vm.VisibleTotals = colFiltersActive ? stripValues : null;
            vm.VisibleNote = note;
        }
        // Funnel dots on the filtered columns' headers.
        GridColumnFilter.Repaint(ResultGrid);
    }

    /// <summary>Sum a result's amount/qty columns over a filtered row set, on a copy
    /// of the strip values — only the columns the strip already shows.</summary>
    private Dictionary<string, string> Recount(ReportResult result, List<Dictionary<string, string>> shown)
    {
        // This copies the field, not the local of the same name in RefreshRows. The caller only
        // runs it when the field is non-null.
        var sums = new Dictionary<string, string>(stripValues!);
        foreach (var col in result.Columns)
        {
            if (!col.IsAmount && !col.IsQty) continue;
            // Blank strip cells stay blank. A column the strip leaves empty is never filled in by
            // a filter.
            if (sums.GetValueOrDefault(col.Key, "").Trim().Length == 0) continue;
            decimal total = 0;
            foreach (var row in shown)
                if (decimal.TryParse(row.GetValueOrDefault(col.Key), NumberStyles.Any, CultureInfo.CurrentCulture, out var v))
                    total += v;
            // The format captured at render sets the decimals.
            var cur = sums[col.Key]; int dot = cur.LastIndexOf('.');
            // Decimal places are copied from the text first rendered. "1,234.567" has three digits
            // after the last dot, so the sum prints with "N3". Text with no dot gets "N0". This
            // assumes '.' is the decimal mark.
            sums[col.Key] = total.ToString("N" + (dot < 0 ? 0 : cur.Length - dot - 1));
        }
        return sums;
    }

    private void BindResult(ReportResult? result)
    {
        // All per-result state is reset before the null check, so a null result leaves an empty
        // grid with no strip, ticks or filters.
        ResultGrid.Columns.Clear();
        ResultGrid.ItemsSource = null;
        gridRows = null;
        totalRow = null;
        nameKey = null;
        lastResult = result;
        stripValues = null;
        colFilters.Clear();
        FilterNote.Visibility = ClearFiltersBtn.Visibility = Visibility.Collapsed;
        (DataContext as ReportHostViewModel)?.ClearVisibleRows();
        // Hook up the header funnels and the row ticks; a new result starts with
        // no ticks.
        GridColumnFilter.Attach(ResultGrid, this);
        // Clearing comes after install so that ticks held over from the previous result cannot
        // carry into this one.
        RowTicks.Install(ResultGrid, this);
        RowTicks.Clear(ResultGrid);
        TickBar.Visibility = Visibility.Collapsed;
        if (FilterBox is not null) FilterBox.Text = "";
        if (result is null) return;
        nameKey = result.Columns.Count > 0 ? result.Columns[0].Key : null;

        // Only the rate column accepts an edit, and only where the report allows
        // it — everywhere else the grid is read-only.
        bool editableRate = DataContext is ReportHostViewModel vmRate && vmRate.EditableRate;
        // Grid-level read-only is set alongside the per-column flag. When the rate is not
        // editable, no cell can enter edit mode.
        ResultGrid.IsReadOnly = !editableRate;

        foreach (var col in result.Columns)
        {
            var column = new DataGridTextColumn
            {
                Header = col.Header,
                Binding = new Binding($"[{col.Key}]")
                {
                    // Update on commit only.
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                },
                Width = new DataGridLength(col.Width, DataGridLengthUnitType.Star),
                IsReadOnly = !editableRate || col.Key != "rate"
            };

            bool amountish = col.IsAmount || col.IsQty;

            // Amounts sit on the right. A cell can be bold without the rest of its
            // row turning with it (the row's __boldcols flag); no flag means not bold.
            var boldCells = new Style(typeof(TextBlock));
            if (amountish) { boldCells.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Right)); boldCells.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 0, 6, 0))); }
            boldCells.Triggers.Add(new DataTrigger
            {
                Binding = new Binding("[__boldcols]")
                    { Converter = ColumnFlagConverter.Instance, ConverterParameter = col.Key, FallbackValue = false },
                Value = true,
                Setters = { new Setter(TextBlock.FontWeightProperty, FontWeights.Bold) }
            });
            column.ElementStyle = boldCells;
            column.HeaderStyle = GridColumnFilter.HeaderStyleFor(col.Header, amountish, true);
            ResultGrid.Columns.Add(column);
        }

        // This copies the list so removing the trailing total leaves result.Rows untouched. The
        // row dictionaries themselves are shared, so rate edits write into them.
        var rows = new List<Dictionary<string, string>>(result.Rows);
        Dictionary<string, string>? captured = null;
        // Totals shipped separately win over a TOTAL last row. In that case a TOTAL row in Rows
        // stays in the grid as an ordinary bold row.
        if (result.Totals.Count > 0)
        {
            totalRow = new Dictionary<string, string>(result.Totals);
            captured = totalRow;
        }
        else if (rows.Count > 0 && IsTotalRow(rows[^1], result))
        {
            // The result ships its total as the last row; take it out but keep it
            // for the strip and the filter recount.
            captured = rows[^1];
            totalRow = captured;
            rows.RemoveAt(rows.Count - 1);
        }
        gridRows = rows;
        // stripValues and totalRow point to the same dictionary. A rate edit to totalRow therefore
        // also changes what the unfiltered strip shows.
        stripValues = captured;

        RefreshRows();
        if (rows.Count == 0) return;

        ResultGrid.SelectedIndex = 0;
        if (DataContext is ReportHostViewModel vm && vm.KeepFilterFocus)
        {
            // A nested voucher is opening — the user is already elsewhere; don't hijack focus.
            vm.KeepFilterFocus = false;
        }
        else
            Dispatcher.BeginInvoke(FocusFirstRow, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ResultGrid_CellEditEnding(object? _, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (DataContext is not ReportHostViewModel vm || !vm.EditableRate) return;
        if (!Equals(e.Column.Header, "Rate") || e.Row.Item is not Dictionary<string, string> row) return;

        if (!decimal.TryParse((e.EditingElement as TextBox)?.Text ?? row.GetValueOrDefault("rate", ""), NumberStyles.Any, CultureInfo.CurrentCulture, out var newRate))
            return;
        // Qty arrives raw from the query, so full precision survives each Rate
        // commit — never a display round trip.
        decimal.TryParse(row.GetValueOrDefault("__qty", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var qty);
        row["rate"] = newRate.ToString("N2");
        row["value"] = (qty * newRate).ToString("N2");

        if (long.TryParse(row.GetValueOrDefault("__itemid"), out var itemId))
            vm.SaveMarketRateAsync(itemId, newRate);

        // Refresh the TOTAL row's value live from the item rows.
        if (totalRow is not null && gridRows is not null)
        {
            decimal sum = 0;
            foreach (var r in gridRows)
                if (r.ContainsKey("__itemid") && decimal.TryParse(r.GetValueOrDefault("value"), NumberStyles.Any, CultureInfo.CurrentCulture, out var v)) sum += v;
            totalRow["value"] = sum.ToString("N2");
            if (lastResult is not null)
            {
                var strip = colFilters.Count > 0 && ResultGrid.ItemsSource is List<Dictionary<string, string>> shown
                    ? Recount(lastResult, shown) : stripValues;
                FillTotalsStrip(lastResult, strip);
                if (colFilters.Count > 0) vm.VisibleTotals = strip;
            }
        }

        // The refresh is deferred because refreshing items during CellEditEnding would disturb the
        // edit that is still committing.
        Dispatcher.BeginInvoke(() => ResultGrid.Items.Refresh(), System.Windows.Threading.DispatcherPriority.Background);
    }
}
