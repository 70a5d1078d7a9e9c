/*
 * Bills one day's unbilled purchaser lots as separate Form-I (Dr.) documents in one run.
 * InitializeAsync loads the series picker and the default expense list, then ShowAsync fills Rows
 * with each purchaser lot for the chosen date. Ticking rows makes Renumber preview consecutive
 * numbers counted on from the peeked next number. GenerateAsync sends the ticked lots with one
 * shared expense list and GST rate, then marks each row by the outcome at its position. IsBusy and
 * reloadPending keep loads and generation from overlapping, and a reload asked for meanwhile runs
 * once the running work ends.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Form-I (Dr.) in Bulk. Tick several of one day's purchasers and every one becomes its
/// own Form-I (Dr.), numbered in turn out of the Form-I book. The same expense list and
/// GST rate go on every one of them.
/// </summary>
public partial class BulkFormIViewModel : ObservableObject
{
    private readonly MainViewModel main;

    /// <summary>
    /// The picker's Code is the series both the number preview and the generate request use.
    /// </summary>
    public SeriesPicker Series { get; } = new("FORM_I_DR");
    public ObservableCollection<BulkFormIRow> Rows { get; } = new();
    public ObservableCollection<BulkExpenseRow> Expenses { get; } = new();

    /// <summary>The heads the clerk can still add -- whatever isn't already in the list.</summary>
    public ObservableCollection<ChargeType> AddableHeads { get; } = new();

    public List<string> BasisOptions { get; } = ChargeBasis.Options;

    [ObservableProperty] private ChargeType? headToAdd;

    [ObservableProperty] private DateTime docDate = AppServices.EntryDate;
    [ObservableProperty] private bool includeEarlier;
    [ObservableProperty] private decimal gstPercent; // 0 = no GST, the default
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string pickNote = "";
    [ObservableProperty] private string resultNote = "";

    /// <summary>
    /// Stays true until InitializeAsync finishes, so setting the date or the include-earlier flag
    /// during start-up does not start a load of its own.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Set when ShowAsync is asked for while busy; the finally blocks of ShowAsync and
    /// GenerateAsync clear it and start one reload.
    /// </summary>
    private bool reloadPending;
    /// <summary>
    /// Base for the number preview; it is empty when the last peek failed.
    /// </summary>
    private string nextDocNo = "";
    /// <summary>
    /// Every charge head from the masters, kept so the add-box can be rebuilt without another
    /// fetch.
    /// </summary>
    private List<ChargeType> allHeads = new();

    public BulkFormIViewModel(MainViewModel main)
    {
        this.main = main;
    }

    public string Title => "Form-I (Dr.) in Bulk - from the day's Form-J";

    public async Task InitializeAsync()
    {
        try
        {
            await Series.LoadAsync();
            // Hooked only after LoadAsync, so the first load of the picker does not start a peek;
            // later series changes refresh the previewed numbers.
            Series.Changed += () => _ = PeekNextNumberAsync();
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            loading = false;
        }

        // Runs after loading is cleared, even when start-up failed, so the screen still tries to
        // list the day's lots.
        await ShowAsync();
    }

    partial void OnDocDateChanged(DateTime value)
    {
        if (!loading)
            _ = ShowAsync();
    }

    partial void OnIncludeEarlierChanged(bool value)
    {
        if (!loading)
            _ = ShowAsync();
    }

    // --------------------------------------------------------------------------------- Show
    [RelayCommand]
    private async Task ShowAsync()
    {
        // ShowAsync is also started without waiting by the date and include-earlier handlers, so a
        // call made while busy returns here and the list is reloaded once the running work ends.
        if (IsBusy)
        {
            reloadPending = true;
            return;
        }
        IsBusy = true;

        try
        {
            var lots = await AppServices.FormIBulk.GetBuyerLotsAsync(DateOnly.FromDateTime(DocDate), IncludeEarlier);
            Rows.Clear();
            foreach (var lot in lots)
                Rows.Add(new BulkFormIRow { Lot = lot, Ticked = Renumber });

            ResultNote = "";
            // Any previous result note is cleared first; the peek then renumbers the fresh rows.
            await PeekNextNumberAsync();

            main.StatusText = Rows.Count == 0
                ? $"No unbilled Form-J purchases on {DocDate:dd-MM-yyyy}."
                : $"{Rows.Count} purchaser(s) with unbilled Form-J dheris.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
            // A reload queued during this run happens now and reads the DocDate and IncludeEarlier
            // values in effect at that moment.
            if (reloadPending)
            {
                reloadPending = false;
                _ = ShowAsync();
            }
        }
    }

    // ------------------------------------------------------------------------------- Expenses
    /// <summary>
    /// Load the screen's expense list from the Form-I (Dr.) defaults, in their own order.
    /// The heads already in it are left out of the add-box.
    /// </summary>
    private async Task LoadExpensesAsync()
    {
        allHeads = await AppServices.Masters.GetChargeTypesAsync();
        var defaults = await AppServices.Config.GetFormChargeDefaultsAsync("FORM_I_DR");

        Expenses.Clear();
        foreach (var preset in defaults)
        {
            // A default whose charge head is no longer in the masters is skipped.
            var head = allHeads.FirstOrDefault(h => h.Id == preset.ChargeTypeId);
            if (head is null)
                continue;

            Expenses.Add(new BulkExpenseRow
            {
                ChargeType = head,
                Basis = ChargeBasis.ToLabel(preset.CalcBasis ?? head.CalcBasis),
                Rate = preset.Rate,
            });
        }

        RefreshAddableHeads();
    }

    private void RefreshAddableHeads()
    {
        var inUse = Expenses.Select(e => e.ChargeType.Id).ToHashSet();

        AddableHeads.Clear();
        // Heads already in the expense list are left out and the rest are listed by name.
        foreach (var h in allHeads.Where(h => !inUse.Contains(h.Id)).OrderBy(h => h.Name))
            AddableHeads.Add(h);

        // Becomes null when every head is already in use, and AddExpense then does nothing.
        HeadToAdd = AddableHeads.FirstOrDefault();
    }

    [RelayCommand]
    private void AddExpense()
    {
        if (HeadToAdd is not { } head)
            return;

        Expenses.Add(
            new BulkExpenseRow
            {
                ChargeType = head,
                Basis = ChargeBasis.ToLabel(head.CalcBasis),
                Rate = head.DefaultRate,
            }
        );
        RefreshAddableHeads();
    }

    [RelayCommand]
    private void RemoveExpense(BulkExpenseRow? row)
    {
        if (row is null)
            return;
        Expenses.Remove(row);
        RefreshAddableHeads();
    }

    [RelayCommand]
    private async Task ResetExpensesAsync()
    {
        try
        {
            // Rebuilds the list from the defaults, discarding rates, bases and heads the clerk has
            // changed.
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ------------------------------------------------------------------------ Bulk selection
    [RelayCommand]
    private void SelectAll()
    {
        // Rows whose CanPick is false are left as they are.
        foreach (var row in Rows.Where(r => r.CanPick))
            row.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var row in Rows)
            row.IsSelected = false;
    }

    /// <summary>Show each ticked purchaser the number it will come out with.</summary>
    private async Task PeekNextNumberAsync()
    {
        try
        {
            nextDocNo = await AppServices.Documents.PeekNextDocNoAsync("FORM_I_DR", Series.Code);
        }
        catch
        {
            // On failure the preview falls back to an empty base rather than stopping the screen.
            nextDocNo = "";
        }
        Renumber();
    }

    private void Renumber()
    {
        // k counts only ticked rows that are not done. Done rows keep their saved number. With
        // rows A ticked, B unticked and C ticked, A gets NumberAfter(nextDocNo, 0), B gets an
        // empty number, and C gets NumberAfter(nextDocNo, 1).
        int k = 0;
        foreach (var r in Rows)
        {
            if (r.IsDone)
                continue;
            r.FormINo = r.IsSelected ? FormIBulkService.NumberAfter(nextDocNo, k++) : "";
        }

        var picked = Rows.Where(r => r.IsSelected && !r.IsDone).ToList();
        PickNote = picked.Count == 0
            ? "Tick the purchasers to bill. Each one becomes its own Form-I (Dr.)."
            : $"{picked.Count} purchaser(s) ticked  ·  {picked.Sum(r => r.Lot.DheriCount)} dheri(s)  ·  {picked.Sum(r => r.Lot.Units):0.##} units  ·  goods {picked.Sum(r => r.Lot.Amount):N2}";
    }

    // -------------------------------------------------------------------------------- Generate
    [RelayCommand]
    private async Task GenerateAsync()
    {
        // Returns without queueing anything, unlike ShowAsync.
        if (IsBusy)
            return;

        // Rows already saved in this screen are left out even if they are still ticked.
        var picked = Rows.Where(r => r.IsSelected && !r.IsDone).ToList();
        if (picked.Count == 0)
        {
            MessageBox.Show(
                "Tick at least one purchaser.",
                "Manditally",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        var charges = Expenses
            .Select(e => new DocChargeDto
            {
                ChargeTypeId = e.ChargeType.Id,
                Rate = e.Rate,
                CalcBasis = e.BasisEnum,
            })
            .ToList();

        // Used only in the confirmation text, listing each expense as its name, its rate and its
        // basis.
        var across = charges.Count == 0 ? "No expenses" : string.Join(", ", Expenses.Select(e => $"{e.Name} {e.Rate:0.##} ({e.Basis})"));

        if (
            MessageBox.Show(
                $"Make {picked.Count} Form-I (Dr.) dated {DocDate:dd-MM-yyyy}?\n\n"
                    + $"Expenses on every one: {across}."
                    + (GstPercent > 0 ? $"\nGST: {GstPercent:0.##}%." : "")
                    + "\n\nThe numbers come out of the Form-I book in the order listed.",
                "Form-I (Dr.) in Bulk",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question
            ) == MessageBoxResult.Cancel
        )
            return;

        IsBusy = true;
        try
        {
            var request = new BulkFormIRequest
            {
                DocDate = DateOnly.FromDateTime(DocDate),
                SeriesCode = Series.Code,
                GstPercent = GstPercent,
                Charges = charges,
                Lots = picked.Select(r => r.Lot).ToList(),
            };

            var outcomes = await AppServices.FormIBulk.GenerateAsync(request);

            // Match by position - one outcome per lot, whatever number it came out with.
            for (int i = 0; i < picked.Count && i < outcomes.Count; i++)
            {
                var row = picked[i];
                var o = outcomes[i];
                if (o.Saved)
                {
                    row.FormINo = o.DocNo;
                    row.Status = $"Saved  {o.GrandTotal:N2}";
                    row.IsDone = true;
                    // Saved rows are unticked and marked done. Failed rows stay ticked, so the
                    // next Generate tries them again.
                    row.IsSelected = false;
                }
                else
                {
                    row.Status = o.Error ?? "Not saved.";
                }
            }

            var saved = outcomes.Where(o => o.Saved).ToList();
            // With three outcomes and two saved, skipped is 1 and the note lists both numbers
            // along with the shortfall.
            var skipped = outcomes.Count - saved.Count;

            ResultNote = saved.Count == 0
                ? $"Nothing was saved - {skipped} purchaser(s) could not be billed (see the list)."
                : $"{saved.Count} Form-I (Dr.) saved: {string.Join(", ", saved.Select(o => o.DocNo))}"
                    + $"  ·  total {saved.Sum(o => o.GrandTotal):N2}"
                    + (skipped > 0 ? $"  ·  {skipped} not saved (see the list)" : "");

            main.StatusText = ResultNote;
            // Renumbers the still-ticked rows from the old base; the peek below then moves the
            // base past the numbers just used.
            Renumber();

            MessageBox.Show(
                ResultNote,
                "Form-I (Dr.) in Bulk",
                MessageBoxButton.OK,
                skipped > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information
            );

            await PeekNextNumberAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Generate failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
            if (reloadPending)
            {
                reloadPending = false;
                // A queued reload rebuilds Rows, so the per-row statuses from this run are
                // replaced.
                _ = ShowAsync();
            }
        }
    }

    [RelayCommand]
    private void Close() => main.GoBack();
}
