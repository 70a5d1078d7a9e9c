using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using BrineZo.Domain;
using BrineZo.Import;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BrineZo.Ui.ViewModels;

/// <summary>One bank-statement line in the review list.</summary>
public partial class BankRowVm : ObservableObject
{
    public DateOnly? Date { get; init; }
    public string Narration { get; init; } = "";
    public decimal Amount { get; init; }

    /// <summary>True for a deposit (money in), false for a withdrawal (money out).</summary>
    public bool IsDeposit { get; init; }

    /// <summary>The narration signature the grid uses as its key.</summary>
    public string RowKey { get; init; } = "";

    [ObservableProperty] private bool import;
    [ObservableProperty] private Account? contra;

    /// <summary>New / Already imported / Out of financial year / Posted.</summary>
    [ObservableProperty] private string status = "New";

    public string TypeLabel => IsDeposit ? "Receipt" : "Payment";
    public string DateText => Date is null ? "" : Date.Value.ToString("dd-MM-yyyy");
    public string AmountText => Amount.ToString("N2");
    public string WithdrawalText => IsDeposit ? "" : Amount.ToString("N2");
    public string DepositText => IsDeposit ? Amount.ToString("N2") : "";
}

/// <summary>
/// Bank-statement import: read a statement (CSV, Excel, PDF or image), show the
/// lines in a grid for the user to confirm, choose the contra ledger for each,
/// and post everything in one batch.
/// </summary>
public partial class BankReconcileViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty] private Account? selectedBank;
    [ObservableProperty] private string fileName = "";
    [ObservableProperty] private string note = "Pick the bank account, then choose a statement file (CSV / Excel most reliable; PDF / image via OCR).";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string selectionText = "";

    private Dictionary<string, long> map = new();
    private HashSet<string> imported = new();

    public BankReconcileViewModel(MainViewModel main) => _main = main;

    public string Title => "Bank Statement - Reconcile & Import";

    public ObservableCollection<Account> BankAccounts { get; } = new();
    public ObservableCollection<Account> Ledgers { get; } = new();
    public ObservableCollection<BankRowVm> Rows { get; } = new();

    // ---------------- ticking ----------------

    [RelayCommand] private void TickAll() => Tick(_ => true);
    [RelayCommand] private void TickNone() { foreach (var r in Rows) r.Import = false; }
    [RelayCommand] private void TickReceipts() => Tick(r => r.IsDeposit);
    [RelayCommand] private void TickPayments() => Tick(r => !r.IsDeposit);

    /// <summary>Tick exactly the *new* rows matching the predicate.</summary>
    private void Tick(Func<BankRowVm, bool> pick)
    {
        // Every row is reset, so any manual tick on a row that does not match is cleared.
        foreach (var r in Rows)
            r.Import = r.Status == "New" && pick(r);
        RefreshSelection();
    }

    private void RefreshSelection()
    {
        var ticked = Rows.Count(r => r.Import);
        var fresh = Rows.Count(r => r.Status == "New");
        // Example: 12 rows, of which 8 are New and 5 are ticked, gives "5 of 8 new row(s) ticked".
        // A grid with no rows shows nothing.
        SelectionText = Rows.Count == 0 ? "" : $"{ticked} of {fresh} new row(s) ticked";
    }

    // ---------------- loading ----------------

    public async Task InitializeAsync()
    {
        try
        {
            foreach (var a in await AppServices.Masters.GetCashBankAccountsAsync())
                BankAccounts.Add(a);
            foreach (var a in await AppServices.Masters.GetAccountsAsync())
                Ledgers.Add(a);

            // The first cash or bank account is preselected, or null if there are none. Posting
            // refuses a null bank.
            SelectedBank = BankAccounts.FirstOrDefault();
            // The map and the imported-key set are loaded after the lists, so if a lookup fails
            // they keep their empty defaults.
            map = BankImportStore.LoadMap();
            imported = BankImportStore.LoadImported();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ChooseFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose bank statement",
            Filter = "Statements (CSV/Excel/PDF/Image)|*.csv;*.xlsx;*.xls;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*",
            InitialDirectory = ImportPaths.Dir(),
        };
        if (dlg.ShowDialog() == true)
            LoadFile(dlg.FileName);
    }

    private void LoadFile(string path)
    {
        IsBusy = true;
        try
        {
            FileName = Path.GetFileName(path);

            var result = ReadStatement(path);
            if (result is null) return;  // the user declined the password prompt
            // The old rows are cleared only after the file has been read. A cancelled password
            // prompt leaves the previous grid as it was.
            Rows.Clear();

            foreach (var txn in result.Transactions)
            {
                bool isDeposit = txn.Deposit > 0;
                // A row counts as a deposit only when Deposit is positive. Otherwise the
                // withdrawal is used, and a missing withdrawal becomes 0.
                decimal amount = isDeposit ? txn.Deposit!.Value : txn.Withdrawal ?? 0;
                // Zero or negative amounts are dropped, so every row in the grid has a positive
                // Amount and can be posted as a receipt or a payment.
                if (amount <= 0) continue;

                // The key is built from date, amount and narration. The same narration on another
                // date or for another amount is therefore a different key and is not flagged as
                // already imported.
                string key = BankImportStore.RowKey(txn.Date, amount, txn.Narration);

                string status;
                bool tick;
                // The already-imported check comes before the year check, so a line that is both
                // gets the "Already imported" status.
                if (imported.Contains(key))
                {
                    status = "Already imported";
                    tick = false;
                }
                else if (txn.Date is { } d && (d < AppServices.FyStart || d > AppServices.FyEnd))
                {
                    status = "Out of financial year";
                    tick = false;
                }
                else
                {
                    // Only "New" rows start ticked. Rows with no date also land here, because the
                    // year check needs a date.
                    status = "New";
                    tick = true;
                }

                var row = new BankRowVm
                {
                    Date = txn.Date,
                    Narration = txn.Narration,
                    Amount = amount,
                    IsDeposit = isDeposit,
                    RowKey = key,
                    Import = tick,
                    Status = status,
                };

                // Pre-select the ledger the learned map suggests, if we know one.
                long? suggested = BankImportStore.Suggest(txn.Narration, map);
                // If the suggested id is not in Ledgers, Contra stays null and the user must pick
                // one.
                if (suggested is { } accId)
                    row.Contra = Ledgers.FirstOrDefault(a => a.Id == accId);

                // Each row reports its own tick changes. This keeps the selection count right when
                // the user ticks a single row, and when TickNone clears rows without calling
                // RefreshSelection itself.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(BankRowVm.Import))
                        RefreshSelection();
                };

                Rows.Add(row);
            }

            RefreshSelection();

            // These totals cover every row in the grid, including rows that are already imported
            // or out of year, not just the new ones.
            int freshCount = Rows.Count(r => r.Status == "New");
            decimal outflow = Rows.Where(r => !r.IsDeposit).Sum(r => r.Amount);
            decimal inflow = Rows.Where(r => r.IsDeposit).Sum(r => r.Amount);
            Note = $"{FileName}: {Rows.Count} row(s), {freshCount} new to import" +
                   $"  ·  withdrawals {outflow:N2}, deposits {inflow:N2}" +
                   (result.UsedOcr ? "  ·  read with OCR - please verify" : "") +
                   (result.SidesKnown ? "" : "  ·  Dr/Cr was inferred - please verify") +
                   (string.IsNullOrWhiteSpace(result.Note) ? "" : "  ·  " + result.Note);

            // The file read fine but not one row is in the open year: the client has
            // the wrong year open, or the wrong statement. Say so loudly, don't let it
            // read as "Posted a blank batch" with a quiet footnote.
            if (Rows.Count > 0 &&
                Rows.All(r => r.Status == "Out of financial year"))
                Note += $"\n⚠  None of these dates fall in the open financial year ({AppServices.FyPeriodText})."
                      + " Open the matching year, or choose the right statement.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }

    }

    /// <summary>
    /// Reads the statement, asking for a password again if the first one was wrong.
    /// <c>null</c> means the user declined to supply one.
    /// </summary>
    private static BankStatementResult? ReadStatement(string path)
    {
        string? password = null;
        string? retry = null;

        // The file is tried at most five times. Each failed try shows the password dialog again
        // unless the user cancels.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return BankStatementParser.Parse(path, password);
            }
            catch (StatementPasswordRequiredException ex)
            {
                var pwd = new FilePasswordDialog(path, retry) { Owner = Application.Current.MainWindow };
                if (pwd.ShowDialog() != true)
                    return null;

                password = pwd.Password;
                // From the second prompt on, the dialog shows the wrong-password message even if
                // the parser did not flag the password as wrong.
                retry = ex.WrongPassword || attempt > 0
                    ? "That password did not open the file. Please try again."
                    : null;
            }
        }

        // This is reached only after five password attempts have all thrown. LoadFile's catch
        // shows this message.
        throw new InvalidOperationException(
            "The password did not open this file. Check it with the bank, or save an unprotected copy.");
    }

    // ---------------- posting ----------------

    [RelayCommand]
    private async Task PostAsync()
    {
        if (SelectedBank is null)
        {
            MessageBox.Show("Select the bank account first.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The Status check stops rows that are already posted, already imported or out of year
        // from being posted, even if they are still ticked.
        var chosen = Rows.Where(r => r.Import && r.Status == "New").ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show("No new rows are ticked to import.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every chosen row must have a ledger before anything is posted. This is checked up front
        // so a batch never stops halfway over a missing ledger.
        int missing = chosen.Count(r => r.Contra is null);
        if (missing > 0)
        {
            MessageBox.Show($"{missing} ticked row(s) have no ledger chosen. Pick a ledger or untick them.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show($"Post {chosen.Count} voucher(s) to {SelectedBank.Name}?",
                "Manditally", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        var postedKeys = new List<string>();
        bool keysRecorded = false;
        int count = 0;
        try
        {
            foreach (var r in chosen)
            {
                // A row with no date is posted on the first day of the open financial year.
                var input = new DocumentInput
                {
                    DocTypeCode = r.IsDeposit ? "RECEIPT" : "PAYMENT",
                    DocDate = r.Date ?? AppServices.FyStart,
                    CashAccountId = SelectedBank.Id,
                    VoucherLines = new() { new VoucherLineDto
                    {
                        // Contra cannot be null here, because rows without a ledger were rejected
                        // above.
                        AccountId = r.Contra!.Id,
                        Amount = r.Amount,
                        Remark = r.Narration,
                    } },
                };

                await AppServices.Documents.SaveNewAsync(input);

                // The row is marked Posted right after its save. If a later row fails, the rows
                // already done still show Posted and cannot be ticked again, since Tick only picks
                // "New" rows.
                r.Status = "Posted";
                r.Import = false;
                postedKeys.Add(r.RowKey);

                // Learn the assignment: the next statement will suggest this
                // ledger for the same narration.
                BankImportStore.SaveMapEntry(BankImportStore.Signature(r.Narration), r.Contra.Id);
                // Each posting also updates the learned narration-to-ledger map. A later row with
                // the same signature overwrites an earlier one, so the last ledger chosen wins.
                count++;
            }

            // The posted keys are recorded after the whole loop finishes, or after a failure for the
            // rows saved so far. A file loaded later then flags these lines as "Already imported".
            BankImportStore.AddImported(postedKeys);
            keysRecorded = true;
            imported = BankImportStore.LoadImported();   // re-read: the key cache must see the new batch
            // The map is re-read so that the next statement loaded in this view gets suggestions
            // that include this batch.
            map = BankImportStore.LoadMap();

            _main.StatusText = $"Imported {count} voucher(s) from {FileName}.";
            MessageBox.Show($"{count} voucher(s) posted to {SelectedBank.Name}.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Rows saved before the failure are still recorded as imported.
            if (!keysRecorded && postedKeys.Count > 0)
            {
                try
                {
                    BankImportStore.AddImported(postedKeys);
                    imported = BankImportStore.LoadImported();
                }
                catch
                {
                    // The original failure is reported below.
                }
            }
            MessageBox.Show(ex.Message, "Post failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand] private void Close() => _main.CloseEntry();
}
