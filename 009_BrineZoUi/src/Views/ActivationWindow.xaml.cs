/*
 * A WPF dialog that shows this computer's licence status and lets the user activate online or
 * offline, re-activate, surrender, renew or re-check a licence. On load, RefreshStatus fills the
 * status card and sets _installed and _manageable, then ShowStep(Choose) lays out the screen from
 * those flags. The chooser buttons call ShowStep, which records _step and switches panels, wording
 * and cleared fields; RequireIdentity later reads _step to decide which inputs are required.
 * Action handlers build an ActivationRequest from the text boxes and the machine fingerprint, call
 * ActivationClient, pass any returned activation code to LicenseService.Activate, and report
 * through Finish. SetBusy brackets each ActivationClient call, and the caller reads
 * LicenseActivated afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrineZo.Licensing;

namespace BrineZo.Ui.Views;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Licence checker and store for this machine; a default instance is created when the caller
    /// passes null.
    /// </summary>
    private readonly LicenseService _svc;
    /// <summary>
    /// Captured once per window; its Canonical and ShortCode go into the requests built by
    /// BuildRequest and Renew_Click.
    /// </summary>
    private readonly MachineFingerprint _fp;
    /// <summary>
    /// Only when true does a successful Finish set DialogResult, so a startup caller using
    /// ShowDialog gets true back.
    /// </summary>
    private readonly bool _startupGate;
    /// <summary>
    /// Read by RequireIdentity and the Reactivate property, so it must match the visible screen;
    /// only ShowStep assigns it.
    /// </summary>
    private Step _step = Step.Choose;
    /// <summary>
    /// Set by RefreshStatus to whether the check state is Valid; hides the chooser so a licensed
    /// machine is not offered first activation.
    /// </summary>
    private bool _installed;
    /// <summary>
    /// Set by RefreshStatus; drives the Surrender and Re-check buttons and keeps the wide layout
    /// when there is a licence to manage.
    /// </summary>
    private bool _manageable;

    /// <summary>True once this computer has a valid activation (startup gate caller checks this).</summary>
    public bool LicenseActivated { get; private set; }

    public ActivationWindow(LicenseService? svc = null, bool startupGate = false)
    {
        // Field_Changed can fire while the XAML loads, before every box exists, which is why
        // UpdateRequestCode guards on RequestBox.
        InitializeComponent();
        _svc = svc ?? new LicenseService();
        _fp = MachineFingerprint.Current();
        _startupGate = startupGate;
        // RefreshStatus runs before ShowStep so _installed and _manageable are already set when
        // ShowStep picks chooser visibility and width.
        Loaded += (_, _) => { RefreshStatus(); ShowStep(Step.Choose); };
    }

    /// <summary>
    /// Choose is the path picker; every other step shares DetailsPanel and differs only in which
    /// fields, labels and buttons are shown.
    /// </summary>
    private enum Step { Choose, Activate, Unlock, Reactivate, Offline }

    // Reactivate reuses the same screen as Activate (serial / email / unlock key); only the
    // wording and which fields show change.
    private bool Reactivate => _step == Step.Reactivate;

    // ------------------------------------------------------ step navigation

    private void ShowStep(Step step)
    {
        _step = step;
        // Each screen change drops the previous error or info line and progress text, so nothing
        // stale carries across.
        HideMessage();
        OnlineProgress.Text = "";

        bool choose = step == Step.Choose;
        // Every step except Choose uses the details form.
        bool details = step is Step.Activate or Step.Reactivate or Step.Unlock or Step.Offline;
        // The chooser appears only on the Choose step and only while no valid licence is
        // installed.
        ChooserPanel.Visibility = choose && !_installed ? Visibility.Visible : Visibility.Collapsed;
        DetailsPanel.Visibility = details ? Visibility.Visible : Visibility.Collapsed;
        OfflinePanel.Visibility = step == Step.Offline ? Visibility.Visible : Visibility.Collapsed;
        // The offline step has its own Activate button inside OfflinePanel, so the online one is
        // hidden there.
        OnlineActivateBtn.Visibility = step == Step.Offline ? Visibility.Collapsed : Visibility.Visible;
        BackBtn.Visibility = choose ? Visibility.Collapsed : Visibility.Visible;
        // The short dialog is only for choosing a path when there is no licence to manage;
        // everything else uses the wider form.
        Width = (choose && !_installed && !_manageable) ? 560 : 660;

        switch (step)
        {
            case Step.Activate:
                DetailsTitle.Text = "Activate this licence";
                DetailsHint.Text =
                    "Enter the three things that came with your purchase. We will then email an unlock key to the registered address, " +
                    "which you type in on the next screen.";
                Show(SerialPanel, EmailPanel, ScratchPanel);
                Hide(UnlockPanel);
                OnlineActivateBtn.Content = "Activate over Internet";
                // Clearing the unlock key leaves scratch key set and unlock key empty in
                // BuildRequest, which is the test OnlineActivate_Click uses to start a first
                // activation.
                UnlockBox.Text = "";
                FocusFirstEmpty(SerialBox, EmailBox, ScratchBox);
                break;

            case Step.Unlock:
                DetailsTitle.Text = "Enter the unlock key";
                DetailsHint.Text =
                    "We have emailed a 9-character unlock key to " + EmailBox.Text.Trim() +
                    ". Type it in below to finish activating this computer.";
                Hide(SerialPanel, EmailPanel, ScratchPanel);
                Show(UnlockPanel);
                UnlockLabel.Text = "Unlock key  (from your email)";
                OnlineActivateBtn.Content = "Unlock";
                // With the scratch key cleared, the next click skips the begin branch and sends
                // serial, email and unlock key to ActivateAsync; RequireIdentity checks only the
                // unlock key on this step.
                ScratchBox.Text = "";
                UnlockBox.Focus();
                break;

            case Step.Reactivate:
                DetailsTitle.Text = "Re-activate on this computer";
                DetailsHint.Text =
                    "Enter all three: the serial number, the email you registered with, and the unlock key we sent at your first activation. " +
                    "All three must match the licence.";
                Show(SerialPanel, EmailPanel, UnlockPanel);
                Hide(ScratchPanel);
                UnlockLabel.Text = "Unlock key  (your licence password)";
                OnlineActivateBtn.Content = "Re-Activate over Internet";
                // Re-activation must carry the unlock key, not a scratch key, so the request goes
                // straight to ActivateAsync.
                ScratchBox.Text = "";
                SerialBox.Focus();
                // RefreshStatus may have pre-filled the serial, so selecting it lets the user type
                // over it at once.
                SerialBox.SelectAll();
                break;

            case Step.Offline:
                DetailsTitle.Text = "Activate by phone / WhatsApp";
                DetailsHint.Text =
                    "Enter the three things that came with your purchase. They go into the request code below, " +
                    "which you send us; we send an activation code back.";
                Show(SerialPanel, EmailPanel, ScratchPanel);
                Hide(UnlockPanel);
                OfflineActivateBtn.Content = "Activate";
                // The request code must not carry a leftover unlock key; UpdateRequestCode then
                // rebuilds it from the fields now shown.
                UnlockBox.Text = "";
                UpdateRequestCode();
                FocusFirstEmpty(SerialBox, EmailBox, ScratchBox);
                break;
        }
    }

    private void ChooseActivate_Click(object sender, RoutedEventArgs e) => ShowStep(Step.Activate);

    private void ChooseReactivate_Click(object sender, RoutedEventArgs e) => ShowStep(Step.Reactivate);

    private void ChooseOffline_Click(object sender, RoutedEventArgs e) => ShowStep(Step.Offline);

    /// <summary>
    /// Going back keeps whatever was typed; only the layout and messages reset.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => ShowStep(Step.Choose);

    // -------------------------------------------------------------- status

    private void RefreshStatus()
    {
        // Called on load and again after renewals and server checks, so the card always reflects
        // the latest local check.
        var check = _svc.Check();
        var lic = check.License;

        // Pre-fill serial + email from the installed licence when those fields are empty (handy
        // for re-activation on this machine).
        if (lic is not null && string.IsNullOrWhiteSpace(SerialBox.Text)) SerialBox.Text = lic.DisplaySerial;
        if (lic is not null && string.IsNullOrWhiteSpace(EmailBox.Text)) EmailBox.Text = lic.Email;

        // Only Valid counts as active; trial and grace are both reported as Valid with extra
        // flags.
        var active = check.State == LicenseState.Valid;
        // For example a Valid trial shows "Free trial", NoLicense shows "Not activated", and any
        // other state such as Revoked shows "Not usable".
        StatusText.Text = active
            ? (check.Trial ? "● Free trial" : (check.InGrace ? "● Licensed (grace period)" : "● Licensed — active"))
            : check.State == LicenseState.NoLicense ? "● Not activated" : "● Not usable";
        // Theme brushes are optional; when a resource key is missing a fixed colour is used
        // instead.
        StatusText.Foreground = active
            ? (Brush("Brush.Accent") ?? Brushes.Green)
            : (Brush("Brush.Danger") ?? Brushes.OrangeRed);

        // The tier reported by the check is preferred; the licence's own tier is used only when
        // the check gives none.
        StatusDetail.Text = lic is null
            ? check.Message
            : $"{lic.DisplaySerial}  ·  {(string.IsNullOrEmpty(check.Tier) ? lic.Tier : check.Tier)} edition" +
              (string.IsNullOrWhiteSpace(lic.Email) ? "" : "\n" + lic.Email) +
              "\n" + check.Message;

        // When the licence ends, coloured by where today falls against it and the grace period.
        if (check.Expiry is { } exp)
        {
            // Local calendar date, compared against the expiry and grace date to choose the colour
            // below.
            var today = DateOnly.FromDateTime(DateTime.Today);
            StatusValidity.Text = check.Trial
                ? $"Trial: entries dated 1 April to 30 April only   ·   valid till {exp:dd-MM-yyyy}"
                : $"Valid till {exp:dd-MM-yyyy}";
            // Red once usage has stopped, amber through grace, dark while active.
            StatusValidity.Foreground = LicenceYear.StageOn(exp, today, check.GraceUntil) switch
            {
                LicenceStage.Active  => Brush("Brush.Text") ?? Brushes.Black,
                LicenceStage.Grace   => Brush("Brush.Accent") ?? Brushes.DarkOrange,
                _                    => Brush("Brush.Danger") ?? Brushes.OrangeRed,
            };
            StatusValidity.Visibility = Visibility.Visible;
        }
        else
        {
            // A licence without an expiry gets an explanatory line; with no licence at all the
            // line is hidden.
            StatusValidity.Text = check.License is null ? "" : "Valid till: fixed when this licence is activated.";
            StatusValidity.Foreground = Brush("Brush.TextMuted") ?? Brushes.Gray;
            StatusValidity.Visibility = check.License is null ? Visibility.Collapsed : Visibility.Visible;
        }

        // The release lines are independent of licence state and refresh on every status refresh.
        ShowReleaseLines();

        // The last server answer saved locally; its UTC time is shown in local time.
        var saved = _svc.LastStatus();
        StatusChecked.Text = check.License is not null
            ? (saved is not null
                ? "Last confirmed with our server: " + saved.CheckedUtc.ToLocalTime().ToString("dd-MMM-yyyy HH:mm")
                    + (string.IsNullOrEmpty(check.StatusNotice) ? "" : "  —  " + check.StatusNotice)
                : "Not yet confirmed with our server.")
            : "";

        // The choose-a-path buttons only make sense when there is no valid licence yet.
        _installed = active;

        // Surrender / Re-check only mean anything while there is a licence to talk about.
        _manageable = check.License is not null
            && check.State is LicenseState.Valid or LicenseState.Revoked or LicenseState.Expired or LicenseState.Released or LicenseState.CheckOverdue;
        // One visibility value drives both management buttons so they always appear together.
        var manage = _manageable ? Visibility.Visible : Visibility.Collapsed;
        SurrenderBtn.Visibility = manage;
        CheckNowBtn.Visibility = manage;
        // Renew also needs a known expiry date, since renewal extends it.
        RenewBtn.Visibility = manage == Visibility.Visible && check.Expiry is not null
            ? Visibility.Visible : Visibility.Collapsed;

        // Nothing installed yet: leave the status card out so the window offers only what applies.
        StatusCard.Visibility = check.State == LicenseState.NoLicense && !_svc.Store.Exists
            ? Visibility.Collapsed : Visibility.Visible;

        // RefreshStatus also runs while a details step is open (after Renew or Re-check); the
        // chooser and width change only on the Choose screen so that layout is left alone.
        if (_step == Step.Choose)
        {
            ChooserPanel.Visibility = _installed ? Visibility.Collapsed : Visibility.Visible;
            Width = (_installed || _manageable) ? 660 : 560;
        }

        // Pre-filled serial and email can change the request code, so it is rebuilt here.
        UpdateRequestCode();
    }

    private void ShowReleaseLines()
    {
        // The running build's version, shown regardless of the update check.
        InstalledRelease.Text = "Installed release:  " + AppBuild.Version;

        // Whatever was checked last shows at once; the check itself does not hold the window up.
        ApplyUpdateLine();
        // A new check starts only when no earlier check has produced a release; the cached line
        // stays until a newer result arrives.
        if (!(UpdateCheck.Checked && UpdateCheck.Latest is not null))
        {
            UpdateLine.Text = "Checking for a newer release…";
            // Not awaited, so the window opens without waiting; the continuation in
            // RefreshUpdateLineAsync resumes on the UI thread and updates the line.
            _ = RefreshUpdateLineAsync();
        }
    }

    /// <summary>
    /// Three outcomes: no release known (blank before any check, a failure line after one), a newer
    /// release with the download button, or up to date.
    /// </summary>
    private void ApplyUpdateLine()
    {
        var v = UpdateCheck.Latest;
        if (v is null)
        {
            UpdateLine.Text = UpdateCheck.Checked ? "Could not check for a newer release just now." : "";
            DownloadUpdateBtn.Visibility = Visibility.Collapsed;
            return;
        }
        if (UpdateCheck.IsNewAvailable)
        {
            // The date and size parts are dropped when blank or zero, so a release with neither
            // shows just its version.
            UpdateLine.Text = "A newer release is available: " + v.Version +
                              (string.IsNullOrWhiteSpace(v.Released) ? "" : "  ·  " + v.Released) +
                              (v.SizeMb > 0 ? $"  ·  about {v.SizeMb} MB" : "");
            UpdateLine.Foreground = Brush("Brush.Accent") ?? Brushes.DarkOrange;
            DownloadUpdateBtn.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateLine.Text = "This is the latest release.";
            UpdateLine.Foreground = Brush("Brush.TextMuted") ?? Brushes.Gray;
            DownloadUpdateBtn.Visibility = Visibility.Collapsed;
        }
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Without a download address from the update check, a fixed site address is opened
        // instead.
        var url = UpdateCheck.Latest?.Url;
        if (string.IsNullOrWhiteSpace(url))
            url = "https://www.lorridex.com/";
        try
        {
            // UseShellExecute true makes the OS open the address in the default browser; without
            // it .NET Core tries to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failure to open the browser is shown, not thrown, so the window stays usable.
            MessageBox.Show(ex.Message, "New version", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Awaited on the UI thread, so ApplyUpdateLine can touch controls directly afterwards.
    /// </summary>
    private async Task RefreshUpdateLineAsync()
    {
        await UpdateCheck.CheckAsync();
        ApplyUpdateLine();
    }

    // ------------------------------------------------------- offline (code paste)

    private void Field_Changed(object sender, TextChangedEventArgs e) => UpdateRequestCode();

    private void UpdateRequestCode()
    {
        if (RequestBox is null) return; // also fired during InitializeComponent before the panels exist
        // All three fields are needed; the placeholder text does not start with the prefix
        // CopyRequest_Click looks for, so it is never copied.
        if (string.IsNullOrWhiteSpace(SerialBox.Text) || string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrWhiteSpace(ScratchBox.Text))
        {
            RequestBox.Text = "Enter the serial number, email and scratch key above to generate the request code.";
            return;
        }
        // Encodes the same request the online path sends, fingerprint fields included.
        RequestBox.Text = ActivationCodec.EncodeRequest(BuildRequest());
    }

    // --------------------------------------------------------- online (Step A)

    private async void OnlineActivate_Click(object sender, RoutedEventArgs e)
    {
        // Clears the last message before validation can show a new one.
        HideMessage();
        // What counts as complete input depends on the current step; see RequireIdentity.
        if (!RequireIdentity()) return;

        var req = BuildRequest();
        var client = new ActivationClient();
        // SetBusy comes before the try, and every return inside the try passes through finally, so
        // buttons are always re-enabled.
        SetBusy(true, "Contacting activation server…");
        try
        {
            // Step 1: the first activation sends the three things that came with the purchase; the
            // server mails an unlock key and we ask for it on the next screen.
            if (!string.IsNullOrWhiteSpace(req.ScratchKey) && string.IsNullOrWhiteSpace(req.UnlockKey))
            {
                // Checked locally before any network call.
                if (!SecretKeys.IsScratchFormat(req.ScratchKey))
                {
                    ShowMessage("The scratch key does not look right. It has 16 letters and digits, like K7QX-3M9P-DH2A-7WRT. Please check it.");
                    return;
                }
                // Begin asks the server to email an unlock key; it does not install anything.
                var began = await client.BeginAsync(req);
                OnlineProgress.Text = "";
                if (!began.Ok) { ShowMessage(began.Message); return; }
                // ShowStep hides messages, so the server's info text is shown after the step
                // change or it would vanish.
                ShowStep(Step.Unlock);
                ShowInfo(began.Message);
                return;
            }

            // Reached when no first activation applies, e.g. a third input like MSS-AB-CD-EF-GH
            // goes to LicenseKey, leaving ScratchKey empty, so the request comes straight here.
            if (!string.IsNullOrWhiteSpace(req.UnlockKey) && !SecretKeys.IsUnlockFormat(req.UnlockKey))
            {
                ShowMessage("The unlock key does not look right. It has 9 letters and digits, exactly as in the email. Please check it.");
                return;
            }

            var res = await client.ActivateAsync(req);

            // Activated on another computer → ask before moving it (surrender action).
            if (!res.Ok && res.NeedsSurrenderConfirm)
            {
                OnlineProgress.Text = "";
                // No is the default button, so pressing Enter does not move the licence.
                var move = MessageBox.Show(
                    res.Message + "\n\nThat computer will stop running Manditally.",
                    "Already activated elsewhere",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (move != MessageBoxResult.Yes)
                {
                    ShowMessage("Activation cancelled. The license is unchanged.");
                    return;
                }
                // Re-disables buttons and changes the progress text for the second call.
                SetBusy(true, "Moving the license to this computer…");
                // The same request is resent with the confirmation flag set; all other fields are
                // unchanged.
                req.ConfirmSurrender = true;
                res = await client.ActivateAsync(req);
            }

            OnlineProgress.Text = "";
            // Success needs both an Ok result and a non-empty activation code; either missing is
            // treated as failure.
            if (!res.Ok || string.IsNullOrWhiteSpace(res.ActivationCode))
            {
                ShowMessage(res.Message);
                // Focus goes to whichever field the server reported as missing.
                if (res.NeedsScratchKey) ScratchBox.Focus();
                else if (res.NeedsUnlockKey) UnlockBox.Focus();
                return;
            }

            // Installs the server's code locally; Finish decides from the resulting check whether
            // the window closes.
            var check = _svc.Activate(res.ActivationCode);
            Finish(check);
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    // -------------------------------------------------------- offline (Step B)

    private void OfflineActivate_Click(object sender, RoutedEventArgs e)
    {
        HideMessage();
        // The pasted code is not checked here; _svc.Activate validates it and Finish shows its
        // message on failure.
        var pasted = ActivationCodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(pasted))
        {
            ShowMessage("Paste the Activation Code you received, then press Activate.");
            return;
        }
        // The same install path as the online flow, so both finish identically.
        var check = _svc.Activate(pasted);
        Finish(check);
    }

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var txt = RequestBox.Text;
            // Only a generated request code is copied; the placeholder and empty text are skipped.
            if (!string.IsNullOrWhiteSpace(txt) && txt.StartsWith("BGREQ", StringComparison.Ordinal))
            {
                Clipboard.SetText(txt);
                OnlineProgress.Text = "";
                ShowInfo("Request code copied. Send it to us on WhatsApp/phone.");
            }
        }
        catch { /* clipboard may be busy */ }
    }

    // ------------------------------------------------ Surrender / Re-check / Renew

    private async void Surrender_Click(object sender, RoutedEventArgs e)
    {
        HideMessage();
        // Asked before any validation, so cancelling never touches the server.
        if (MessageBox.Show(
                "Surrender the license from this computer?\n\nDo this before moving to a new PC. "
                + "Manditally will CLOSE straight away and will not run on this computer until it is activated again.",
                "Surrender",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // From the chooser screen this falls to RequireIdentity's last branch: serial and email
        // only.
        if (!RequireIdentity()) return;

        var req = BuildRequest();
        SetBusy(true, "Telling our server…");
        try
        {
            var res = await new ActivationClient().SurrenderAsync(req);
            OnlineProgress.Text = "";

            // The local licence is removed only after the server accepts the surrender.
            if (res.Ok)
            {
                _svc.Deactivate(); // clears the local licence on this computer
                // Keeps the caller's view in line with the now-empty local store.
                LicenseActivated = false;
                CloseAfterSurrender(
                    "The license has been surrendered from this computer.\n\n" +
                    "You can now activate it on another computer with your serial, email and unlock key.\n\n" +
                    "Manditally will now close.");
            }
            else if (res.NeedsUnlockKey)
            {
                ShowMessage(res.Message);
                UnlockBox.Focus();
            }
            else
            {
                // Server unreachable — offer a local-only release as a fallback.
                if (MessageBox.Show(
                        res.Message + "\n\nRelease on this computer only? Our server will still list this PC as licensed, so activating the next PC will need your unlock key (from the email you received).",
                        "Server not reachable",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _svc.Deactivate();
                    LicenseActivated = false;
                    CloseAfterSurrender(
                        "The license has been removed from this computer.\n\n" +
                        "Our server still lists this PC as licensed, so activating the next PC will need your unlock key.\n\n" +
                        "Manditally will now close.");
                }
            }
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    // After surrender there is no licence on this PC, so Manditally is unusable here: tell the
    // user, close every window and shut the app down.
    private void CloseAfterSurrender(string message)
    {
        // The modal box blocks until dismissed, so the user reads it before Shutdown ends the
        // application.
        MessageBox.Show(message, "Surrender", MessageBoxButton.OK, MessageBoxImage.Information);
        Application.Current.Shutdown();
    }

    // One year on, with a fresh unlock key, for the licence installed on this computer.
    private async void Renew_Click(object sender, RoutedEventArgs e)
    {
        HideMessage();
        // Uses a fresh check rather than the text boxes, so renewal always targets the installed
        // licence.
        var lic = _svc.Check().License;
        if (lic is null)
        {
            ShowMessage("No license is installed on this computer, so there is nothing to renew.");
            return;
        }
        // A licence with no email still renews; the prompt then says "your registered email".
        var email = lic.Email ?? "";
        var key = TextPrompt.Ask("Renew / Year Activation",
            "Enter the new unlock key sent to " + (string.IsNullOrWhiteSpace(email) ? "your registered email" : email) + ".\n\n"
            + "This extends the licence for another year on this computer. Nothing else changes.");
        // An empty or cancelled prompt returns quietly, without a message.
        if (string.IsNullOrWhiteSpace(key)) return;
        key = key.Trim();
        if (!SecretKeys.IsUnlockFormat(key))
        {
            ShowMessage("That does not look like an unlock key. It has 9 letters and digits, exactly as in the email.");
            return;
        }

        // Built from the installed licence, not the form; with no scratch key it goes straight to
        // ActivateAsync, the path the online flow also uses for re-activation.
        var req = new ActivationRequest
        {
            Serial = lic.Serial ?? "",
            SrNo = lic.SrNo ?? "",
            Email = email,
            UnlockKey = key,
            Fingerprint = _fp.Canonical,
            ShortCode = _fp.ShortCode,
            AppVersion = typeof(ActivationWindow).Assembly.GetName().Version?.ToString(3) ?? "2.0",
        };

        SetBusy(true, "Renewing with our server…");
        try
        {
            var res = await new ActivationClient().ActivateAsync(req);
            OnlineProgress.Text = "";
            if (!res.Ok || string.IsNullOrWhiteSpace(res.ActivationCode))
            {
                ShowMessage(res.Message);
                return;
            }
            // The renewal code is installed like any activation code.
            var check = _svc.Activate(res.ActivationCode);
            // Refreshed before the state check so the card shows the new result even when it
            // failed.
            RefreshStatus();
            if (check.State != LicenseState.Valid) { ShowMessage(check.Message); return; }
            // Entries allowed until is derived from the new expiry by LicenceYear, not sent by the
            // server.
            string dates = check.Expiry is { } nx
                ? $"\n\nValid till       : {nx:dd-MM-yyyy}\nEntries allowed  : till {LicenceYear.EntriesAllowedUntil(nx):dd-MM-yyyy}"
                : "";
            MessageBox.Show(
                "Licence renewed on this computer." + dates + "\n\nThank you.",
                "Renew / Year Activation", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        HideMessage();
        // Built from the stored licence; null means nothing is installed.
        var req = _svc.BuildStatusRequest();
        if (req is null)
        {
            ShowMessage("No license is installed on this computer.");
            return;
        }
        SetBusy(true, "Checking with our server…");
        try
        {
            var res = await new ActivationClient().StatusAsync(req);
            OnlineProgress.Text = "";
            if (!res.Ok || res.Status is null)
            {
                ShowMessage(res.Message);
                return;
            }
            // A server answer is saved only if it verifies for this computer; otherwise nothing
            // changes locally.
            if (!_svc.RecordStatus(res.Status))
            {
                ShowMessage("The server's answer could not be verified for this computer. Please contact us.");
                return;
            }
            RefreshStatus();
            // Checked again after recording, so the message reflects the updated state: info if
            // runnable, error otherwise.
            var check = _svc.Check();
            if (check.IsRunnable) ShowInfo("Licence updated from our server.");
            else ShowMessage(check.Message);
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Tells the ShowDialog caller whether a licence was activated in this session.
        DialogResult = LicenseActivated;
        Close();
    }

    // ------------------------------------------------------------ helpers

    private void Finish(LicenseCheck check)
    {
        // Only a Valid result closes the window; any other state leaves the form open with the
        // reason.
        if (check.State == LicenseState.Valid)
        {
            LicenseActivated = true;
            // During grace the check's own message replaces the plain success text.
            MessageBox.Show(check.InGrace ? check.Message : "Activation successful. Thank you!",
                            "Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            // Clears the scratch key from the form once it has been used.
            ScratchBox.Text = "";
            // Only the startup gate reads DialogResult.
            if (_startupGate) DialogResult = true;
            Close();
        }
        else
        {
            ShowMessage(check.Message);
        }
    }

    private ActivationRequest BuildRequest()
    {
        // Three-part assembly version, with a fixed fallback when the assembly has none.
        var version = typeof(ActivationWindow).Assembly.GetName().Version?.ToString(3) ?? "2.0";
        var snInput = SerialBox.Text.Trim();
        // A serial that normalizes to 9 digits is sent as Serial; anything else goes as typed in SrNo.
        var normNine = SerialKey.Normalize(snInput);
        // Any input that does not normalize to nine characters is sent raw in SrNo, with Serial
        // left empty.
        var isInternalCode = normNine.Length == 9;

        // The third input is a licence key when it looks like MSS-…-…-…-… (five parts); anything
        // else is sent as the scratch key.
        var keyInput = ScratchBox.Text.Trim();
        // For example MSS-AB-CD-EF-GH splits into five parts and goes as LicenseKey, while
        // MSS-AB-CD has three and goes as ScratchKey.
        var isScratchKey = keyInput.StartsWith("MSS-", StringComparison.OrdinalIgnoreCase) && keyInput.Split('-').Length == 5;

        // The unlock key is always sent as typed, which is why ShowStep clears it on screens where
        // it is hidden.
        return new ActivationRequest
        {
            Serial = isInternalCode ? SerialKey.Normalize(snInput) : "",
            SrNo = isInternalCode ? "" : snInput,
            Email = EmailBox.Text.Trim(),
            ScratchKey = isScratchKey ? "" : keyInput,
            LicenseKey = isScratchKey ? keyInput : "",
            UnlockKey = UnlockBox.Text.Trim(),
            AppVersion = version,
            Fingerprint = _fp.Canonical,
            ShortCode = _fp.ShortCode,
        };
    }

    /// <summary>
    /// Returns false after showing a message and focusing the first field that fails; the rules
    /// depend on _step.
    /// </summary>
    private bool RequireIdentity()
    {
        // On the unlock screen only presence is checked; OnlineActivate_Click checks its format
        // afterwards.
        if (_step == Step.Unlock)
        {
            if (string.IsNullOrWhiteSpace(UnlockBox.Text))
            {
                ShowMessage("Enter the 9-character unlock key from the email we just sent you.");
                UnlockBox.Focus();
                return false;
            }
            return true;
        }
        // Re-activation needs serial, an email containing '@', and an unlock key both present and
        // correctly formatted.
        if (Reactivate)
        {
            if (!RequireSerial()) return false;
            if (string.IsNullOrWhiteSpace(EmailBox.Text) || !EmailBox.Text.Contains('@'))
            {
                ShowMessage("Enter the registered email.");
                EmailBox.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(UnlockBox.Text))
            {
                ShowMessage("Enter your password: the 9-character unlock key from the email you received at your first activation.");
                UnlockBox.Focus();
                return false;
            }
            if (!SecretKeys.IsUnlockFormat(UnlockBox.Text.Trim()))
            {
                ShowMessage("The password does not look right. It has 9 letters and digits, exactly as in the email. Please check it.");
                UnlockBox.Focus();
                return false;
            }
            return true;
        }
        // Activate and the chooser need serial and email only; the scratch key's format is checked
        // in OnlineActivate_Click.
        if (!RequireSerial()) return false;
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || !EmailBox.Text.Contains('@'))
        {
            ShowMessage("Enter the registered email.");
            EmailBox.Focus();
            return false;
        }
        return true;
    }

    private bool RequireSerial()
    {
        var input = SerialBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            ShowMessage("Enter the serial number.");
            SerialBox.Focus();
            return false;
        }
        // Accepts either the MSS-SN- prefix in any case, or input whose normalized form passes
        // SerialKey.IsValid.
        var looksLikeInternalCode = input.StartsWith("MSS-SN-", StringComparison.OrdinalIgnoreCase)
            || SerialKey.IsValid(SerialKey.Normalize(input));
        if (!looksLikeInternalCode)
        {
            ShowMessage("The serial number is not valid. It is 9 digits and starts with 9, e.g. 941720831. Please check it.");
            SerialBox.Focus();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Disables every action button while a request runs, so a second request cannot start
    /// mid-flight.
    /// </summary>
    private void SetBusy(bool busy, string progress)
    {
        OnlineActivateBtn.IsEnabled = !busy;
        OfflineActivateBtn.IsEnabled = !busy;
        SurrenderBtn.IsEnabled = !busy;
        CheckNowBtn.IsEnabled = !busy;
        RenewBtn.IsEnabled = !busy;
        OnlineProgress.Text = progress;
    }

    private void ShowMessage(string msg)
    {
        // Errors use the danger brush or orange-red; ShowInfo shares the same text block, so the
        // last call wins.
        MessageText.Foreground = (System.Windows.Media.Brush?)Brush("Brush.Danger") ?? (System.Windows.Media.Brush)System.Windows.Media.Brushes.OrangeRed;
        MessageText.Text = msg;
        MessageText.Visibility = Visibility.Visible;
    }

    private void ShowInfo(string msg)
    {
        // Info uses the accent brush or green in the same text block as errors.
        MessageText.Foreground = (System.Windows.Media.Brush?)Brush("Brush.Accent") ?? (System.Windows.Media.Brush)System.Windows.Media.Brushes.Green;
        MessageText.Text = msg;
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessageText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Returns null when there is no Application or the key is missing, so every caller supplies a
    /// fixed fallback brush.
    /// </summary>
    private static System.Windows.Media.Brush? Brush(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush;

    private static void Show(params UIElement[] els) { foreach (var e in els) e.Visibility = Visibility.Visible; }
    private static void Hide(params UIElement[] els) { foreach (var e in els) e.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// Focuses the first blank box, or the first box if all are filled; e.g. with serial and email
    /// pre-filled, the scratch key gets focus. At least one box must be passed.
    /// </summary>
    private static void FocusFirstEmpty(params System.Windows.Controls.TextBox[] boxes)
        => (boxes.FirstOrDefault(b => string.IsNullOrWhiteSpace(b.Text)) ?? boxes[0]).Focus();
}
