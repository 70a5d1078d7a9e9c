namespace BrineZo.Licensing;

/// <summary>
/// Decides, when a date goes into an entry, whether the licence allows it. No form;
/// the host shows the text.
/// </summary>
public static class LicenceGate
{
    public const int TrialMonth = 4;

    public const string TrialText =
        "Free trial: entries can be dated 1 April to 30 April only.";

    /// <summary>
    /// The refusal text for an entry date, or null when the date is allowed.
    ///
    /// - trial   → any date outside April
    /// - expired → read only once the grace period has ended
    /// - any date after the last day the licence covers
    /// </summary>
    public static string? Reason(DateOnly? expiry, DateOnly? graceUntil, DateOnly today,
                                 DateOnly? entryDate, bool trial = false)
    {
        // The trial check runs first, so a trial is refused outside April even with no expiry
        // stored. A null entryDate passes this check.
        if (trial && entryDate is { } tday && tday.Month != TrialMonth)
            return $"This entry is dated {D(tday)}. The free trial allows entries dated 1 April to 30 April only " +
                   $"({D(TrialWindow(FyStartOf(tday)).First)} to {D(TrialWindow(FyStartOf(tday)).Last)}).\n\n" +
                   "Everything else - reports, printing, export - works on the whole year.\n\n" +
                   "To work on every date, buy a licence at www.lorridex.com.";

        // With no expiry and no trial refusal, every date is allowed.
        if (expiry is not { } e)
            return null;

        var lastDay = graceUntil ?? LicenceYear.EntriesAllowedUntil(e);

        // Once read-only, every entry is refused, including one with no date.
        if (LicenceYear.StageOn(e, today, graceUntil) == LicenceStage.ReadOnly)
            return $"The licence expired on {D(e)} and the grace period ended on {D(lastDay)}.\n\n" +
                   "You can still open, print and export everything, and run Year End - but new entries and changes " +
                   "need the licence renewed.\n\n" +
                   "Please contact LorriDex to renew.";

        // A null entryDate is allowed here.
        if (entryDate is { } d && d > lastDay)
            return $"This entry is dated {D(d)}, and the licence only covers entries up to {D(lastDay)} " +
                   $"(it expires on {D(e)}).\n\n" +
                   "Renew the licence to work in the next financial year.\n\n" +
                   "Please contact LorriDex to renew.";

        return null;
    }

    /// <summary>
    /// The last day an entry may be dated - the end of the grace period - or null when
    /// there is no licence expiry.
    /// </summary>
    public static DateOnly? LastEntryDate(DateOnly? expiry, DateOnly? graceUntil)
        => expiry is { } e ? graceUntil ?? LicenceYear.EntriesAllowedUntil(e) : null;

    /// <summary>As above; for a trial, the earlier of that day and the end of the trial window.</summary>
    public static DateOnly? LastEntryDate(DateOnly? expiry, DateOnly? graceUntil, bool trial,
                                          DateOnly? fyStart, DateOnly today)
    {
        var generic = LastEntryDate(expiry, graceUntil);
        if (!trial) return generic;
        // With no fyStart, the trial window is taken from the financial year that today falls in.
        var (_, lastTrial) = TrialWindow(fyStart ?? FyStartOf(today));
        return generic is { } g && g < lastTrial ? g : lastTrial;
    }

    /// <summary>What the trial allows in a given financial year - the whole of April.</summary>
    public static (DateOnly First, DateOnly Last) TrialWindow(DateOnly fyStart)
    {
        // For example, fyStart 1 Jan 2025 gives fy 2024, so the window is 01-04-2024 to
        // 30-04-2024.
        var fy = fyStart.Month >= TrialMonth ? fyStart.Year : fyStart.Year - 1;
        var first = new DateOnly(fy, TrialMonth, 1);
        return (first, first.AddDays(DateTime.DaysInMonth(fy, TrialMonth) - 1));
    }

    /// <summary>The 1 April on or before day - the start of its financial year.</summary>
    public static DateOnly FyStartOf(DateOnly day)
        => new(LicenceYear.FinancialYearEnding(day) - 1, TrialMonth, 1);

    /// <summary>The text shown when an entered date is beyond the last day the licence allows.</summary>
    public static string DateRefusedText(DateOnly entered, DateOnly lastDay)
        => $"{D(entered)} is beyond what this licence allows.\n\n" +
           $"Entries are allowed up to {D(lastDay)}.\n\n" +
           "Please enter the date again, or renew the licence to work in the next financial year.";

    // dd-MM-yyyy, as the app shows dates.
    private static string D(DateOnly d) => d.ToString("dd-MM-yyyy");
}
