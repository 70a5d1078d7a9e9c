/*
 * Builds the banner text for a stored expiry and today's date; Urgent is true only in the
 * read-only stage. With no expiry, or during a trial that is not yet read-only, the trial text is
 * shown (empty when not a trial). Otherwise the stage from LicenceYear.StageOn chooses a grace
 * countdown, the read-only message, an advance warning within warnWithinDays of expiry, or
 * nothing.
 */
namespace BrineZo.Licensing;

/// <summary>The banner text for a book's stored expiry. Text empty means say nothing.</summary>
public readonly record struct LicenceNotice(string Text, bool Urgent)
{
    public bool Any => Text.Length > 0;

    public static LicenceNotice For(DateOnly? expiry, DateOnly today, int warnWithinDays = 45, DateOnly? graceUntil = null, bool trial = false)
    {
        string D(DateOnly p) => p.ToString("dd-MM-yyyy");

        // Days left, as plain English.
        string Days(DateOnly from, DateOnly to)
        {
            // e.g. 29 March to 31 March gives 2, "2 days left"; zero or a negative count gives
            // "today is the last day".
            var n = to.DayNumber - from.DayNumber;
            return n > 0 ? $"{n} day{(n == 1 ? "" : "s")} left"
                         : "today is the last day";
        }

        var trialNotice = trial
            ? new LicenceNotice("Free trial: entries can be dated 1 April to 30 April only. " +
                                "Buy a licence at www.lorridex.com to work on every date.", false)
            : new LicenceNotice("", false);

        if (expiry is not { } e) return trialNotice;
        // Without graceUntil this is the end of the month three months after expiry, e.g. 31 March
        // 2025 gives 30 June 2025.
        var lastDay = graceUntil ?? LicenceYear.EntriesAllowedUntil(e);

        // A trial shows the trial notice until it becomes read-only.
        if (trial && LicenceYear.StageOn(e, today, graceUntil) != LicenceStage.ReadOnly) return trialNotice;

        // Only the Active stage reaches the guarded arm; with expiry 31 March and 45 days, the
        // warning starts on 14 February in a non-leap year.
        return LicenceYear.StageOn(e, today, graceUntil) switch
        {
            LicenceStage.Grace => new LicenceNotice(
                $"Licence expired on {D(e)}. You can keep making entries until {D(lastDay)} ({Days(today, lastDay)}) - please renew.",
                Urgent: false),
            LicenceStage.ReadOnly => new LicenceNotice(
                $"Licence expired on {D(e)}. New entries and changes are not allowed - please renew to continue. " +
                "You can still view, print and export everything.",
                Urgent: true),
            _ when today.DayNumber >= e.DayNumber - warnWithinDays =>
                new LicenceNotice($"Licence expires on {D(e)} ({Days(today, e)}). Please renew.", Urgent: false),
            _ => new LicenceNotice("", false),
        };
    }
}
