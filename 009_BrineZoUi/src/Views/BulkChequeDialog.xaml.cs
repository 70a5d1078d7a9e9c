using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.Views;

/// Bulk cheque payment: one bank account, a cheque-book format, and any number
/// of rows — each row names a ledger (payee), an amount and an optional
/// narration. "Print All" prints every valid row's cheque back to back on the
/// selected format, via the shared cheque-printing engine
/// (<see cref="ChequePrinter"/>). Optionally each row is also recorded as a
/// payment voucher against the bank account, so the cheques match the books.
public partial class BulkChequeDialog : Window
{
    /// One cheque row. Plain property setters notify, because WPF reads
    /// <see cref="INotifyPropertyChanged"/> for the two-way-bound grid cells.
    public sealed class BulkLine : INotifyPropertyChanged
    {
        private Account? _account;
        private decimal _amount;
        private string? _remark;

        public Account? SelectedAccount
        {
            get => _account;
            set { _account = value; Changed(nameof(SelectedAccount)); }
        }

        public decimal Amount
        {
            get => _amount;
            set { _amount = value; Changed(nameof(Amount)); }
        }

        /// The narration of this row's payment voucher. Falls back to the
        /// dialog's Narration when left blank.
        public string? Remark
        {
            get => _remark;
            set { _remark = value; Changed(nameof(Remark)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Bound as the grid's ItemsSource; DeleteLine and Clear_Click put a fresh blank row back
    /// whenever it empties, so the grid never shows zero rows.
    /// </summary>
    public ObservableCollection<BulkLine> Lines { get; } = new();
    public ObservableCollection<Account> Accounts { get; } = new();

    public BulkChequeDialog()
    {
        InitializeComponent();
        DataContext = this;
        // Starts with one blank row so the grid has a first cell to focus once loading ends.
        Lines.Add(new BulkLine());
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Opened from a payment voucher: one row per payee named there, on the voucher's date.</summary>
    public BulkChequeDialog(IReadOnlyList<(string Name, decimal Amount)> rows, DateTime date) : this()
    {
        presetRows = rows;
        presetDate = date;
    }

    private readonly IReadOnlyList<(string Name, decimal Amount)>? presetRows;
    private readonly DateTime? presetDate;

    private async Task LoadAsync()
    {
        // Payees: every account (sundry creditors are the usual ones).
        foreach (var a in await AppServices.Masters.GetAccountsAsync())
        {
            Accounts.Add(a);
        }

        var profiles = await AppServices.Masters.GetChequeProfilesAsync();
        ProfileBox.ItemsSource = profiles;
        ProfileBox.SelectedItem = profiles.FirstOrDefault(p => p.IsDefault) ?? profiles.FirstOrDefault();

        var banks = await AppServices.Masters.GetCashBankAccountsAsync();
        BankBox.ItemsSource = banks;
        BankBox.SelectedItem = banks.FirstOrDefault(a => a.Kind == "BANK") ?? banks.FirstOrDefault();

        DateField.SelectedDate = presetDate ?? AppServices.EntryDate;
        if (presetRows is not null)
        {
            Lines.Clear();
            foreach (var (name, amount) in presetRows)
                Lines.Add(new BulkLine { SelectedAccount = Accounts.FirstOrDefault(a => a.Name == name), Amount = amount });
        }

        // Queued at ContextIdle so the focus move runs after the grid has built its rows; called
        // straight away there would be no cell yet to focus.
        Dispatcher.BeginInvoke(
            () => GoodsEntryView.FocusGridStart(LinesGrid),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // ------------------------------------------------------------------
    // Grid behaviour — same keys as the other entry grids
    // ------------------------------------------------------------------

    private void AddLine() => Lines.Add(new BulkLine());

    private void DeleteLine(BulkLine? line)
    {
        if (line == null) return;
        Lines.Remove(line);
        // Deleting the last row leaves one blank row, keeping the grid usable from the keyboard.
        if (Lines.Count == 0) Lines.Add(new BulkLine());
    }

    /// The balance hint shows for the row that has the focus; cell moves
    /// update the displayed balance.
    private void LinesGrid_CurrentCellChanged(object? sender, EventArgs e) =>
        _ = UpdateBalanceAsync(LinesGrid.CurrentItem as BulkLine);

    private void LinesGrid_GotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e) =>
        _ = UpdateBalanceAsync(LinesGrid.CurrentItem as BulkLine);

    // Changing the cheque date changes the balance shown, since the figure is
    // as on that date. The lookup task is fired and forgotten.
    private void DateField_Changed(object? sender, SelectionChangedEventArgs e) =>
        _ = UpdateBalanceAsync(LinesGrid?.CurrentItem as BulkLine);

    // Balance of the ledger on the focused row, as on the cheque date.
    // A token discards a lookup that finished after focus moved on.
    private int _balToken;

    private async Task UpdateBalanceAsync(BulkLine? line)
    {
        // Each call takes a new token before awaiting; a reply is only shown if no later call has
        // started since.
        var token = ++_balToken;
        var acc = line?.SelectedAccount;
        // Balance text is cleared for a row with no ledger or an account Id of zero or below, and
        // no lookup is made.
        if (acc == null || acc.Id <= 0)
        {
            BalanceText.Text = "";
            return;
        }
        // With no date picked, the balance is taken as on today, matching the date PrintAll_Click
        // falls back to.
        var date = DateOnly.FromDateTime(DateField.SelectedDate ?? DateTime.Today);
        try
        {
            var bal = await AppServices.Masters.GetBalanceOnDateAsync(acc.Id, date);
            if (token != _balToken) return;
            BalanceText.Text = $"{acc.Name}   :   {LedgerBalance.Text(bal)}   (as on {date:dd/MM/yyyy})";
        }
        catch
        {
            // A failed lookup blanks the hint only if it is still the latest one, so it cannot
            // wipe a newer result.
            if (token == _balToken) BalanceText.Text = "";
        }
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on a blank ledger means "done with the rows", so leave the
        // grid for the Print All button.
        if (GoodsEntryView.TryBlankFirstColumnEnter(LinesGrid, e,
            r => (r as BulkLine)?.SelectedAccount == null,
            () => PrintAllButton.Focus())) return;

        GoodsEntryView.HandleGridKeys(LinesGrid, e,
            () => DeleteLine(LinesGrid.CurrentItem as BulkLine),
            AddLine);
    }

    // Post-to-bank is optional: with the box unticked there is nothing for a
    // bank account to say, so the picker is disabled rather than left live.
    private void PostCheck_Changed(object sender, RoutedEventArgs e) =>
        PostPanel.IsEnabled = PostCheck.IsChecked == true;

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Lines.Clear();
        Lines.Add(new BulkLine());
        StatusText.Text = "";
        GoodsEntryView.FocusGridStart(LinesGrid);
    }

    // ------------------------------------------------------------------
    // Printing, and optional posting — one payment voucher per row
    // ------------------------------------------------------------------

    private async void PrintAll_Click(object sender, RoutedEventArgs e)
    {
        // Commit an in-place edit (e.g. the remark TextBox) so its text is read.
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        // Cell then row: committing only the cell could leave the row edit pending, and its values
        // unread by the filter below.
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);

        if (ProfileBox.SelectedItem is not ChequeProfile profile)
        {
            Warn("Pick a bank cheque format first.");
            return;
        }

        var printDate = DateField.SelectedDate ?? DateTime.Today;
        var acPayee = AcPayeeBox.IsChecked == true;
        // Rows without a ledger, or with a zero or negative amount, are skipped silently; they are
        // neither printed nor posted.
        var valid = Lines.Where(r => r.SelectedAccount != null && r.Amount > 0).ToList();
        if (valid.Count == 0)
        {
            Warn("Add at least one row with a ledger and an amount.");
            return;
        }

        var post = PostCheck.IsChecked == true;
        var bank = BankBox.SelectedItem as Account;
        if (post && bank == null)
        {
            Warn("Choose the bank ledger the cheques are paid from, or untick the posting option.");
            return;
        }

        // Every cheque carries the same date and A/c Payee setting; only payee and amount vary per
        // row.
        var datas = valid.Select(r => new ChequeData(printDate, r.SelectedAccount!.Name, r.Amount, acPayee)).ToList();

        // A false result from the printer stops here, so nothing is posted for cheques that were
        // not printed.
        if (!ChequePrinter.PrintMany(profile, datas)) return;

        // The bank == null test is already ruled out when post is true; it also lets the compiler
        // treat bank as non-null below.
        if (!post || bank == null)
        {
            StatusText.Text = $"{datas.Count} cheque(s) sent to the printer.";
            return;
        }

        // Narration used for rows with a blank remark: the dialog's text, or "By Cheque" when that
        // is blank too.
        var fallback = string.IsNullOrWhiteSpace(NarrationBox.Text) ? "By Cheque" : NarrationBox.Text.Trim();
        var date = DateOnly.FromDateTime(printDate);
        int posted = 0;
        var errors = new List<string>();
        // Each row is saved as its own voucher, so one failure does not stop the rest; vouchers
        // already saved stay saved.
        foreach (var r in valid)
        {
            // A blank remark is stored as null on the line, while the voucher's narration falls
            // back instead.
            var remark = string.IsNullOrWhiteSpace(r.Remark) ? null : r.Remark.Trim();
            var input = new DocumentInput
            {
                DocTypeCode = "PAYMENT",
                DocDate = date,
                CashAccountId = bank.Id,
                Narration = remark ?? fallback,
                VoucherLines = new List<VoucherLineDto>
                {
                    new() { AccountId = r.SelectedAccount!.Id, Amount = r.Amount, Remark = remark },
                },
            };
            try
            {
                await AppServices.Documents.SaveNewAsync(input);
                posted++;
            }
            catch (Exception ex)
            {
                errors.Add(r.SelectedAccount!.Name + ": " + ex.Message);
            }
        }

        StatusText.Text = $"{datas.Count} cheque(s) printed; {posted} payment voucher(s) posted"
            + (errors.Count > 0 ? $"; {errors.Count} could not be posted." : ".");
        if (errors.Count > 0)
        {
            // Only the first 12 failures are listed, keeping the box on screen; the status line
            // still gives the full count.
            MessageBox.Show(string.Join(Environment.NewLine, errors.Take(12)),
                "Some vouchers were not posted", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void Warn(string msg) => MessageBox.Show(msg, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
}
