using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineZo.Licensing;

/// <summary>
/// The licence server's answer to a status query, and the record of the LAST
/// SUCCESSFUL CHECK — the offline clock keys off the time it is recorded, not
/// off renewals. Signed by the server (same key as licences).
/// </summary>
public sealed class LicenseStatusInfo
{
    public const string Active   = "ACTIVE";
    public const string Released = "RELEASED";
    public const string WrongPc  = "WRONG_PC";
    public const string Revoked  = "REVOKED";
    public const string NotFound = "NOT_FOUND";

    public string Serial    { get; set; } = "";
    public string Status    { get; set; } = "";
    public string Tier      { get; set; } = "";
    public DateOnly? Expiry { get; set; }
    public int Seats        { get; set; } = 1;
    public string Fingerprint { get; set; } = "";
    /// <summary>Licence grace date, if any.</summary>
    public DateOnly? GraceUntil { get; set; }

    /// <summary>Optional trial flag (servers that don't send it leave it false).</summary>
    public bool Trial { get; set; }

    /// <summary>Major version of the registered licence.</summary>
    public int MajorVersion { get; set; }
    /// <summary>
    /// Signed to the second in UTC; a fractional part is dropped from the canonical string, so it
    /// must not matter to the signature.
    /// </summary>
    public DateTime CheckedUtc { get; set; }        // UTC, signed
    public string Sig       { get; set; } = "";

    /// <summary>True only when the server confirms both serial and PC.</summary>
    public bool IsActive => Status == Active;

    /// <summary>Exact string the server signed. Do NOT change the layout.</summary>
    public string Canonical()
    {
        string exp = Expiry?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "none";
        // ToUniversalTime treats an unspecified kind as local time, which would shift the signed
        // text; the value is expected to be UTC.
        string at  = CheckedUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                     System.Globalization.CultureInfo.InvariantCulture);
        // Grace and trial are appended only when present, so answers signed without them stay verifiable.
        string grace = GraceUntil is { } g ? $";grace={g.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}" : "";
        string trial = Trial ? ";trial=1" : "";
        // Field order here differs from the licence string (ver before seats); the server signs
        // exactly this order.
        return $"BGSTAT1;serial={Serial};status={Status};tier={Tier};expiry={exp};ver={MajorVersion};seats={Seats};fp={Fingerprint};at={at}{grace}{trial}";
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);
    /// <summary>
    /// Malformed JSON gives null rather than an exception.
    /// </summary>
    public static LicenseStatusInfo? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<LicenseStatusInfo>(json, JsonOpts); }
        catch { return null; }
    }
}
