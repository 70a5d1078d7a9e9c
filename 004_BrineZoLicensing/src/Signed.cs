using System.Security.Cryptography;
using System.Text.Json;

namespace BrineZo.Licensing;

/// <summary>
/// The lifecycle of a machine's licence.
///
///   • Active     — licence checked recently; no notice.
///   • Grace      — a check is overdue; work is unaffected.
///   • Read-only  — check-ins missed; nothing destroyed.
/// </summary>
public enum LicenceStage { Active, Grace, ReadOnly }

public static class LicenseKeys
{
    /// <summary>
    /// Base64 text of a DER-encoded public key. Changing it means no licence that verified before
    /// is guaranteed to verify.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECJ7RfztBoDUJRJII1gkEHnskpp/tYfayTW08UtD0BIDCJFZfRAp9JgLqUwGX+Sq4LSZleE+2fwXBwKUjvF3MDg==";

    /// <summary>
    /// The file and folder names are part of on-disk layout. Renaming them loses sight of existing
    /// installs unless the legacy names are also searched.
    /// </summary>
    public const string StoreFileName = "Lorridex.lic";
    public const string ValidityFileName = "Lorridex.val";
    public const string LegacyStoreFileName = "license.lic";
    public const string ProductFolder = "Lorridex";
    public const string LegacyProductFolder = "Manditally 2.0";

    /// <summary>
    /// Intervals in days. They are expected to rise in order: check 3, notice 21, block 30.
    /// </summary>
    public const int StatusCheckIntervalDays = 3;
    public const int StatusNoticeDays = 21;
    public const int StatusBlockDays = 30;

    /// <summary>Major version of the licence format this build accepts.</summary>
    public const int CurrentMajorVersion = 2;
}

public static class LicenseLimits
{
    /// <summary>Manual reactivations allowed per calendar year.</summary>
    public const int DefaultReactivationsPerYear = 5;
}
