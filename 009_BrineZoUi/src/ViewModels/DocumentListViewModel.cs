using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class DocumentListViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, BrineZo.Ui.Behaviors.IColumnFilterSource
{
    public const string AllSeries = "All series";
    private readonly MainViewModel main;
    /// <summary>
    /// Static, so the chosen document type carries over to the next instance of this screen within
    /// the same run.
    /// </summary>
    private static string? lastTypeCode;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DocumentListItem? selectedDocument;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private TypeFilter? selectedType;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool mobileOnly;

    /// <summary>Phone entries that have not been confirmed yet. 0 hides the filter button altogether.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int mobilePending;
    /// <summary>
    /// Both this property and the label are computed, so OnMobilePendingChanged raises their change
    /// notices by hand.
    /// </summary>
    public bool HasMobilePending => MobilePending > 0;
    public string MobileFilterLabel => MobilePending > 0 ? $"Mobile offline sync  ({MobilePending} to confirm)" : "Mobile offline sync";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool showSeriesFilter;
    public System.Collections.ObjectModel.ObservableCollection<string> SeriesSets { get; } = new();
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? selectedSeriesSet;
    private bool loadingFilter;

    [CommunityToolkit.Mvvm.Input.RelayCommand] private void ClearColumnFilters()
    {
        // Only rebuilds when the filter set reports that something actually changed.
        if (filters.Clear()) BuildDisplay();
    }
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool hasColumnFilters;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string filterNote = "";
    public event System.Action? ClearTicksRequested;
    private List<DocumentListItem> ticked = new();
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool hasTicks;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string tickNote = "";
    public void SetTicked(IReadOnlyList<DocumentListItem> rows)
    {
        ticked = rows.ToList();
        HasTicks = ticked.Count > 0;
        TickNote = HasTicks ? TickMath.Note(ticked.Count, ("Amount", ticked.Sum(d => d.GrandTotal).ToString("N2"))) : "";
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand] private void ClearTicks() => ClearTicksRequested?.Invoke();
    /// <summary>Esc steps back one level at a time: an open column filter first, then
    /// any ticks, then (only when there is nothing to step out of) back to the dashboard.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand] private void Escape()
    {
        // Clearing the column filters rebuilds the display, which also clears the ticks. So a
        // single Esc here steps out of both.
        if (HasColumnFilters) { ClearColumnFilters(); return; }
        if (HasTicks) { ClearTicks(); return; }
        main.ShowDashboard();
    }
    public event System.Action? CursorRequested;

    public DocumentListViewModel(MainViewModel main)
    {
        this.main = main;
        // If the remembered code is no longer among the types, this falls back to "All types",
        // whose Code is null.
        SelectedType = TypeFilters.FirstOrDefault(t => t.Code == lastTypeCode) ?? TypeFilters[0];
    }

    public System.Collections.ObjectModel.ObservableCollection<DocumentListItem> Documents { get; } = new();
    public List<TypeFilter> TypeFilters { get; } = new List<TypeFilter> { new(null, "All types") }
        .Concat(DocTypes.All.Values.Select(c => new TypeFilter(c.Code, c.Name))).ToList();

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string searchText = "";

    private List<DocumentListItem> allDocuments = new();
    private readonly ColumnFilterSet<DocumentListItem> filters = new(new Dictionary<string, ColumnFilterSet<DocumentListItem>.Column>
    {
        ["DocNo"] = new("No.", d => d.DocNo, d => d.DocNo),
        ["TypeLabel"] = new("Type", d => d.TypeLabel, d => d.TypeLabel),
        ["PartyName"] = new("Party", d => d.PartyName, d => d.PartyName),
    });

    public bool KnowsColumn(string key) => filters.Knows(key);
    public bool IsColumnFiltered(string key) => filters.IsOn(key);
    public IReadOnlyCollection<string> ChosenValues(string key) => filters.Chosen(key);
    public IReadOnlyList<string> ValuesFor(string key) => filters.Values(allDocuments, key);
    // The funnel only filters here; there is no sort behind it.
    public bool CanSortFromFunnel => false;
    /// <summary>
    /// Left empty on purpose, because CanSortFromFunnel is false and the funnel only filters.
    /// </summary>
    public void SortColumn(string key, bool ascending) { }
    public void SetColumnFilter(string key, IReadOnlyList<string> values)
    {
        if (filters.Set(key, values)) BuildDisplay();
    }

    partial void OnSearchTextChanged(string value)
    {
        // The refresh is fire-and-forget, one per keystroke; only the latest request fills the rows.
        _ = RefreshAsync();
    }

    partial void OnSelectedTypeChanged(TypeFilter? value)
    {
        // Remembered before the reload, so the next list screen opens on this type even if the
        // load fails.
        lastTypeCode = value?.Code;
        _ = RefreshAsync();
    }

    partial void OnMobileOnlyChanged(bool value) => _ = RefreshAsync();

    partial void OnMobilePendingChanged(int value)
    {
        OnPropertyChanged(nameof(HasMobilePending));
        OnPropertyChanged(nameof(MobileFilterLabel));
    }

    partial void OnSelectedSeriesSetChanged(string? value)
    {
        if (!loadingFilter) _ = RefreshAsync();
    }

    private void BuildDisplay()
    {
        // The grid is Virtualizing, so swapping what it is bound to throws away scroll position. Capture the
        // cursor as an ID and put it back over the rebuilt collection, and bring it into view when it is found.
        ClearTicksRequested?.Invoke();
        // Rows are matched back by Id rather than by reference, because the rebuilt list holds new
        // row objects after a refresh. When the old row is filtered out, the selection becomes
        // null and no cursor request is raised.
        var keep = SelectedDocument?.Id;
        var shown = filters.Apply(allDocuments).ToList();
        Documents.Clear();
        foreach (var d in shown) Documents.Add(d);
        if (keep is long id)
        {
            SelectedDocument = Documents.FirstOrDefault(d => d.Id == id);
            if (SelectedDocument is not null) CursorRequested?.Invoke();
        }
        HasColumnFilters = filters.Any;
        FilterNote = filters.Note(shown.Count, allDocuments.Count);
        // An empty phone view gets a hint on how to return to the full book, instead of a zero
        // count.
        main.StatusText = MobileOnly && shown.Count == 0
            ? "No phone entries left to confirm - untick \"Mobile offline sync\" for the whole book."
            : filters.AnyFilter ? $"{shown.Count} of {allDocuments.Count} document(s)" : $"{shown.Count} document(s)";
    }

    /// <summary>Pulled rather than hard-coded, so a newly added series set is here without a rebuild.</summary>
    public async Task LoadSeriesFilterAsync()
    {
        // This flag stops OnSelectedSeriesSetChanged from refreshing while the list is being
        // repopulated. Clearing SeriesSets can also change the selection through the binding.
        loadingFilter = true;
        try
        {
            var list = await AppServices.Documents.GetSeriesSetsAsync();
            SeriesSets.Clear();
            SeriesSets.Add(AllSeries);
            foreach (var s in list) SeriesSets.Add(s);
            // This set happens while loadingFilter is true, so it does not start a second refresh.
            // The caller decides when to load the list.
            SelectedSeriesSet = AllSeries;
            // The filter is shown only when there are at least two series sets.
            ShowSeriesFilter = list.Count > 1;   // With one set there is nothing to choose between - do not offer it.
        }
        catch { ShowSeriesFilter = false; /* Better no series filter than the whole screen failing */ }
        finally { loadingFilter = false; }
    }

    /// <summary>Flips ticked phone entries to confirmed so they join the ordinary list. No PIN: this is ordinary work.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand] private async Task PostTickedMobileAsync()
    {
        // Only acts in the phone-entries view, so ticks made in the ordinary list can never be
        // posted by this command.
        if (!MobileOnly || ticked.Count == 0) return;
        var ids = ticked.Select(d => d.Id).ToList();
        var answer = MessageBox.Show(
            $"Post {ids.Count} ticked entry(ies) into the book, exactly as the phone sent them?\n\n" +
            "They stop waiting for review and join the ordinary list. To check one first, Close this, open it and Save it instead.",
            "Post selected phone entries", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            var done = await AppServices.Documents.ConfirmMobileAsync(ids);
            // The waiting count is the figure from before this post, less what was done. For
            // example, 7 pending with 3 posted shows "4 still waiting". The refresh below then
            // reloads the real count.
            main.StatusText = $"{done} phone entry(ies) posted - {MobilePending - done} still waiting.";
            ClearTicksRequested?.Invoke();
            // A refresh also rebuilds the display, which clears the ticks a second time.
            await RefreshAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private int listLoad;

    public async Task RefreshAsync()
    {
        // Only the latest request fills the rows, so an older, slower one cannot replace them.
        var load = ++listLoad;
        try
        {
            // At most 500 rows are fetched, so the column filters and their value lists only see
            // those rows.
            var docs = await AppServices.Documents.GetListAsync(SelectedType?.Code, SearchText, 500, MobileOnly,
                SelectedSeriesSet == AllSeries ? null : SelectedSeriesSet);
            if (load != listLoad) return;
            allDocuments = docs;
            // The pending count is always taken over the whole book, regardless of the type,
            // search or series filters. This keeps the button label independent of the current
            // view.
            MobilePending = await AppServices.Documents.MobileUnreviewedCountAsync();
            BuildDisplay();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Open()
    {
        if (SelectedDocument is null) return;
        // Cancelled vouchers stay in the list for audit but cannot be opened for editing. Copy has
        // no such check.
        if (SelectedDocument.Status == "Cancelled")
        {
            MessageBox.Show(SelectedDocument.DocNo + " is cancelled and cannot be edited.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        main.EditDocument(SelectedDocument.Id, SelectedDocument.DocTypeCode);
    }

    /// <summary>Hands the selected voucher to the main window to be copied into a new one.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Copy()
    {
        if (SelectedDocument is null) return;
        main.CopyDocument(SelectedDocument.Id, SelectedDocument.DocTypeCode);
    }

    /// <summary>Cancellation, for when a document is wrong but still needs to stay for the audit trail.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task CancelDocumentAsync()
    {
        // Returns quietly for a voucher that is already cancelled, rather than asking again.
        if (SelectedDocument is null || SelectedDocument.Status == "Cancelled") return;
        var answer = System.Windows.MessageBox.Show(
            $"Cancel {SelectedDocument.DocNo} ({SelectedDocument.PartyName})?\n" +
            "Its ledger and stock effect will be removed; the entry stays for audit.",
            "Cancel document", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (answer != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await AppServices.Documents.CancelAsync(SelectedDocument.Id, "Cancelled from list");
            await RefreshAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>Permanent, unlike cancel: the voucher and its ledger / stock effect are removed entirely. For a voucher
    /// entered by mistake; the operator gets an explicit warning since it cannot be undone.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task DeleteDocumentAsync()
    {
        if (SelectedDocument is null) return;
        var answer = System.Windows.MessageBox.Show(
            $"Permanently DELETE {SelectedDocument.DocNo} ({SelectedDocument.PartyName})?\n\n" +
            "The voucher and its ledger / stock effect are removed for good - this cannot be undone. (Use Cancel instead if you want to keep it for audit.)",
            "Delete document", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (answer != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await AppServices.Documents.DeleteAsync(SelectedDocument.Id);
            main.StatusText = "Document deleted.";
            await RefreshAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>PDF for every ticked voucher, or for the selected one when nothing is ticked.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task PrintAsync()
    {
        // Ticked rows take priority over the cursor row. The ticked list is used as is, without a
        // copy.
        var wanted = ticked.Count > 0 ? ticked : (SelectedDocument is null ? new List<DocumentListItem>() : new List<DocumentListItem> { SelectedDocument });
        if (wanted.Count == 0) return;
        try
        {
            string? last = null;
            foreach (var row in wanted)
            {
                var doc = await AppServices.Documents.GetAsync(row.Id);
                last = await PdfExporter.ExportDocumentAsync(doc);
            }
            // With several vouchers, only the folder of the last file is reported. That message
            // assumes every PDF goes to the same folder.
            main.StatusText = wanted.Count == 1 ? "PDF saved: " + last : $"{wanted.Count} PDFs saved in " + System.IO.Path.GetDirectoryName(last);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>Sends the selected voucher (or the single ticked one) through DocumentWhatsApp.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task WhatsAppAsync()
    {
        // The cursor row wins over ticks. A tick is used only when nothing is selected and exactly
        // one row is ticked.
        var d = SelectedDocument ?? (ticked.Count == 1 ? ticked[0] : null);
        if (d is null) return;
        try
        {
            var doc = await AppServices.Documents.GetAsync(d.Id);
            await DocumentWhatsApp.SendAsync(doc);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
