using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Domain.Engines;
using BrineZo.Ui.Controls;
using BrineZo.Ui.Views;
using BrineZo.Data;

namespace BrineZo.Ui.ViewModels;

/// <summary>Payment / Receipt / Contra entry — a bank/cash accounting voucher (no stock).</summary>
public partial class VoucherEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private long? documentId;
    /// <summary>True while a saved document is open for editing (not a new one or a copy).</summary>
    public bool IsEdit => documentId is not null;
    private readonly bool copyFrom;
    private bool loadingLines;          // while populating existing lines, skip notification hooks
    public DocTypeConfig Config { get; }

    [ObservableProperty] private System.DateTime docDate;
    [ObservableProperty] private Account? selectedCashAccount;
    [ObservableProperty] private string? narration;
    [ObservableProperty] private decimal total;
    [ObservableProperty] private bool isBusy;
    private VoucherLineVm? currentLine;

    /// <summary>The number of the voucher this one was copied from ("" when it is not a copy).</summary>
    public string CopiedFrom { get; private set; } = "";

    public ObservableCollection<Party> Parties { get; } = new();
    public ObservableCollection<Account> Accounts { get; } = new();          // non-cash masters
    public ObservableCollection<Account> CashAccounts { get; } = new();      // cash/bank accounts
    public ObservableCollection<VoucherLineVm> Lines { get; } = new();

    [ObservableProperty] private string docNoDisplay = "(auto)";
    [ObservableProperty] private string totalWords = "";

    public SeriesPicker Series { get; }

    public VoucherEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId, bool copyFrom = false)
    {
        this.main = main;
        this.documentId = documentId;
        this.copyFrom = copyFrom;
        Config = config;
        DocDate = AppServices.EntryDate;    // new entries default to the entry bar's date

        Lines.CollectionChanged += LinesChanged;
        Series = new SeriesPicker(config.Code);
        Series.Changed += () => _ = RefreshDocNoAsync();     // numbering line switched
    }

    /// <summary>A CLONE of the voucher just opened for edit: save it as a brand-new
    /// voucher under a fresh number. The original is untouched.</summary>
    private async Task BecomeCopyAsync()
    {
        // This must read DocNoDisplay before the peek below replaces it with the next free number.
        CopiedFrom = DocNoDisplay;                  // the voucher this was cloned from (shown in the banner)
        // documentId must be null before the balance refresh below, so the original voucher's
        // postings are no longer excluded.
        documentId = null;                          // Save now creates a NEW voucher, not an update
        // The series must be loaded before peeking, so the number shown belongs to the chosen
        // numbering line.
        await Series.LoadAsync();                   // so the NEXT copy is numbered right after this one
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { /* the number is assigned on save */ }
        OnPropertyChanged(nameof(IsEdit));          // the Save button reverts to "Save New"
        OnPropertyChanged(nameof(Title));           // the title no longer says "Editing"
        OnPropertyChanged(nameof(IsCopy));
        OnPropertyChanged(nameof(CopyBanner));
        // These balances were fetched while excluding the original voucher, so they must be
        // fetched again.
        await RefreshAllLineBalancesAsync();        // the copy saves under a NEW number — the original
                                                    // voucher's entries now count in the balances
    }

    /// <summary>The user switched the numbering line — show the number the NEXT save would take
    /// (the old one would be wrong on whatever line was picked).</summary>
    private async Task RefreshDocNoAsync()
    {
        // An edited voucher keeps its stored number whichever numbering line is picked.
        if (IsEdit) return;                     // an edited voucher keeps its own number
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { }
    }

    /// <summary>True for an unsaved copy of another voucher (drives the banner and keeps the SAVE
    /// button saying "Save New" even though the user opened an EXISTING voucher).</summary>
    public bool IsCopy => CopiedFrom != "";
    public string CopyBanner => IsCopy ? $"Copy of {CopiedFrom}" : "";

    public string Title => Config.Name + (IsEdit ? "  ·  Editing " + DocNoDisplay : "");

    // ---------------------------------------------------------------- labels

    /// <summary>A contra moves money between CASH/BANK accounts, so it gets its own
    /// labels and its lines offer only cash/bank accounts.</summary>
    public bool IsContra => Config.Code == "CONTRA";

    /// <summary>Label of the cash/bank account: From Account for a contra, Received Into
    /// for a receipt, Paid From otherwise.</summary>
    public string CashLabel => IsContra ? "From Account"
        : Config.Code == "RECEIPT" ? "Received Into" : "Paid From";
    public string CounterHeader => IsContra ? "To Account" : "Party / Account";
    public string LinesTitle => Config.Code == "RECEIPT" ? "Received From"
        : Config.Code == "PAYMENT" ? "Paid To" : "Transfer To";

    /// <summary>The accounts the ledger cell in the lines offers: cash and bank accounts
    /// for a contra, every other account otherwise.</summary>
    public ObservableCollection<Account> CounterOptions => IsContra ? CashAccounts : Accounts;

    private async Task RefreshCashBalanceAsync()
    {
        var a = SelectedCashAccount;
        // An Id of 0 or less is an account that has not been saved yet, so there is no balance to
        // look up.
        if (a == null || a.Id <= 0) { CashBalanceText = ""; return; }
        try
        {
            // Balance of the cash/bank account as of THIS date; the sign shows as Dr or Cr.
            var bal = await AppServices.Masters.GetBalanceOnDateAsync(a.Id,
                                                                System.DateOnly.FromDateTime(DocDate));
            // A negative balance shows as credit. For example, -2500.5 shows as "2,500.50 Cr", and
            // 0 shows as "0.00 Dr".
            CashBalanceText =
                $"Balance as on {DocDate:dd-MM-yyyy}:  {System.Math.Abs(bal):N2} {(bal < 0 ? "Cr" : "Dr")}";
        }
        catch { CashBalanceText = ""; }
    }

    [ObservableProperty] private string cashBalanceText = "";

    [ObservableProperty] private string currentBalanceParty = "";
    [ObservableProperty] private string currentBalanceText = "";
    [ObservableProperty] private string currentBalanceAfterText = "";

    partial void OnDocDateChanged(System.DateTime value)
    {
        _ = RefreshCashBalanceAsync();
        _ = RefreshAllLineBalancesAsync();
    }

    partial void OnSelectedCashAccountChanged(Account? value) => _ = RefreshCashBalanceAsync();

    // ---------------------------------------------------------------- start-up

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var p in await AppServices.Masters.GetPartiesAsync()) Parties.Add(p);
            foreach (var a in await AppServices.Masters.GetAccountsAsync()) Accounts.Add(a);
            foreach (var c in await AppServices.Masters.GetCashBankAccountsAsync()) CashAccounts.Add(c);
            // New entries default to the first cash or bank account; when loading an existing
            // voucher, this default is replaced by the saved one.
            SelectedCashAccount = CashAccounts.FirstOrDefault();

            if (documentId is { } id)
            {
                await LoadExistingAsync(id);
                // The copy is made only after the full load, so the lines and date come from the
                // original voucher.
                if (copyFrom) await BecomeCopyAsync();    // open as a CLONE — edits save as a NEW number
            }
            else
            {
                // Peeking before the series settles would show a number from the wrong numbering
                // line.
                await Series.LoadAsync();                                            // settled BEFORE peeking
                DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code);
                Lines.Add(NewLine());                // one empty row to start
            }
        }
        catch (System.Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
        Recompute();
    }

    private async Task LoadExistingAsync(long id)
    {
        // Populating these lines would do one balance lookup per row for NOTHING — the
        // balances are fetched in one batched query AFTER this.
        loadingLines = true;
        try
        {
            await LoadExistingCoreAsync(id);
        }
        finally
        {
            loadingLines = false;
        }
        await RefreshAllLineBalancesAsync();   // figures are wanted NOW, not on the next edit
    }

    private async Task LoadExistingCoreAsync(long id)
    {
        var doc = await AppServices.Documents.GetAsync(id);
        DocNoDisplay = doc.DocNo;
        DocDate      = doc.DocDate.ToDateTime(System.TimeOnly.MinValue);
        Narration    = doc.Narration;
        // If the saved cash account is no longer in the list, the default chosen earlier stays
        // selected.
        SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Id == doc.CashAccountId) ?? SelectedCashAccount;

        if (doc.JournalLines.Count > 0)
        {
            // Restore every line exactly as it was saved.
            foreach (var jl in doc.JournalLines.Where(l => l.AccountId != doc.CashAccountId).OrderBy(l => l.LineNo))
            {
                var line = NewLine();
                line.SelectedAccount = CounterOptions.FirstOrDefault(a => a.Id == jl.AccountId)
                    ?? Accounts.FirstOrDefault(a => a.Id == jl.AccountId);
                // Each saved line holds its amount on only one side, so whichever of Debit or
                // Credit is nonzero is taken.
                line.Amount = jl.Debit != 0m ? jl.Debit : jl.Credit;
                line.Remark = jl.Remark;
                Lines.Add(line);
            }
        }
        else
        {
            // Fallback (legacy): no journal lines were saved — show the other side as one
            // aggregate line.
            long? acctId = doc.Party?.AccountId ?? doc.PartyAccountId;
            var line = NewLine();
            line.SelectedAccount = CounterOptions.FirstOrDefault(a => a.Id == acctId)
                ?? Accounts.FirstOrDefault(a => a.Id == acctId);
            line.Amount = doc.GrandTotal;
            Lines.Add(line);
        }
        // The grid always needs at least one row to type into, even when nothing was restored.
        if (Lines.Count == 0) Lines.Add(NewLine());
    }

    private VoucherLineVm NewLine()
    {
        var vm = new VoucherLineVm();
        vm.PropertyChanged += LineChanged;
        return vm;
    }

    private void LinesChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Recompute();
        if (!loadingLines) RefreshAfterFigures();      // no balance work while the lines load
    }
    private void LineChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (s is VoucherLineVm line && !loadingLines)
        {
            // The ACCOUNT changed → its balance is different; the AMOUNT changed →
            // the "after this entry" figures are.
            if (e.PropertyName == nameof(VoucherLineVm.SelectedAccount)) _ = RefreshLineBalanceAsync(line);
            else if (e.PropertyName == nameof(VoucherLineVm.Amount)) RefreshAfterFigures();
        }
        // The total is recomputed even while lines are loading, because only the balance work is
        // skipped.
        Recompute();
    }
    private void Recompute()
    {
        Total = MoneyMath.Round2(Lines.Sum(l => l.Amount));
        // A total of zero or less shows no amount in words.
        TotalWords = Total > 0 ? AmountInWords.ToRupees(Total) : "";
    }

    // ---------------------------------------------------------------- ledger balance

    /// <summary>Balance of ONE line's account — on or before the voucher date, and EXCLUDING
    /// this voucher's own postings when editing it (counting them would be double).</summary>
    private async Task RefreshLineBalanceAsync(VoucherLineVm line)
    {
        // The old figures are cleared before the lookup, so if the lookup fails or balances are
        // switched off, no stale balance stays on the row.
        line.HasBalance = false;
        line.BalanceText = "";
        if (AppServices.EntryBalances && line.SelectedAccount is { Id: > 0 } a)
        {
            try
            {
                var bal = await AppServices.Masters.GetBalanceOnDateAsync(
                              a.Id, System.DateOnly.FromDateTime(DocDate),
                              excludeDocumentId: documentId);
                line.BalanceBefore = bal;
                line.HasBalance    = true;
                line.BalanceText   = LedgerBalance.Text(bal);
            }
            catch { line.HasBalance = false; line.BalanceText = ""; }
        }
        // This runs even when no balance was fetched, so the after-figures and the bottom panel
        // clear for a line that lost its account.
        RefreshAfterFigures();
    }

    /// <summary>The row the user moved to — its running balance is shown alone, at the
    /// bottom of the entries page.</summary>
    public void SetCurrentRow(VoucherLineVm line)
    {
        currentLine = line;
        ShowCurrentBalance();
    }

    private void ShowCurrentBalance()
    {
        if (currentLine is { HasBalance: true } row && row.SelectedAccount is { Id: > 0 } a)
        {
            CurrentBalanceParty     = a.Name;
            // This reads from currentLine rather than row, but both name the same line.
            CurrentBalanceText      = currentLine.BalanceText;
            CurrentBalanceAfterText = currentLine.BalanceAfterText;
        }
        else CurrentBalanceText = CurrentBalanceAfterText = CurrentBalanceParty = "";
    }

    /// <summary>After-entry balance for every line: the voucher's amounts on that account,
    /// signed by the side the lines post to (subtracted on the credit side), added to the balance before.</summary>
    private void RefreshAfterFigures()
    {
        // A receipt credits its lines, so it subtracts the voucher's amounts from the balance
        // before; a payment or contra debits them and adds them.
        decimal sign = Config.PartySide == PartySide.Credit ? -1m : 1m;
        foreach (var l in Lines)
        {
            // A line with no fetched balance or no saved account must not keep an after-figure
            // left over from an earlier account.
            if (!(l.HasBalance && l.SelectedAccount is { Id: > 0 } acc)) { l.BalanceAfterText = ""; continue; }
            // Every line on the same account gets the same after-figure, because the amounts of
            // all lines posting to that account are summed. For example, on a receipt the sign is
            // -1; two lines of 300 and 200 on one account give -500, so a balance before of
            // 1,000 Dr shows 500 Dr after. A net of zero leaves the after-figure
            // blank.
            decimal drop = MoneyMath.Round2(sign * Lines.Where(x => x.SelectedAccount?.Id == acc.Id).Sum(x => x.Amount));
            l.BalanceAfterText = drop == 0 ? "" : LedgerBalance.Text(MoneyMath.Round2(l.BalanceBefore + drop));
        }
        ShowCurrentBalance();
    }

    /// <summary>Fetch balances for every line's account in ONE batched query (instead of N),
    /// then fill in each line's BalanceText / BalanceBefore.</summary>
    private async Task RefreshAllLineBalancesAsync()
    {
        if (!AppServices.EntryBalances) return;
        // Each account is fetched once, even when several lines use it.
        var ids = Lines.Where(l => l.SelectedAccount is { Id: > 0 })
                       .Select(l => l.SelectedAccount!.Id)
                       .Distinct()
                       .ToList();
        // With no saved accounts on any line, there is nothing to query, and the existing figures
        // stay as they are.
        if (ids.Count == 0) return;
        try
        {
            // One query for the whole voucher — the ledgers it actually touches, not
            // every account that has ever had an entry.
            var balances = await AppServices.Masters.GetAccountBalancesAsync(
                               ids, System.DateOnly.FromDateTime(DocDate).AddDays(-1),
                               excludeDocumentId: documentId);
            foreach (var l in Lines)
            {
                if (l.SelectedAccount is { Id: > 0 } a)
                {
                    // An account with no postings up to this date is missing from the result, so
                    // it counts as a balance of 0.
                    l.BalanceBefore = balances.GetValueOrDefault(a.Id);
                    l.HasBalance    = true;
                    l.BalanceText   = LedgerBalance.Text(l.BalanceBefore);
                }
            }
            RefreshAfterFigures();
        }
        catch { /* silently ignore balance fetch errors */ }
    }

    [RelayCommand]
    private async Task ShowLedgerSnapshotAsync(object? row)
    {
        if (row is not VoucherLineVm line || line.SelectedAccount is not { Id: > 0 } a) return;
        await LedgerSnapshotPrompt.ShowAsync(main, a.Id, a.Name, DocDate, excludeDocumentId: documentId);
    }

    // ---------------------------------------------------------------- commands

    [RelayCommand] public void AddLine() => Lines.Add(NewLine());
    [RelayCommand] public void DeleteLine(VoucherLineVm? line)
    { if (line != null && Lines.Count > 1) Lines.Remove(line); }

    // ---------------------------------------------------------------- inline ledger editing
    [RelayCommand]
    private async Task EditAccountAsync(object? param)
    {
        var updated = await LedgerEditor.EditAsync(param as Account);
        if (updated == null) return;

        // Reload the account lists so the edited ledger shows its new details.
        var accts = await AppServices.Masters.GetAccountsAsync();
        var cash  = await AppServices.Masters.GetCashBankAccountsAsync();

        Accounts.Clear();
        foreach (var a in accts) Accounts.Add(a);
        CashAccounts.Clear();
        foreach (var c in cash) CashAccounts.Add(c);
        // The ObservableCollection instances are reused, so the picker bound to CounterOptions is
        // told to refresh explicitly.
        OnPropertyChanged(nameof(CounterOptions));

        // Re-link line accounts whose master record may have changed (e.g. GSTIN added).
        foreach (var line in Lines)
        {
            if (line.SelectedAccount is { } old)
                line.SelectedAccount = Accounts.FirstOrDefault(a => a.Id == old.Id)
                    ?? CashAccounts.FirstOrDefault(a => a.Id == old.Id)
                    ?? line.SelectedAccount;
        }
        if (SelectedCashAccount is { } cs)
            SelectedCashAccount = CashAccounts.FirstOrDefault(a => a.Id == cs.Id) ?? SelectedCashAccount;

        main.StatusText = $"Updated {updated.Name}.";
    }

    /// <summary>Add a ledger WITHOUT leaving the voucher (+ next to a picker) and put the
    /// new ledger straight into it. A new cash/bank ledger is also added to CashAccounts.</summary>
    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var party = await LedgerEditor.CreateAsync();
        if (party == null) return;

        if (Parties.All(p => p.Id != party.Id)) Parties.Add(party);
        var acc = party.Account;
        if (acc != null && Accounts.All(a => a.Id != acc.Id)) Accounts.Add(acc);
        if (acc != null)
        {
            // Contra vouchers read CashAccounts; if the new ledger is cash/bank, show it.
            var cashAccs = await AppServices.Masters.GetCashBankAccountsAsync();
            var cashAcc = cashAccs.FirstOrDefault(c => c.Id == acc.Id);
            if (cashAcc != null && CashAccounts.All(c => c.Id != cashAcc.Id))
                CashAccounts.Add(cashAcc);
        }
        // The picker that started the command gets the new ledger selected directly.
        if (param is SearchDropdown pick) pick.SelectedItem = LedgerEditor.Match(pick.ItemsSource, party);
        main.StatusText = $"Ledger \"{party.Name}\" created.";
    }

    public bool IsPayment => Config.Code == "PAYMENT";

    /// <summary>Print cheques for the lines that name an account; with none, one cheque
    /// for the total.</summary>
    [RelayCommand]
    private void PrintCheque()
    {
        if (MainViewModel.Blocks("CHEQUE_PRINT")) return;
        var rows = Lines.Where(l => l.SelectedAccount != null && l.Amount > 0)
                        .Select(l => (Name: l.SelectedAccount!.Name, Amount: l.Amount)).ToList();
        // With no named line above zero, one cheque is printed for the total with an empty payee
        // name.
        if (rows.Count == 0) rows.Add(("", Total));
        new BulkChequeDialog(rows, DocDate) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private async Task SaveAsync() => await SaveCoreAsync(printAfter: false);

    [RelayCommand]
    private async Task SaveAndPrintAsync() => await SaveCoreAsync(printAfter: true);

    /// <summary>Send the last saved voucher on WhatsApp.</summary>
    [RelayCommand]
    private async Task WhatsAppAsync()
    {
        if (main.LastSavedDoc == null)
        {
            MessageBox.Show("Save the entry first (Ctrl+S), then press Ctrl+W to send it on WhatsApp.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await DocumentWhatsApp.SendAsync(main.LastSavedDoc);
    }

    /// <summary>Delete the voucher being edited, with its ledger effect, after two
    /// confirmations.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only a voucher that is already saved can be deleted, and not while a save or delete is
        // running.
        if (documentId is not { } id || IsBusy) return;

        var ask = MessageBox.Show(
            $"Delete this {Config.Name} ({DocNoDisplay})?\n\n" +
            "The voucher and its ledger effect are removed for good - this cannot be undone.",
            "Delete voucher", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ask != MessageBoxResult.Yes) return;
        var sure = MessageBox.Show(
            $"Are you sure? {DocNoDisplay} will be PERMANENTLY deleted.",
            "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (sure != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await AppServices.Documents.DeleteAsync(id);
            main.StatusText = $"{Config.Name} {DocNoDisplay} deleted.";
            main.GoBack();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
    }

    private async Task SaveCoreAsync(bool printAfter)
    {
        // IsBusy blocks a second save started before the first one finishes.
        if (IsBusy) return;
        if (SelectedCashAccount == null)
        {
            MessageBox.Show("Select the " + CashLabel + " account.", "Manditally",
                            MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        // Rows without an account are dropped without a warning.
        var dtos = Lines.Where(l => !l.IsEmpty && l.SelectedAccount != null)
                        .Select(l => new VoucherLineDto { AccountId = l.SelectedAccount!.Id, Amount = l.Amount,
                                                          Remark = l.Remark })
                        .ToList();
        if (dtos.Count == 0)
        {
            MessageBox.Show("Enter at least one entry with an account and amount.", "Manditally",
                            MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        var input = new DocumentInput
        {
            DocTypeCode     = Config.Code,
            DocDate         = System.DateOnly.FromDateTime(DocDate),
            SeriesCode      = Series.Code,           // the numbering line the user chose
            CashAccountId   = SelectedCashAccount.Id,
            Narration       = Narration,
            VoucherLines    = dtos
        };
        IsBusy = true;
        try
        {
            long id; Document doc;
            if (documentId is { } existing)
            {
                await AppServices.Documents.UpdateAsync(existing, input);
                id = existing;
            }
            else id = await AppServices.Documents.SaveNewAsync(input);
            // The voucher is read back after saving, so the number and total shown are the stored
            // ones, including a number assigned on save.
            doc = await AppServices.Documents.GetAsync(id);
            main.LastSavedDoc = doc;

            main.StatusText = $"Saved {doc.DocNo} - {doc.GrandTotal:0.00}";
            MessageBox.Show($"{Config.Name} saved.   ({doc.DocNo})", "Manditally", MessageBoxButton.OK,
                            MessageBoxImage.Information);
            if (printAfter) await PdfExporter.ExportDocumentAsync(doc);

            // documentId is null both for a new entry and for a copy, so both open a blank entry
            // of this type after saving.
            if (documentId == null) main.AfterSaveNew(Config.Code);   // stay in a blank entry of this type
            else main.GoBack();                                       // just saved an edit → go back
        }
        catch (System.Exception ex)
        { MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void Close() => main.CloseEntry();
}
