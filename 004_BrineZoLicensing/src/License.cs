using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineZo.Licensing;

/// <summary>
/// A licence. Format 1 (legacy) carries a SrNo and a licence key; Format 2
/// carries a Serial and may carry a grace date and a trial flag.
/// Canonical() is the EXACT string the signature covers — the issuer and the
/// verifier must agree on it byte for byte, so its layout is fixed per format.
/// </summary>
public sealed class License
{
    /// <summary>
    /// Selects the canonical layout: 1 uses BGLIC1 with SrNo and key, and anything 2 or higher uses
    /// BGLIC2, so changing it changes what the signature must cover.
    /// </summary>
    public int     Format      { get; set; } = 1;
    public string  Email       { get; set; } = "";
    public string  SrNo        { get; set; } = "";   // Format 1 only
    public string  LicenseKey  { get; set; } = "";   // Format 1 only
    public string  Serial      { get; set; } = "";   // Format 2
    public string  Tier        { get; set; } = "FULL";
    public string  Fingerprint { get; set; } = "";
    public int     Seats       { get; set; } = 1;
    public string  Mode        { get; set; } = "OFFLINE";
    public DateOnly IssuedUtc  { get; set; }

    /// <summary>
    /// Written as "none" in the canonical string when null, so a signed no-expiry licence cannot
    /// gain or lose a date without breaking the signature.
    /// </summary>
    public DateOnly? Expiry     { get; set; }        // null = no expiry

    /// <summary>Format 2: last day of grace. Null = no grace period.</summary>
    public DateOnly? GraceUntil { get; set; }

    /// <summary>Format 2: trial licence.</summary>
    public bool Trial { get; set; }

    /// <summary>Software major version this licence permits (0 = any).</summary>
    public int MajorVersion { get; set; } = 0;

    /// <summary>Signature, base64. Not part of the canonical string.</summary>
    public string Sig { get; set; } = "";

    /// <summary>
    /// Display form of the serial: Format 1 shows its SrNo; Format 2 shows
    /// its formatted Serial.
    /// </summary>
    [JsonIgnore]
    public string DisplaySerial => Format >= 2 ? SerialKey.Format(Serial) : SrNo;

    /// <summary>The exact string the signature covers. Do not change Format 1's layout.</summary>
    public string Canonical()
    {
        // Invariant culture and a fixed pattern keep the signed bytes identical on every locale; a
        // culture-dependent date would fail verification on other machines.
        string exp = Expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "none";
        string iss = IssuedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Format 2 and above sign grace, trial and the major version; Format 1 signs none of them,
        // so they default to null, false and 0 for old licences.
        if (Format >= 2)
        {
            // Format 2 — grace and trial are part of the signature (never settable by the customer).
            string grace = GraceUntil is { } g ? $";grace={g.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" : "";
            // Grace and trial are added only when set, so a Format 2 licence with neither ends at
            // "ver=...".
            string trial = Trial ? ";trial=1" : "";
            return $"BGLIC2;serial={Serial};email={Email};tier={Tier};fp={Fingerprint};" +
                   $"issued={iss};expiry={exp};seats={Seats};mode={Mode};ver={MajorVersion}{grace}{trial}";
        }

        // Format 1 — unchanged forever (old licences must still verify).
        return $"BGLIC1;email={Email};srno={SrNo};key={LicenseKey};tier={Tier};fp={Fingerprint};" +
               $"issued={iss};expiry={exp};seats={Seats};mode={Mode}";
    }

    /// <summary>
    /// Camel-case names are the stored and emailed form; renaming a property changes the JSON field
    /// and old payloads would lose that value.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    public static License? FromJson(string json)
    {
        // Malformed JSON yields null rather than throwing, so callers treat null as unreadable.
        try { return JsonSerializer.Deserialize<License>(json, JsonOpts); }
        catch { return null; }
    }
}
