using System.Security.Cryptography;

namespace BrineZo.Licensing;

/// <summary>
/// 9-digit customer licence code:
///
///   digit 1        : '9' — format marker
///   digits 2…8     : 7-digit random body
///   digit 9        : Luhn check digit over the first 8 digits
/// </summary>
public static class SerialKey
{
    public const int Length = 9;
    public const char Prefix = '9';

    /// <summary>A fresh random code that passes <see cref="IsValid"/> — hand it to the customer.</summary>
    public static string Generate()
    {
        // "D7" keeps leading zeros, so the body is always 8 digits and the code 9.
        var body = "9" + RandomNumberGenerator.GetInt32(0, 10_000_000).ToString("D7");
        return body + LuhnCheckDigit(body);
    }

    /// <summary>Digits only — tolerates spaces, dashes and dots.</summary>
    public static string Normalize(string serial) => new((serial ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// 9 digits that form a full valid code: starts with <see cref="Prefix"/> and the last digit is the
    /// Luhn check over all 9.
    /// </summary>
    public static bool IsValid(string serial)
    {
        var digits = Normalize(serial);
        return digits.Length == Length && digits[0] == Prefix && LuhnValid(digits);
    }

    /// <summary>Codes are to be read aloud; the generated form is the digits.</summary>
    public static string Format(string serial)
    {
        var digits = Normalize(serial);
        // Input that does not normalise to 9 digits is returned as typed.
        return digits.Length == Length ? digits : serial ?? "";
    }

    // ---- Luhn ---------------------------------------------------------------------

    /// <summary>Check digit that makes <paramref name="body"/> + digit pass <see cref="LuhnValid"/> (rightmost-first weighting).</summary>
    public static char LuhnCheckDigit(string body)
    {
        var sum = 0;
        // Doubling starts on the body's rightmost digit, because once the check digit is appended
        // that position is second from the right.
        var odd = true; // the body's rightmost digit sits next to the check digit, so it is doubled
        for (var i = body.Length - 1; i >= 0; i--)
        {
            var d = body[i] - '0';
            if (odd) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
            odd = !odd;
        }
        // The outer % 10 turns a would-be check of 10 into 0. Example: sum 43 gives (10 - 3) % 10
        // = 7.
        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>Standard Luhn over a digit string (rightmost digit undoubled).</summary>
    public static bool LuhnValid(string full)
    {
        // Shorter strings have no body, and non-digits would corrupt the - '0' arithmetic.
        if (full.Length < 2 || !full.All(char.IsDigit)) return false;
        var sum = 0;
        var odd = false;
        for (var i = full.Length - 1; i >= 0; i--)
        {
            var d = full[i] - '0';
            if (odd) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
            odd = !odd;
        }
        return sum % 10 == 0;
    }
}
