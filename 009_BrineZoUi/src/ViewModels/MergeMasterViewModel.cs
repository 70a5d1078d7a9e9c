/*
 * Runs a screen that merges one ledger or commodity into another. It loads the masters of the
 * chosen kind and shows the entries of the picked source and target side by side, with totals. A
 * note says what the merge would do, or what is still missing. Picking a master starts an entry
 * load for that side, and a per-side counter drops any reply that a newer pick has overtaken. The
 * merge command checks the picks, asks for confirmation and takes a backup. It then calls the
 * merge service, repoints bank-import rules for ledgers, clears both picks and reloads the list.
 */
using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Merge two ledgers - or two commodities - into one.
///
/// Pick the one you are merging FROM and the one you are merging INTO. You see the two lists
/// side by side, so before anything happens both sets of entries are visible - which is the
/// whole point, because a merge has to not lose or duplicate anything you cannot see.
///
/// Source goes, everything in it lands on the target, and the source name is deleted.
/// </summary>
public partial class MergeMasterViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the current company number for the backup and the status text. Close also uses it
    /// to go back.
    /// </summary>
    private readonly MainViewModel main;

    /// <summary>
    /// IsLedger and IsCommodity act as a pair: turning one on turns the other off in the change
    /// handlers below. Each change also starts a kind switch.
    /// </summary>
    [ObservableProperty] private bool isLedger = true;

    [ObservableProperty] private bool isCommodity;

    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Generation counters, one per side, bumped at the start of every ShowAsync. Say A is picked
    /// (load 1) and then B (load 2) before A's entries arrive: A's reply sees 1 against 2 and is
    /// dropped, so B's rows are not mixed with A's.
    /// </summary>
    private int sourceLoad;
    private int targetLoad;

    [ObservableProperty] private MergeMaster? source;
    [ObservableProperty] private MergeMaster? target;

    [ObservableProperty] private string sourceHeading = "Merge from - pick a master above";

    [ObservableProperty] private string targetHeading = "Merge into - pick a master above";

    [ObservableProperty] private string sourceTotal = "";

    [ObservableProperty] private string targetTotal = "";

    [ObservableProperty] private string note = "";

    public MergeMasterViewModel(MainViewModel main) => this.main = main;

    public string Title => "Merge Ledger / Commodity";

    public ObservableCollection<MergeMaster> Masters { get; } = new();

    public ObservableCollection<MergeEntry> SourceRows { get; } = new();

    public ObservableCollection<MergeEntry> TargetRows { get; } = new();

    /// <summary>
    /// These are computed from IsCommodity, so they have no change notification of their own.
    /// SwitchKindAsync raises it for them.
    /// </summary>
    public string LeftAmountHeader => IsCommodity ? "Units" : "Debit";
    public string RightAmountHeader => IsCommodity ? "Qty" : "Credit";

    private MergeKind Kind => IsCommodity ? MergeKind.Commodity : MergeKind.Ledger;

    private string What => IsCommodity ? "commodity" : "ledger";

    public async Task InitializeAsync() => await LoadMastersAsync();

    partial void OnIsLedgerChanged(bool value)
    {
        if (value)
            IsCommodity = false;
        // The task is not awaited. LoadMastersAsync catches its own exceptions and shows them in a
        // message box.
        _ = SwitchKindAsync();
    }

    partial void OnIsCommodityChanged(bool value)
    {
        if (value)
            IsLedger = false;
        _ = SwitchKindAsync();
    }

    partial void OnSourceChanged(MergeMaster? value) => _ = ShowAsync(value, true);

    partial void OnTargetChanged(MergeMaster? value) => _ = ShowAsync(value, false);

    // Changing kind starts it all over again - a ledger picked while looking at the commodity
    // list would not be in it.
    private async Task SwitchKindAsync()
    {
        OnPropertyChanged(nameof(LeftAmountHeader));
        OnPropertyChanged(nameof(RightAmountHeader));
        // Setting each pick to null fires its change handler, which empties that side's rows and
        // resets its heading through ShowAsync(null, ...).
        Source = null;
        Target = null;
        await LoadMastersAsync();
    }

    private async Task LoadMastersAsync()
    {
        try
        {
            var list = Kind == MergeKind.Commodity
                ? await AppServices.Merge.GetCommoditiesAsync()
                : await AppServices.Merge.GetLedgersAsync();

            // The list is replaced only after the fetch succeeds. On an error the previous masters
            // stay in the list.
            Masters.Clear();
            foreach (var m in list)
                Masters.Add(m);

            Note = $"{Masters.Count} {What}(s) in this book.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ShowAsync(MergeMaster? master, bool isSource)
    {
        var rows = isSource ? SourceRows : TargetRows;
        // The rows are cleared before the fetch, so the panel stays empty while the new entries
        // load.
        rows.Clear();
        var load = isSource ? ++sourceLoad : ++targetLoad;

        if (master == null)
        {
            if (isSource)
            {
                SourceHeading = "Merge from - pick a " + What + " above";
                SourceTotal = "";
            }
            else
            {
                TargetHeading = "Merge into - pick a " + What + " above";
                TargetTotal = "";
            }
            Describe();
            return;
        }

        try
        {
            var entries = Kind == MergeKind.Commodity
                ? await AppServices.Merge.GetCommodityEntriesAsync(master.Id)
                : await AppServices.Merge.GetLedgerEntriesAsync(master.Id);

            // Another pick on this side has started a newer load, so these entries are stale and
            // are discarded without touching the headings or the note.
            if (load != (isSource ? sourceLoad : targetLoad))
                return;

            foreach (var e in entries)
                rows.Add(e);

            // Picks singular or plural: 1 gives "1 entry", and 0 or 3 give "0 entries" or "3
            // entries".
            var heading = $"{master.Name}  -  {entries.Count} entr{(entries.Count == 1 ? "y" : "ies")}";
            if (isSource)
            {
                SourceHeading = heading + "   (moves across, then this name goes)";
                SourceTotal = Total(entries);
            }
            else
            {
                TargetHeading = heading + "   (kept)";
                TargetTotal = Total(entries);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Also runs after a failed fetch, so the note still matches the current picks.
        Describe();
    }

    /// <summary>
    /// Adds up the two amount columns, which arrive as text. With NumberStyles.Any and the current
    /// culture, grouping separators and currency signs are accepted. Text that does not parse adds
    /// nothing. Under a culture using comma grouping, "1,200.50" plus "99.5" gives Dr 1,300.00.
    /// </summary>
    private string Total(List<MergeEntry> entries)
    {
        if (entries.Count == 0)
            return "no entries";

        decimal a = 0;
        decimal b = 0;
        foreach (var e in entries)
        {
            if (decimal.TryParse(e.Amount1, System.Globalization.NumberStyles.Any, null, out var x)) a += x;
            if (decimal.TryParse(e.Amount2, System.Globalization.NumberStyles.Any, null, out var y)) b += y;
        }

        return IsCommodity
            ? $"Total   Units {a:0.##}   Qty {b:0.###}"
            : $"Total   Dr {a:N2}   Cr {b:N2}";
    }

    private void Describe()
    {
        // A merge needs both sides picked. The same rule is checked again in MergeAsync.
        if (Source == null || Target == null)
        {
            Note = $"Pick the {What} to merge FROM and the one to merge INTO.";
            return;
        }

        if (Source.Id == Target.Id)
        {
            Note = "Both sides are the same master - pick two different ones.";
            return;
        }

        // The count after the merge is the sum of the rows shown. For example, 4 source and 6
        // target entries means the target is left with 10.
        Note =
            $"\"{Source.Name}\" ({SourceRows.Count} entries) will be moved into \"{Target.Name}\" " +
            $"({TargetRows.Count} entries), leaving \"{Target.Name}\" with {SourceRows.Count + TargetRows.Count}. " +
            $"\"{Source.Name}\" will then be deleted.";
    }

    [RelayCommand]
    private async Task MergeAsync()
    {
        // Stops a second merge from starting while one is still running.
        if (IsBusy) return;

        if (Source == null || Target == null)
        {
            MessageBox.Show("Pick the " + What + " to merge from and the one to merge into.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (Source.Id == Target.Id)
        {
            MessageBox.Show("Both sides are the same master. Pick two different ones.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // No is the default button, and any answer other than Yes cancels before anything changes.
        if (MessageBox.Show(
                $"Move all {SourceRows.Count} entries of \"{Source.Name}\" onto \"{Target.Name}\" " +
                $"and then DELETE \"{Source.Name}\"?\n\n" +
                $"\"{Target.Name}\" will end up with {SourceRows.Count + TargetRows.Count} entries.\n\n" +
                "This cannot be undone. A backup is taken first.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        try
        {
            // Merging touches a lot of rows at once and deletes a name, so it gets a recovery
            // point whether or not the company is due one.
            var number = main.CurrentCompanyNumber;
            // With no current company number, no backup is attempted and the merge goes ahead.
            if (number != null)
            {
                var backup = await BackupRunner.NowAsync(number, "beforemerge");
                // Returning here still passes through finally, so IsBusy is reset.
                if (!backup.Took)
                {
                    if (MessageBox.Show(
                            "A backup could NOT be taken:\n\n" + backup.Message +
                            "\n\nMerge anyway?",
                            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                            MessageBoxResult.No) != MessageBoxResult.Yes)
                        return;
                }
            }

            // The ids are captured while both picks are still set, because the picks are cleared
            // further down.
            var sourceId = Source.Id;
            var targetId = Target.Id;

            // The returned result's Summary is used both for the status bar and for the final
            // message.
            var done = await AppServices.Merge.MergeAsync(Kind, sourceId, targetId);

            // Bank-import rules that pointed at the merged ledger are pointed at the kept one.
            var rules = Kind == MergeKind.Ledger
                ? BankImportStore.Repoint(sourceId, targetId)
                : 0;

            // The kept name is read before Target is cleared.
            var keptName = Target.Name;
            // Clearing the picks fires their change handlers, which empty both panels and reset
            // the note.
            Source = null;
            Target = null;

            // Reloading removes the merged-away source from the list.
            await LoadMastersAsync();
            main.StatusText = done.Summary;

            MessageBox.Show(
                done.Summary +
                "\n\nEverything now stands under \"" + keptName + "\"." +
                (rules > 0 ? $"\n\n{rules} bank-import rule(s) were pointed at it too." : ""),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // If the merge or the repointing throws, the picks are not cleared and the panels
            // still show the earlier entries.
            MessageBox.Show(ex.Message, "Merge failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => main.GoBack();
}
