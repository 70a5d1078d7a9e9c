/*
 * Drives the year-end transfer screen by finding the open company and year from the current
 * database path and listing all of that company's financial years. It can open a chosen year or
 * create the next year and carry data forward into it. Initialize must run first: it sets the
 * company number and year fields that every later step reads. TransferAsync takes a backup, adds
 * the next year, then runs the carry-forward on a worker thread with the options picked. The four
 * change hooks at the end keep those options consistent with each other.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>One row of the financial-year list.</summary>
public sealed class FyRow
{
    public int StartYear { get; init; }
    public string Label { get; init; } = "";
    public bool Exists { get; init; }
    public bool IsCurrent { get; init; }
}

public partial class YearEndTransferViewModel : ObservableObject
{
    /// <summary>
    /// The main view model, used to set the status text and to move between the dashboard and an
    /// opened company.
    /// </summary>
    private MainViewModel vm;

    [ObservableProperty] private string currentPeriod = "", nextPeriod = "";
    [ObservableProperty] private bool transferOpeningBalances = true, transferOpeningStock = true,
                                      transferLedgers = true, transferItems = true,
                                      transferSettings = true, switchToNewYear = true;
    [ObservableProperty] private string log = "";
    [ObservableProperty] private bool busy, canTransfer;
    [ObservableProperty] private FyRow? selectedYear;

    /// <summary>Every financial year of the open company, created or not.</summary>
    public ObservableCollection<FyRow> Years { get; } = new();

    /// <summary>Company NUMBER the open DB belongs to — the year catalogue is keyed by it.</summary>
    private string number = "";
    private int currentStartYear;
    /// <summary>
    /// Always one more than currentStartYear, so a current year starting 2024 gives a next year
    /// starting 2025.
    /// </summary>
    private int nextStartYear;

    public YearEndTransferViewModel(MainViewModel main)
    {
        vm = main;
    }

    public void Initialize()
    {
        var located = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
        // When the path matches no catalogue entry, number stays empty and CanTransfer is false,
        // so TransferAsync returns at its first check.
        if (located is null)
        {
            Log = "Could not identify the current company / financial year.";
            CanTransfer = false;
            return;
        }
        number = located.Value.number;
        currentStartYear = located.Value.startYear;
        nextStartYear = currentStartYear + 1;
        CurrentPeriod = CompanyCatalog.FyPeriod(currentStartYear);
        NextPeriod    = CompanyCatalog.FyPeriod(nextStartYear);
        CanTransfer   = true;
        LoadYears();
        vm.StatusText = "Year-End Data Transfer";
    }

    /// <summary>
    /// Every financial year of this company, created or not; the current one is selected.
    /// </summary>
    private void LoadYears()
    {
        Years.Clear();
        foreach (var fy in CompanyCatalog.FinancialYears(number))
            Years.Add(new FyRow
            {
                StartYear = fy.StartYear,
                Exists    = CompanyCatalog.YearExists(number, fy.StartYear),
                IsCurrent = fy.StartYear == currentStartYear,
                Label     = fy.Period + (fy.StartYear == currentStartYear ? "   (current)" : "")
            });
        // Falls back to the last row when the current year is not in the catalogue, and to null
        // when the list is empty.
        SelectedYear = Years.FirstOrDefault(y => y.IsCurrent) ?? Years.LastOrDefault();
    }

    /// <summary>Open the year selected in the list. Years not created yet are explained.</summary>
    [RelayCommand]
    private void OpenSelectedYear()
    {
        FyRow? row = SelectedYear;
        if (row is null) return;

        // The current year is already open, so only the dashboard is shown and nothing is
        // reopened.
        if (row.IsCurrent)
        {
            vm.ShowDashboard();     // already open
            return;
        }
        if (!row.Exists)
        {
            MessageBox.Show(
                $"The year {CompanyCatalog.FyPeriod(row.StartYear)} has not been created yet.\n\n" +
                "Use “Create Next Year & Transfer” below to create it.",
                "Year not created", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        vm.OpenCompany(CompanyCatalog.EntryFor(number, row.StartYear));
    }

    [RelayCommand]
    private async Task TransferAsync()
    {
        // Blocks a second run while one is in progress, and any run before Initialize has found
        // the company.
        if (Busy || !CanTransfer || string.IsNullOrEmpty(number)) return;

        if (CompanyCatalog.YearExists(number, nextStartYear))
        {
            // Re-running is allowed: the year's own transactions are kept and only its
            // OPENING BALANCES / OPENING STOCK are replaced by a fresh carry-forward.
            var redo = MessageBox.Show(
                $"Financial year {NextPeriod} already exists.\n\nOnly its OPENING BALANCES and OPENING STOCK will be refreshed from {CurrentPeriod} " +
                "(the old opening entries are replaced). That year's own transactions are kept.\n\nContinue?",
                "Year already exists", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (redo != MessageBoxResult.Yes) return;
        }

        Busy = true;
        Log = "";
        // Read once here, so the carry-forward always copies from the database that was open when
        // the transfer started.
        string source = AppServices.DbPath;

        try
        {
            Append("Taking a backup before the transfer…");
            // The backup is taken before the new year is added or written to.
            var backup = await BackupRunner.NowAsync(number, "yearend");
            Append("  " + backup.Message);

            // Returns the new year's database path, which becomes the carry-forward target.
            string target = CompanyCatalog.AddFinancialYear(number, nextStartYear, SwitchToNewYear);

            var opts = new YearEndOptions
            {
                OpeningBalances = TransferOpeningBalances,
                OpeningStock    = TransferOpeningStock,
                Ledgers         = TransferLedgers,
                Items           = TransferItems,
                Settings        = TransferSettings
            };

            // Run on a worker thread so the window stays responsive; each log line reaches the UI
            // through Append.
            await Task.Run(async () =>
                await YearEndService.CarryForwardAsync(source, target, nextStartYear, opts, Append));

            if (SwitchToNewYear)
            {
                Append($"\nOpening the new year {NextPeriod} ...");
                vm.OpenCompany(new CompanyEntry
                {
                    Name    = AppServices.CompanyName,
                    Number  = number,
                    StartYear = nextStartYear,
                    DbPath  = target,
                    Period  = NextPeriod
                });
            }
            else
            {
                Append($"\nDone. {NextPeriod} is ready - pick it from Select Company when you want to work in it.");
            }
        }
        catch (Exception ex)
        {
            // Errors go only to the log and are not rethrown; the finally block still clears Busy
            // so the command can run again.
            Append("ERROR: " + ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => vm.ShowDashboard();

    /// <summary>
    /// Dispatcher.Invoke is synchronous, so the worker waits until each line has been added before
    /// it continues.
    /// </summary>
    private void Append(string line)
    {
        // The carry-forward runs off the UI thread; marshal each log line back to it.
        System.Windows.Application.Current.Dispatcher.Invoke(() => Log += line + "\n");
    }

    // Opening balances need the ledgers, opening stock needs the items.
    partial void OnTransferOpeningBalancesChanged(bool value)
    {
        // For example, ticking opening balances while ledgers are off turns ledgers on; ledgers
        // changing to true fires its own hook, which does nothing when the value is true.
        if (value) TransferLedgers = true;
    }

    partial void OnTransferOpeningStockChanged(bool value)
    {
        if (value) TransferItems = true;
    }

    partial void OnTransferLedgersChanged(bool value)
    {
        // Unticking ledgers clears opening balances; that hook then sees false and changes
        // nothing, so the two hooks never loop.
        if (!value) TransferOpeningBalances = false;
    }

    partial void OnTransferItemsChanged(bool value)
    {
        // This mirrors the ledger rule: with items off, opening stock cannot stay on.
        if (!value) TransferOpeningStock = false;
    }
}
