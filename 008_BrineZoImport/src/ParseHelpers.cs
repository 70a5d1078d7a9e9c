using System.Globalization;
using System.Text.RegularExpressions;

namespace BrineZo.Import;

/// <summary>Shared date/amount/GSTIN extraction.</summary>
public static partial class ParseHelpers
{
    private const NumberStyles MoneyStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
        | NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses | NumberStyles.AllowDecimalPoint
        | NumberStyles.AllowThousands;

    /// <summary>
    /// Fifteen characters: two digits, five letters, four digits, a letter, a letter or digit, a
    /// literal Z, a letter or digit. Case is ignored here and FindGstin upper-cases the match.
    /// </summary>
    [GeneratedRegex(@"\b\d{2}[A-Z]{5}\d{4}[A-Z][A-Z\d]Z[A-Z\d]\b", RegexOptions.IgnoreCase)]
    public static partial Regex GstinRx();

    /// <summary>
    /// Numeric day, month and year with any mix of slash, dash or dot, so "4/07.26" also matches.
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,2})[/\-.](\d{1,2})[/\-.](\d{2,4})\b")]
    private static partial Regex DateRx();

    [GeneratedRegex(@"\b(\d{1,2})[\-/ ]([A-Za-z]{3,9})[\-/ ](\d{2,4})\b")]
    private static partial Regex MonthNameDateRx();

    /// <summary>An optional minus, then comma-grouped digits (Indian or western
    /// grouping) or a plain run of digits, with up to two decimals.</summary>
    [GeneratedRegex(@"-?(?:\d{1,3}(?:,\d{2,3})+|\d+)(?:\.\d{1,2})?")]
    private static partial Regex AmountRx();

    public static string? FindGstin(string text)
    {
        var m = GstinRx().Match(text);
        return m.Success ? m.Value.ToUpperInvariant() : null;
    }

    /// <summary>Normalises dd-mm-yyyy / dd/mm/yy / dd.mm.yyyy or dd-Mon-yyyy to a DateOnly.
    /// Always DAY-FIRST. E.g. 04/07/26 is ALWAYS parsed as 4 JULY, never April 7.</summary>
    public static DateOnly? FindDate(string text)
    {
        foreach (Match m in DateRx().Matches(text))
        {
            var d = TryDayFirst(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
            if (d.HasValue) return d;
        }
        foreach (Match m in MonthNameDateRx().Matches(text))
        {
            // Only the first three letters are compared, so "Sept" and "September" both give 9; a
            // word such as "Junk" also gives 6.
            int mm = Array.IndexOf(Months, m.Groups[2].Value[..3].ToLowerInvariant()) + 1;
            // A word that is not a month, such as "Nos", is skipped rather than ending the search.
            if (mm < 1) continue;
            var d = TryDayFirst(m.Groups[1].Value, mm.ToString(), m.Groups[3].Value);
            if (d.HasValue) return d;
        }
        return null;
    }

    public static DateOnly? ParseDate(string s) => FindDate(s);

    /// <summary>A line whose ENTIRE trimmed content is a date, and nothing else.
    /// Scraped PDF text keeps every character's coordinates, so a genuine date cell
    /// is its own short extract (6-11 chars: "27-08-26"). A date the INVOICE NUMBER
    /// merely sits NEXT to ("...11(2021-22)19-08-26") is part of a long run and is
    /// rejected.</summary>
    public static bool IsDateToken(string s)
    {
        string t = (s ?? "").Trim();
        // Six to eleven characters: "4-7-26" is the shortest, and a longer extract is treated as
        // text the date only sits inside.
        if (t.Length < 6 || t.Length > 11) return false;        // dd-mm-yyyy up to dd-Mon-yyyy
        // The date must cover the whole trimmed string; a date buried in a longer token is
        // rejected.
        return WholeDate(t) != null;
    }

    /// <summary>Parses a col-0 cell that IS a date, and nothing else.
    /// Reads dd-mm-yyyy / dd-Mon-yy; anything else in the cell gives null.</summary>
    public static DateOnly? WholeDate(string s)
    {
        string t = (s ?? "").Trim();
        // The limit here is wider than in IsDateToken so that "27-September-2026" (up to 14
        // characters for shorter month names) can pass.
        if (t.Length < 6 || t.Length > 14) return null;
        var m = DateRx().Match(t);
        if (m.Success && m.Index == 0 && m.Length == t.Length)
            return TryDayFirst(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
        m = MonthNameDateRx().Match(t);
        if (m.Success && m.Index == 0 && m.Length == t.Length)
        {
            int mm = Array.IndexOf(Months, m.Groups[2].Value[..3].ToLowerInvariant()) + 1;
            if (mm >= 1) return TryDayFirst(m.Groups[1].Value, mm.ToString(), m.Groups[3].Value);
        }
        return null;
    }

    /// <summary>Blanks out every date token on a line so its numeric parts can't be
    /// mistaken for money. A date is DD-MM-YY or DD-MM-YYYY or
    /// DD-Mon-YY / DD-Mon-YYYY, in any of - . / separators.</summary>
    public static string MaskDates(string line)
    {
        var chars = (line ?? "").ToCharArray();
        // Blanking keeps every other character at its index, so later column positions on the line
        // still line up.
        void Blank(Match m) { for (int i = m.Index; i < m.Index + m.Length; i++) chars[i] = ' '; }
        foreach (Match m in DateRx().Matches(line ?? "")) Blank(m);
        foreach (Match m in MonthNameDateRx().Matches(line ?? "")) Blank(m);
        return new string(chars);
    }

    /// <summary>DAY-FIRST always; null for an impossible day or month. Two-digit years are 20xx.</summary>
    private static DateOnly? TryDayFirst(string dd, string mm, string yy)
    {
        if (!int.TryParse(dd, out int a) || !int.TryParse(mm, out int b) || !int.TryParse(yy, out int c)) return null;
        // Years under 100 move into the 2000s: "26" becomes 2026, and "99" becomes 2099, not 1999.
        if (c < 100) c += 2000;
        if (b < 1 || b > 12) return null;
        if (a < 1 || a > 31) return null;
        // Day 31 in a 30-day month, or 29 February outside a leap year, passes the range checks
        // above and is rejected here.
        try { return new DateOnly(c, b, a); } catch { return null; }
    }

    /// <summary>Tolerates Indian comma grouping (8,98,245.00 / 12,34,567.00), a leading minus,
    /// and a trailing Cr/Dr tag. Returns null for blanks.</summary>
    public static decimal? ParseAmount(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Separators and currency marks are stripped before parsing, so "Rs. 1,200.00" becomes
        // "1200.00".
        string t = s.Replace(",", "").Replace("₹", "").Replace("Rs.", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("Rs", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("INR", "", StringComparison.OrdinalIgnoreCase).Trim();
        // A trailing "/" or "-" after the figure is dropped.
        t = t.TrimEnd('/', '-').Trim();
        // Cr/Dr suffix
        foreach (var suf in new[] { "cr", "dr" })
            if (t.EndsWith(suf, StringComparison.OrdinalIgnoreCase)) t = t[..^2].Trim();
        // Parentheses are accepted, so "(500.00)" reads as -500.
        return decimal.TryParse(t, MoneyStyles, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>All numeric tokens on a line, in order left-to-right. Callers that
    /// want to ignore left-edge serial numbers must use MoneyOnLine instead.</summary>
    public static List<decimal> AmountsOnLine(string line)
    {
        var list = new List<decimal>();
        foreach (Match m in AmountRx().Matches(line))
            if (ParseAmount(m.Value) is { } d) list.Add(d);
        return list;
    }

    /// <summary>Money on a detail line. A decimal or comma-grouped token (2664.00,
    /// 2752.00) is MONEY even when small. Dates are blanked first (a date with no
    /// separators reads as one enormous integer). Whole numbers of up to seven
    /// digits count only when the line carries no decimal token.</summary>
    public static List<decimal> MoneyOnLine(string? line)
    {
        // Dates are masked first; otherwise "19-08-26" would give 19, -8 and -26 as amounts.
        string masked = MaskDates(line ?? "");
        var decimals = new List<decimal>();
        var whole = new List<decimal>();
        foreach (Match m in AmountRx().Matches(masked))
        {
            if (ParseAmount(m.Value) is not { } v) continue;
            // A comma counts as fractional, so "1,200" goes with the decimals even without a
            // point.
            bool fractional = m.Value.Contains('.') || m.Value.Contains(',');
            if (fractional) decimals.Add(v);
            else if (m.Value.TrimStart('-').Length <= 7) whole.Add(v);
        }
        // A rate or total present means the whole numbers are leading or
        // trailing serials - the "detail line leads with its serial number".
        // When there are no decimals at all the whole numbers ARE the money.
        return decimals.Count > 0 ? decimals : whole;
    }

    /// <summary>Value right after a label, on the same line: "Report No: GST214986" -> GST214986
    /// Takes the FIRST occurrence of the label in each line and never scans past the end of the
    /// line, so a label omitted from a layout can never steal the value of the line after it.</summary>
    public static string? ValueAfterLabel(string text, params string[] labels)
    {
        foreach (var line in text.Split('\n'))
        {
            foreach (var lab in labels)
            {
                // Not inside "e-Way Bill No." (the e-way bill's number, not the bill's).
                int i = Regex.Match(line, @"(?<!way\s*)" + Regex.Escape(lab), RegexOptions.IgnoreCase) is { Success: true } at ? at.Index : -1;
                if (i < 0) continue;
                // First occurrence on this line, and the value is cut at the NEXT label too -
                // "Invoice No # 1/26/27 Date 27-07-2026" must not leak "Date" into the number.
                var tail = line[(i + lab.Length)..].TrimStart(' ', ':', '-', '#', '.', '\t');
                // A run of two or more spaces marks a column gap and ends the value.
                var cut = Regex.Match(tail, @"\s{2,}");
                if (cut.Success) tail = tail[..cut.Index];
                var clash = Regex.Match(tail, @"\b(Delivery|Dated|Date|Reference|Ref|Buyer|Dispatch|Mode|Terms|Supplier|Order|Other|Destination|Vehicle)\b",
                    RegexOptions.IgnoreCase);
                // A clash word at index 0 is left alone; that is the value itself, as in "Ref"
                // printed after a label.
                if (clash.Success && clash.Index > 0) tail = tail[..clash.Index];
                var v = tail.Trim().TrimEnd(',', '.', ';', ':');
                // An empty value after a label lets the search go on to later labels and lines
                // instead of returning an empty string.
                if (v.Length > 0) return v;
            }
        }
        return null;
    }

    /// <summary>Last amount-looking token on the first line containing any of the labels (for subtotal / amount columns).</summary>
    public static decimal? AmountForLabel(string text, params string[] labels)
    {
        foreach (var line in text.Split('\n'))
        {
            foreach (var lab in labels)
            {
                if (line.Contains(lab, StringComparison.OrdinalIgnoreCase))
                {
                    var amts = AmountsOnLine(line);
                    // A label line that carries no numbers is skipped and the search carries on to
                    // the next line.
                    if (amts.Count > 0) return amts[^1];
                }
            }
        }
        return null;
    }

    /// <summary>Maximum amount-looking token on ANY line containing the label.
    /// A sales register prints its totals ROW with the totals FIRST and
    /// a blank amount column after them, while the DETAIL line for the same
    /// invoice prints the serial number LAST ("7282.00 908391.58 ... 1").
    /// Taking the last number would read the serial number. The totals row is
    /// the one carrying the largest figure.</summary>
    public static decimal? MaxAmountForLabel(string text, params string[] labels)
    {
        decimal? best = null;
        foreach (var line in text.Split('\n'))
            foreach (var lab in labels)
                if (line.Contains(lab, StringComparison.OrdinalIgnoreCase))
                    foreach (var a in AmountsOnLine(line))
                        if (best == null || a > best.Value) best = a;
        return best;
    }

    private static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
}
