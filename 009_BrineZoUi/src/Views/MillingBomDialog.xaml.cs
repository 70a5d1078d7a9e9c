using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>The Bill of Manufacturing dialog. Every store keeps the formulas the mill uses in <see cref="MillingBom"/> - <b>Paddy Milling</b>, <b>Dal Mill</b>,
/// <b>Grading</b>, whatever it is called - each with the commodities a run consumes (source) and produces (destination).
///
/// The page is master-detail over the store's formulas: a list on the left, the name, remark, source and destination of the one selected on the right. Any number of
/// formulas, and Create New as many times as needed. Save writes them all when you press it; switching formulas moves what you typed into memory first, so nothing is lost.</summary>
public partial class MillingBomDialog : Window
{
    /// <summary>What the picker shows: the commodities passed in.</summary>
    public ObservableCollection<Item> Items { get; } = [];

    /// <summary>Every formula, in the order they were loaded or added.</summary>
    private readonly ObservableCollection<BomVm> boms = [];

    /// <summary>The formula whose source/destination grids are on screen - its <see cref="BomVm.Source"/>/<see cref="BomVm.Dest"/> are the grids' <see cref="ItemsControl.ItemsSource"/>.</summary>
    private BomVm? current;

    /// <summary>True while the editor is being swapped - its bindings must not be mistaken for the user typing (<see cref="FlushForm"/> would then write a half-loaded
    /// formula into the one being left).</summary>
    private bool switching;

    public MillingBomDialog(IReadOnlyList<Item> items, IReadOnlyList<MillingBom> existing)
    {
        InitializeComponent();
        DataContext = this;
        foreach (var item in items) Items.Add(item);
        foreach (var bom in existing) boms.Add(Load(bom));
        BomList.ItemsSource = boms;
        // Selecting the first formula raises SelectionChanged, which loads it; current is still
        // null, so nothing is flushed first.
        if (boms.Count > 0) BomList.SelectedIndex = 0;
        else ShowEditor(false);
        UpdateDeleteState();
        // Focus is set on Loaded, because controls cannot take focus before the window is shown.
        Loaded += (_, _) =>
        {
            if (boms.Count == 0) AddButton.Focus();
            else NameBox.Focus();
        };
    }

    /// <summary>Copies one saved formula into the editor's own one, with an empty row at the end of each side so it can be typed into.</summary>
    private BomVm Load(MillingBom bom)
    {
        // Id is carried over so saving updates the same formula; new formulas from Create New keep
        // the default Id.
        var vm = new BomVm { Id = bom.Id, Name = bom.Name, Remark = bom.Remark };
        // Lines are placed by LineNo and split by IsOutput into the produced and consumed sides.
        foreach (var line in bom.Lines.OrderBy(l => l.LineNo))
            (line.IsOutput ? vm.Dest : vm.Source).Add(Row(line));
        Pad(vm);
        return vm;
    }

    /// <summary>What one saved formula line looks like as a row in the grids.</summary>
    private StockJournalRowVm Row(MillingBomLine line) => new()
    {
        SelectedItem = Items.FirstOrDefault(i => i.Id == line.ItemId),
        Bags = line.Bags,
        PackQty = line.PackQty,
        Qty = line.Qty,
    };

    /// <summary>One empty row on each side, which is what a brand-new formula starts with.</summary>
    private static void Pad(BomVm vm)
    {
        // A row is added only when the side is empty or its last row has data, so calling Pad
        // again never stacks blank rows.
        if (vm.Source.Count == 0 || !vm.Source[^1].IsEmpty) vm.Source.Add(new StockJournalRowVm());
        if (vm.Dest.Count == 0 || !vm.Dest[^1].IsEmpty) vm.Dest.Add(new StockJournalRowVm());
    }

    private void ShowEditor(bool show)
    {
        EditorPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        EmptyHint.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BomList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Refreshing the list or loading the form raises this event again; without the guard
        // FlushForm would copy the half-loaded editor into the formula being left.
        if (switching) return;
        var vm = BomList.SelectedItem as BomVm;
        // This must run while current still points at the formula being left, and before
        // RefreshList, so the list shows its new name.
        FlushForm();       // what was typed on the one being left, into it
        RefreshList(vm);   // its name may have just changed
        current = vm;      // into Source/Dest
        LoadForm(current);
        ShowEditor(current is not null);
        UpdateDeleteState();
    }

    private void RefreshList(BomVm? keep)
    {
        switching = true;
        try
        {
            BomList.Items.Refresh();
            BomList.SelectedItem = keep;
        }
        finally { switching = false; }
    }

    private void LoadForm(BomVm? vm)
    {
        switching = true;
        try
        {
            NameBox.Text = vm?.Name ?? "";
            RemarkBox.Text = vm?.Remark ?? "";
            SourceGrid.ItemsSource = vm?.Source;
            DestGrid.ItemsSource = vm?.Dest;
            YieldBox.DataContext = vm;
        }
        finally { switching = false; }
    }

    /// <summary>Moves everything typed on the editor into the formula, so switching away does not lose it: cells still in edit are committed first (DataGrid holds a changed
    /// cell until it leaves the cell).</summary>
    private void FlushForm()
    {
        CommitGrids();
        if (current is null) return;
        current.Name = NameBox.Text.Trim();
        current.Remark = RemarkBox.Text.Trim();
    }

    private void CommitGrids()
    {
        foreach (var grid in new DataGrid[] { SourceGrid, DestGrid })
        {
            // The cell is committed before the row, because a typed value stays in the cell editor
            // until the cell commit writes it into the row.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    // ---- Formulas ----

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The formula being left is checked before a blank one is added, so an unnamed or
        // duplicate name is caught while it is still on screen.
        if (current is not null && !ValidateCurrent()) return;   // the one being left first
        FlushForm();
        var vm = new BomVm();
        Pad(vm);
        boms.Add(vm);
        RefreshList(vm);
        current = vm;
        LoadForm(vm);
        ShowEditor(true);
        UpdateDeleteState();
        NameBox.Focus();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (BomList.SelectedItem is not BomVm vm) return;
        var answer = MessageBox.Show(
            $"Delete the formula \"{vm.Label}\"?\n\nStock Journals already saved from it are not touched - they keep the commodities and quantities they were saved with.",
            "Ralbevel", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;

        // Clearing current first keeps LoadForm and any selection change from flushing the editor
        // into the formula that is about to go.
        current = null;   // do not flush a formula that is being removed
        boms.Remove(vm);
        // Setting the selection raises SelectionChanged, which flushes and loads; with current
        // already null, nothing is written back.
        BomList.SelectedIndex = boms.Count > 0 ? 0 : -1;   // LoadForm follows the selection
        current = BomList.SelectedItem as BomVm;
        LoadForm(current);
        ShowEditor(current is not null);
        UpdateDeleteState();
    }

    private void UpdateDeleteState() => DeleteButton.IsEnabled = BomList.SelectedItem is BomVm;

    // ---- Keys: the same in both grids ----

    private void SourceGrid_PreviewKeyDown(object sender, KeyEventArgs e) => GoodsEntryView.HandleGridKeys(SourceGrid, e,
        () => DeleteRow(current?.Source, SourceGrid.CurrentItem as StockJournalRowVm),
        () => current?.Source.Add(new StockJournalRowVm()));

    private void DestGrid_PreviewKeyDown(object sender, KeyEventArgs e) => GoodsEntryView.HandleGridKeys(DestGrid, e,
        () => DeleteRow(current?.Dest, DestGrid.CurrentItem as StockJournalRowVm),
        () => current?.Dest.Add(new StockJournalRowVm()));

    private static void DeleteRow(ObservableCollection<StockJournalRowVm>? rows, StockJournalRowVm? row)
    {
        // A side never loses its final row: if only one row is left, the delete does nothing.
        if (rows is null || row is null || rows.Count <= 1) return;   // the last row is the grid's blank typing row
        rows.Remove(row);
    }

    // ---- Save: all of them, after telling the user about anything half-typed ----

    private bool ValidateCurrent()
    {
        if (current is null) return true;
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            Warn("Give this formula a name (Paddy Milling, Dal Mill, Grading…). That is how it is picked on a Stock Journal.");
            NameBox.Focus();
            return false;
        }
        // Other formulas are compared by reference, so the one being edited never matches itself;
        // names are compared trimmed and ignoring case.
        if (boms.Any(b => !ReferenceEquals(b, current) && string.Equals(b.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            Warn($"There is already a formula called \"{name}\". Each one needs its own name.");
            NameBox.Focus();
            NameBox.SelectAll();
            return false;
        }
        return true;
    }

    private static void Warn(string message) => MessageBox.Show(message, "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateCurrent()) return;
        FlushForm();
        // Blank formulas made by Create New and never filled are left out rather than rejected.
        var list = boms.Where(HasAnything).ToList();

        // Two formulas with the same name could not be told apart when one is picked on a Stock Journal.
        var duplicate = list.GroupBy(b => b.Name.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            Warn($"Two formulas are both called \"{duplicate.Key}\". Each one needs its own name.");
            // Selecting the offending formula raises SelectionChanged, which brings it into the
            // editor so the user can correct it.
            BomList.SelectedItem = duplicate.First();
            return;
        }

        // A formula needs a name, and one with no lines is not a formula - a source that nothing comes out of, or the other way round, is not a manufacturing process.
        foreach (var vm in list)
        {
            if (vm.Name.Trim().Length == 0)
            {
                Warn("One formula has no name. Give it one, or delete it.");
                BomList.SelectedItem = vm;
                return;
            }
            var source = vm.Source.Where(r => !r.IsEmpty).ToList();
            var dest = vm.Dest.Where(r => !r.IsEmpty).ToList();
            if (source.Count == 0 || dest.Count == 0)
            {
                Warn($"\"{vm.Label}\" needs at least one Source (consumed) commodity and one Destination (produced) commodity - that is what a run of the process does.");
                BomList.SelectedItem = vm;
                return;
            }
            // Quantity must be above zero; a row with Bags but no Qty is rejected here instead of
            // being saved as a zero line.
            if (source.Concat(dest).Any(r => r.SelectedItem is null || r.Qty <= 0))
            {
                Warn($"Every row of \"{vm.Label}\" needs a commodity and a quantity.");
                BomList.SelectedItem = vm;
                return;
            }
        }

        // The whole list is handed over in one call; on failure the dialog stays open with
        // everything still typed.
        try { await AppServices.Masters.SaveMillingBomsAsync(list.Select(Build).ToList()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Setting DialogResult closes the dialog and reports to the caller that the save went
        // through.
        DialogResult = true;
    }

    /// <summary>Given a name or at least one source/destination row - otherwise it is Add's blank formula, which is not something to save.</summary>
    private static bool HasAnything(BomVm vm) => vm.Name.Trim().Length > 0 || vm.Source.Concat(vm.Dest).Any(r => !r.IsEmpty);

    private static MillingBom Build(BomVm vm)
    {
        // The name is trimmed here but the remark is saved exactly as held.
        var bom = new MillingBom { Id = vm.Id, Name = vm.Name.Trim(), Remark = vm.Remark };
        foreach (var row in vm.Source.Where(r => !r.IsEmpty)) bom.Lines.Add(Line(row, false));
        // Source lines go in before Destination lines; Lines are written in that order and no line
        // number is set here.
        foreach (var row in vm.Dest.Where(r => !r.IsEmpty)) bom.Lines.Add(Line(row, true));
        return bom;
    }

    private static MillingBomLine Line(StockJournalRowVm r, bool isOutput) => new()
    {
        IsOutput = isOutput,
        ItemId = r.SelectedItem!.Id,
        Bags = r.Bags,
        PackQty = r.PackQty,
        Qty = r.Qty,
        Percent = r.SharePct,   // the share recorded with the formula
    };

    /// <summary>One formula as the editor holds it - its own grids, so switching between formulas keeps what was typed on each, and the Destination is measured
    /// against the Source total (<see cref="StockJournalRowVm.MeasureAgainst"/>, <see cref="StockJournalRowVm.Rebase"/>).</summary>
    public sealed class BomVm : INotifyPropertyChanged
    {
        public long Id { get; init; }

        public string Name { get; set; } = "";

        public string? Remark { get; set; }

        /// <summary>The commodities consumed - what a run of the process takes in.</summary>
        public ObservableCollection<StockJournalRowVm> Source { get; } = [];

        /// <summary>The commodities produced by a run of the process.</summary>
        public ObservableCollection<StockJournalRowVm> Dest { get; } = [];

        public BomVm()
        {
            Source.CollectionChanged += RowsChanged;
            Dest.CollectionChanged += RowsChanged;
        }

        /// <summary><see cref="Name"/>, or "(unnamed)" while the box is still empty - what the list and the Delete prompt show.</summary>
        public string Label => Name.Trim().Length > 0 ? Name.Trim() : "(unnamed)";

        /// <summary>The Destination total as a percentage of the Source total, rounded to two places.</summary>
        public decimal Yield { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void RowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added rows get the handler; removed rows keep it and can still call Share on
            // this formula if they change later.
            if (e.NewItems is not null)
                foreach (StockJournalRowVm row in e.NewItems) row.PropertyChanged += RowChanged;
            Share();
        }

        private void RowChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Bags and Qty changes re-share; SharePct is itself written by the measuring, and
            // listening to it would loop.
            if (e.PropertyName is nameof(StockJournalRowVm.Bags) or nameof(StockJournalRowVm.Qty))
                Share();
        }

        private bool sharing;

        /// <summary>Re-measures the Source and Destination rows against the Source total and recomputes <see cref="Yield"/>.</summary>
        public void Share()
        {
            // Share writes row quantities through Rebase, which raises Qty changes that call Share
            // again; the flag stops that re-entry, and the finally clears it even if a row throws.
            if (sharing) return;   // Rebase→Qty→Share, again
            sharing = true;
            try
            {
                // Every measure below is taken against this one total, so Source is summed before
                // any row is touched; an all-blank Source sums to zero.
                var sourceQty = Source.Sum(r => r.Qty);

                foreach (var row in Source) row.MeasureAgainst(sourceQty);
                // Destination rows are rebased on the Source total with preserve off, so a change
                // on the Source side re-measures every produced row as well.
                foreach (var row in Dest) row.Rebase(sourceQty, shareDrives: false);

                // Yield is Destination over Source as a percentage, rounded to two places: 1,000
                // consumed and 680 produced gives 68.00.
                Yield = MoneyMath.Round2(MillingShare.Percent(Dest.Sum(r => r.Qty), sourceQty));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Yield)));
            }
            finally { sharing = false; }
        }
    }
}
