using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Journal Book sheet: TWO columns side by side - DEBIT on the left, CREDIT on the right.
///
/// Reopening a day splits its saved lines into debit/credit: a line with a debit amount goes
/// to the DEBIT side, every other line to the CREDIT side.
///
/// Debit row order is preserved (loaded lines, then new rows at the end); all debit lines are
/// saved first, then all credit lines.
/// </summary>
public partial class JournalBookEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private HashSet<long> cashIds = new();
    private Dictionary<long, Account> allAccounts = new();
    private bool loading;
    private int loadGeneration;

    /// <summary>The saved day (JOURNAL_BOOK) now in view - null for an unsaved/blank day.</summary>
    private long? dayDocumentId;

    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<JournalBookRowVm> DebitRows { get; } = new();
    public ObservableCollection<JournalBookRowVm> CreditRows { get; } = new();

    [ObservableProperty] private DateTime docDate = AppServices.EntryDate;
    [ObservableProperty] private decimal totalDebit;
    [ObservableProperty] private decimal totalCredit;
    [ObservableProperty] private decimal difference;
    [ObservableProperty] private bool isBusy;

    /// <summary>"This blank sheet will REPLACE the saved day" marker - see SaveAsync.</summary>
    private DateOnly? blankedAfterSaveFor;

    /// <summary>
    /// This is true only while the date on screen is the day that was just saved and blanked.
    /// Changing the date or reloading clears it.
    /// </summary>
    public bool WouldReplaceSavedDay =>
        blankedAfterSaveFor is { } d && d == DateOnly.FromDateTime(DocDate);

    /// <summary>Both sheets blank - what Delete means then.</summary>
    public bool IsSheetEmpty =>
        DebitRows.All(r => r.IsEmpty) && CreditRows.All(r => r.IsEmpty);

    public JournalBookEntryViewModel(MainViewModel main) { this.main = main; }

    /// <summary>
    /// Ctrl+L in the account box: add an unknown party to Ledger Master, then drop it into the
    /// row's account box - create and continue.
    /// </summary>
    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var ledger = await LedgerEditor.CreateAsync();
        if (ledger == null) return;
        var acc = ledger.Account;
        if (acc != null && Accounts.All(a => a.Id != acc.Id)) Accounts.Add(acc);
        if (param is Controls.SearchDropdown dd)
            dd.SelectedItem = LedgerEditor.Match(dd.ItemsSource, ledger);
    }

    /// <summary>
    /// The balance box shows the current row's ledger balance as it stands BEFORE this voucher,
    /// and after it.
    /// </summary>
    public void SetCurrentRow(JournalBookRowVm? row)
    {
        currentRow = row;
        ShowCurrentBalance();
    }

    private void ShowCurrentBalance()
    {
        // The balance box is cleared unless the current row has a loaded balance and a saved
        // account.
        if (currentRow is { HasBalance: true } r && r.Account is { Id: > 0 } a)
        {
            CurrentBalanceParty = a.Name;
            CurrentBalanceText = currentRow.BalanceText;
            CurrentBalanceAfterText = currentRow.BalanceAfterText;
        }
        else CurrentBalanceText = CurrentBalanceAfterText = CurrentBalanceParty = "";
    }

    [ObservableProperty] private string currentBalanceParty = "";
    [ObservableProperty] private string currentBalanceText = "";
    [ObservableProperty] private string currentBalanceAfterText = "";

    [ObservableProperty] private string migratedNote = "";

    private JournalBookRowVm? currentRow;

    /// <summary>
    /// A sheet with both totals zero is not balanced, even though the difference is zero.
    /// </summary>
    public bool IsBalanced => TotalDebit > 0 && Difference == 0;
    public bool IsZeroDiff => Difference == 0;

    /// <summary>Load the day for DocDate.</summary>
    partial void OnDocDateChanged(DateTime value) => _ = LoadDayAsync();

    public event Action? Saved;

    public async Task InitializeAsync()
    {
        // A Journal voucher may not touch Cash, so cash accounts are left out of the account list.
        var cash = await AppServices.Masters.GetCashBankAccountsAsync();
        // Cash ids are kept so that Save can refuse cash accounts by id as well as by ledger kind.
        cashIds = cash.Where(LedgerKinds.IsCash).Select(a => a.Id).ToHashSet();
        foreach (var a in cash) allAccounts[a.Id] = a;
        foreach (var a in await AppServices.Masters.GetAccountsAsync())
        {
            allAccounts[a.Id] = a;
            if (!LedgerKinds.IsCash(a) && !cashIds.Contains(a.Id)) Accounts.Add(a);
        }

        // Handlers are attached before the first load, so the loaded rows set the totals.
        DebitRows.CollectionChanged += RowsChanged;
        CreditRows.CollectionChanged += RowsChanged;
        await LoadDayAsync();
    }

    private JournalBookRowVm NewRow()
    {
        var r = new JournalBookRowVm();
        r.PropertyChanged += RowChanged;
        return r;
    }

    private void RowsChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Recompute();
        // Adding or removing rows changes each ledger's net posting, so the After figures are
        // redone everywhere, except during a load.
        if (!loading) RefreshAfterFigures();
    }

    private void RowChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (s is JournalBookRowVm r && !loading)
        {
            // A new account needs its Before balance read again. An amount change only moves the
            // After figures.
            if (e.PropertyName == nameof(JournalBookRowVm.Account))
                _ = RefreshRowBalanceAsync(r);
            else if (e.PropertyName == nameof(JournalBookRowVm.Amount))
                RefreshAfterFigures();   // After-figures follow the typed debit/credit at once
        }
        // The totals are recomputed on every row property change, even while loading.
        Recompute();
    }

    /// <summary>A ledger's balance BEFORE this day's entries = balance of all dates up to this day.</summary>
    private async Task RefreshRowBalanceAsync(JournalBookRowVm row)
    {
        // The figure clears first, so a blank row never shows a stale balance.
        row.HasBalance = false;
        // Before the balance is read, the figures are cleared.
        row.BalanceText = row.BalanceAfterText = "";
        if (AppServices.EntryBalances && row.Account is { Id: > 0 } a)
        {
            try
            {
                // Exclude this day's own saved lines - so the balance is as it stands BEFORE
                // today's entry, and the After column can move forward from it.
                var balance = await AppServices.Masters.GetBalanceOnDateAsync(
                    a.Id, DateOnly.FromDateTime(DocDate), dayDocumentId);
                row.BalanceBefore = balance;
                row.HasBalance = true;
                row.BalanceText = LedgerBalance.Text(balance);
            }
            catch { row.HasBalance = false; row.BalanceText = ""; }
        }
        RefreshAfterFigures();
    }

    /// <summary>
    /// After = Before + this date's posting to that ledger, with the posting taken from the sheet's
    /// two columns at once: debits add, credits subtract. So typing the same ledger in DEBIT raises
    /// its balance, and typing it in CREDIT lowers it. The row's own amount counts from the typed
    /// figure, not the saved one, so the After column keeps up with every keystroke.
    /// </summary>
    private void RefreshAfterFigures()
    {
        foreach (var row in DebitRows.Concat(CreditRows))
        {
            if (row is not { HasBalance: true, Account: { Id: > 0 } acc })
            { row.BalanceAfterText = ""; continue; }
            // Net posting to this ledger across both columns, rounded to two places. Example:
            // debit 500 and credit 200 to the same ledger with Before 1,000 gives net 300 and
            // After 1,300.
            decimal net = MoneyMath.Round2(
                  DebitRows.Where(r => r.Account?.Id == acc.Id).Sum(r => r.Amount)
                - CreditRows.Where(r => r.Account?.Id == acc.Id).Sum(r => r.Amount));
            // A zero net leaves After blank, so equal debit and credit amounts to one ledger show
            // no After figure even though the balance is known.
            row.BalanceAfterText = net == 0 ? "" : LedgerBalance.Text(MoneyMath.Round2(row.BalanceBefore + net));
        }
        ShowCurrentBalance();
    }

    /// <summary>F12 on an account box - the ledger's balance snapshot around this day.</summary>
    public Task ShowLedgerSnapshotAsync(JournalBookRowVm row)
    {
        if (row?.Account is not { Id: > 0 } a) return Task.CompletedTask;
        return LedgerSnapshotPrompt.ShowAsync(main, a.Id, a.Name, DocDate, dayDocumentId);
    }

    /// <summary>All rows' balance-before, re-read in one pass.</summary>
    private async Task RefreshAllRowBalancesAsync()
    {
        if (!AppServices.EntryBalances) return;
        var rows = DebitRows.Concat(CreditRows).Where(r => r.Account is { Id: > 0 }).ToList();
        var ids = rows.Select(r => r.Account!.Id).Distinct().ToList();
        if (ids.Count == 0) return;
        try
        {
            var balances = await AppServices.Masters.GetAccountBalancesAsync(
                ids, DateOnly.FromDateTime(DocDate).AddDays(-1), dayDocumentId);
            foreach (var r in rows)
            {
                // An account missing from the result counts as a zero balance.
                r.BalanceBefore = balances.GetValueOrDefault(r.Account!.Id);
                r.HasBalance = true;
                r.BalanceText = LedgerBalance.Text(r.BalanceBefore);
            }
            RefreshAfterFigures();
        }
        catch { /* balance is a hint, never blocks the day */ }
    }

    public Task ReloadDayAsync() => LoadDayAsync();

    /// <summary>Load the journal lines of the selected date (empty sheet if none).</summary>
    private async Task LoadDayAsync()
    {
        // A load that starts while one is running supersedes it: the older load discards its
        // result, so the sheet is never filled twice at once.
        var gen = ++loadGeneration;
        loading = true;
        // Any load, whether a new date, a reload or a "No" in the replace warning, clears the
        // replace marker, because the screen now shows what is saved.
        blankedAfterSaveFor = null;
        try
        {
            SetCurrentRow(null);
            DebitRows.Clear();
            CreditRows.Clear();
            var date = DateOnly.FromDateTime(DocDate);
            var doc = await AppServices.Documents.GetJournalBookForDateAsync(date);
            if (gen != loadGeneration) return;
            dayDocumentId = doc?.Id;
            var narr = doc?.Narration;
            // The note is shown only when the day's narration contains "(migrated)", in any case.
            MigratedNote = narr != null && narr.Contains("(migrated)", StringComparison.OrdinalIgnoreCase)
                ? "Migrated from Mandi Tally 9.0" : "";
            if (doc != null)
                foreach (var jl in doc.JournalLines.OrderBy(l => l.LineNo))
                {
                    var row = NewRow();
                    // An account that is not in Accounts, such as a cash account, is taken from the
                    // full account list, so the line is kept and Save still checks it.
                    row.Account = Accounts.FirstOrDefault(a => a.Id == jl.AccountId)
                                  ?? allAccounts.GetValueOrDefault(jl.AccountId);
                    row.Remark = jl.Remark;
                    row.Source = jl.Source;
                    // A line with a debit above zero goes to the debit side. Anything else,
                    // including a line with both amounts zero, goes to the credit side with its
                    // Credit as the amount.
                    if (jl.Debit > 0) { row.Amount = jl.Debit; DebitRows.Add(row); }
                    else { row.Amount = jl.Credit; CreditRows.Add(row); }
                }
            AddTrailingBlankRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Journal Book", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { if (gen == loadGeneration) { loading = false; Recompute(); } }
        if (gen != loadGeneration) return;
        // Balances are read in one batch after the rows are in place, not once for each row as
        // Account is set during the load.
        await RefreshAllRowBalancesAsync();
    }

    /// <summary>One blank line at the end of EACH side - just type and it lands in the right column.</summary>
    private void AddTrailingBlankRows()
    {
        DebitRows.Add(NewRow());
        CreditRows.Add(NewRow());
    }

    private void BlankSheet()
    {
        SetCurrentRow(null);
        DebitRows.Clear();
        CreditRows.Clear();
        AddTrailingBlankRows();
    }

    /// <summary>Totals of the two columns and their difference.</summary>
    private void Recompute()
    {
        TotalDebit  = MoneyMath.Round2(DebitRows.Sum(r => r.Amount));
        TotalCredit = MoneyMath.Round2(CreditRows.Sum(r => r.Amount));
        Difference  = MoneyMath.Round2(TotalDebit - TotalCredit);
        OnPropertyChanged(nameof(IsBalanced));
        OnPropertyChanged(nameof(IsZeroDiff));
    }

    /// <summary>A new debit row.</summary>
    [RelayCommand]
    public void AddDebitRow() => DebitRows.Add(NewRow());

    /// <summary>A new credit row.</summary>
    [RelayCommand]
    public void AddCreditRow() => CreditRows.Add(NewRow());

    /// <summary>Delete a row - one row per side always remains.</summary>
    public void DeleteRow(JournalBookRowVm? row)
    {
        if (row == null) return;
        // A row is removed only when its side keeps at least one row. A request to delete the last
        // row on a side is ignored.
        if (DebitRows.Contains(row) && DebitRows.Count > 1) { DebitRows.Remove(row); return; }
        if (CreditRows.Contains(row) && CreditRows.Count > 1) CreditRows.Remove(row);
    }

    /// <summary>
    /// Blank rows, rows without an account and rows with an amount of zero or less are not saved.
    /// </summary>
    private static IEnumerable<JournalBookRowVm> Filled(IEnumerable<JournalBookRowVm> rows) =>
        rows.Where(r => !r.IsEmpty && r.Account != null && r.Amount > 0);

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy) return;
        var debitRows  = Filled(DebitRows).ToList();
        var creditRows = Filled(CreditRows).ToList();
        // The save stops only when both sides are empty. One side alone with a nonzero total is
        // caught by the equal-totals check below.
        if (debitRows.Count == 0 && creditRows.Count == 0)
        { MessageBox.Show("Enter at least one debit and one credit line.", "Journal Book",
                          MessageBoxButton.OK, MessageBoxImage.Information); return; }

        // Cash accounts are refused here; bank accounts stay allowed.
        if (debitRows.Concat(creditRows).Any(r => LedgerKinds.IsCash(r.Account!) || cashIds.Contains(r.Account!.Id)))
        { MessageBox.Show("Cash accounts are not allowed in the Journal Book - use the Cash Book for those, so the day's cash balance stays right.\n\nBank accounts can be used here.",
                          "Journal Book", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        decimal dr = MoneyMath.Round2(debitRows.Sum(r => r.Amount));
        decimal cr = MoneyMath.Round2(creditRows.Sum(r => r.Amount));
        // The totals are compared after rounding to two places, the same way Recompute shows them.
        if (dr != cr)
        { MessageBox.Show(
            $"Debit and Credit totals must be equal.\n\nDebit: {dr:N2}\nCredit: {cr:N2}\nDifference: {dr - cr:N2}",
            "Journal Book does not balance", MessageBoxButton.OK, MessageBoxImage.Warning);
          return; }

        // SaveJournalBookAsync REPLACES the whole day - so a sheet that was just saved, then
        // blanked, will be thrown away by this save. Never silent.
        if (WouldReplaceSavedDay)
        {
            var ans = MessageBox.Show(
                $"{DocDate:dd/MM/yyyy} already has a Journal Book entry, which was just saved and is no " +
                $"longer on screen.\n\nSaving now REPLACES that whole day with what is on screen - it is not added to it.\n\nYes = replace the day.   No = bring the saved entry back so you can add to it.",
                "Journal Book - this day is already saved",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer but Yes reloads the saved day, so nothing on the blank sheet is kept.
            if (ans != MessageBoxResult.Yes) { await LoadDayAsync(); return; }
        }

        // Debit rows first, then credit.
        var lines = debitRows.Select(r => new JournalLineDto
        {
            AccountId = r.Account!.Id, Debit = r.Amount, Remark = r.Remark, Source = r.Source,
        }).Concat(creditRows.Select(r => new JournalLineDto
        {
            AccountId = r.Account!.Id, Credit = r.Amount, Remark = r.Remark, Source = r.Source,
        })).ToList();

        IsBusy = true;
        try
        {
            await AppServices.Documents.SaveJournalBookAsync(new DocumentInput
            {
                DocTypeCode  = "JOURNAL_BOOK",
                DocDate      = DateOnly.FromDateTime(DocDate),
                JournalLines = lines,
            });
            main.StatusText = $"Journal Book saved for {DocDate:dd/MM/yyyy} - Dr = Cr = {dr:N2}.";
            MessageBox.Show($"Journal Book saved for {DocDate:dd/MM/yyyy}.  (Dr = Cr = {dr:N2})",
                            "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            // The sheet is blanked; saving it again for this same day earns the replace warning above.
            blankedAfterSaveFor = DateOnly.FromDateTime(DocDate);
            BlankSheet();
            Saved?.Invoke();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteDayAsync()
    {
        if (IsBusy) return;
        if (MessageBox.Show($"Delete ALL Journal Book entries for {DocDate:dd/MM/yyyy}? This cannot be undone.",
                "Delete day", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            await AppServices.Documents.DeleteJournalBookForDateAsync(DateOnly.FromDateTime(DocDate));
            // The sheet is reloaded from storage, so it shows whatever the delete left.
            await LoadDayAsync();
            main.StatusText = $"Journal Book cleared for {DocDate:dd/MM/yyyy}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ChangeDateAsync()
    {
        if (IsBusy) return;
        var from = DateOnly.FromDateTime(DocDate);
        var dlg = new DateInputDialog("Change Journal Book Date",
            $"Move all entries from {DocDate:dd/MM/yyyy} to:", DocDate) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true || dlg.SelectedDate is not { } picked) return;
        var to = DateOnly.FromDateTime(picked);
        // Picking the same date does nothing.
        if (to == from) return;
        IsBusy = true;
        try
        {
            await AppServices.Documents.ChangeJournalBookDateAsync(from, to);
            // Setting DocDate starts LoadDayAsync for the new date. That call is not awaited here.
            DocDate = picked;   // triggers reload of the new date
            main.StatusText = $"Journal Book moved from {from:dd/MM/yyyy} to {to:dd/MM/yyyy}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Change date failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Close() => main.CloseEntry();
}
