using System.Text.RegularExpressions;

namespace BrineZo.Domain;

/// <summary>
/// GSTIN & PAN validation. There is no live GSTN portal lookup here; validation is fully offline:
///  - format: 2-digit valid state code + 5-letter + 4-digit + 1-letter + entity code + Z + check char;
///  - checksum: the GSTIN mod-36 weighted algorithm (last character of the GSTIN).
/// </summary>
public static class GstinValidator
{
    /// <summary>
    /// Fixed 15-character shape: 2+5+4+1+1+1+1. The thirteenth character cannot be '0'. The pattern
    /// is case-sensitive, which is why input is upper-cased before matching.
    /// </summary>
    private static readonly Regex Structure = new("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$", RegexOptions.Compiled);
    private static readonly Regex PanStructure = new("^[A-Z]{5}[0-9]{4}[A-Z]$", RegexOptions.Compiled);

    public static bool IsValid(string? gstin, out string error)
    {
        var g = (gstin ?? "").Trim().ToUpperInvariant();
        // Null, empty or all-blank input counts as valid with no error, so callers that need a
        // mandatory GSTIN must check for emptiness themselves.
        if (g.Length == 0) { error = ""; return true; } // optional field
        if (g.Length != 15)
        {
            error = "GSTIN must be exactly 15 characters.";
            return false;
        }
        if (!Structure.IsMatch(g))
        {
            error = "GSTIN format is invalid (expected: 2 digits, 5 letters, 4 digits, 1 letter, entity, Z, check).";
            return false;
        }
        if (!IsValidStateCode(g[..2]))
        {
            error = $"'{g[..2]}' is not a valid GST state code.";
            return false;
        }
        // The pattern has already limited every character to 0-9 and A-Z, so ChecksumChar cannot
        // return '\0' here.
        if (g[14] != ChecksumChar(g))
        {
            error = "GSTIN checksum is invalid — please re-check the number.";
            return false;
        }
        error = "";
        return true;
    }

    public static bool IsValid(string? gstin) => IsValid(gstin, out _);

    public static bool IsValidPan(string? pan, out string error)
    {
        var p = (pan ?? "").Trim().ToUpperInvariant();
        if (p.Length == 0) { error = ""; return true; } // optional field
        if (p.Length != 10)
        {
            error = "PAN must be exactly 10 characters.";
            return false;
        }
        if (!PanStructure.IsMatch(p))
        {
            error = "PAN format is invalid (expected: 5 letters, 4 digits, 1 letter — e.g. AABCM9999A).";
            return false;
        }
        error = "";
        return true;
    }

    public static bool IsValidPan(string? pan) => IsValidPan(pan, out _);

    /// <summary>PAN embedded inside the GSTIN (characters 3-12). Returns "" for a value shorter than 12 characters.</summary>
    public static string ExtractPan(string? gstin)
    {
        var g = (gstin ?? "").Trim().ToUpperInvariant();
        return g.Length < 12 ? "" : g.Substring(2, 10);
    }

    /// <summary>2-digit state code prefix of a GSTIN. Returns "" for a value shorter than 2 characters.</summary>
    public static string StateCode(string? gstin)
    {
        var g = (gstin ?? "").Trim();
        return g.Length < 2 ? "" : g[..2];
    }

    private const string CodeChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// The GSTIN check character: a mod-36 weighted sum over the first 14 characters
    /// (weights alternate 2,1,2,1,... starting from the right, each product folded into quotient + remainder).
    /// Public so tests and tools can generate valid sample numbers.
    /// </summary>
    public static char ChecksumChar(string value)
    {
        var v = (value ?? "").ToUpperInvariant();
        // A 15-character GSTIN is cut to its first 14. Shorter input is summed unpadded, so its
        // result is not a GSTIN check character.
        v = v.Length >= 14 ? v[..14] : v;

        int factor = 2, sum = 0;
        int n = CodeChars.Length;
        for (int i = v.Length - 1; i >= 0; i--)
        {
            int codePoint = CodeChars.IndexOf(v[i]);
            if (codePoint < 0) return '\0';
            int product = factor * codePoint;
            factor = factor == 2 ? 1 : 2;
            // fold the product in base 36: quotient + remainder
            product = product / n + product % n;
            sum += product;
        }
        // The outer % keeps a sum divisible by 36 at index 0 instead of 36. Example: sum 50 gives
        // 36 - 14 = 22, which is 'M'.
        int rem = (n - (sum % n)) % n;
        return CodeChars[rem];
    }

    private static bool IsValidStateCode(string code)
    {
        // GST state codes span 01-38, plus 97 ("Other Territory") and 99.
        if (int.TryParse(code, out var n))
        {
            // Checked as a bare range, not against IndianStates.All, so a code that passes here
            // may have no entry there.
            return (n >= 1 && n <= 38) || n == 97 || n == 99;
        }
        return false;
    }
}
