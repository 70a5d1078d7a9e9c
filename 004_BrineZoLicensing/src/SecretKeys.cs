using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Licensing;

/// <summary>
/// Codes that are keyed by hand (crockford-32 plus a mod-32 check character):
///
///   * SCRATCH key — 16 chars, shown as <c>XXXX-XXXX-XXXX-XXXX</c>, random.
///   * UNLOCK key — 9 chars, random.
/// </summary>
public static class SecretKeys
{
    /// <summary>
    /// Must stay at exactly 32 symbols: the key generator maps bytes with % 32 and the checksum is
    /// mod 32. I, L, O and U are absent, which is why Normalize remaps I, L and O.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford-32, 32 symbols

    public const int ScratchLength = 16;
    public const int UnlockLength = 9;

    public static string NewScratchKey() => FormatScratch(NewKey(ScratchLength));
    public static string NewUnlockKey() => NewKey(UnlockLength);

    /// <summary>Case/space-insensitive; drops anything outside the alphabet.</summary>
    public static string Normalize(string key)
    {
        var sb = new StringBuilder();
        var up = (key ?? "").ToUpperInvariant();
        for (var i = 0; i < up.Length; i++)
        {
            // crockford normalisation: I/L → 1, O → 0
            var c = up[i] switch { 'I' or 'L' => '1', 'O' => '0', var ch => ch };
            // Dashes, spaces and any other foreign characters are dropped here, so a formatted key
            // normalises to its bare symbols.
            if (Alphabet.IndexOf(c) >= 0) sb.Append(c);
        }
        return sb.ToString();
    }

    public static bool IsScratchFormat(string key)
    {
        var n = Normalize(key);
        // The length check comes first, so ChecksumOk always gets a non-empty string.
        return n.Length == ScratchLength && ChecksumOk(n);
    }

    public static bool IsUnlockFormat(string key)
    {
        var n = Normalize(key);
        return n.Length == UnlockLength && ChecksumOk(n);
    }

    public static string FormatScratch(string key)
    {
        var n = Normalize(key);
        // Input that is not a full-length key is returned unchanged, not partly grouped.
        return n.Length == ScratchLength ? $"{n[..4]}-{n[4..8]}-{n[8..12]}-{n[12..16]}" : key ?? "";
    }

    static string NewKey(int length)
    {
        // The last symbol is a checksum of the rest — typo detection, not security.
        var body = new byte[length - 1];
        RandomNumberGenerator.Fill(body);
        var chars = new char[length];
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            // 256 is a multiple of 32, so each symbol is equally likely.
            var v = body[i] % 32;
            chars[i] = Alphabet[v];
            sum += v;
        }
        // Example: body values summing to 70 give check symbol Alphabet[70 % 32] = Alphabet[6] =
        // '6'.
        chars[^1] = Alphabet[sum % 32];
        return new string(chars);
    }

    static bool ChecksumOk(string normalized)
    {
        var sum = 0;
        // A plain sum ignores order, so two swapped characters still pass. Only single-character
        // typos are caught.
        for (var i = 0; i < normalized.Length - 1; i++) sum += Alphabet.IndexOf(normalized[i]);
        return Alphabet.IndexOf(normalized[^1]) == sum % 32;
    }
}
