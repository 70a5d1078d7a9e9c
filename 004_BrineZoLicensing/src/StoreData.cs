namespace BrineZo.Licensing;

/// <summary>
/// The mutable state the expiry-lock logic needs — beyond the immutable signed
/// license, we must remember the highest date ever seen (tamper detection) and
/// the last time the customer was known to have a valid license (offline grace).
/// </summary>
public sealed class StoreData
{
    public License License            { get; set; } = new();
    /// <summary>
    /// Compared with the current time to detect a clock set back more than two days.
    /// </summary>
    public DateTime LastSeenUtc       { get; set; }        // highest trusted "now" observed
    public DateTime InstalledUtc      { get; set; }
    public LicenseStatusInfo? LastStatus { get; set; }     // cached last server answer
    /// <summary>
    /// Set only by RecordStatus after all checks pass; stays null until the first accepted answer.
    /// </summary>
    public DateTime? LastStatusUtc       { get; set; }     // last SUCCESSFUL check (offline clock)

    /// <summary>Fallback for the offline clock on stores written before signed server checks existed.</summary>
    public DateTime? StatusClockStartUtc { get; set; }

    /// <summary>Highest "full expiry" we have ever learned.</summary>
    public DateOnly? HighestExpirySeen { get; set; }
}
