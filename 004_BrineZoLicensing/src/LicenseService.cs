namespace BrineZo.Licensing;

/// <summary>
/// Checks whether the customer may run the application today. Pure policy:
/// crypto lives in <see cref="LicenseCrypto"/>, machine identity in
/// <see cref="MachineFingerprint"/>, persistence in <see cref="LicenseStore"/>.
///
/// Two independent clocks:
///   1. Licence expiry — a term the CUSTOMER renews (normal flow).
///   2. The status check — how long since this computer last reached us to
///      confirm the license is genuine/not revoked. Renewals don't touch this.
/// </summary>
public sealed class LicenseService
{
    private readonly LicenseStore _store;
    private readonly int _appMajor;

    /// <param name="appMajorVersion">This build's major version, compared against each licence's ver.</param>
    public LicenseService(LicenseStore store, int appMajorVersion = 2) { _store = store; _appMajor = appMajorVersion; }
    public LicenseService() : this(LicenseStore.Default()) { }

    /// <summary>The underlying licence store.</summary>
    public LicenseStore Store => _store;

    // ── The single gate, called at startup ───────────────────────
    public LicenseCheck Check(DateTime? nowUtc = null)
    {
        // Callers may pass a fixed time so the checks can be evaluated for a chosen moment.
        DateTime now = nowUtc ?? DateTime.UtcNow;

        if (!_store.Exists)
            return new LicenseCheck(LicenseState.NoLicense, null,
                "No license installed. Please activate.");

        StoreData? data = _store.Load();
        if (data == null || data.License == null)
            return new LicenseCheck(LicenseState.Corrupt, null,
                "License data is unreadable or belongs to another computer. Please re-activate.");

        // Back-fill the clock's origin for stores written before it existed.
        if (data.LastStatusUtc == null && data.StatusClockStartUtc == null)
        {
            // Starts the offline clock now instead of at InstalledUtc, so an old store is not
            // locked out at once by the 30-day rule.
            data.StatusClockStartUtc = now;
            try { _store.Save(data); } catch { /* best-effort */ }
        }

        // Evaluate runs after the back-fill so the baseline it reads is never null on a legacy
        // store.
        LicenseCheck result = Evaluate(data, now, _appMajor);

        // Last-seen is the tamper tripwire; never let a read fail the app.
        if (result.State == LicenseState.Valid) Touch(data, now);
        return result;
    }

    /// <summary>
    /// Install a signed licence code (what the issuer emails the customer).
    /// Validates first (never installs an invalid/expired key) and returns the
    /// resulting state so the UI can confirm activation.
    /// </summary>
    public LicenseCheck Activate(string activationCode, DateTime? nowUtc = null)
    {
        License? lic = ActivationCodec.DecodeLicense(activationCode);
        if (lic == null)
            return new LicenseCheck(LicenseState.Corrupt, null,
                "Activation code is not valid. Please check you pasted it completely and try again.");
        return Activate(lic, nowUtc);
    }

    public LicenseCheck Activate(License lic, DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // Evaluates an in-memory store without saving, so an invalid or version-blocked code
        // leaves any installed licence untouched.
        var probe = new StoreData { License = lic, LastSeenUtc = now, InstalledUtc = now, StatusClockStartUtc = now };
        LicenseCheck result = Evaluate(probe, now, _appMajor);
        if (result.State == LicenseState.Valid)
            Install(lic, now);
        return result;
    }

    /// <summary>Install a license without validating.</summary>
    public void Install(License license, DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // The offline clock restarts at install time, giving a fresh 30-day window from
        // activation.
        _store.Save(new StoreData { License = license, LastSeenUtc = now, InstalledUtc = now, StatusClockStartUtc = now });
    }

    /// <summary>Remove the installed license (re-activation / re-install).</summary>
    public void Deactivate() => _store.Delete();

    // ── Status check (online monitoring) ────────────────────────
    public ActivationRequest? BuildStatusRequest()
    {
        StoreData? d = _store.Load();
        if (d?.License == null) return null;
        License l = d.License;
        var fp = CurrentFingerprint();
        return new ActivationRequest
        {
            Serial = l.Format >= 2 ? l.Serial : "",
            SrNo   = l.Format >= 2 ? "" : l.SrNo,
            Email  = l.Email,
            Fingerprint = fp.Canonical,
            ShortCode   = fp.ShortCode,
            AppVersion  = AppBuild.Version
        };
    }


    /// <summary>
    /// Record a server status response after verifying its signature AND that
    /// it is addressed to THIS serial/PC (signed-replay defence). Returns false
    /// (and changes nothing) if it fails either check or is stale.
    /// </summary>
    public bool RecordStatus(LicenseStatusInfo info, DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;

        StoreData? d = _store.Load();
        if (d?.License == null) return false;

        // Signature first: nothing else in an unsigned answer is trusted.
        if (!LicenseCrypto.Verify(info.Canonical(), info.Sig, PublicKeyOverride)) return false;

        string mySerial = d.License.Format >= 2 ? d.License.Serial : d.License.SrNo;
        // Format 2 serials are normalised before comparison; Format 1 compares SrNo as sent.
        string srvSerial = d.License.Format >= 2 ? SerialKey.Normalize(info.Serial) : info.Serial;
        bool sameLicence = string.Equals(mySerial, srvSerial, StringComparison.OrdinalIgnoreCase)
                           || d.License.Format < 2;
        if (!sameLicence) return false;
        bool sameMachine = MachineFingerprint.Parse(info.Fingerprint).MatchesTwoOfThree(CurrentFingerprint());
        if (!sameMachine) return false;

        LicenseStatusInfo? cur = d.LastStatus;
        // An older signed answer is refused so a replayed earlier status cannot undo a later one;
        // an equal time is accepted.
        if (cur != null && info.CheckedUtc < cur.CheckedUtc) return false;

        d.LastStatus     = info;
        // The offline clock keys off the local receipt time, not the server's CheckedUtc.
        d.LastStatusUtc  = now;
        _store.Save(d);
        return true;
    }

    public LicenseStatusInfo? LastStatus() => _store.Load()?.LastStatus;

    /// <summary>A licence without a major version runs on any build; otherwise the build must not be newer.</summary>
    public static bool IsVersionAllowed(int licenseMajor, int appMajor)
        => licenseMajor <= 0 || appMajor <= licenseMajor;

    static LicenseCheck Evaluate(StoreData data, DateTime now, int appMajor)
    {
        License lic = data.License;

        // Re-verified on every check so edits to the stored licence are caught even after install.
        if (!LicenseCrypto.Verify(lic.Canonical(), lic.Sig, PublicKeyOverride))
            return new LicenseCheck(LicenseState.Corrupt, lic,
                "License signature is invalid. Please re-activate.");

        if (!IsVersionAllowed(lic.MajorVersion, appMajor))
            return new LicenseCheck(LicenseState.WrongVersion, lic,
                $"This license is for Manditally version {lic.MajorVersion}. This is version {appMajor}. " +
                $"Please contact us for an upgrade license.");

        MachineFingerprint fp = CurrentFingerprint();

        if (!MachineFingerprint.Parse(lic.Fingerprint).MatchesTwoOfThree(fp))
            return new LicenseCheck(LicenseState.WrongMachine, lic,
                "This license is registered to a different computer. Please activate on this PC.");

        // Allows two days of clock drift behind the highest time seen; earlier than that counts as
        // tampering.
        if (now < data.LastSeenUtc.AddDays(-2))
            return new LicenseCheck(LicenseState.ClockTampered, lic,
                "System clock appears to be set incorrectly. Please correct the date and time.");

        // Apply the most recent online status (verified + machine/serial-matched when recorded).
        LicenseStatusInfo? cached = data.LastStatus;
        string tier = lic.Tier;
        DateOnly? expiry = lic.Expiry;
        DateOnly? grace = lic.GraceUntil;
        bool trial = lic.Trial;

        if (cached != null)
        {
            // Unknown statuses, including NOT_FOUND, fall through and keep the licence's own tier,
            // expiry, grace and trial.
            switch (cached.Status)
            {
                case LicenseStatusInfo.Revoked:
                    return new LicenseCheck(LicenseState.Revoked, lic,
                        "This license has been revoked. Please contact us.", Tier: tier);

                case LicenseStatusInfo.Released:
                case LicenseStatusInfo.WrongPc:
                    return new LicenseCheck(LicenseState.Released, lic,
                        "This license is no longer registered to this computer (it was released or moved). Please activate again.", Tier: tier);

                case LicenseStatusInfo.Active:
                    // A blank tier from the server keeps the licence's tier, but expiry, grace and
                    // trial are taken as sent, so a null expiry there removes the expiry.
                    if (!string.IsNullOrWhiteSpace(cached.Tier)) tier = cached.Tier;
                    expiry = cached.Expiry;
                    grace = cached.GraceUntil;
                    trial = cached.Trial;
                    break;
            }
        }

        // Prefers the last successful check, then the back-filled start, then install time.
        DateTime baseline = data.LastStatusUtc ?? data.StatusClockStartUtc ?? data.InstalledUtc;
        // Whole days, truncated and floored at zero; for example 29.9 days counts as 29, so
        // lockout comes on day 30.
        int daysSince = Math.Max(0, (int)(now - baseline).TotalDays);

        // Hard offline lockout at the fixed offline window.
        bool needs = daysSince >= 3;
        if (daysSince >= 30)
            return new LicenseCheck(LicenseState.CheckOverdue, lic,
                $"Manditally has not been able to confirm your license for {daysSince} days. " +
                $"Please connect this computer to the internet and try again, or contact us for an offline code.",
                Tier: tier, DaysSinceCheck: daysSince, NeedsCheck: true, Expiry: expiry, GraceUntil: grace, Trial: trial);

        // From day 21 the notice counts down; at day 25 it shows 5 day(s) left.
        string notice = daysSince >= 21
            ? $"Please connect to the internet to confirm your license ({30 - daysSince} day(s) left)." : "";

        // Staged expiry (licence-renewal spec).
        if (expiry is { } exp)
        {
            DateOnly today = DateOnly.FromDateTime(now);
            // An explicit grace date wins over the default from the licence year.
            DateOnly finalDate = grace ?? LicenceYear.EntriesAllowedUntil(exp);
            LicenceStage stage = LicenceYear.StageOn(exp, today, grace);

            if (stage == LicenceStage.Grace)
            {
                // Day difference, so on the last grace day left is 0 while the app still runs in
                // grace.
                int left = finalDate.DayNumber - today.DayNumber;
                return new LicenseCheck(LicenseState.Valid, lic,
                    $"License expired on {exp:dd-MMM-yyyy}. Entries are allowed until {finalDate:dd-MMM-yyyy} ({left} day(s) left). Please renew.",
                    GraceDaysLeft: left, InGrace: true, Tier: tier, DaysSinceCheck: daysSince, NeedsCheck: needs, StatusNotice: notice, Expiry: expiry, GraceUntil: grace, Trial: trial);
            }

            if (stage == LicenceStage.ReadOnly)
                // Still Valid (app runs) but the UI must go read-only.
                return new LicenseCheck(LicenseState.Valid, lic,
                    $"License expired on {exp:dd-MMM-yyyy} and the grace period ended on {finalDate:dd-MMM-yyyy}. New entries and changes are not allowed until it " +
                    $"is renewed; viewing, printing and export still work.",
                    GraceDaysLeft: 0, InGrace: true, Tier: tier, DaysSinceCheck: daysSince, NeedsCheck: needs, StatusNotice: notice, Expiry: expiry, GraceUntil: grace, Trial: trial);
        }

        return new LicenseCheck(LicenseState.Valid, lic, trial ? "Free trial. Free trial: entries can be dated 1 April to 30 April only." : "License is active.",
            Tier: tier, DaysSinceCheck: daysSince, NeedsCheck: needs, StatusNotice: notice, Expiry: expiry, GraceUntil: grace, Trial: trial);
    }

    void Touch(StoreData data, DateTime now)
    {
        try
        {
            // Only moves forward, keeping LastSeenUtc as the highest time observed.
            if (now > data.LastSeenUtc)
            {
                data.LastSeenUtc = now;
                _store.Save(data);
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Replaceable so the machine identity can be supplied instead of read from this computer.
    /// </summary>
    internal static Func<MachineFingerprint> CurrentFingerprint = MachineFingerprint.Current;
    internal static string? PublicKeyOverride;
}
