/*
 * Loads the account list, the opening stock value, the financial-year start date and any saved
 * opening balance, then keeps a grid of ledger lines whose Cr and Dr sums, with stock added to Dr,
 * give the difference shown. Every line is built by NewLine, which hooks its property changes. Any
 * edit recomputes the totals, and choosing a ledger already on another line is undone, with focus
 * moved to that line. The loading flag silences both during InitializeAsync, which recomputes once
 * at the end. Saving sends the filled lines to the document service, blocks repeated ledgers and
 * then navigates back.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Ui.Controls;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

/// Opening balance entry: one line per ledger, with a Cr or Dr amount.
/// The totals and the Cr/Dr difference are shown as the lines change.
///
/// Stock-in-hand is entered off-screen (on the item), so its value is
/// added here to the Dr side.
public partial class OpeningBalanceEntryViewModel : ObservableObject
{
    private readonly MainViewModel main;
    /// <summary>
    /// While true, during InitializeAsync, Recompute and RejectDuplicateLedger return at once, so
    /// lines added one by one from saved data neither recompute each time nor raise duplicate
    /// prompts.
    /// </summary>
    private bool loading;

    [ObservableProperty] private DateTime docDate;
    [ObservableProperty] private decimal creditTotal;
    [ObservableProperty] private decimal debitTotal;
    [ObservableProperty] private decimal stockValue;
    [ObservableProperty] private decimal grandCredit;
    [ObservableProperty] private decimal grandDebit;
    [ObservableProperty] private decimal difference;
    [ObservableProperty] private bool isBusy;

    public DocTypeConfig Config { get; }
    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<JournalLineVm> Lines { get; } = new();

    public OpeningBalanceEntryViewModel(MainViewModel main, DocTypeConfig config, long? documentId)
    {
        this.main = main;
        Config = config;
        DocDate = AppServices.EntryDate;        // the fallback only - InitializeAsync uses the FY start
        // Adding or removing lines recomputes the totals; edits inside a line are covered by the
        // handler NewLine attaches.
        Lines.CollectionChanged += LinesChanged;
    }

    [RelayCommand]
    private async Task AddLedgerAsync(object? param)
    {
        var party = await LedgerEditor.CreateAsync();
        // A null result means no ledger was created, so nothing changes.
        if (party is null)
        {
            return;
        }

        var acc = party.Account;
        // The ledger is added only if its Id is not already listed, so a ledger already loaded is
        // not shown twice.
        if (acc is not null && Accounts.All(a => a.Id != acc.Id))
        {
            Accounts.Add(acc);
        }

        // When the command comes from a SearchDropdown, the new ledger becomes that dropdown's
        // selection.
        if (param is SearchDropdown d)
        {
            d.SelectedItem = LedgerEditor.Match(d.ItemsSource, party);
        }
    }

    public async Task InitializeAsync()
    {
        loading = true;
        try
        {
            // Accounts must be filled first, because saved lines below look up their account in
            // this list by Id; a saved line whose account is not listed gets a null account.
            foreach (var a in await AppServices.Masters.GetAccountsAsync())
            {
                Accounts.Add(a);
            }

            StockValue = await AppServices.Masters.GetOpeningStockValueAsync();
            // The financial-year start replaces the fallback date set in the constructor.
            DocDate = (await AppServices.Documents.ActiveFyStartAsync()).ToDateTime(TimeOnly.MinValue);

            var existing = await AppServices.Documents.GetOpeningBalanceAsync();
            if (existing is not null)
            {
                // Saved lines are rebuilt in LineNo order, and repeated ledgers are not rejected
                // here because loading is set.
                foreach (var line in existing.JournalLines.OrderBy(l => l.LineNo))
                {
                    var vm = NewLine();
                    vm.SelectedAccount = Accounts.FirstOrDefault(a => a.Id == line.AccountId);
                    vm.Credit = line.Credit;
                    vm.Debit = line.Debit;
                    Lines.Add(vm);
                }
            }

            // Pads the grid to at least four lines; for example, one saved line gets three blank
            // ones.
            for (var i = Lines.Count; i < 4; i++)
            {
                Lines.Add(NewLine());
            }

            // Keeps a blank line at the end for the next entry: with five saved lines the last has
            // an account, so a sixth is added.
            if (Lines.Count == 0 || Lines[^1].SelectedAccount is not null)
            {
                Lines.Add(NewLine());
            }
        }
        catch (Exception ex)
        {
            // On a load error the screen keeps whatever was loaded so far; finally still clears
            // loading and recomputes.
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            loading = false;
            Recompute();
        }
    }

    private JournalLineVm NewLine()
    {
        var line = new JournalLineVm();
        // A SelectedAccount change is checked for a repeated ledger before the totals are
        // recomputed; any other property change only recomputes.
        line.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(JournalLineVm.SelectedAccount)
                && s is JournalLineVm changed)
            {
                RejectDuplicateLedger(changed);
            }

            Recompute();
        };
        return line;
    }

    /// Asks the view to put the cursor on a line.
    public event Action<JournalLineVm>? FocusLineRequested;

    /// <summary>
    /// True while RejectDuplicateLedger clears a line's account, so the change that clearing raises
    /// does not re-enter the check.
    /// </summary>
    private bool reverting;

    /// Another line on this screen already holding this line's ledger, if any.
    /// The opening balance is per ledger: two amounts against one ledger can
    /// only be entered as one line.
    public JournalLineVm? DuplicateLedgerLine(JournalLineVm line)
    {
        var account = line.SelectedAccount;
        // A line with no ledger has no duplicate; lines match by account Id, and ReferenceEquals
        // skips the line itself.
        return account is null
            ? null
            : Lines.FirstOrDefault(l => !ReferenceEquals(l, line)
                                        && l.SelectedAccount?.Id == account.Id);
    }

    /// The first ledger held on more than one line, with how many lines.
    public (Account Account, int Count)? RepeatedLedger() =>
        Lines.Where(l => l.SelectedAccount is not null)
             .GroupBy(l => l.SelectedAccount!.Id)
             .Where(g => g.Count() > 1)
             .Select(g => ((Account Account, int Count)?)(g.First().SelectedAccount!, g.Count()))
             .FirstOrDefault();

    private void RejectDuplicateLedger(JournalLineVm line)
    {
        if (loading || reverting)
        {
            return;
        }

        var account = line.SelectedAccount;
        if (account is null)
        {
            return;
        }

        var other = DuplicateLedgerLine(line);
        if (other is null)
        {
            return;
        }

        reverting = true;
        try
        {
            // Clearing the account raises the line's handler again; reverting makes the nested
            // check return at once, while the totals still recompute.
            line.SelectedAccount = null;
        }
        finally
        {
            reverting = false;
        }

        // Shows the other line's amount, with Credit taking precedence: Credit 0 and Debit 1500
        // gives "Dr 1,500.00".
        var held = other.Credit != 0
            ? $"Cr {other.Credit:N2}"
            : other.Debit != 0 ? $"Dr {other.Debit:N2}" : "no amount yet";

        MessageBox.Show(
            $"{account.Name} is already on this screen ({held}).\n\n" +
            "A ledger can have only one opening balance. The cursor is being taken to that line - change the amount there, or delete it (F8) and enter it again here.",
            "Opening Balance",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // The view subscribes to this to move the cursor to the line already holding the ledger.
        FocusLineRequested?.Invoke(other);
    }

    private void LinesChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Recompute();
    }

    private void Recompute()
    {
        if (loading)
        {
            return;
        }

        CreditTotal = MoneyMath.Round2(Lines.Sum(l => l.Credit));
        DebitTotal = MoneyMath.Round2(Lines.Sum(l => l.Debit));
        GrandCredit = CreditTotal;
        GrandDebit = MoneyMath.Round2(DebitTotal + StockValue);
        Difference = MoneyMath.Round2(GrandCredit - GrandDebit);
    }

    partial void OnStockValueChanged(decimal value)
    {
        // During load this is reached while loading is set, so it does nothing; the recompute in
        // the finally block covers it.
        Recompute();
    }

    [RelayCommand]
    public void AddLine() => Lines.Add(NewLine());

    public void DeleteLine(JournalLineVm? line)
    {
        // At least one line always remains, so deleting the only line is ignored.
        if (line is not null && Lines.Count > 1)
        {
            Lines.Remove(line);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Stops a second save from starting while the first is still awaiting.
        if (IsBusy)
        {
            return;
        }

        // Only lines that are not empty and have a ledger are sent, and the time part of DocDate
        // is dropped.
        var input = new DocumentInput
        {
            DocTypeCode = Config.Code,
            DocDate = DateOnly.FromDateTime(DocDate),
            JournalLines = Lines.Where(l => !l.IsEmpty && l.SelectedAccount is not null)
                                .Select(l => new JournalLineDto
                                {
                                    AccountId = l.SelectedAccount!.Id,
                                    Debit = l.Debit,
                                    Credit = l.Credit
                                })
                                .ToList()
        };

        if (input.JournalLines.Count == 0)
        {
            MessageBox.Show("Enter at least one opening balance.", "Opening Balance",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Repeats can still be present here, for example from saved data loaded while the check
        // was off, so saving is blocked until one line is kept.
        if (RepeatedLedger() is (var account, var count))
        {
            MessageBox.Show(
                $"{account.Name} appears on {count} lines.\n\n" +
                "A ledger can have only one opening balance. Keep one line for it (F8 deletes a line) and save again.",
                "Opening Balance", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsBusy = true;
        try
        {
            await AppServices.Documents.SaveOpeningBalanceAsync(input);
            // The reported totals are the line sums only, without the stock value.
            main.StatusText = $"Opening balances saved - Cr {CreditTotal:0.00} / Dr {DebitTotal:0.00}.";
            MessageBox.Show(
                $"Opening balances saved.\n\nCr {CreditTotal:0.00}   /   Dr {DebitTotal:0.00}",
                "Opening Balance",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Navigates back only on success; after an exception the entries stay on screen for
            // correction.
            main.GoBack();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        main.CloseEntry();
    }
}
