namespace BrineZo.Licensing;

/// <summary>
/// The outcome of a licence check: the state, the licence it concerns, the
/// message for the user and the effective tier, expiry, grace and offline figures.
/// </summary>
public sealed record LicenseCheck(
    LicenseState State,
    License? License,
    string Message,
    int GraceDaysLeft = 0,
    bool InGrace = false,
    string Tier = "",
    int DaysSinceCheck = 0,
    bool NeedsCheck = false,
    string StatusNotice = "",
    DateOnly? Expiry = null,
    DateOnly? GraceUntil = null,
    bool Trial = false)
{
    /// <summary>True when the application may run.</summary>
    public bool IsRunnable => State == LicenseState.Valid;

    /// <summary>True when the licence was revoked or released and the app must stop.</summary>
    public bool MustStopNow => State is LicenseState.Revoked or LicenseState.Released;
}
