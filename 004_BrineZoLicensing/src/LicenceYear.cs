namespace BrineZo.Licensing;

public static class LicenceYear
{
    public const int GraceMonths = 3;
    private const int RollForwardFromMonth = 1;

    /// <summary>
    /// A stored graceUntil replaces the default grace end. It may be earlier or later than the
    /// default.
    /// </summary>
    public static LicenceStage StageOn(DateOnly expiry, DateOnly today, DateOnly? graceUntil) =>
        today <= expiry ? LicenceStage.Active
        : today <= (graceUntil ?? EntriesAllowedUntil(expiry)) ? LicenceStage.Grace
        : LicenceStage.ReadOnly;

    public static DateOnly ExpiryFor(DateOnly activated)
    {
        // For example, 10 May 2025 gives 31 Mar 2026, while 15 Feb 2025 first gives 2025 and then
        // becomes 31 Mar 2026.
        var years = activated.Month >= 4 ? activated.Year + 1 : activated.Year;
        // Late activations roll forward: from April the licence ends the next 31 March;
        // January–March it ends the 31 March a year after the coming one.
        if (activated.Month >= RollForwardFromMonth && activated.Month <= 3) years += 1;
        return new DateOnly(years, 3, 31);
    }

    public static int FinancialYearEnding(DateOnly day)
        => day.Month >= 4 ? day.Year + 1 : day.Year;

    /// <summary>The 31 March a year after the current expiry's year.</summary>
    public static DateOnly Renewed(DateOnly currentExpiry)
        => new(currentExpiry.Year + 1, 3, 31);

    /// <summary>The 31 March a renewal quotes: the stored expiry's Renewed while that
    /// still lies ahead, otherwise the expiry for activating today.</summary>
    public static DateOnly RenewalFor(DateOnly? currentExpiry, DateOnly today)
    {
        // For example, expiry 31 Mar 2025 and today 10 Jun 2025 give Renewed 31 Mar 2026. That
        // lies ahead, so it is quoted.
        if (currentExpiry is { } e && Renewed(e) > today) return Renewed(e);
        return ExpiryFor(today);
    }

    /// <summary>
    /// The result is the end of the month three months after expiry. For example, 31 Mar 2025 gives
    /// 30 Jun 2025, and 15 Mar 2025 also gives 30 Jun 2025.
    /// </summary>
    public static DateOnly EntriesAllowedUntil(DateOnly expiry) => EndOfMonth(expiry.AddMonths(GraceMonths));

    /// <summary>The stage with the default grace period.</summary>
    public static LicenceStage StageOn(DateOnly expiry, DateOnly today) =>
        today <= expiry ? LicenceStage.Active
        : today <= EntriesAllowedUntil(expiry) ? LicenceStage.Grace
        : LicenceStage.ReadOnly;

    public static bool EntriesAllowed(DateOnly expiry, DateOnly today) =>
        StageOn(expiry, today) != LicenceStage.ReadOnly;

    private static DateOnly EndOfMonth(DateOnly d) => new(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
}
