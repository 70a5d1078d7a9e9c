/*
 * A WPF view model for a journal-style voucher entry screen. It loads the account list and then
 * either fills rows from a saved voucher or starts a new one with two blank rows. Every change to
 * the row collection or to a row's amounts recalculates the debit and credit totals and their
 * difference. Choosing an account or changing the date fetches ledger balances and derives "after
 * this entry" figures for the side panel. InitializeAsync must run before editing, and SaveAsync
 * validates cash use, accountless amounts and balance before calling save or update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrineZo.Ui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;

namespace BrineZo.Ui.ViewModels;

public partial class JournalEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    /// <summary>
    /// Null for a new voucher, and set to null again when copying, so that SaveAsync creates a new
    /// document; it is also passed to the balance queries and to the snapshot prompt.
    /// </summary>
    private long? documentId;
    /// <summary>True while a saved document is open for editing (not a new one or a copy).</summary>
    public bool IsEdit => documentId is not null;
    private readonly bool copyFrom;
    /// <summary>
    /// True only while InitializeAsync adds saved rows; it stops per-row balance fetches,
    /// after-figure refreshes and date-triggered reloads so that one batch query can run once the
    /// rows are in place.
    /// </summary>
    private bool loadingLines;

    public JournalEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId, bool copyFrom = false)
    {
        this.main = main; this.documentId = documentId; this.copyFrom = copyFrom;
        Config = config;
        DocDate = AppServices.EntryDate;
        // Totals are recomputed on every add or remove, but after-figures are skipped while
        // loading, because the rows have no balances yet.
        Lines.CollectionChanged += (_, _) => { Recompute(); if (!loadingLines) RefreshAfterFigures(); };
        Series = new SeriesPicker(config.Code);
        // A series change re-peeks the next number; RefreshDocNoAsync returns at once when
        // editing.
        Series.Changed += () => RefreshDocNoAsync();
    }

    public DocTypeConfig Config { get; }
    public SeriesPicker Series { get; }

    /// <summary>Series first (so its default is chosen), then peek the next No.</summary>
    private async Task<string> LoadSeriesAndPeekAsync()
    {
        // Loading the series first sets Series.Code to its default, so the peek asks about the
        // right series.
        await Series.LoadAsync();
        return await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code);
    }

    private async Task RefreshDocNoAsync()
    {
        if (IsEdit) return;
        // A failed peek is swallowed and the previous display text stays.
        try { DocNoDisplay = await AppServices.Documents.PeekNextDocNoAsync(Config.Code, Series.Code); }
        catch { }
    }

    /// <summary>True when opened "copied from" another voucher; its No is left for the save-time
    /// allocator to assign fresh (the UI still labels it as a copy of the original).</summary>
    public bool IsCopy => CopiedFrom != "";
    /// <summary>
    /// CopiedFrom is set only on the copy path of InitializeAsync, so the banner is empty for new
    /// and edited vouchers.
    /// </summary>
    public string CopyBanner => IsCopy ? "Copy of " + CopiedFrom : "";

    /// <summary>
    /// Computed from IsEdit and DocNoDisplay, so the copy path raises PropertyChanged for it by
    /// hand.
    /// </summary>
    public string Title => Config.Name + (IsEdit ? "  ·  Editing " + DocNoDisplay : "");
    public bool IsOpening => Config.IsOpening;
    public string BalanceHint => IsOpening
        ? "Difference goes to Suspense A/c automatically."
        : "Debit and credit totals must match to save." + (NoCash ? "   Bank entries are allowed here; cash is not - use the Cash Book." : "");

    public string CopiedFrom { get; private set; } = "";

    public ObservableCollection<Domain.Entities.Account> Accounts { get; } = new();
    public ObservableCollection<JournalLineVm> Lines { get; } = new();

    [ObservableProperty] private string docNoDisplay = "(auto)";
    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private string narration = "";
    [ObservableProperty] private decimal debitTotal;
    [ObservableProperty] private decimal creditTotal;
    [ObservableProperty] private decimal difference;
    [ObservableProperty] private bool isBusy;

    partial void OnDocDateChanged(DateTime value)
    {
        // Each date change reloads all row balances in one batch. When the constructor sets the
        // date, Lines is empty, so the reload returns at its ids.Count == 0 check.
        if (!loadingLines) _ = RefreshAllLineBalancesAsync();
    }

    /// <summary>A journal voucher has no cash/bank leg.</summary>
    private bool NoCash => Config.Code == "JOURNAL";

    /// <summary>
    /// Clears and refills the list; cash ledgers are left out only when NoCash holds.
    /// </summary>
    private void FillAccounts(IEnumerable<Domain.Entities.Account> all)
    {
        Accounts.Clear();
        foreach (var a in all)
            if (!NoCash || !LedgerKinds.IsCash(a)) Accounts.Add(a);
    }

    /// <summary>Show a ledger's balance panel on the right.</summary>
    [ObservableProperty] private string currentBalanceParty = "";
    [ObservableProperty] private string currentBalanceText = "";
    [ObservableProperty] private string currentBalanceAfterText = "";
    private JournalLineVm? currentLine;

    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var created = await LedgerEditor.CreateAsync();
        if (created == null) return;
        var acc = created.Account;
        // The new ledger is added only if it passes the cash filter and no account with the same
        // Id is already listed.
        if (acc != null && (!NoCash || !LedgerKinds.IsCash(acc)) && Accounts.All(a => a.Id != acc.Id))
            Accounts.Add(acc);

        // When the command comes from a dropdown, its selection is set to the matching item for
        // the created ledger.
        if (param is SearchDropdown d) d.SelectedItem = LedgerEditor.Match(d.ItemsSource, created);
    }

    public async Task InitializeAsync()
    {
        try
        {
            FillAccounts(await AppServices.Masters.GetAccountsAsync());
            if (documentId is long id)
            {
                var doc = await AppServices.Documents.GetAsync(id);
                DocNoDisplay = doc.DocNo;
                DocDate = doc.DocDate.ToDateTime(TimeOnly.MinValue);
                Narration = doc.Narration;
                // DocDate was set above while loadingLines was still false; that reload found no
                // rows and did nothing.
                loadingLines = true;
                foreach (var l in doc.JournalLines.OrderBy(l => l.LineNo))
                {
                    var vm = NewLine();
                    // Null if the stored account is not in Accounts, for example a cash ledger
                    // filtered out of a JOURNAL voucher; the row keeps its amounts without an
                    // account.
                    vm.SelectedAccount = Accounts.FirstOrDefault(a => a.Id == l.AccountId);
                    vm.Debit = l.Debit;
                    vm.Credit = l.Credit;
                    vm.Remark = l.Remark;
                    Lines.Add(vm);
                }
                loadingLines = false;
                // One batch balance fetch for all loaded rows, instead of one query per row.
                await RefreshAllLineBalancesAsync();
                if (copyFrom)
                {
                    // Entered as new: remember the original's No for the banner, then let the
                    // NEXT series number be allocated at save time (concurrency-safe).
                    CopiedFrom = DocNoDisplay;
                    // With documentId cleared, IsEdit turns false and the balance queries below no
                    // longer receive the original's id, so the balances are fetched again.
                    documentId = null;
                    DocNoDisplay = await LoadSeriesAndPeekAsync();
                    await RefreshAllLineBalancesAsync();
                    OnPropertyChanged(nameof(IsEdit));
                    OnPropertyChanged(nameof(Title));
                    OnPropertyChanged(nameof(IsCopy));
                    OnPropertyChanged(nameof(CopyBanner));
                }
            }
            else
            {
                DocNoDisplay = await LoadSeriesAndPeekAsync();
                // A new voucher starts with two empty rows for a debit and a credit leg.
                Lines.Add(NewLine());
                Lines.Add(NewLine());
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error); }
        // Runs even after a load error, so the totals match whatever rows were added.
        Recompute();
    }

    private JournalLineVm NewLine()
    {
        var vm = new JournalLineVm();
        // Rows must be created here so that their edits reach LineChanged.
        vm.PropertyChanged += LineChanged;
        return vm;
    }

    private void LineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An account change fetches that row's balance, and a debit or credit change refreshes the
        // after-figures. Recompute runs for every property change, including Remark and changes
        // made during loading.
        if (sender is JournalLineVm line && !loadingLines)
        {
            if (e.PropertyName == nameof(JournalLineVm.SelectedAccount))
                _ = RefreshLineBalanceAsync(line);
            else if (e.PropertyName is nameof(JournalLineVm.Debit) or nameof(JournalLineVm.Credit))
                RefreshAfterFigures();
        }
        Recompute();
    }

    private void Recompute()
    {
        DebitTotal = MoneyMath.Round2(Lines.Sum(l => l.Debit));
        CreditTotal = MoneyMath.Round2(Lines.Sum(l => l.Credit));
        // Worked through: debits of 100 and 50 against a credit of 100 give Difference 50, which
        // blocks saving unless the voucher is an opening one.
        Difference = MoneyMath.Round2(DebitTotal - CreditTotal);
    }

    /// <summary>Balance as of this voucher's date.</summary>
    private async Task RefreshLineBalanceAsync(JournalLineVm line)
    {
        // Cleared first, so a stale figure from the previous account is not shown while the fetch
        // runs, when no account is chosen, or after a failure.
        line.HasBalance = false;
        line.BalanceText = "";
        if (AppServices.EntryBalances && line.SelectedAccount is { Id: > 0 } acc)
        {
            try
            {
                // This single-row query asks for the balance on DocDate itself.
                var bal = await AppServices.Masters.GetBalanceOnDateAsync(
                    acc.Id, DateOnly.FromDateTime(DocDate), documentId);
                line.BalanceBefore = bal;
                line.HasBalance = true;
                line.BalanceText = LedgerBalance.Text(bal);
            }
            catch { line.HasBalance = false; line.BalanceText = ""; }
        }
        // Runs on every path, so the after-figures and the panel follow the new state.
        RefreshAfterFigures();
    }

    /// <summary>
    /// The panel follows whichever row the view reports as current.
    /// </summary>
    public void SetCurrentRow(JournalLineVm line) { currentLine = line; ShowCurrentBalance(); }

    private void ShowCurrentBalance()
    {
        // The panel is filled only for a row that has a fetched balance and a real account (Id
        // above zero); otherwise all three texts are blanked.
        if (currentLine is { HasBalance: true, SelectedAccount: { Id: > 0 } a })
        {
            CurrentBalanceParty = a.Name;
            CurrentBalanceText = currentLine.BalanceText;
            CurrentBalanceAfterText = currentLine.BalanceAfterText;
        }
        else
        {
            CurrentBalanceText = CurrentBalanceAfterText = CurrentBalanceParty = "";
        }
    }

    /// <summary>Running "after this entry" per line: balance + accumulated Dr-Cr of the same
    /// account within this voucher.</summary>
    private void RefreshAfterFigures()
    {
        foreach (var l in Lines)
        {
            if (l is not { HasBalance: true, SelectedAccount: { Id: > 0 } acc })
            {
                l.BalanceAfterText = "";
                continue;
            }
            // The delta sums every row in the voucher for that account, not just the rows above
            // this one, so all rows of one account show the same figure. With a balance of 1000,
            // Dr 200 on one row and Cr 50 on another, delta is 150 and both rows show 1150. Dr 100
            // with Cr 100 gives delta 0 and a blank text.
            var delta = MoneyMath.Round2(Lines.Where(x => x.SelectedAccount?.Id == acc.Id)
                .Sum(x => x.Debit - x.Credit));
            l.BalanceAfterText = delta == 0 ? ""
                : LedgerBalance.Text(MoneyMath.Round2(l.BalanceBefore + delta));
        }
        ShowCurrentBalance();
    }

    /// <summary>Single batch load on open/date - one query, not one per line.</summary>
    private async Task RefreshAllLineBalancesAsync()
    {
        // Does nothing when entry balances are turned off or no row has an account yet.
        if (!AppServices.EntryBalances) return;
        var ids = Lines.Where(l => l.SelectedAccount is { Id: > 0 })
            .Select(l => l.SelectedAccount!.Id).Distinct().ToList();
        if (ids.Count == 0) return;
        // A failed query is swallowed, leaving each row's earlier figures in place.
        try
        {
            var map = await AppServices.Masters.GetAccountBalancesAsync(
                ids, DateOnly.FromDateTime(DocDate).AddDays(-1), documentId);
            foreach (var l in Lines)
            {
                if (l.SelectedAccount is not { Id: > 0 } acc) continue;
                // An account missing from the returned map gets a balance of 0.
                l.BalanceBefore = map.GetValueOrDefault(acc.Id);
                l.HasBalance = true;
                l.BalanceText = LedgerBalance.Text(l.BalanceBefore);
            }
            RefreshAfterFigures();
        }
        catch { }
    }

    [RelayCommand]
    private async Task ShowLedgerSnapshotAsync(object? row)
    {
        // Rows with no account or a placeholder Id are ignored.
        if (row is JournalLineVm line && line.SelectedAccount is { Id: > 0 } acc)
            await LedgerSnapshotPrompt.ShowAsync(main, acc.Id, acc.Name, DocDate, documentId);
    }

    [RelayCommand] public void AddLine() => Lines.Add(NewLine());

    [RelayCommand]
    public void DeleteLine(JournalLineVm? line)
    {
        // Null is ignored, and the last remaining row cannot be removed.
        if (line != null && Lines.Count > 1) Lines.Remove(line);
    }

    [RelayCommand]
    private async Task EditAccountAsync(object? param)
    {
        var updated = await LedgerEditor.EditAsync(param as Domain.Entities.Account);
        if (updated == null) return;
        // Reloading goes through FillAccounts, so the cash filter still applies.
        FillAccounts(await AppServices.Masters.GetAccountsAsync());
        // Re-link the rows that point at this account so they show the edited name.
        foreach (var l in Lines)
            if (l.SelectedAccount is { } sa)
                l.SelectedAccount = Accounts.FirstOrDefault(a => a.Id == sa.Id) ?? l.SelectedAccount;
        main.StatusText = "Updated " + updated.Name + ".";
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only a saved voucher can be deleted, and not while another command is busy; two separate
        // confirmations are required.
        if (documentId is not long id || IsBusy) return;
        if (MessageBox.Show($"Delete this {Config.Name} ({DocNoDisplay})?\n\n" +
                "The document and its ledger / stock effect are removed for good - this cannot be undone.",
                "Delete document", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (MessageBox.Show("Are you sure? " + DocNoDisplay + " will be PERMANENTLY deleted.",
                "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // IsBusy blocks re-entry until the finally block resets it, whether the call succeeds or
        // fails.
        IsBusy = true;
        try
        {
            await AppServices.Documents.DeleteAsync(id);
            main.StatusText = Config.Name + " " + DocNoDisplay + " deleted.";
            // Navigation happens only after a successful delete; on failure the user stays on the
            // entry.
            main.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy) return;
        // This applies only to JOURNAL vouchers, and rows reporting IsEmpty are not checked.
        if (NoCash && Lines.Any(l => !l.IsEmpty && l.SelectedAccount is { } a && LedgerKinds.IsCash(a)))
        {
            MessageBox.Show("Cash accounts are not allowed in a Journal Voucher - use the Cash Book, "
                + "or a Bank/Contra Voucher to move money between cash and bank." +
                "\n\nBank accounts can be used here.", Config.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Amounts on a row without an account would be dropped from the input below, so saving is
        // refused instead.
        if (Lines.Any(l => l.SelectedAccount == null && (l.Debit != 0 || l.Credit != 0)))
        {
            MessageBox.Show("Every line with an amount needs an account.",
                Config.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Opening documents skip the balance check.
        if (!IsOpening && Difference != 0)
        {
            MessageBox.Show($"Debit and Credit totals must be equal to save.\n\n" +
                $"Debit: {DebitTotal:0.00}   Credit: {CreditTotal:0.00}   Difference: {Difference:0.00}",
                "Journal not balanced", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rows that are empty or have no account are left out of the saved lines.
        var input = new DocumentInput
        {
            DocTypeCode = Config.Code,
            DocDate = DateOnly.FromDateTime(DocDate),
            SeriesCode = Series.Code,
            Narration = Narration,
            JournalLines = Lines.Where(l => !l.IsEmpty && l.SelectedAccount != null)
                .Select(l => new JournalLineDto
                {
                    AccountId = l.SelectedAccount!.Id,
                    Debit = l.Debit, Credit = l.Credit, Remark = l.Remark
                }).ToList()
        };

        IsBusy = true;
        try
        {
            // The choice between update and insert depends only on documentId, which the copy path
            // cleared, so a copy is saved as a new document.
            if (documentId is long id) await AppServices.Documents.UpdateAsync(id, input);
            else await AppServices.Documents.SaveNewAsync(input);
            main.StatusText = $"Saved journal - Dr {DebitTotal:0.00} / Cr {CreditTotal:0.00}";
            MessageBox.Show($"Journal voucher saved.   (Dr = Cr = {DebitTotal:0.00})",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            // New vouchers hand the document type code to AfterSaveNew, while edits go back.
            if (documentId is null) main.AfterSaveNew(Config.Code);
            else main.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Closing is handed entirely to the main view model.
    /// </summary>
    [RelayCommand] private void Close() => main.CloseEntry();
}
