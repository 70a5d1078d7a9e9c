/*
 * Edits one multi-line packing-material voucher, where each row holds its own party, material,
 * quantity, rate, direction and a derived amount. BardanaEntryViewModel fills the party and
 * material lists, then loads an existing document, turns it into an unsaved copy, or previews the
 * next number for a new one. Save drops blank rows, checks the rest and sends them as one
 * DocumentInput, either updating the loaded document or saving a new one. A non-null documentId is
 * the shared state that separates editing from creating: it decides between update and new,
 * whether the number preview refreshes and whether delete is allowed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Domain.Entities;
using System.Linq;
using System.Collections.Generic;
namespace BrineZo.Ui.ViewModels;

/// <summary>One ROW of the bardana voucher: a farmer, a packing material, the qty, rate and amount.</summary>
public partial class BardanaRowVm : ObservableObject
{
    [ObservableProperty] private Party? selectedParty;
    [ObservableProperty] private Item? selectedMaterial;
    [ObservableProperty] private decimal qty;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private decimal amount;
    [ObservableProperty] private string direction = "Received";   // Received (bags in) / Dispatch (bags out)

    /// <summary>
    /// Any change to Qty or Rate recomputes Amount through MoneyMath.Round2, so 10 bags at 2.5
    /// gives 25; setting Amount directly does not reprice.
    /// </summary>
    partial void OnQtyChanged(decimal value) => Reprice();
    partial void OnRateChanged(decimal value) => Reprice();

    private void Reprice() => Amount = MoneyMath.Round2(Qty * Rate);

    /// <summary>
    /// Rate and Direction are ignored here, so a row holding only a rate still counts as empty and
    /// is dropped on save.
    /// </summary>
    public bool IsEmpty => SelectedParty == null && SelectedMaterial == null && Qty == 0;
    /// <summary>
    /// Any value other than "Dispatch", in any letter case, is treated as a received row.
    /// </summary>
    public bool IsDispatch => string.Equals(Direction, "Dispatch", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The multi-line BARDANA VOUCHER entry. Any number of rows - each its
/// own farmer, packing material, qty, rate and direction (received / dispatched) -
/// saved as ONE document of the Bardana document type. Every line can name its own party.
/// </summary>
public partial class BardanaEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    /// <summary>
    /// Null means a new voucher; BecomeCopyAsync sets it back to null so the copy saves as a new
    /// document.
    /// </summary>
    private long? documentId;
    private readonly bool copyFrom;

    public DocTypeConfig Config { get; }

    /// <summary>Filled only when this page was opened as a Copy (New with this document): the SOURCE voucher number.</summary>
    public string CopiedFrom { get; private set; } = "";

    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private string docNoDisplay = "(auto)";
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<Party> Parties { get; } = new();
    public ObservableCollection<Item> Materials { get; } = new();
    public ObservableCollection<BardanaRowVm> Rows { get; } = new();

    public string[] Directions { get; } = { "Received", "Dispatch" };

    public BardanaEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId, bool copyFrom = false)
    {
        this.main = main;
        Config = config;
        this.documentId = documentId;
        this.copyFrom = copyFrom;
        var today = DateTime.Today;
        // Today is used only if it falls inside the financial year; otherwise the date starts at
        // the year's first day.
        DocDate = today >= AppServices.FyStartDt && today <= AppServices.FyEndDt ? today : AppServices.FyStartDt;
        Rows.CollectionChanged += RowsChanged;
        Series = new SeriesPicker(config.Code);
        // Switching series re-peeks the next number without waiting; RefreshDocNoAsync ignores
        // this while an existing document is being edited.
        Series.Changed += () => _ = RefreshDocNoAsync();
    }

    public SeriesPicker Series { get; }

    /// <summary>
    /// The series must finish loading first, because Series.Code selects the numbering the peek
    /// uses.
    /// </summary>
    private async Task<string> LoadSeriesAndPeekAsync()
    {
        await Series.LoadAsync();
        return await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code);
    }
    public string Title => "Bardana Voucher" + (documentId != null ? "  ·  Editing " + DocNoDisplay : "");

    /// <summary>A Copy (New with this document) is unsaved, so say what it's a fresh copy of.</summary>
    public bool IsCopy => CopiedFrom != "";
    public string CopyBanner => IsCopy ? "Copy of " + CopiedFrom : "";

    private async Task BecomeCopyAsync()
    {
        // The loaded document's number is captured before DocNoDisplay is overwritten with a fresh
        // preview.
        CopiedFrom = DocNoDisplay;
        documentId = null;
        await Series.LoadAsync();
        // If the peek throws, the source document's number stays on screen.
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); } catch { }
        // Title, IsCopy and CopyBanner are computed properties, so they are raised by hand after
        // their inputs change.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
    }

    private async Task RefreshDocNoAsync()
    {
        // An edited document keeps its stored number, so there is nothing to preview.
        if (documentId != null)
            return;
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { /* keep the current preview */ }
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
    }

    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var party = await LedgerEditor.CreateAsync();
        if (party == null) return;
        // A newly created party is added only when no party with the same Id is already listed;
        // the dropdown passed in then selects the matching entry.
        if (!Parties.Any(p => p.Id == party.Id)) Parties.Add(party);
        if (param is Controls.SearchDropdown dd) dd.SelectedItem = LedgerEditor.Match(dd.ItemsSource, party);
    }
    [RelayCommand]
    private async Task EditItemAsync(object? param)
    {
        var edited = await ItemEditor.EditAsync(param);
        if (edited == null) return;
        // Every row that points at the edited material is given the refreshed instance, so all
        // rows show the new details.
        var updated = await ItemEditor.RefreshOneAsync(Materials, edited.Id);
        if (updated == null) return;
        foreach (var r in Rows.Where(r => r.SelectedMaterial?.Id == updated.Id).ToList())
            r.SelectedMaterial = updated;
    }

    private void RowsChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
    }

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var p in await AppServices.Masters.GetPartiesAsync())
                Parties.Add(p);
            // Items count as materials when MaterialType is exactly "Packing Material" or when
            // ItemGroup contains "packing" in any case; a null group matches nothing.
            foreach (var it in (await AppServices.Masters.GetItemsAsync())
                     .Where(i => i.MaterialType == "Packing Material"
                                 || (i.ItemGroup ?? "").Contains("packing", StringComparison.OrdinalIgnoreCase)))
                Materials.Add(it);

            if (documentId != null)
            {
                await LoadExistingAsync(documentId.Value);
                // A copy is made only after the source rows have been loaded, so its rows carry
                // over while its identity is dropped.
                if (copyFrom) await BecomeCopyAsync();
            }
            else
            {
                DocNoDisplay = await LoadSeriesAndPeekAsync();
            }

            // This keeps a blank row at the end for typing: three loaded rows with a filled last
            // one gain a fourth, empty row.
            if (Rows.Count == 0 || !Rows[^1].IsEmpty) Rows.Add(NewRow());
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async Task LoadExistingAsync(long id)
    {
        var doc = await AppServices.Documents.GetAsync(id);
        // When the document is not found, the page stays blank and shows "(auto)", but documentId
        // stays set.
        if (doc == null) return;
        DocDate = doc.DocDate.ToDateTime(TimeOnly.MinValue);
        DocNoDisplay = doc.DocNo;
        foreach (var l in doc.Lines.OrderBy(l => l.LineNo))
            Rows.Add(new BardanaRowVm
            {
                SelectedParty = Parties.FirstOrDefault(p => p.Id == l.FarmerPartyId),
                SelectedMaterial = Materials.FirstOrDefault(m => m.Id == l.ItemId),
                Qty = l.Qty,
                Rate = l.Rate,
                Amount = l.Amount,
                Direction = l.IsOutput ? "Dispatch" : "Received",
            });
    }

    private BardanaRowVm NewRow() => new() { Direction = "Received" };

    [RelayCommand]
    public void AddLine() => Rows.Add(NewRow());

    /// <summary>Delete one voucher line. The last row can't go - the entry always keeps at least one.</summary>
    public void DeleteLine(BardanaRowVm? row)
    {
        // A null row is ignored, and the page always keeps at least one row.
        if (row == null || Rows.Count <= 1) return;
        Rows.Remove(row);
    }


    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only a saved document can be deleted, and only after two separate Yes answers.
        if (documentId is null || IsBusy) return;
        if (MessageBox.Show(
                $"Delete this {Config.Name} ({DocNoDisplay})?\n\n" +
                "The document and its ledger / stock effect are removed for good - this cannot be undone.",
                "Delete document", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (MessageBox.Show($"Are you sure? {DocNoDisplay} will be PERMANENTLY deleted.",
                "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        IsBusy = true;
        // The status text and navigation back happen only if the delete succeeds; IsBusy is
        // cleared either way.
        try { await AppServices.Documents.DeleteAsync(documentId.Value); main.StatusText = Config.Name + " " + DocNoDisplay + " deleted."; main.GoBack(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy)
            return;

        // Of five rows where two are blank, three are checked and saved.
        var rows = Rows.Where(r => !r.IsEmpty).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show("Enter at least one row.", "Bardana Voucher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A rate of zero is allowed; only the party, the material and a positive quantity are
        // required.
        if (rows.Any(r => r.SelectedParty == null || r.SelectedMaterial == null || r.Qty <= 0))
        {
            MessageBox.Show("Each row needs a party, a packing material and a quantity.", "Bardana Voucher", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            // Amount is not sent with the lines, only Qty and Rate.
            var input = new BrineZo.Data.DocumentInput
            {
                DocTypeCode = Config.Code,
                DocDate = DateOnly.FromDateTime(DocDate),
                SeriesCode = Series.Code,
                Lines = rows.Select(r => new BrineZo.Data.DocLineDto
                {
                    ItemId = r.SelectedMaterial!.Id,
                    FarmerPartyId = r.SelectedParty!.Id,
                    Qty = r.Qty,
                    Rate = r.Rate,
                    // Received = bags brought IN (stock up); Dispatch = bags sent OUT (stock down).
                    IsOutput = r.IsDispatch,
                }).ToList(),
            };

            // The same input updates the loaded document or creates a new one, depending on
            // documentId.
            if (documentId != null)
                await AppServices.Documents.UpdateAsync(documentId.Value, input);
            else
                await AppServices.Documents.SaveNewAsync(input);

            main.StatusText = $"Bardana Voucher saved - {rows.Count} row(s).";
            MessageBox.Show($"Bardana Voucher saved.   ({rows.Count} row(s))", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            // Navigation back happens only after a successful save, because an exception jumps to
            // the failure message and leaves the page open.
            main.GoBack();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Close() => main.CloseEntry();
}
