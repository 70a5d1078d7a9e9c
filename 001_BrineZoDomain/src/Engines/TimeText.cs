using System;
using System.Globalization;
using System.Linq;

namespace BrineZo.Domain.Engines;

/// <summary>
/// Normalises a user-typed time string into the canonical 12-hour
/// format <c>hh:mm tt</c> (e.g. <c>01:20 AM</c>). This single place is what
/// keeps the time display consistent no matter how someone types the time.
///
/// A user can type <c>1.20</c>, <c>01:20a</c>, <c>130</c>,
/// <c>1:20 A.M.</c> and so on; the returned value is always
/// <c>hh:mm tt</c>.
/// </summary>
public static class TimeText
{
    /// <summary>
    /// Returns the time formatted as <c>hh:mm tt</c> (e.g. <c>01:20 AM</c>).
    /// AM/PM is inferred from an explicit <c>p</c>/<c>a</c> hint when present;
    /// otherwise the hour is read as 24-hour: 0–11 → AM, 12–23 → PM, 24 → 00 AM.
    /// An input without any digits is returned unchanged.
    /// </summary>
    public static string Normalize(string raw)
    {
        // Null, empty or whitespace-only input is handed back exactly as given, without trimming.
        if (String.IsNullOrWhiteSpace(raw)) { return raw; }
        string t = raw.Trim();
        string lower = t.ToLowerInvariant();

        // Collect optional AM/PM hint and the digit groups (handles H:mm, H.mm, and
        // 1–4 digit forms without a separator — e.g. '130' → 1:30, '0112' → 1:12).
        bool? pmHint;
        // Any 'p' wins over any 'a', so "1:20 pm" and "1:20 a.m.p" both count as PM; the check
        // looks at every letter, not just a suffix.
        if (lower.Contains('p')) { pmHint = true; }
        else if (lower.Contains('a')) { pmHint = false; }
        else { pmHint = null; }

        int sep = t.IndexOf(':');
        int hh, mm;
        if (sep >= 0)
        {
            // Non-digits on each side of the colon are dropped, so "1:20 am" gives hour 1 and
            // minute 20; an empty side counts as zero.
            hh = DigitsToInt(t.Substring(0, sep));
            mm = DigitsToInt(t.Substring(sep + 1));
        }
        else
        {
            // No separator: 3 digits ⇒ H:mm; 4 or more digits ⇒ HH:mm from the
            // first four (any further digits are ignored);
            // 1–2 digits ⇒ whole hour, minutes 0 (e.g. '2' or '19' → H:00).
            string digits = new string(t.Where(char.IsDigit).ToArray());
            // Without a colon a dot is just another non-digit, so "1.20" is read as the three
            // digits 120, giving 1:20.
            if (digits.Length == 0) { return raw; }
            if (digits.Length <= 2)
            {
                hh = int.Parse(digits); mm = 0;
            }
            else if (digits.Length == 3)
            {
                hh = int.Parse(digits.Substring(0, 1));
                mm = int.Parse(digits.Substring(1));
            }
            else
            {
                // Four or more digits take the first two as the hour, so "0112" gives 01:12 and
                // "123456" gives 12:34.
                hh = int.Parse(digits.Substring(0, 2));
                mm = int.Parse(digits.Substring(2, 2));
            }
        }
        // Minutes of 60 or more roll into hours, e.g. "1:75" becomes 2:15 before AM/PM is applied.
        if (mm >= 60) { hh += mm / 60; mm %= 60; }

        // Decide AM/PM and convert to 24-hour hours first.
        if (pmHint.HasValue)
        {
            // Explicit portion: 12 => (12 % 12 = 0) + 12 = 12 PM.
            int h12 = hh % 12;
            // With a hint, the hour is first folded to 0–11, so "13 pm" gives 13 and "12 am" gives
            // 0.
            hh = h12 + (pmHint.Value ? 12 : 0);
        }

        // Folds any hour into 0–23, e.g. 24 becomes 0 (12 AM) and 25 becomes 1; the double modulo
        // keeps the result non-negative.
        hh = ((hh % 24) + 24) % 24;
        // The invariant culture keeps the AM/PM designator in English whatever the machine's
        // locale.
        return new DateTime(2000, 1, 1, hh, mm, 0).ToString("hh:mm tt", CultureInfo.InvariantCulture);
    }

    private static int DigitsToInt(string part)
    {
        string digits = new string(part.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? 0 : int.Parse(digits);
    }
}
