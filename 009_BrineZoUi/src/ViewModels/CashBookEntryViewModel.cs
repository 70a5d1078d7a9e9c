using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>Cash Book entry: receipts and payments for the day against the chosen
/// cash/bank account. Saving replaces the whole day.</summary>
public partial class CashBookEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private bool loading;
    private bool reloadPending;
    private long? dayDocumentId;
    private DateOnly? blankedAfterSaveFor;
    private string? otherAccountDay;    // the cash/bank account this date's saved entry is on, when not the chosen one

    /// <summary>True when the date just saved has been cleared, so the screen
    /// no longer shows that day's entries. Saving now would erase them.</summary>
    public bool WouldReplaceSavedDay =>
        blankedAfterSaveFor == DateOnly.FromDateTime(DocDate);

    /// <summary>True when there is nothing typed - only the two blank prompt rows.</summary>
    public bool IsSheetEmpty =>
        ReceiptRows.All(r => r.IsEmpty) && PaymentRows.All(r => r.IsEmpty);

    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<Account> CashAccounts { get; } = new();

    [ObservableProperty] private DateTime docDate = AppServices.EntryDate;
    [ObservableProperty] private Account? selectedCashAccount;
    [ObservableProperty] private decimal openingBalance;
    [ObservableProperty] private decimal totalReceipts;
    [ObservableProperty] private decimal totalPayments;
    [ObservableProperty] private decimal closingBalance;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string currentBalanceParty = "";
    [ObservableProperty] private string currentBalanceText = "";
    [ObservableProperty] private string currentBalanceAfterText = "";
    private CashBookRowVm? currentRow;
    [ObservableProperty] private string migratedNote = "";

    public ObservableCollection<CashBookRowVm> ReceiptRows { get; } = new();
    public ObservableCollection<CashBookRowVm> PaymentRows { get; } = new();

    public CashBookEntryViewModel(MainViewModel main) => this.main = main;

    /// <summary>Opens the Ledger dialog so a party not in the system can be made
    /// right here, then returns to this entry with it selected.</summary>
    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var created = await LedgerEditor.CreateAsync();
        if (created is null) return;
        var acc = created.Account;
        // A newly created account is added to the list once, so a second lookup finds it rather
        // than a duplicate.
        if (acc is not null && Accounts.All(a => a.Id != acc.Id)) Accounts.Add(acc);
        if (param is Controls.SearchDropdown dd)
            dd.SelectedItem = LedgerEditor.Match(dd.ItemsSource, created);
    }

    /// <summary>Called by the view as the operator lands on each row.</summary>
    public void SetCurrentRow(CashBookRowVm? row)
    {
        currentRow = row;
        ShowCurrentBalance();
    }

    // The balance is dropped in on the spot, as we move to the party; and
    // cleared when the row has no balance, so it does not hang around after
    // the place we were looking at is gone.
    private void ShowCurrentBalance()
    {
        // Only a real account (Id above zero) with a fetched balance is shown; anything else
        // blanks all three fields.
        if (currentRow is { HasBalance: true, Account: { Id: > 0 } a })
        {
            CurrentBalanceParty = a.Name;
            CurrentBalanceText = currentRow.BalanceText;
            // What the party's balance will be once this entry is in; the bare
            // "as on" figure is still there as the context.
            CurrentBalanceAfterText = currentRow.BalanceAfterText;
        }
        else CurrentBalanceText = CurrentBalanceAfterText = CurrentBalanceParty = "";
    }

    // A new date or cash account brings that day's sheet up.
    partial void OnDocDateChanged(DateTime value) => _ = LoadDayAsync();

    partial void OnSelectedCashAccountChanged(Account? value) => _ = LoadDayAsync();

    public async Task InitializeAsync()
    {
        foreach (var a in await AppServices.Masters.GetAccountsAsync()) Accounts.Add(a);
        foreach (var a in await AppServices.Masters.GetCashBankAccountsAsync()) CashAccounts.Add(a);
        // Handlers are attached after the lists are filled and before the first load, so the
        // initial rows are tracked.
        ReceiptRows.CollectionChanged += RowsChanged;
        PaymentRows.CollectionChanged += RowsChanged;

        // Prefers the account of kind CASH, else the first cash/bank account. Setting it fires a
        // load, and the explicit load below is then skipped by the loading guard if it is still
        // running.
        SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Kind == "CASH") ?? CashAccounts.FirstOrDefault();
        await LoadDayAsync();
    }

    private CashBookRowVm NewRow()
    {
        var row = new CashBookRowVm();
        row.PropertyChanged += RowChanged;
        return row;
    }

    private void RowsChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Recompute();
        // Row additions and removals can change the net movement for an account, so the after
        // figures are redone too.
        if (!loading) RefreshAfterFigures();
    }

    private void RowChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (s is CashBookRowVm row && !loading)
        {
            // A newly picked account brings its balance up to date; a changed
            // amount only moves the figure after it.
            if (e.PropertyName == nameof(CashBookRowVm.Account)) _ = RefreshRowBalanceAsync(row);
            else if (e.PropertyName == nameof(CashBookRowVm.Amount)) RefreshAfterFigures();
        }
        // Totals are recomputed on every row property change, even while loading, so figures stay
        // in step as rows are filled.
        Recompute();
    }

    private async Task RefreshRowBalanceAsync(CashBookRowVm row)
    {
        // Cleared first so a stale figure from the previously picked account never shows while the
        // fetch is pending or after it fails.
        row.HasBalance = false;
        row.BalanceText = row.BalanceAfterText = "";
        if (AppServices.EntryBalances && row.Account is { Id: > 0 } acc)
        {
            try
            {
                // Passing dayDocumentId leaves this day's saved entry out of the balance, so the
                // sheet's own lines are not counted twice.
                var balance = await AppServices.Masters.GetBalanceOnDateAsync(
                    acc.Id, DateOnly.FromDateTime(DocDate), dayDocumentId);
                row.BalanceBefore = balance;
                row.HasBalance = true;
                row.BalanceText = LedgerBalance.Text(balance);
            }
            catch { row.HasBalance = false; row.BalanceText = ""; }
        }
        RefreshAfterFigures();
    }

    /// <summary>The balance each row would leave the account on: the party's
    /// balance before the day, moved by this sheet's payments less its receipts
    /// for that account. Left blank when the sheet does not move it.</summary>
    private void RefreshAfterFigures()
    {
        foreach (var row in ReceiptRows.Concat(PaymentRows))
        {
            if (!row.HasBalance || row.Account is not { Id: > 0 } acc)
            { row.BalanceAfterText = ""; continue; }
            // Net movement of this account across the whole sheet, not just this row. Before
            // 1,000.00, payments 300.00 and receipts 100.00 to it give 200.00, shown as 1,200.00.
            var moved = MoneyMath.Round2(
                PaymentRows.Where(r => r.Account?.Id == acc.Id).Sum(r => r.Amount)
                - ReceiptRows.Where(r => r.Account?.Id == acc.Id).Sum(r => r.Amount));
            // A zero net movement leaves the after figure blank, even when receipts and payments
            // for the account cancel out.
            row.BalanceAfterText = moved == 0
                ? "" : LedgerBalance.Text(MoneyMath.Round2(row.BalanceBefore + moved));
        }
        ShowCurrentBalance();
    }

    // Shows the account's transactions up to this date in a pop-out beside
    // the sheet being typed into.
    public Task ShowLedgerSnapshotAsync(CashBookRowVm? row)
    {
        if (row?.Account is not { Id: > 0 } acc) return Task.CompletedTask;
        return LedgerSnapshotPrompt.ShowAsync(
            main, acc.Id, acc.Name, DocDate, dayDocumentId);
    }

    // The account balances of a whole day's sheet, fetched in one call once
    // the day's entries are loaded.
    private async Task RefreshAllRowBalancesAsync()
    {
        if (!AppServices.EntryBalances) return;
        var rows = ReceiptRows.Concat(PaymentRows)
            .Where(r => r.Account is { Id: > 0 }).ToList();
        var ids = rows.Select(r => r.Account!.Id).Distinct().ToList();
        if (ids.Count == 0) return;
        try
        {
            var balances = await AppServices.Masters.GetAccountBalancesAsync(
                ids, DateOnly.FromDateTime(DocDate).AddDays(-1), dayDocumentId);
            foreach (var row in rows)
            {
                // An account missing from the result is taken as a zero balance.
                row.BalanceBefore = balances.GetValueOrDefault(row.Account!.Id);
                row.HasBalance = true;
                row.BalanceText = LedgerBalance.Text(row.BalanceBefore);
            }
            RefreshAfterFigures();
        }
        catch { /* cosmetic - the per-row path still sets figures on edit */ }
    }

    public Task ReloadDayAsync() => LoadDayAsync();

    /// <summary>The day's cash figures, its saved lines and its two blank rows.</summary>
    private async Task LoadDayAsync()
    {
        // The loading guard stops the row and collection handlers, and a nested reload from a
        // property change, from firing while the sheet is rebuilt.
        if (SelectedCashAccount is null) return;
        if (loading) { reloadPending = true; return; }
        loading = true;
        reloadPending = false;
        var requested = (DocDate, SelectedCashAccount);
        // Any reload, including the one after a declined replace, ends the replace warning,
        // because the saved lines are back on screen.
        blankedAfterSaveFor = null;
        try
        {
            SetCurrentRow(null);
            ReceiptRows.Clear(); PaymentRows.Clear();

            // Opening is the account's balance at the START of the day - every
            // earlier day rolls in.
            var date = DateOnly.FromDateTime(DocDate);
            OpeningBalance = await AppServices.Masters.GetAccountBalanceBeforeAsync(
                SelectedCashAccount.Id, date);

            var existing = await AppServices.Documents.GetCashBookForDateAsync(date);
            // The day's document is only treated as this account's when its cash account matches;
            // otherwise the sheet opens empty and balances are not adjusted for it.
            dayDocumentId = existing?.CashAccountId == SelectedCashAccount.Id ? existing.Id : null;
            // A date holds one Cash Book entry, so saving this sheet would replace one kept on
            // another account.
            otherAccountDay = existing is { Status: DocumentStatus.Posted } && dayDocumentId is null
                ? CashAccounts.FirstOrDefault(a => a.Id == existing.CashAccountId)?.Name ?? "another account" : null;
            MigratedNote = dayDocumentId is not null &&
                           (existing?.Narration?.Contains("(migrated)", StringComparison.OrdinalIgnoreCase) ?? false)
                ? "Migrated from Mandi Tally 9.0" : "";

            if (existing is not null && existing.CashAccountId == SelectedCashAccount.Id)
            {
                // Restore lines in the order recorded, so editing the day shows
                // it back as it was keyed.
                foreach (var jl in existing.JournalLines.Where(l => l.AccountId != existing.CashAccountId).OrderBy(l => l.LineNo))
                {
                    var row = NewRow();
                    row.Account = Accounts.FirstOrDefault(a => a.Id == jl.AccountId);
                    row.Remark = jl.Remark;
                    row.Source = jl.Source;
                    // A credit line against the party is a receipt into cash and a debit line a
                    // payment, mirroring how Collect marks IsPayment.
                    if (jl.Credit > 0) { row.Amount = jl.Credit; ReceiptRows.Add(row); }
                    else { row.Amount = jl.Debit; PaymentRows.Add(row); }
                }
            }
            AddTrailingBlankRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cash Book", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { loading = false; Recompute(); }
        // A date or account picked while this load was running brings its own day up.
        if (reloadPending && requested != (DocDate, SelectedCashAccount)) { await LoadDayAsync(); return; }
        // Runs after the finally so loading is already false; the balance figures it sets then
        // flow through the normal change handlers.
        await RefreshAllRowBalancesAsync();
    }

    /// <summary>The prompt rows at the foot of each column - one fresh blank
    /// pair for the next entry. Left blank if never used, so no empty line is
    /// saved.</summary>
    private void AddTrailingBlankRows()
    {
        // One blank row is added to each side after every load or save, so there is always a place
        // to type the next line.
        ReceiptRows.Add(NewRow());
        PaymentRows.Add(NewRow());
    }

    /// <summary>Back to just the two prompt rows - what a save leaves the
    /// sheet at.</summary>
    private void BlankSheet()
    {
        SetCurrentRow(null);
        ReceiptRows.Clear();
        PaymentRows.Clear();
        AddTrailingBlankRows();
    }

    private void Recompute()
    {
        TotalReceipts = MoneyMath.Round2(ReceiptRows.Sum(r => r.Amount));
        TotalPayments = MoneyMath.Round2(PaymentRows.Sum(r => r.Amount));
        // Opening is fetched per account and date; the closing figure is not rounded again since
        // its parts already are.
        ClosingBalance = OpeningBalance + TotalReceipts - TotalPayments;
    }

    [RelayCommand]
    public void AddReceiptRow() => ReceiptRows.Add(NewRow());

    [RelayCommand]
    public void AddPaymentRow() => PaymentRows.Add(NewRow());

    public void DeleteRow(CashBookRowVm row)
    {
        // A row in neither list, or the last row of its side, is left alone.
        if (row is null) return;
        // Keep at least one row on each side so the entry sheet always has a prompt.
        if (ReceiptRows.Contains(row) && ReceiptRows.Count > 1) ReceiptRows.Remove(row);
        else if (PaymentRows.Contains(row) && PaymentRows.Count > 1) PaymentRows.Remove(row);
    }

    /// <summary>
    /// Blank prompt rows, rows without an account and zero or negative amounts are all dropped, so
    /// a sheet of only those counts as no lines.
    /// </summary>
    private static IEnumerable<VoucherLineDto> Collect(IEnumerable<CashBookRowVm> rows, bool isPayment)
        => rows.Where(r => !r.IsEmpty && r.Account is not null && r.Amount > 0)
               .Select(r => new VoucherLineDto
               {
                   AccountId = r.Account!.Id,
                   Amount = r.Amount,
                   Remark = r.Remark,
                   IsPayment = isPayment,
                   Source = r.Source
               });

    /// <summary>Raised after a successful save so the owner can hide the sheet
    /// back away.</summary>
    public event Action? Saved;

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy || SelectedCashAccount is null) return;
        // Receipts and payments are sent together; IsPayment is the only thing telling a payment
        // line from a receipt.
        var lines = Collect(ReceiptRows, false).Concat(Collect(PaymentRows, true)).ToList();
        if (lines.Count == 0)
        {
            MessageBox.Show("Enter at least one receipt or payment line.", "Cash Book",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // SaveCashBookAsync replaces the day's WHOLE entry - it does not merge.
        // After a save the sheet is blanked, so saving again would erase what was
        // just saved and write this screen in its place, with no undo.
        if (WouldReplaceSavedDay)
        {
            var replace = MessageBox.Show(
                $"{DocDate:dd/MM/yyyy} already has a Cash Book entry, which was just saved and is no " +
                "longer on screen.\n\nSaving now REPLACES that whole day with what is on screen - it is not added to it.\n\n" +
                "Yes = replace the day.   No = bring the saved entry back so you can add to it.",
                "Cash Book - this day is already saved",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Declining reloads the saved lines so they can be added to; the typed lines on screen
            // are discarded.
            if (replace != MessageBoxResult.Yes) { await LoadDayAsync(); return; }
        }
        if (otherAccountDay is not null)
        {
            MessageBox.Show($"{DocDate:dd/MM/yyyy} already has a Cash Book entry on {otherAccountDay}, and a day holds " +
                "one Cash Book entry - saving here would replace it.\n\n" +
                $"Pick {otherAccountDay} to add to that day, or enter these as Receipt / Payment vouchers.",
                "Cash Book", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        IsBusy = true;
        try
        {
            await AppServices.Documents.SaveCashBookAsync(new DocumentInput
            {
                DocTypeCode = "CASH_BOOK",
                DocDate = DateOnly.FromDateTime(DocDate),
                CashAccountId = SelectedCashAccount.Id,
                VoucherLines = lines
            });
            main.StatusText = $"Cash Book saved for {DocDate:dd/MM/yyyy} - closing {ClosingBalance:N2}.";
            MessageBox.Show($"Cash Book saved for {DocDate:dd/MM/yyyy}.  (Closing {ClosingBalance:N2})",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);

            // A saved day's screen is left empty rather than full of it: the
            // entry is on the ledger now, so what is on the screen is no longer
            // the working sheet.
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
        if (MessageBox.Show($"Delete ALL Cash Book entries for {DocDate:dd/MM/yyyy}? This cannot be undone.",
                "Delete day", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            // The delete is by date only, not by the selected cash account.
            await AppServices.Documents.DeleteCashBookForDateAsync(DateOnly.FromDateTime(DocDate));
            // Reloading after the delete leaves just the blank prompt rows and the opening balance
            // for the date.
            await LoadDayAsync();
            main.StatusText = $"Cash Book cleared for {DocDate:dd/MM/yyyy}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    /// <summary>Moves the whole day's entry to another date.</summary>
    [RelayCommand]
    private async Task ChangeDateAsync()
    {
        if (IsBusy) return;
        var from = DateOnly.FromDateTime(DocDate);
        var dlg = new Views.DateInputDialog("Change Cash Book Date",
            $"Move all entries from {DocDate:dd/MM/yyyy} to:", DocDate) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true || dlg.SelectedDate is not { } picked) return;
        var to = DateOnly.FromDateTime(picked);
        // Moving to the same date is a no-op rather than a call that could clash with itself.
        if (to == from) return;
        IsBusy = true;
        try
        {
            await AppServices.Documents.ChangeCashBookDateAsync(from, to);
            // The reload from this setter runs unawaited; blankedAfterSaveFor is reset by it.
            DocDate = picked;   // the DocDate setter reloads the day at its new date
            main.StatusText = $"Cash Book moved from {from:dd/MM/yyyy} to {to:dd/MM/yyyy}.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Change date failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Close()
    {
        main.CloseEntry();
    }
}
