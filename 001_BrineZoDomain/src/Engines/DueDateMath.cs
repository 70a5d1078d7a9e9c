namespace BrineZo.Domain.Engines;

/// <summary>
/// Due-date arithmetic for credit terms. Plain mode is simply <c>docDate + dueDays</c>; the
/// trade "every month 30 days" mode counts in 30-day months from the docDate's day-of-month
/// (clamped to 30) — every 30 days move one month on, the rest moves the day, and a day past
/// the end of a month too short for the rule (Feb) clamps to its last day.
/// e.g. 1 Jan + 30 → 1 Feb, + 31 → 2 Feb, + 60 → 1 Mar; 31 March + 30 → 30 April.
/// </summary>
public static class DueDateMath
{
    public static DateOnly Due(DateOnly docDate, int dueDays, bool everyMonth30)
    {
        // Zero or negative days, or plain mode, use calendar days. A negative value moves the date
        // earlier.
        if (!everyMonth30 || dueDays <= 0)
            return docDate.AddDays(dueDays);

        // Days 31 are treated as 30, so 31 Mar + 30 gives n = 60, add = 1, pos = 30, which is 30
        // Apr.
        var day = Math.Min(docDate.Day, 30);
        var n   = day + dueDays;               // days are 1-indexed: day + 30 = same day of next month
        var add = (n - 1) / 30;                // whole 30-day blocks beyond the current month
        var pos = (n - 1) % 30 + 1;            // position 1..30 inside the target month

        var first   = new DateOnly(docDate.Year, docDate.Month, 1).AddMonths(add);
        var monthDays = DateTime.DaysInMonth(first.Year, first.Month);
        // The day is clamped to the month's length. For example, 30 Jan + 30 → 28 or 29 Feb.
        return new DateOnly(first.Year, first.Month, Math.Min(pos, monthDays));
    }

    /// <summary>Timestamp overload — same rule, returned as midnight of the targeted
    /// (or clamped) calendar day.</summary>
    public static DateTime Due(DateTime docDate, int dueDays, bool everyMonth30) =>
        Due(DateOnly.FromDateTime(docDate), dueDays, everyMonth30).ToDateTime(TimeOnly.MinValue);
}
