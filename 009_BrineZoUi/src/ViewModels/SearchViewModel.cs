using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Finds things that are a campaign to browse: a bill by its number or by the money on it, a bill by
/// the vehicle it was carried on, an amount caught in one column of its lines, an order or a challan
/// by its number, and a ledger or a stock item by name.
///
/// What Tally made miserable here was that every one of those was a different screen with its own
/// find box, and most of them were no find box at all. This is one box.
/// </summary>
public partial class SearchViewModel : ObservableObject
{
    private readonly MainViewModel mainVm;

    public SearchViewModel(MainViewModel main)
    {
        mainVm     = main;
        Results    = new ObservableCollection<SearchHit>();
        searchText = "";
        status     = "Type at least two letters - a name, a bill number, a vehicle number, an amount or a date.";
        showVouchers = true;
        showMasters  = true;
    }

    public ObservableCollection<SearchHit> Results { get; }

    [ObservableProperty] private string     searchText;
    [ObservableProperty] private SearchHit? selectedHit;
    [ObservableProperty] private string     status;
    [ObservableProperty] private bool       isBusy;
    [ObservableProperty] private bool       showVouchers;
    [ObservableProperty] private bool       showMasters;

    private CancellationTokenSource? running;

    /// <summary>
    /// Every change to the box restarts the search. So does either filter toggle, so the list
    /// always reflects the current term and filters together.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = RunAsync();
    partial void OnShowVouchersChanged(bool value) => _ = RunAsync();
    partial void OnShowMastersChanged(bool value) => _ = RunAsync();

    // A type whose edition this firm has not unlocked is left out here, for the reason the menu is: reaching
    // it another way would sidestep a licence the menu already honours.
    private static List<string> AllowedDocTypes()
        => Domain.DocTypes.All.Keys.Where(Editions.Allowed).ToList();

    public async Task RunAsync()
    {
        // Cancels the run still in flight, so a slower search for an older term cannot overwrite
        // results for the newer one.
        running?.Cancel();
        var cts = new CancellationTokenSource();
        running = cts;

        var term = SearchText.Trim();
        // Fewer than two characters never reaches the search service. Old results are cleared, so
        // nothing stale stays listed under a short term.
        if (term.Length < 2)
        {
            Results.Clear();
            Status = "Type at least two letters - a name, a bill number, a vehicle number, an amount or a date.";
            IsBusy = false;
            return;
        }

        IsBusy = true;
        try
        {
            // A moment of quiet, so a word is found as it is typed and not once per keystroke.
            await Task.Delay(220, cts.Token);
            var all = await AppServices.Search.SearchAsync(term, AllowedDocTypes(), cts.Token);
            // Cancellation is checked again after the await, since a newer keystroke may arrive
            // after the service has already returned.
            if (cts.IsCancellationRequested) return;

            Results.Clear();
            foreach (var h in all.Where(Wanted)) Results.Add(h);
            // The top hit is preselected, so opening the selection works at once without a click.
            SelectedHit = Results.FirstOrDefault();

            var vouchers = Results.Count(h => h.Kind == SearchKind.Voucher);
            Status = Results.Count == 0
                ? $"Nothing in this year's book matches \"{term}\"."
                : $"{Results.Count} result(s) for \"{term}\"  ·  {vouchers} voucher(s), {Results.Count - vouchers} master(s)";
            mainVm.StatusText = Status;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Only the latest run clears the busy flag. An older run finishing late would
            // otherwise hide the indicator while a newer search is still working.
            if (ReferenceEquals(running, cts)) IsBusy = false;
        }
    }

    /// <summary>
    /// Only vouchers follow the voucher toggle. Every other kind (ledger, stock item, group) is
    /// treated as a master.
    /// </summary>
    private bool Wanted(SearchHit h) => h.Kind == SearchKind.Voucher ? ShowVouchers : ShowMasters;

    public void Open(SearchHit? hit)
    {
        if (hit is null) return;
        switch (hit.Kind)
        {
            case SearchKind.Voucher:
                mainVm.DrillToDocument(hit.Id, hit.DocTypeCode);
                break;
            case SearchKind.Ledger:
                // Ledgers and stock items open over the whole current financial year.
                mainVm.OpenLedgerForAccount(hit.Id, AppServices.FyStartDt, AppServices.FyEndDt);
                break;
            case SearchKind.StockItem:
                mainVm.ShowStockDetail(hit.Id, AppServices.FyStartDt, AppServices.FyEndDt);
                break;
            case SearchKind.Group:
                // A group is a place, not a thing with records of its own, so its only real answer is the tree
                // of groups. From there the name is one more expansion away.
                mainVm.ShowAccountGroups();
                break;
        }
    }

    [RelayCommand]
    private void OpenSelected() => Open(SelectedHit);

    [RelayCommand]
    private void Close() => mainVm.GoBack();
}
