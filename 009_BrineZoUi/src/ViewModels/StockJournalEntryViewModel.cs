using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Blend &amp; yield journal entry - feed a set of commodities in, read off the
/// finished output (the Tally Prime Manufacturing Journal).
/// Two line sides off Stock Journal rows: `Source` the consumed input,
/// `Destination` the produced output.
/// Picking a saved bill of making fills the two sides with the formula's
/// lines and share percentages; while that formula is applied, changing a
/// Source quantity re-proportions the Destination off those shares.
/// </summary>
public partial class StockJournalEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private long? documentId;
    private readonly bool copyFrom;

    public DocTypeConfig Config { get; }

    /// <summary>Set when this screen is a Copy - shown as a banner so the
    /// operator cannot mistake the empty-name draft for the source bill.</summary>
    public string CopiedFrom { get; private set; } = "";

    public ObservableCollection<Item> Items { get; } = new();
    public ObservableCollection<StockJournalRowVm> SourceLines { get; } = new();
    public ObservableCollection<StockJournalRowVm> DestLines { get; } = new();

    /// <summary>Saved Production / Consumption formulas - the pick that loads a
    /// bill of making onto this screen.</summary>
    public ObservableCollection<MillingBom> Boms { get; } = new();

    [ObservableProperty] private MillingBom? selectedBom;
    private bool applyingBom;
    // The formula last filled onto the screen; while set, Source edits
    // scale the Destination side.
    private MillingBom? appliedBom;
    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private bool isBusy;

    /// <summary>Strip footer totals: consumption on the left, yield on the right.</summary>
    [ObservableProperty] private decimal sourceBags;
    [ObservableProperty] private decimal sourceQty;
    [ObservableProperty] private decimal destBags;
    [ObservableProperty] private decimal destQty;

    /// <summary>Yield = produced / consumed, as a percent.</summary>
    [ObservableProperty] private decimal yieldPct;

    /// <summary>Set while this screen itself rewrites lines, so the handlers
    /// below act only on deliberate user input.</summary>
    private bool recomputing;

    public StockJournalEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId,
        bool copyFrom = false)
    {
        this.main = main;
        Config = config;
        this.documentId = documentId;
        this.copyFrom = copyFrom;

        var today = DateTime.Today;
        // Outside the financial year, the date defaults to the year's start so a new journal does
        // not land in another year.
        DocDate = today >= AppServices.FyStartDt && today <= AppServices.FyEndDt ? today : AppServices.FyStartDt;

        SourceLines.CollectionChanged += OnLinesChanged;
        DestLines.CollectionChanged += OnLinesChanged;

        // Numbering is its own field (beside Date), not a window title.
        Series = new SeriesPicker(config.Code);
        // The discard is deliberate: a series change refreshes the shown number in the background,
        // and RefreshDocNoAsync catches its own errors.
        Series.Changed += () => _ = RefreshDocNoAsync();
    }

    public SeriesPicker Series { get; }

    /// <summary>Load series first, then peek - the series-aware number this
    /// journal saves under must be the number shown.</summary>
    private async Task<string> LoadSeriesAndPeekAsync()
    {
        await Series.LoadAsync();
        return await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code);
    }

    public string Title => "Stock Journal" + (documentId.HasValue ? "  ·  Editing " + DocNoDisplay : "");

    /// <summary>Editing an existing journal: shows its number, so seeing it is
    /// what tells the operator the journal is already stored.</summary>
    [ObservableProperty] private string docNoDisplay = "(auto)";

    public bool IsCopy => CopiedFrom != "";
    public string CopyBanner => IsCopy ? "Copy of " + CopiedFrom : "";

    /// <summary>A Copy is a draft of a fresh journal - the source must not be
    /// overwritten by a stray Save, and the right number belongs on screen.</summary>
    private async Task BecomeCopyAsync()
    {
        CopiedFrom = DocNoDisplay;
        // With no id, Save goes down the SaveNewAsync path and the source journal is left
        // untouched.
        documentId = null;
        await Series.LoadAsync();
        // A failed number peek keeps the source number on screen rather than failing the whole
        // Copy.
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { /* keep what we have */ }
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
    }

    /// <summary>Changing the Prefix (and later year) re-reads the number.</summary>
    private async Task RefreshDocNoAsync()
    {
        // The number only previews the next free one for new journals; a stored journal's number
        // is left alone when the series changes.
        if (documentId.HasValue) return; // editing an existing stock journal keeps its number
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { /* leave as is */ }
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
    }

    /// <summary>Replaces a side's grid rows with a formula's lines, ending on
    /// the blank trailing row the grid keeps.</summary>
    private void Fill(ObservableCollection<StockJournalRowVm> rows, IEnumerable<MillingBomLine> lines)
    {
        rows.Clear();
        foreach (var l in lines.OrderBy(l => l.LineNo))
            rows.Add(new StockJournalRowVm
            {
                SelectedItem = Items.FirstOrDefault(i => i.Id == l.ItemId),
                Bags = l.Bags,
                PackQty = l.PackQty,
                Qty = l.Qty,
                SharePct = l.Percent,
            });
        // The grid keeps a blank row at the end for entry; one is added only when the last row is
        // not already blank, so there is never a second.
        if (rows.Count == 0 || !rows[^1].IsEmpty) rows.Add(new StockJournalRowVm());
    }

    /// <summary>Picking a formula fills both sides from it, after confirming
    /// when the screen already holds rows.</summary>
    partial void OnSelectedBomChanged(MillingBom? value)
    {
        if (applyingBom) return;
        if (value == null)
        {
            appliedBom = null;
            return;
        }
        // The confirmation appears only when some row on either side holds data; an empty screen
        // fills at once.
        if (SourceLines.Concat(DestLines).Any(r => !r.IsEmpty) &&
            MessageBox.Show(
                "Fill this Stock Journal from \"" + value.Name + "\"?\n\nWhat is on screen now is replaced by the formula's commodities and quantities.",
                "Milling / Production", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            // Declined: put the previous pick back without re-entering here.
            applyingBom = true;
            SelectedBom = appliedBom;
            applyingBom = false;
            return;
        }
        // No scaling while the rows are being replaced.
        appliedBom = null;
        Fill(SourceLines, value.Lines.Where(l => !l.IsOutput));
        Fill(DestLines, value.Lines.Where(l => l.IsOutput));
        // Set only after both sides are filled, so later Source edits scale off this formula's
        // shares.
        appliedBom = value;
        Recompute();
        main.StatusText = "Filled from \"" + value.Name + "\" - change a Source quantity and the production side follows the formula's percentages.";
    }

    [RelayCommand]
    private async Task AssignBomAsync()
    {
        var dlg = new Views.MillingBomDialog(Items.ToList(), Boms.ToList()) { Owner = Application.Current?.MainWindow };
        if (dlg.ShowDialog() != true) return;
        await LoadBomsAsync();
        main.StatusText = Boms.Count == 0
            ? "No Milling / Production formula set up."
            : $"Milling / Production formulas saved - {Boms.Count} on the books.";
    }

    private async Task LoadBomsAsync()
    {
        var picked = SelectedBom?.Name;
        Boms.Clear();
        foreach (var b in await AppServices.Masters.GetMillingBomsAsync()) Boms.Add(b);
        // Re-select by name; the selection change must not load over itself.
        applyingBom = true;
        // Matching is by name because the reloaded formulas are new objects; a name no longer on
        // the books leaves nothing selected.
        SelectedBom = picked == null ? null : Boms.FirstOrDefault(b => b.Name == picked);
        // Keeps Source scaling tied to the re-selected formula, or turns it off when none matched.
        appliedBom = SelectedBom;
        applyingBom = false;
    }

    /// <summary>The Item column's edit image - only on the Item cell, opens
    /// the chosen row's commodity in Edit (GST rate lives there) and refreshes
    /// every row on this screen that carries it.</summary>
    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        var saved = await ItemEditor.EditAsync(param);
        if (saved == null) return;
        var updated = await ItemEditor.RefreshAsync(Items, saved.Id);
        if (updated == null) return;
        foreach (var row in SourceLines.Concat(DestLines).Where(l => l.SelectedItem?.Id == updated.Id).ToList())
            row.SelectedItem = updated;
    }

    /// <summary>A row added or removed hooks its edits and re-runs the totals.</summary>
    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (StockJournalRowVm r in e.NewItems) r.PropertyChanged += RowChanged;
        // Only Source-side changes made while a formula is applied ask for Destination scaling;
        // adding or removing Destination rows just re-reads the totals.
        Recompute(sender == SourceLines && appliedBom != null);
    }

    private void RowChanged(object? s, PropertyChangedEventArgs e)
    {
        // Only Bags and Qty feed the totals; any other property change returns here, so the
        // handler skips Recompute for edits that cannot move a footer figure.
        if (e.PropertyName is not (nameof(StockJournalRowVm.Bags) or nameof(StockJournalRowVm.Qty))) return;
        var src = s is StockJournalRowVm r && SourceLines.Contains(r);
        Recompute(src && appliedBom != null);
    }

    /// <summary>
    /// Side shares off the consumed quantity, then the Destination rebased
    /// onto that quantity (scaled off the formula's percentages when a
    /// Source edit asks for it), and the footer totals and yield re-read.
    /// </summary>
    private void Recompute(bool scaleDest = false)
    {
        // Recompute rewrites row values, and those writes raise RowChanged again; this guard turns
        // that nested call into a no-op instead of recursing.
        if (recomputing) return;
        recomputing = true;
        try
        {
            SourceQty = SourceLines.Sum(r => r.Qty);
            foreach (var r in SourceLines) r.MeasureAgainst(SourceQty);
            // Destination rows are rebased after SourceQty is summed, so they always scale against
            // the new consumed total, never the old one.
            foreach (var r in DestLines) r.Rebase(SourceQty, scaleDest);
            SourceBags = SourceLines.Sum(r => r.Bags);
            DestBags = DestLines.Sum(r => r.Bags);
            DestQty = DestLines.Sum(r => r.Qty);
            // Yield is produced over consumed as a percent, rounded to two places: 95 produced
            // from 100 consumed reads 95.00.
            YieldPct = MoneyMath.Round2(MillingShare.Percent(DestQty, SourceQty));
        }
        finally { recomputing = false; }
    }

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var i in await AppServices.Masters.GetItemsAsync()) Items.Add(i);
            await LoadBomsAsync();

            if (documentId.HasValue)
            {
                await LoadExistingAsync(documentId.Value);
                // Copy runs after the load so the draft keeps the source's lines and date but
                // drops its id and takes a fresh number.
                if (copyFrom) await BecomeCopyAsync();
            }
            else DocNoDisplay = await LoadSeriesAndPeekAsync();

            // Same trailing blank row rule as Fill, applied after a load so a loaded or fresh
            // journal always ends on one empty row.
            if (SourceLines.Count == 0 || !SourceLines[^1].IsEmpty) SourceLines.Add(new StockJournalRowVm());
            if (DestLines.Count == 0 || !DestLines[^1].IsEmpty) DestLines.Add(new StockJournalRowVm());
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async Task LoadExistingAsync(long id)
    {
        var doc = await AppServices.Documents.GetAsync(id);
        if (doc == null) return;
        // The stored date has no time part; midnight is used to fit the DateTime picker.
        DocDate = doc.DocDate.ToDateTime(TimeOnly.MinValue);
        DocNoDisplay = doc.DocNo;
        foreach (var l in doc.Lines.OrderBy(l => l.LineNo))
        {
            var row = new StockJournalRowVm
            {
                SelectedItem = Items.FirstOrDefault(i => i.Id == l.ItemId),
                Bags = l.Bags, PackQty = l.PackQty, Qty = l.Qty, Rate = l.Rate, Amount = l.Amount,
            };
            (l.IsOutput ? DestLines : SourceLines).Add(row);
        }
    }

    [RelayCommand] public void AddSource() => SourceLines.Add(new StockJournalRowVm());
    [RelayCommand] public void AddDest() => DestLines.Add(new StockJournalRowVm());

    /// <summary>
    /// At least one row always stays on each side, so the grid never loses its entry row.
    /// </summary>
    public void DeleteSource(StockJournalRowVm row) { if (row != null && SourceLines.Count > 1) SourceLines.Remove(row); }
    public void DeleteDest(StockJournalRowVm row) { if (row != null && DestLines.Count > 1) DestLines.Remove(row); }

    // ---------- delete (edit mode) ----------

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Delete is only offered for a stored journal, and it does nothing while a save or delete
        // is already running.
        if (!documentId.HasValue || IsBusy) return;

        // Two-step: destructive alone, then confirm the actual removal.
        var step1 = MessageBox.Show(
            $"Delete this {Config.Name} ({DocNoDisplay})?\n\n" +
            "The document and its ledger / stock effect are removed for good - this cannot be undone.",
            "Delete document", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (step1 != MessageBoxResult.Yes) return;
        var step2 = MessageBox.Show(
            $"Are you sure? {DocNoDisplay} will be PERMANENTLY deleted.",
            "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (step2 != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await AppServices.Documents.DeleteAsync(documentId.Value);
            main.StatusText = $"{Config.Name} {DocNoDisplay} deleted.";
            main.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
    }

    // ---------- save ----------

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy) return;
        var src = SourceLines.Where(r => !r.IsEmpty).ToList();
        var dst = DestLines.Where(r => !r.IsEmpty).ToList();
        // Empty rows are dropped first; a journal needs at least one consumed and one produced
        // line to save.
        if (src.Count == 0 || dst.Count == 0)
        {
            MessageBox.Show("A Stock Journal needs at least one Source (consumed) item and one Destination (produced) item.",
                "Stock Journal", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Zero or negative quantities are refused, and so is a row with no commodity; this check
        // is what keeps the null-forgiving access in Line sound.
        if (src.Concat(dst).Any(r => r.SelectedItem == null || r.Qty <= 0))
        {
            MessageBox.Show("Every row needs a commodity and a quantity.",
                "Stock Journal", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            // Source lines go first and are saved as inputs, Destination lines follow as outputs;
            // IsOutput is how LoadExistingAsync splits them back onto the two sides.
            var lines = src.Select(r => Line(r, false)).Concat(dst.Select(r => Line(r, true))).ToList();
            var input = new DocumentInput { DocTypeCode = Config.Code, DocDate = DateOnly.FromDateTime(DocDate), SeriesCode = Series.Code, Lines = lines };
            long id;
            if (documentId.HasValue)
            {
                id = documentId.Value;
                await AppServices.Documents.UpdateAsync(id, input);
            }
            else id = await AppServices.Documents.SaveNewAsync(input);
            main.StatusText = $"Stock Journal saved - {src.Count} consumed, {dst.Count} produced.";
            if (MessageBox.Show(
                    $"Stock Journal saved.   ({src.Count} consumed, {dst.Count} produced)\n\nPrint it now?",
                    "Manditally", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The journal is read back by id so the printout shows what was stored, including
                // the number given at save time.
                var saved = await AppServices.Documents.GetAsync(id);
                if (saved != null) await PdfExporter.ExportDocumentAsync(saved);
            }
            main.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
    }

    private static DocLineDto Line(StockJournalRowVm r, bool isOutput) => new()
    {
        ItemId = r.SelectedItem!.Id,
        Bags = r.Bags,
        PackQty = r.PackQty,
        Qty = r.Qty,
        Rate = r.Rate,
        IsOutput = isOutput,
    };

    [RelayCommand] private void Close() => main.CloseEntry();
}
