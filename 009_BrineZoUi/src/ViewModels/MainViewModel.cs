using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using BrineZo.Domain;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The main window's model: the pinned favourites are loaded (those that still resolve), then the
    /// company list is shown with the backup notice, and the update check starts.
    /// </summary>
    public MainViewModel()
    {
        foreach (var pin in FavouritesService.Load())
            if (ResolveFav(pin) is { } fav) Favourites.Add(fav);
        Favourites.CollectionChanged += OnFavouritesChanged;
        ShowCompanySelection();
        _ = CheckForUpdateAsync();
    }

    /// <summary>On exit: the phone-sync host stops.</summary>
    public async Task StopMobileSyncAsync()
    {
        if (mobileSync.IsRunning) await mobileSync.StopAsync();
    }

    [ObservableProperty] private object? currentViewModel;
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private string tickHint = "";

    /// <summary>
    /// Set when a backup is overdue and visible as a top-bar banner — empty
    /// when everything is fine.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBackupNotice))]
    private string backupNotice = "";

    public bool HasBackupNotice => !string.IsNullOrEmpty(BackupNotice);

    /// <summary>The tooltip behind the banner — the gist, then the full detail.</summary>
    [ObservableProperty] private string backupNoticeDetail = "";

    /// <summary>
    /// Version text of a newer release, or empty when up to date (or when
    /// the check didn't run / couldn't reach the update service).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateNotice))]
    private string updateNotice = "";

    public bool HasUpdateNotice => !string.IsNullOrEmpty(UpdateNotice);

    /// <summary>One follow-up after the window opens: ask whether a newer
    /// release exists than the one running. Quietly — the dashboard simply
    /// shows nothing when there is no news.</summary>
    public async Task CheckForUpdateAsync()
    {
        try
        {
            var release = await UpdateCheck.CheckAsync();
            UpdateNotice = release is null ? "" : $"New version {release.Version}";
        }
        catch
        {
            UpdateNotice = "";   // offline or unreachable — never speak
        }
    }

    /// <summary>
    /// Recompute the banner — once when the window opens, again whenever the
    /// backup state may have changed. Quietly — the backup is a nicety, and a
    /// failure here must not add a scolding.
    /// </summary>
    public void RefreshBackupNotice()
    {
        void Notice(string gist, string detail) { BackupNotice = gist; BackupNoticeDetail = detail; }
        BackupNotice = "";
        BackupNoticeDetail = "";

        try
        {
            var config = BackupConfig.Load();
            if (!config.IsConfigured) { Notice("⛁ No backup folder set", "No backup folder is set, so nothing is being backed up. Configuration → Backup."); return; }

            if (IsCompanyOpen && CurrentCompanyNumber is { } number)
            {
                var last = config.LastBackupLine(number);
                if (last is null)
                { Notice("⛁ Never backed up", "This company has never been backed up from this PC. Configuration → Backup → Backup Now."); return; }
                if (last.Value.Stale)
                { Notice("⛁ " + last.Value.Text, last.Value.Text + " - take one now from Configuration → Backup."); return; }
            }

            // Nothing for the open company (or no company open) — but is the
            // last restore check overdue?
            if (config.RestoreCheckNudge is { } nudge)
                Notice("⛁ Backup never checked", nudge);
        }
        catch
        {
            // Backup bookkeeping never obstructs work
        }
    }

    [ObservableProperty] private bool isCompanyOpen;

    // ---------------- Header: company / year banner ---------------

    public string CompanyName => !string.IsNullOrWhiteSpace(AppServices.CompanyName) ? AppServices.CompanyName : "Company";

    public string FinancialYear => AppServices.FyLabel;

    // ---------------- Mobile Sync ----------------
    // The phone app connects to this computer over the local network, and
    // over the internet through a relay where the licence and the online
    // settings allow it. A phone asking over the internet must be approved.

    private readonly BrineZo.Sync.SyncHost mobileSync = new();
    private bool pairAskWired;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MobileSyncLabel))]
    private bool isMobileSyncOn;

    private bool keepSyncWhileOpen;
    private DispatcherTimer? idleTimer;

    /// <summary>Mail a pairing code to the licence holder's address; returns
    /// the masked address it went to.</summary>
    private static async Task<string> MailPairCodeAsync(string code)
    {
        var to = new BrineZo.Licensing.LicenseService().Store.Load()?.License.Email ?? "";
        if (string.IsNullOrWhiteSpace(to))
            throw new InvalidOperationException("This computer's licence carries no email address, so the code cannot be posted to you. Pair at the computer by scanning the QR code.");

        var smtp = SmtpConfig.Load();
        if (!smtp.IsConfigured)
            throw new InvalidOperationException("Email is not set up on this computer (Configuration → Email), so the code cannot be posted to you. Pair at the computer by scanning the QR code.");

        var body = $"Somebody asked to connect a phone to Manditally on this computer ({Environment.MachineName}).\n\n    Pairing code:  {code}\n\nType it in the Manditally mobile app within 5 minutes, along with your Mobile Code. It works\nfor ONE phone and then stops working.\n\nIf this was not you, do nothing - no phone has been connected and the code dies by itself in\nfive minutes. But whoever asked already knows your Mobile Code, so tell LorriDex.";
        await EmailService.SendAsync(smtp, to.Trim(), "", "Manditally - pairing code for your phone", body, Array.Empty<string>());
        return MaskEmail(to.Trim());
    }

    private static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 0) return "your registered address";
        var local = email.Substring(0, at);
        return $"{local[0]}{new string('*', Math.Max(3, local.Length - 1))}{email.Substring(at)}";
    }

    /// <summary>A phone asks to pair over the internet — the user approves or denies.</summary>
    private void OnPairRequested(BrineZo.Sync.PendingPair pair)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            var dialog = new BrineZo.Ui.Views.PairApprovalDialog(pair);
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
            dialog.ShowDialog();
            if (dialog.Denied) mobileSync.DenyPair(pair.Id);
            StatusText = dialog.Connected
                ? "Phone \"" + pair.DeviceName + "\" connected over the internet."
                : dialog.Denied
                    ? "Phone \"" + pair.DeviceName + "\" was denied."
                    : "Phone \"" + pair.DeviceName + "\" did not connect - the request timed out.";
        }));
    }

    /// <summary>The label the control actually shows.</summary>
    public string MobileSyncLabel => IsMobileSyncOn ? "📱 Disconnect" : "📱 Connect";

    [RelayCommand]
    private async Task ToggleMobileSyncAsync()
    {
        if (!mobileSync.IsRunning && Blocks("MOBILE_SYNC")) return;

        try
        {
            // Switched on or off, always carry the plain PIN file from an older
            // build away: a leftover plain file is a usable credential for
            // whoever reads this folder.
            DropLegacyPairCodeFile();

            if (mobileSync.IsRunning)
            {
                await mobileSync.StopAsync();
                StopIdleWatch();
                IsMobileSyncOn = false;
                StatusText = "Mobile sync stopped.";
                return;
            }

            await StartMobileSyncAsync(askPassword: true, showQr: true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Mobile Sync",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>Start mobile sync on opening a company when the online settings ask for it.</summary>
    private async Task AutoStartMobileSyncAsync()
    {
        try
        {
            if (mobileSync.IsRunning) return;
            var online = MobileOnlineConfig.Load();
            if (!online.Enabled || !online.AutoStart) return;
            if (!Editions.Allowed("MOBILE_SYNC") || !Editions.Allowed("MOBILE_ONLINE")) return;
            DropLegacyPairCodeFile();
            await StartMobileSyncAsync(askPassword: false, showQr: false);
        }
        catch (Exception ex)
        {
            StatusText = "Mobile sync did not start automatically: " + ex.Message;
        }
    }

    private async Task StartMobileSyncAsync(bool askPassword, bool showQr)
    {
        var settings = await AppServices.Masters.GetSettingsAsync();
        if (askPassword && settings.GetValueOrDefault("security.enabled", "") == "1")
        {
            var confirm = new BrineZo.Ui.Views.PasswordConfirmDialog(
                "Mobile sync opens this computer to your phone over Wi-Fi. Enter the company password to continue.",
                settings.GetValueOrDefault("security.password_hash", ""))
            {
                Owner = System.Windows.Application.Current.MainWindow,
            };
            if (confirm.ShowDialog() != true) return;
        }

        var check = new BrineZo.Licensing.LicenseService().Check(null);
        if (!check.IsRunnable || check.License is null)
        {
            System.Windows.MessageBox.Show("Mobile sync needs a valid license on this computer.\n\n" + check.Message, "Mobile Sync",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var mobileCode = BrineZo.Licensing.MobileCode.For(check.License.DisplaySerial);
        if (mobileCode.Length == 0)
        {
            System.Windows.MessageBox.Show("This license has no serial number, so no Mobile Code can be worked out for it. Please re-activate the license.", "Mobile Sync",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var companyNumber = CompanyCatalog.LocateByDbPath(AppServices.DbPath)?.number;

        var online = MobileOnlineConfig.Load();
        BrineZo.Sync.RelayOptions? relay = null;
        if (online.Enabled && Editions.Allowed("MOBILE_ONLINE"))
        {
            var fingerprint = new BrineZo.Licensing.LicenseService().BuildStatusRequest()?.Fingerprint
                              ?? BrineZo.Licensing.MachineFingerprint.Current().Canonical;
            relay = new BrineZo.Sync.RelayOptions(online.RelayHostClean, check.License.DisplaySerial, fingerprint,
                mobileCode, online.PcName, online.AllowRemotePair);
        }

        if (!pairAskWired)
        {
            mobileSync.PairRequested += OnPairRequested;
            pairAskWired = true;
        }

        await mobileSync.StartAsync(CompanyCatalog.DataRoot, mobileCode, companyNumber, 5443, () =>
        {
            var live = new BrineZo.Licensing.LicenseService().Check(null);
            return live.IsRunnable ? null : "This computer's licence is not valid right now: " + live.Message;
        }, relay, MailPairCodeAsync);

        IsMobileSyncOn = true;
        StatusText = relay is null
            ? "Mobile sync on — " + mobileSync.HttpsUrl
            : "Mobile sync on — " + mobileSync.HttpsUrl + " · internet via " + online.RelayHostClean;
        keepSyncWhileOpen = relay is not null && online.KeepWhileOpenSelected;
        StartIdleWatch();

        if (showQr)
            new BrineZo.Ui.Views.MobileSyncWindow(mobileSync) { Owner = System.Windows.Application.Current.MainWindow }.Show();
    }

    /// <summary>Once a minute: note internet use in the status line, and
    /// disconnect after five idle minutes unless told to keep the sync open.</summary>
    private void StartIdleWatch()
    {
        StopIdleWatch();
        idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        idleTimer.Tick += async (_, _) =>
        {
            if (!mobileSync.IsRunning) { StopIdleWatch(); return; }

            var relay = mobileSync.Relay;
            if (relay is not null && relay.IsConnected
                && DateTime.UtcNow - mobileSync.LastViaRelayUtc < TimeSpan.FromMinutes(2)
                && StatusText.StartsWith("Mobile sync on", StringComparison.Ordinal)
                && !StatusText.Contains("via internet", StringComparison.Ordinal))
            {
                StatusText = "Mobile sync on — a phone is working via internet (" + relay.Options.RelayHost + ").";
            }

            if (keepSyncWhileOpen) return;

            if (mobileSync.HasClient && DateTime.UtcNow - mobileSync.LastActivityUtc > TimeSpan.FromMinutes(5))
            {
                await mobileSync.StopAsync();
                StopIdleWatch();
                IsMobileSyncOn = false;
                StatusText = "Mobile sync auto-disconnected (idle 5 min) - press Connect when needed.";
            }
        };
        idleTimer.Start();
    }

    private void StopIdleWatch()
    {
        idleTimer?.Stop();
        idleTimer = null;
    }

    /// <summary>Remove the plain-text mobile-paircode.txt an older build left
    /// next to the program.</summary>
    private static void DropLegacyPairCodeFile()
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "mobile-paircode.txt");
            if (System.IO.File.Exists(path)) File.Delete(path);
        }
        catch { /* a leftover stub is no worse than no file */ }
    }


    // ---------------- Financial-year switcher ----------------

    /// <summary>
    /// The periods of the open company's book — one menu row each, the open
    /// one ticked.
    /// </summary>
    public IReadOnlyList<FyMenuItem> FinancialYears
    {
        get
        {
            var loc = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
            if (loc is null) return Array.Empty<FyMenuItem>();

            return CompanyCatalog.FinancialYearDbs(loc.Value.number)
                .Select(f => new FyMenuItem(f.startYear, f.period, f.dbPath, f.startYear == loc.Value.startYear))
                .ToList();
        }
    }

    /// <summary>
    /// Switch to another financial year of the same company.
    /// </summary>
    [RelayCommand]
    private void SwitchYear(FyMenuItem? fy)
    {
        if (fy is null || fy.IsCurrent) return;
        var loc = CompanyCatalog.LocateByDbPath(AppServices.DbPath);
        if (loc is null) return;
        OpenCompany(CompanyCatalog.EntryFor(loc.Value.number, fy.StartYear));
    }

    // ---------------- Color theme panel ----------------

    /// <summary>Drives the shortcut row.</summary>
    public IReadOnlyList<ShortcutItem> Shortcuts { get; } = ShortcutHub.Items;

    /// <summary>The colour themes, in the order they appear in the pad.</summary>
    public IReadOnlyList<ColorTheme> Themes { get; } = ColorTheme.All;

    [ObservableProperty] private bool isThemePadOpen;

    [RelayCommand]
    private void ToggleThemePad()
    {
        // The Color Theme control is licence-gated.
        if (Blocks("COLOR_THEME")) return;
        IsThemePadOpen = !IsThemePadOpen;
    }

    /// <summary>Commit a theme chosen in the pad — close the pad and remember it.</summary>
    [RelayCommand]
    private void SelectTheme(ColorTheme? theme)
    {
        if (theme is not null)
            ThemeService.Apply(theme, true);
        IsThemePadOpen = false;
    }

    // ---------------- Navigation ----------------

    /// <summary>
    /// The load started by the last navigation. Tests await it; the running
    /// app never reads it.
    /// </summary>
    public Task? LastNavigation { get; private set; }

    private void Track(Task load) => LastNavigation = load;

    [ObservableProperty] private string? selectedKey;

    // ---------------- Back navigation ----------------
    // Drill-downs push the outgoing view, so Escape and the Back button step
    // the same way: newest first. Any other view switch clears the stack.

    private readonly Stack<object> backStack = new();
    private bool keepHistory;
    private bool entryReturnsOnSave;

    partial void OnCurrentViewModelChanged(object? value)
    {
        TickHint = "";
        if (keepHistory)
        {
            keepHistory = false;
            return;
        }
        backStack.Clear();
    }

    /// <summary>Shown in the Back button's bar — what's underneath.</summary>
    public bool CanGoBack => backStack.Count > 0;

    /// <summary>F12 at a screen with an Entry behind it — ask, and step back.</summary>
    public void CloseEntry()
    {
        if (System.Windows.MessageBox.Show(
                "Exit this screen?",
                "Manditally",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;
        GoBack();
    }

    public void GoBack()
    {
        entryReturnsOnSave = false;     // empty stack or not, no opening save follows F12
        if (backStack.Count == 0) { ShowDocuments(); return; }
        var previous = backStack.Pop();
        keepHistory = true;
        CurrentViewModel = previous;
        // The screen stepped back to refreshes, since the data may have
        // changed underneath it.
        if (previous is ReportHostViewModel rhvm)
        {
            rhvm.ReturningFromDrill = true;
            _ = rhvm.RunAsync();
        }
        else if (previous is SaleRegisterViewModel srvm) _ = srvm.RefreshAsync();
        else if (previous is DocumentListViewModel dlvm) _ = dlvm.RefreshAsync();
        else if (previous is DashboardViewModel dvm) _ = dvm.InitializeAsync();
    }

    // ---------------- Drilling from reports into Entries ----------------
    // The report is left exactly as it is; the opened document is one Back
    // press away.

    /// <summary>Open an Entry of any kind over the current report; Back returns.</summary>
    public void DrillToDocument(long documentId, string typeCode)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        OpenDocument(documentId, typeCode, copy: false, returnOnSave: true);
    }

    /// <summary>Open a copy of the document over the current report. Types
    /// without a copy function are refused.</summary>
    public void DrillToCopy(long documentId, string typeCode)
    {
        if (!WarnIfNotCopyable(typeCode)) return;
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        OpenDocument(documentId, typeCode, copy: true, returnOnSave: true);
    }

    // ---------------- Entries menu ----------------

    public BrineZo.Domain.Entities.Document? LastSavedDoc { get; set; }

    /// <summary>Pseudo-code for the menu row of the two-party Form-I (Dr.)
    /// in Bulk. Never reaches DocTypes — it opens its own entry screen.</summary>
    public const string BulkFormIKey = "FORM_I_DR_BULK";

    /// <summary>After a document is saved: back to where it came from when it
    /// was opened from there, else a fresh screen of the same type.</summary>
    public void AfterSaveNew(string typeCode)
    {
        if (entryReturnsOnSave) { GoBack(); return; }
        NewDocument(typeCode);
    }

    /// <summary>
    /// The document types grouped by their module — Trade first, then
    /// Finance, Mandi, Inventory and the rest. Opening, generated and book
    /// types never appear here.
    /// </summary>
    public List<IGrouping<string, NavEntry>> EntryGroups => BrineZo.Domain.DocTypes.All.Values
        .Where(c => !c.IsOpening)
        .Where(c => c.Generated is not true && c.Code != "CASH_BOOK" && c.Code != "JOURNAL_BOOK" && c.Code != "MILLING")
        .Where(c => c.Code is not ("SALE_BILL_GST" or "PURCHASE_BILL_GST") || AppServices.GstSaleBill)
        .Select(c => new NavEntry(c.Code, c.Name, c.Module))
        .Append(new NavEntry(BulkFormIKey, "Form-I (Dr.) in Bulk", "Mandi"))
        .GroupBy(e => e.Module)
        .OrderBy(g => g.Key switch { "Trade" => 0, "Finance" => 1, "Mandi" => 2, "Inventory" => 3, _ => 4 })
        .ToList();

    /// <summary>
    /// Nudge the Entry menu's groups — used after a company or year switch.
    /// </summary>
    public void RefreshEntryMenu() => OnPropertyChanged(nameof(EntryGroups));

    /// <summary>
    /// The opening entry types (kept out of <see cref="EntryGroups"/>).
    /// </summary>
    public List<NavEntry> OpeningEntries { get; } = BrineZo.Domain.DocTypes.All.Values
        .Where(c => c.IsOpening)
        .Select(c => new NavEntry(c.Code, c.Name, c.Module))
        .ToList();

    /// <summary>
    /// The report catalogue, grouped Tally-style. Each key resolves to a report
    /// at <c>OpenReport</c> time.
    /// </summary>
    public List<ReportGroup> ReportGroups { get; } = new()
    {
        new ReportGroup("Quick", new[] { new ReportNav("duebal", "Bills Outstanding") }),
        new ReportGroup("Co. Balances", new[] { new ReportNav("partybalmulti", "All Session Balances") }),
        new ReportGroup("Financial Statements", new[]
        {
            new ReportNav("trading", "☆F10 Tally Report – Trading, Profit & Loss"),
            new ReportNav("balancesheet", "Balance Sheet"),
            new ReportNav("trading", "Trading Profit & Loss"),
            new ReportNav("depreciation", "Depreciation Chart"),
        }),
        new ReportGroup("Interest", new[]
        {
            new ReportNav("interestsc", "Statement of Charges"),
            new ReportNav("interestsimple", "Normal Interest"),
            new ReportNav("interestgroup", "Group Interest"),
            new ReportNav("interestgroupsc", "Group Interest (SC)"),
            new ReportNav("bankinterest", "Bank Loan"),
            new ReportNav("interestkm", "Katamamiti"),
            new ReportNav("interest", "Interest (All Parties)"),
            new ReportNav("interestdr", "Interest on Debtors"),
        }),
        new ReportGroup("Day Books", new[]
        {
            new ReportNav("daybook", "Day Book"),
            new ReportNav("cashbook", "CASH BOOK"),
            new ReportNav("journalbook", "JOURNAL BOOK"),
        }),
        new ReportGroup("Trial Balance", new[]
        {
            new ReportNav("trial", "Trial Balance"),
            new ReportNav("partybal", "Filtered Trial Balance"),
            new ReportNav("grouptrial", "Group Summary"),
            new ReportNav("ledger", "★ Ledger (Statement of Account) — alt+1 / Ctrl+L to switch personality"),
            new ReportNav("ledgermulti", "Ledger (Multi-Year)"),
        }),
        new ReportGroup("Profitability", new[] { new ReportNav("profit", "🚀 Profit (MakChart)"), new ReportNav("mandiexp", "Mandi Expenses Share") }),
        new ReportGroup("Registers", new[]
        {
            new ReportNav("regbook", "Register Book"),
            new ReportNav("freight", "Freight / Bilty Register"),
            new ReportNav("dispatch", "Dispatch Register"),
            new ReportNav("drcrnote", "Debit / Credit Note Register"),
            new ReportNav("inout", "Inward / Outward Register"),
            new ReportNav("challanreg", "Delivery Challan Register"),
        }),
        new ReportGroup("Mandi Forms", new[]
        {
            new ReportNav("formm", "Form M - Market Fees"),
            new ReportNav("forma", "Form A - HRDF (Cess)"),
            new ReportNav("formmj", "Form M (Form-J List)"),
            new ReportNav("formaj", "Form A (Form-J List)"),
            new ReportNav("forml1", "Form L1 (Market Fees)"),
            new ReportNav("forme", "Form E (HRDF)"),
        }),
        new ReportGroup("GST", new[]
        {
            new ReportNav("gstr3b", "GSTR-3B"),
            new ReportNav("gst", "GST Summary"),
            new ReportNav("hsn", "HSN Summary"),
            new ReportNav("gstr1", "GSTR-1 (Outward Supplies)"),
            new ReportNav("gstr1tally", "GSTR-1 (Section-wise)"),
            new ReportNav("gstr2", "GSTR-2 (Inward Supplies)"),
            new ReportNav("gstr2tally", "GSTR-2 (Section-wise, Inward)"),
            new ReportNav("gstr2brecon", "GSTR-2B Reconciliation"),
        }),
        new ReportGroup("TDS", new[] { new ReportNav("tds", "TDS Statement"), new ReportNav("tdssale", "TCS Statement"), new ReportNav("tcs", "TCS Collected at Sale") }),
        new ReportGroup("Receivables / Payables", new[]
        {
            new ReportNav("duebal", "Due Balance"),
            new ReportNav("duebal", "Bills Outstanding"),
            new ReportNav("billwiseout", "Bill-wise Outstanding"),
            new ReportNav("msmeout", "MSME O/s Ledgers (45 D)"),
        }),
        new ReportGroup("Stock", new[]
        {
            new ReportNav("stockbal", "Commodity Wise Balance"),
            new ReportNav("stockdet", "Commodity Wise Detail"),
            new ReportNav("closingstock", "Closing Stock Valuation"),
            new ReportNav("avgrate", "Average Rate"),
            new ReportNav("batchexp", "Batch Expiry"),
            new ReportNav("oilstock", "Oil Stock Balance"),
            new ReportNav("dheri", "Dheri-wise Stock (Form-J)"),
            new ReportNav("pending", "Pending Dheri"),
            new ReportNav("bardanabal", "Bardana Balance"),
        }),
        new ReportGroup("Sale Bills", new[]
        {
            new ReportNav("saleformi", "SALE – Party Wise Detail"),
            new ReportNav("purchasereport", "PURCHASE – Party Wise Detail"),
            new ReportNav("salereg", "SALE REGISTER – Party Wise"),
            new ReportNav("purreg", "PURCHASE REGISTER – Party Wise"),
            new ReportNav("tagprint", "Party Sale Tag Print"),
        }),
        new ReportGroup("Commission Bills", new[]
        {
            new ReportNav("commsaleform", "COMMISSION SALE – Party Wise Detail"),
            new ReportNav("commsalereg", "COMMISSION SALE REGISTER – Party Wise"),
            new ReportNav("commpurreg", "COMMISSION PURCHASE REGISTER – Party Wise"),
        }),
    };

    // ---------------- Favourites — the left-hand menu ----------------

    /// <summary>The pinned entries, in display order.</summary>
    public ObservableCollection<FavItem> Favourites { get; } = new();

    public bool HasFavourites => Favourites.Count > 0;

    /// <summary>Stable keys of the pinned entries — drives the "add" panel's
    /// pinned/unpinned state ("kind:id").</summary>
    public IReadOnlyCollection<string> FavouriteKeys => Favourites.Select(f => $"{f.Kind}:{f.Id}").ToArray();

    private void OnFavouritesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasFavourites));
        OnPropertyChanged(nameof(FavouriteMenu));
        OnPropertyChanged(nameof(FavouriteKeys));
    }

    /// <summary>The native shortcut that already owns a pinned entry's row.
    /// Those favourites keep their key; the rest get the Ctrl numbers in
    /// order.</summary>
    private static string? NativeFavShortcut(FavItem f) => f.Id switch
    {
        "JOURNAL" => "F3",
        "FORM_J" => "F4",
        "FORM_I_DR" => "F5",
        "FORM_I_CR" => "F11",
        "SALE_BILL" => "F12",
        "partybal" => "F9",
        _ => null,
    };

    /// <summary>
    /// The menu's shape. Natives keep their keys; favourites Ctrl+1 up.
    /// </summary>
    public IReadOnlyList<FavMenuItem> FavouriteMenu
    {
        get
        {
            var rows = new List<FavMenuItem>();
            var slot = 0;                                    // Ctrl numbers skip the native rows
            foreach (var f in Favourites)
            {
                var shortcut = NativeFavShortcut(f);
                if (shortcut is null)
                {
                    slot++;
                    shortcut = slot <= 9 ? $"Ctrl+{slot}" : "";   // no Ctrl digit beyond 9
                }
                rows.Add(new FavMenuItem(f, f.Name, shortcut));
            }
            return rows;
        }
    }

    /// <summary>
    /// Map a favourite pin to a FavItem with the current name.
    /// Returns null when the doc type or report key is unresolvable.
    /// </summary>
    private FavItem? ResolveFav(FavItem f)
    {
        if (f.Kind == "doc")
        {
            if (f.Id == BulkFormIKey) return new FavItem("doc", f.Id, "Form-I (Dr.) in Bulk");
            if (!BrineZo.Domain.DocTypes.All.TryGetValue(f.Id, out var cfg)) return null;
            return new FavItem("doc", f.Id, cfg.Name);
        }
        if (f.Kind == "report")
        {
            var nav = ReportGroups.SelectMany(g => g.Reports).FirstOrDefault(x => x.Key == f.Id);
            return nav is not null ? new FavItem("report", f.Id, nav.Name) : null;
        }
        return null;
    }

    /// <summary>Toggle a pin: called with a NavEntry (left menu), a ReportNav
    /// (report lists) or a FavItem (the panel's own star).</summary>
    [RelayCommand]
    private void AddFavourite(object? item)
    {
        FavItem? fav = item switch
        {
            NavEntry d => new FavItem("doc", d.Code, d.Name),
            ReportNav r => new FavItem("report", r.Key, r.Name),
            FavItem f => f,
            _ => null,
        };
        if (fav is null) return;

        var existing = Favourites.FirstOrDefault(f => f.Kind == fav.Kind && f.Id == fav.Id);
        if (existing is not null)
        {
            Favourites.Remove(existing);
            FavouritesService.Save(Favourites);
            StatusText = $"Unpinned '{existing.Name}' from Favourites.";
            return;
        }

        Favourites.Add(fav);
        FavouritesService.Save(Favourites);
        StatusText = $"Pinned '{fav.Name}' to Favourites.";
    }

    [RelayCommand]
    private void RemoveFavourite(FavItem? fav)
    {
        // No confirm — the ⋮ menu and the ✕ button are the deliberate gesture.
        if (fav is null) return;
        Favourites.Remove(fav);
        FavouritesService.Save(Favourites);
    }

    [RelayCommand]
    private void OpenFavourite(FavItem? fav)
    {
        if (fav is null) return;
        if (fav.Kind == "report") { OpenReport(fav.Id); return; }
        NewDocument(fav.Id);
    }

    /// <summary>Ctrl+1/Ctrl+2… — the Nth favourite whose shortcut is a number
    /// (the natives' rows are skipped).</summary>
    [RelayCommand]
    private void OpenFavouriteByIndex(string? n)
    {
        if (!int.TryParse(n, out var target) || target < 1) return;
        var slot = 0;
        foreach (var f in Favourites)
        {
            if (NativeFavShortcut(f) is not null) continue;
            if (++slot == target) { OpenFavourite(f); return; }
        }
    }

    // ---------------- Company selection (shown until a company is opened) ----------------

    public void ShowCompanySelection()
    {
        IsCompanyOpen = false;
        RefreshBackupNotice();   // the count stopped ticking when the books closed
        var vm = new CompanyViewModel(this);
        CurrentViewModel = vm;
        vm.Load();
    }

    /// <summary>
    /// Activate a company's financial year: initialize its books off the UI
    /// thread, ask for the password where one is set, then enter the app.
    /// </summary>
    public async void OpenCompany(CompanyEntry entry)
    {
        // A registry file edited outside the program is restored from the
        // book; the user is told so.
        if (CompanyCatalog.IsTampered(entry.Number))
        {
            System.Windows.MessageBox.Show(
                "Security alert: this company's registry file (company.json) was modified outside Manditally.\n\n" +
                "Editing the data files directly can corrupt your books. The correct details have been restored " +
                "from the database. Please do not edit these files.",
                "Manditally - registry tampered", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        CompanyCatalog.EnsureSecurityConsistent(entry.Number);
        var security = CompanyCatalog.ReadSecurity(entry.DbPath);

        // The books open now, so a cancelled password dialog must reopen these.
        var previousDb = AppServices.DbPath;
        var previous = IsCompanyOpen ? CompanyCatalog.LocateByDbPath(previousDb) : null;

        // Start loading now — the books open behind the password dialog.
        var opening = Task.Run(() => AppServices.Initialize(entry.DbPath, entry.StartYear));

        string? recoveredHash = null;
        bool masterReset = false;   // acted on only after the books are open

        if (security.GetValueOrDefault("security.enabled", "") == "1")
        {
            var login = new BrineZo.Ui.Views.CompanyLoginDialog(entry.Name, security)
            {
                Owner = System.Windows.Application.Current.MainWindow,
            };
            if (login.ShowDialog() != true)      // cancelled — no entering the company
            {
                await SwallowFaults(opening);
                if (previous is { } prev)
                    await SwallowFaults(Task.Run(() => AppServices.Initialize(previousDb, prev.startYear)));
                return;
            }
            recoveredHash = login.RecoveredPasswordHash;
            masterReset = login.MasterResetUsed;
        }

        var loading = new BrineZo.Ui.Views.LoadingWindow($"Opening {entry.Name}…", null)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        loading.Show();
        var minShow = Task.Delay(800);

        try
        {
            await opening;
        }
        catch (Exception ex)
        {
            loading.Close();
            // Show the whole chain, not just the outermost frame — root causes
            // live inside the inner exceptions.
            var parts = new System.Text.StringBuilder();
            for (Exception? current = ex; current is not null; current = current.InnerException)
            {
                if (parts.Length == 0 || !parts.ToString().Contains(current.Message))
                    parts.Append(parts.Length == 0 ? "" : "\n\n").Append(current.Message);
            }
            System.Windows.MessageBox.Show($"Could not open '{entry.Name}':\n\n{parts}", "Manditally",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // The failed open may have re-pointed the books; the screens still open are the previous year's.
            if (previous is { } back)
                await SwallowFaults(Task.Run(() => AppServices.Initialize(previousDb, back.startYear)));
            return;
        }

        await minShow;
        loading.Close();

        if (recoveredHash is not null)
        {
            await AppServices.Masters.SaveSettingAsync("security.password_hash", recoveredHash);
            CompanyCatalog.PropagateSecurity(entry.Number, entry.DbPath);
        }
        else if (masterReset)
        {
            await AppServices.Masters.SaveSettingAsync("security.enabled", "0");
            await AppServices.Masters.SaveSettingAsync("security.password_hash", "");
            CompanyCatalog.PropagateSecurity(entry.Number, entry.DbPath);
            System.Windows.MessageBox.Show(
                "Password protection has been removed from this company.\n\n" +
                "Set a new password now from Utilities → Security.",
                "Master Reset", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        EnterCompany(entry);
    }

    /// <summary>Await a load task and swallow its exception (observed, not ignored).</summary>
    private static async Task SwallowFaults(Task t)
    {
        try { await t; }
        catch { /* observed: the company was not entered */ }
    }

    /// <summary>Refresh only the title bar's company name.</summary>
    public void RefreshCompanyHeader()
    {
        OnPropertyChanged(nameof(CompanyName));
    }

    /// <summary>Enter the company: stamp it in the catalog, show the banner, go to Dashboard.</summary>
    public void EnterCompany(CompanyEntry entry)
    {
        CompanyCatalog.MarkOpened(entry);
        RefreshEntryMenu();
        OnPropertyChanged(nameof(CompanyName));
        OnPropertyChanged(nameof(FinancialYear));
        OnPropertyChanged(nameof(FinancialYears));
        IsCompanyOpen = true;
        RefreshBackupNotice();
        _ = ReportFontService.LoadAndApplyAsync();   // the company's report font, now its settings can be read
        ShowDashboard();
        _ = AutoStartMobileSyncAsync();
    }

    /// <summary>
    /// The register number of the open company's file — or null before one is
    /// open, or when the file isn't in the catalog any more.
    /// </summary>
    public string? CurrentCompanyNumber
    {
        get
        {
            try { return CompanyCatalog.LocateByDbPath(AppServices.DbPath)?.number; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Close Company: back to the company select with no books open, then
    /// the automatic backup of the closed company when one is due.
    /// </summary>
    [RelayCommand]
    public void CloseCompany()
    {
        // Captured before ShowCompanySelection clears the open company.
        var closing = CurrentCompanyNumber;
        ShowCompanySelection();
        if (closing is not null) _ = BackUpAsync(closing);
    }

    /// <summary>
    /// One backup for a company. Skipped when the last one is still fresh;
    /// any failure lands in the status line only and never interrupts the
    /// close. The banner is settled at the end either way.
    /// </summary>
    public async Task BackUpAsync(string companyNumber)
    {
        try
        {
            if (!BackupRunner.IsAutoDue(companyNumber)) return;   // fresh — nothing to write

            StatusText = "Backing up…";
            StatusText = (await BackupRunner.AutoAsync(companyNumber)).Message;
        }
        catch (Exception ex)
        {
            StatusText = "Backup failed: " + ex.Message;
        }
        finally
        {
            RefreshBackupNotice();   // everything is said about the result — settle the banner
        }
    }

    /// <summary>Create a new company — the settings screen in its create mode.</summary>
    public void ShowCreateCompany()
    {
        IsCompanyOpen = false;
        var vm = new SettingsViewModel(this, true);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }


    [RelayCommand]
    public void ShowDashboard()
    {
        if (!IsCompanyOpen) return;
        var dashboard = new DashboardViewModel(this);
        CurrentViewModel = dashboard;
        Track(dashboard.InitializeAsync());
    }

    // ---------------- Documents / Entries ----------------

    /// <summary>The list of documents — the read screen.</summary>
    [RelayCommand]
    public void ShowDocuments()
    {
        if (!IsCompanyOpen) return;
        var list = new DocumentListViewModel(this);
        CurrentViewModel = list;
        // Two sequential queries on one connection — not Task.WhenAll over one
        // and the same connection.
        Track(LoadListAsync(list));
    }

    /// <summary>
    /// The list's first painting: the Series combo's candidates, then the
    /// rows — in order, on the one connection.
    /// </summary>
    private static async Task LoadListAsync(DocumentListViewModel list)
    {
        await list.LoadSeriesFilterAsync();
        await list.RefreshAsync();
    }

    /// <summary>Cash Book — one entry screen for the day's cash legs.</summary>
    [RelayCommand]
    public void ShowCashBook()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "cashbook";
        var cash = new CashBookEntryViewModel(this);
        CurrentViewModel = cash;
        Track(cash.InitializeAsync());
    }

    /// <summary>Journal Book — one entry screen like the Cash Book's.</summary>
    [RelayCommand]
    public void ShowJournalBook()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "journalbook";
        var journal = new JournalBookEntryViewModel(this);
        CurrentViewModel = journal;
        Track(journal.InitializeAsync());
    }

    /// <summary>Bank Reconciliation — licence-gated.</summary>
    [RelayCommand]
    public void ShowBankReconcile()
    {
        if (!IsCompanyOpen) return;
        if (Blocks("bankreconcile")) return;
        SelectedKey = "bankreconcile";
        var vm = new BankReconcileViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Year-End Transfer Entries.</summary>
    [RelayCommand]
    public void ShowYearEndTransfer()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "yearend";
        var yearEnd = new YearEndTransferViewModel(this);
        yearEnd.Initialize();
        CurrentViewModel = yearEnd;
    }

    /// <summary>A Cash Book screen opened on the given date.</summary>
    private void ShowCashBookForDate(DateTime date)
    {
        var cash = new CashBookEntryViewModel(this) { DocDate = date };
        CurrentViewModel = cash;
        Track(cash.InitializeAsync());
    }

    /// <summary>A stored CASH_BOOK document opened in Alter — the Cash Book of its date.</summary>
    private async Task OpenCashBookDocAsync(long documentId)
    {
        var doc = await AppServices.Documents.GetAsync(documentId);
        ShowCashBookForDate(doc.DocDate.ToDateTime(TimeOnly.MinValue));
    }

    /// <summary>A stored JOURNAL_BOOK document opened in Alter.</summary>
    private async Task OpenJournalBookDocAsync(long documentId)
    {
        SelectedKey = "journalbook";
        var doc = await AppServices.Documents.GetAsync(documentId);
        var journal = new JournalBookEntryViewModel(this);
        CurrentViewModel = journal;
        await journal.InitializeAsync();
        journal.DocDate = doc.DocDate.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>The licence gate: when the edition doesn't include the key,
    /// show the upgrade message. True = shown, stop.</summary>
    internal static bool Blocks(string typeCode)
    {
        if (Editions.Allowed(typeCode)) return false;
        System.Windows.MessageBox.Show(Editions.UpgradeMessage(typeCode), "Upgrade needed",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// A new-Entry screen for the document type. A type outside the licence
    /// shows the upgrade message instead of a screen.
    /// </summary>
    [RelayCommand]
    public void NewDocument(string typeCode)
    {
        if (!IsCompanyOpen) return;
        if (typeCode == BulkFormIKey) { ShowBulkFormI(); return; }
        if (Blocks(typeCode)) return;
        entryReturnsOnSave = false;     // a fresh run, not a drill thread
        SelectedKey = typeCode;
        var cfg = BrineZo.Domain.DocTypes.Get(typeCode);

        object next = typeCode switch
        {
            "OPENING_BALANCE" => new OpeningBalanceEntryViewModel(this, cfg, null),
            "OPENING_STOCK" => new OpeningStockEntryViewModel(this, cfg, null),
            "SALE_VOUCHER" or "PURCHASE_VOUCHER" => new AccountingEntryViewModel(this, cfg, null),
            "BARDANA_VOUCHER" => new BardanaEntryViewModel(this, cfg, null),
            "STOCK_JOURNAL" => new StockJournalEntryViewModel(this, cfg, null),
            _ => cfg.Kind switch
            {
                DocKind.SimpleVoucher => new VoucherEntryViewModel(this, cfg, null),
                DocKind.Journal => new JournalEntryViewModel(this, cfg, null),
                _ => new GoodsEntryViewModel(this, cfg, null),
            },
        };

        CurrentViewModel = next;
        Track((Task)((dynamic)next).InitializeAsync());
    }

    /// <summary>
    /// Open an existing Entry for alteration; saving returns to where it was
    /// opened from.
    /// </summary>
    public void EditDocument(long documentId, string typeCode)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        OpenDocument(documentId, typeCode, copy: false, returnOnSave: true);
    }

    /// <summary>A copy, to be entered fresh.</summary>
    public void CopyDocument(long documentId, string typeCode)
    {
        if (!WarnIfNotCopyable(typeCode)) return;
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        OpenDocument(documentId, typeCode, copy: true, returnOnSave: true);
    }

    /// <summary>A document kind without a copy function: one notice, and
    /// no screen.</summary>
    private static bool WarnIfNotCopyable(string typeCode)
    {
        if (CanCopy(typeCode)) return true;
        System.Windows.MessageBox.Show(
            "A copy cannot be made of a " + BrineZo.Domain.DocTypes.Get(typeCode).Name + ".",
            "Manditally", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return false;
    }

    /// <summary>Cash Book, Journal Book and the opening entries have no copy function.</summary>
    public static bool CanCopy(string typeCode)
        => typeCode is not ("CASH_BOOK" or "JOURNAL_BOOK" or "OPENING_BALANCE" or "OPENING_STOCK");

    private void OpenDocument(long documentId, string typeCode, bool copy, bool returnOnSave)
    {
        entryReturnsOnSave = returnOnSave;
        // Cash Book and Journal Book each open their own book screen with the
        // document's date.
        if (typeCode == "CASH_BOOK") { _ = OpenCashBookDocAsync(documentId); return; }
        if (typeCode == "JOURNAL_BOOK") { _ = OpenJournalBookDocAsync(documentId); return; }

        var cfg = BrineZo.Domain.DocTypes.Get(typeCode);
        object next = typeCode switch
        {
            "OPENING_BALANCE" => new OpeningBalanceEntryViewModel(this, cfg, documentId),
            "OPENING_STOCK" => new OpeningStockEntryViewModel(this, cfg, documentId),
            "SALE_VOUCHER" or "PURCHASE_VOUCHER" => new AccountingEntryViewModel(this, cfg, documentId, copy),
            "BARDANA_VOUCHER" => new BardanaEntryViewModel(this, cfg, documentId, copy),
            "STOCK_JOURNAL" => new StockJournalEntryViewModel(this, cfg, documentId, copy),
            _ => cfg.Kind switch
            {
                DocKind.SimpleVoucher => new VoucherEntryViewModel(this, cfg, documentId, copy),
                DocKind.Journal => new JournalEntryViewModel(this, cfg, documentId, copy),
                _ => new GoodsEntryViewModel(this, cfg, documentId, copy),
            },
        };

        CurrentViewModel = next;
        Track((Task)((dynamic)next).InitializeAsync());
    }

    // ---------------- Reports ----------------

    /// <summary>Open a catalogued report screen: sets up its filter defaults, then runs.</summary>
    [RelayCommand]
    public void OpenReport(string key)
    {
        if (!IsCompanyOpen) return;
        if (Blocks(key)) return;
        SelectedKey = key;
        if (key == "tds") { ShowTdsStatement(false); return; }       // purchase-side TDS Statement
        if (key == "tdssale") { ShowTdsStatement(true); return; }    // sale-side TCS Statement
        if (key == "duebal") { ShowDueBalance(); return; }
        if (key == "stockbal") { ShowCommodityBalance(); return; }
        if (key == "stockdet") { ShowStockDetail(); return; }
        if (key == "saleformi") { ShowSaleFormI(false); return; }    // Sale Party Wise Detail
        if (key == "purchasereport") { ShowSaleFormI(true); return; } // Purchase Party Wise Detail
        if (key == "salereg") { ShowSaleRegister(false); return; }
        if (key == "purreg") { ShowSaleRegister(true); return; }
        if (key == "commsalereg") { ShowSaleRegister(false, commission: true); return; }
        if (key == "commpurreg") { ShowSaleRegister(true, commission: true); return; }
        if (key == "tagprint") { ShowTagPrint(); return; }
        if (key == "gstr3b") { ShowGstr3b(); return; }
        if (key == "balancesheet") { ShowBalanceSheet(); return; }
        if (key == "interestsc") { ShowInterest(); return; }           // Statement of Charges
        if (key == "interestsimple") { ShowInterest(false); return; }   // Normal Interest
        if (key == "interestgroup") { ShowGroupInterest(); return; }
        if (key == "interestgroupsc") { ShowGroupInterest(true); return; }
        if (key == "bankinterest") { ShowBankInterest(); return; }
        if (key == "interestkm") { ShowKatmamiti(); return; }
        if (key == "journalbook") { ShowJournalBook(); return; }

        var title = ReportGroups.SelectMany(g => g.Reports).First(r => r.Key == key).Name;
        var host = new ReportHostViewModel(this, key, title);
        CurrentViewModel = host;
        Track(host.InitializeAsync());
    }

    /// <summary>
    /// Opens Trading Profit & Loss over an explicit date range as a child
    /// window; one Back press returns.
    /// </summary>
    public void OpenTradingProfitLoss(DateTime from, DateTime to)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        SelectedKey = "trading";
        var title = ReportGroups.SelectMany(g => g.Reports).First(r => r.Key == "trading").Name;
        var host = new ReportHostViewModel(this, "trading", title);
        CurrentViewModel = host;
        Track(OpenTradingAsync(host, from, to));
    }

    /// <summary>Initialize, then re-run only when the range differs from the defaults.</summary>
    private static async Task OpenTradingAsync(ReportHostViewModel host, DateTime from, DateTime to)
    {
        await host.InitializeAsync();
        if (host.FromDate.Date == from.Date && host.ToDate.Date == to.Date) return;
        host.FromDate = from;
        host.ToDate = to;
        await host.RunAsync();
    }

    public void ShowDueBalance()
    {
        var vm = new DueBalanceViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }


    public void ShowSaleFormI(bool purchase)
    {
        var vm = new SaleFormIViewModel(this, purchase);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    public void ShowSaleRegister(bool purchase, bool commission = false)
    {
        var vm = new SaleRegisterViewModel(this, purchase, commission);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Party Sale Tag Print.</summary>
    public void ShowTagPrint()
    {
        var vm = new TagPrintViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Sale Register (Month Wise) as a child window; Esc steps back.</summary>
    public void ShowSaleRegisterMonthWise(bool purchase)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        var vm = new SaleRegisterViewModel(this, purchase);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync(monthWise: true));
    }

    /// <summary>Open a register over an explicit range as a child window; Esc
    /// steps back to the parent.</summary>
    public void OpenSaleRegisterForRange(bool purchase, DateTime from, DateTime to)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        var vm = new SaleRegisterViewModel(this, purchase);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync(from: from, to: to));
    }

    public void ShowGstr3b()
    {
        var vm = new Gstr3bViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>TDS Statement. <paramref name="saleMode"/> switches to the
    /// sale side's TCS statement.</summary>
    public void ShowTdsStatement(bool saleMode)
    {
        var vm = new TdsStatementViewModel(this, saleMode);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Balance Sheet.</summary>
    public void ShowBalanceSheet()
    {
        var vm = new BalanceSheetViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Commodity-wise balances.</summary>
    public void ShowCommodityBalance()
    {
        var vm = new CommodityBalanceViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>The same screen opened from the dashboard as a child window,
    /// zero balances included.</summary>
    public void ShowCommodityBalanceFromDashboard()
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        var vm = new CommodityBalanceViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Commodity Wise Detail — its own screen. Opened for a given
    /// item it becomes a child window that Esc steps back from.</summary>
    public void ShowStockDetail(long? itemId = null, DateTime? from = null, DateTime? to = null)
    {
        if (itemId is not null && CurrentViewModel is not null)
        {
            backStack.Push(CurrentViewModel);
            keepHistory = true;
        }
        var vm = new StockDetailViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync(itemId, from, to));
    }

    /// <summary>Interest screen — Statement of Charges when
    /// <paramref name="condition"/> is true, Normal Interest otherwise.</summary>
    public void ShowInterest(bool condition = true)
    {
        var vm = new InterestViewModel(this, condition);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Interest for one ledger with the given filters applied, as a
    /// child window; Esc steps back to the ledger.</summary>
    public void ShowInterestForLedger(bool condition, long accountId, DateTime from, DateTime to, DateTime onDate,
        string rate, string rateCr, string rateDr, string openingRate, bool basis365, bool addLastDay)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        var vm = new InterestViewModel(this, condition);
        CurrentViewModel = vm;
        Track(vm.InitializeForLedgerAsync(accountId, from, to, onDate, rate, rateCr, rateDr, openingRate, basis365, addLastDay));
    }

    /// <summary>Group Interest — subtotalled by group; "SC" when
    /// <paramref name="condition"/> is true.</summary>
    public void ShowGroupInterest(bool condition = false)
    {
        var vm = new GroupInterestViewModel(this, condition);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Bank Loan interest.</summary>
    public void ShowBankInterest()
    {
        var vm = new BankInterestViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Katamamiti.</summary>
    public void ShowKatmamiti()
    {
        var vm = new KatmamitiViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Party balances of one Accounting Group with the date range,
    /// as a child window. Back returns.</summary>
    public void ShowPartyBalancesForGroup(string groupName, DateTime? from = null, DateTime? to = null)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        var host = new ReportHostViewModel(this, "partybal", $"A/c Balance - {groupName}");
        CurrentViewModel = host;
        Track(host.InitializeForGroupAsync(groupName, from, to));
    }

    public void ShowPartyBalancesForCashBank(DateTime? from = null, DateTime? to = null)
    {
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        var host = new ReportHostViewModel(this, "partybal", "A/c Balance - Cash & Bank");
        CurrentViewModel = host;
        Track(host.InitializeForGroupNameFilterAsync("Cash|Bank", from, to));
    }

    /// <summary>One account's statement of account with its From–To carried
    /// over — a child window the Back arrow (Esc) returns from.</summary>
    public void OpenLedgerForAccount(long accountId, DateTime from, DateTime to)
    {
        var title = ReportGroups.SelectMany(g => g.Reports).First(r => r.Key == "ledger").Name;
        var host = new ReportHostViewModel(this, "ledger", title);
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        CurrentViewModel = host;
        Track(host.InitializeForAccountAsync(accountId, from, to));
    }

    public void OpenMultiYearLedger(string ledgerName, DateTime from, DateTime to)
    {
        var host = new ReportHostViewModel(this, "ledgermulti", "Ledger (Multi-Year) - " + ledgerName);
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        CurrentViewModel = host;
        Track(host.InitializeForMultiYearLedgerAsync(ledgerName, from, to));
    }

    // ---------------- Masters ----------------

    /// <summary>Party register.</summary>
    [RelayCommand]
    public void ShowParties()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "parties";
        var list = new PartyListViewModel(this);
        CurrentViewModel = list;
        Track(list.RefreshAsync());
    }

    /// <summary>The global search — one search box over masters and saved
    /// Entries. Esc steps back to the screen it was opened from.</summary>
    [RelayCommand]
    public void ShowSearch(string? initialText = null)
    {
        if (!IsCompanyOpen) return;
        // Already open: reuse the instance, only passing on the new text.
        if (CurrentViewModel is SearchViewModel open)
        {
            if (!string.IsNullOrWhiteSpace(initialText)) open.SearchText = initialText;
            return;
        }
        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;
        SelectedKey = "search";
        var window = new SearchViewModel(this);
        CurrentViewModel = window;
        if (!string.IsNullOrWhiteSpace(initialText)) window.SearchText = initialText;
    }

    /// <summary>The Manual window, opened at the chapter for the given screen.
    /// Reachable from anywhere; Esc steps back.</summary>
    [RelayCommand]
    public void ShowManual(string? screenName = null)
    {
        // Already open: reuse the instance, same rule as ShowSearch.
        if (CurrentViewModel is ManualViewModel open)
        {
            open.GoTo(screenName ?? "");
            return;
        }

        if (CurrentViewModel is not null) backStack.Push(CurrentViewModel);
        keepHistory = true;

        var vm = new ManualViewModel(this);
        CurrentViewModel = vm;
        vm.Load();
        vm.GoTo(screenName ?? "");
    }

    /// <summary>Account Groups register.</summary>
    [RelayCommand]
    public void ShowAccountGroups()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "accountgroups";
        var list = new AccountGroupListViewModel(this);
        CurrentViewModel = list;
        Track(list.RefreshAsync());
    }

    /// <summary>Items Masters.</summary>
    [RelayCommand]
    public void ShowItems()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "items";
        var list = new ItemListViewModel(this);
        CurrentViewModel = list;
        Track(list.RefreshAsync());
    }

    /// <summary>Settings (Company Configuration) of the open company.</summary>
    [RelayCommand]
    public void ShowSettings()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "settings";
        var vm = new SettingsViewModel(this, false);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Security — the company's password settings.</summary>
    [RelayCommand]
    public void ShowSecurity()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "security";
        var vm = new SecurityViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    // ---------------- System / tool commands ----------------

    /// <summary>Configuration — remembers the screen it was opened from so
    /// that closing it returns there.</summary>
    [RelayCommand]
    public void ShowConfig()
    {
        if (!IsCompanyOpen) return;
        var origin = CurrentViewModel is ConfigViewModel ? null : CurrentViewModel;
        var originKey = SelectedKey;
        if (origin is not null) keepHistory = true;
        SelectedKey = "config";
        var vm = new ConfigViewModel(this) { ReturnTo = origin, ReturnKey = originKey };
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Back from Configuration to the screen it was opened from, or
    /// to the document list when there was none.</summary>
    public void ReturnFromConfig(object? origin, string? originKey)
    {
        if (origin is null) { ShowDocuments(); return; }
        keepHistory = true;
        CurrentViewModel = origin;
        SelectedKey = originKey ?? "";
    }

    /// <summary>Bulk print of selected vouchers.</summary>
    [RelayCommand]
    public void ShowBulkPrint()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "bulkprint";
        var vm = new BulkPrintViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Operator helper: pick any SQLite file and bring its schema to the current version.</summary>
    [RelayCommand]
    public void ShowDbUpdate()
    {
        if (!IsCompanyOpen) return;
        SelectedKey = "dbupdate";
        var vm = new DbUpdateViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Two-party Form-I (Dr.) in Bulk: one goods movement between exactly two parties.</summary>
    [RelayCommand]
    public void ShowBulkFormI()
    {
        if (!IsCompanyOpen) return;
        if (Blocks("FORM_I_DR")) return;   // bulk Form-I is licensed as Form-I
        entryReturnsOnSave = false;
        SelectedKey = BulkFormIKey;
        var vm = new BulkFormIViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Merge the chosen master into the one to keep. Licence-gated.</summary>
    [RelayCommand]
    public void ShowMergeMaster()
    {
        if (!IsCompanyOpen) return;
        if (Blocks("mergemaster")) return;
        SelectedKey = "mergemaster";
        var vm = new MergeMasterViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Import Masters — licence-gated.</summary>
    [RelayCommand]
    public void ShowImportMasters()
    {
        if (!IsCompanyOpen) return;
        if (Blocks("importmasters")) return;
        SelectedKey = "importmasters";
        var vm = new ImportMastersViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>TDS Configuration.</summary>
    [RelayCommand]
    public void ShowTdsConfig()
    {
        if (!IsCompanyOpen) return;
        if (Blocks("tdsconfig")) return;
        var vm = new TdsConfigViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Expenses Configuration.</summary>
    [RelayCommand]
    public void ShowExpensesConfig()
    {
        if (!IsCompanyOpen) return;
        var vm = new ExpensesConfigViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Due Days Configuration.</summary>
    [RelayCommand]
    public void ShowDueDaysConfig()
    {
        if (!IsCompanyOpen) return;
        if (Blocks("duedaysconfig")) return;
        var vm = new DueDaysConfigViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }

    /// <summary>Number Series Configuration: per document type, one row per
    /// series.</summary>
    [RelayCommand]
    public void ShowNumberSeriesConfig()
    {
        if (!IsCompanyOpen) return;
        var vm = new NumberSeriesConfigViewModel(this);
        CurrentViewModel = vm;
        Track(vm.InitializeAsync());
    }
}
