using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BrineZo.Domain.Engines;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// <summary>
/// Lets the bookkeeper change the interest that will be posted for a party whose interest had no
/// ledger of its own (a Debtors/Creditors schedule), and optionally take TDS off it into a second
/// Journal narrated the same. Opens with the balance-derived figure filled in, so pressing Enter
/// posts exactly what would otherwise auto-post. Validated here before the dialog closes. The TDS
/// the fields derive is <see cref="TdsConfig"/>'s own calculation.
/// </summary>
public partial class TransferPartyInterestDialog : Window
{
    /// <summary>
    /// Rounded to two places once here, so the adjustment shown is measured against the same figure
    /// the box opened with.
    /// </summary>
    private readonly decimal calculated;
    private readonly string side; // "Dr" / "Cr" - posted unsigned, the narration says which way.
    private readonly bool partyDebit;
    private readonly TdsConfig tds;
    private readonly bool tdsAllowed;

    private bool tdsManual; // the user picked off the rate; stop re-deriving it from the interest.
    private bool filling;   // our own writes don't count as that choice.

    public decimal Interest { get; private set; }
    public decimal Tds { get; private set; }

    /// <summary>Ask the TDS question on the result rather than remembering which checkbox was ticked.</summary>
    public bool WithTds => Tds > 0;

    public TransferPartyInterestDialog(string partyName, DateOnly date,
        decimal interest, string side, TdsConfig tds)
    {
        InitializeComponent();

        calculated = Round2(interest);
        this.side = side;
        this.tds = tds;
        // Any side not starting with "Dr" counts as the party being owed, which is the only case
        // TDS can be taken.
        partyDebit = side.StartsWith("Dr", StringComparison.OrdinalIgnoreCase);
        tdsAllowed = tds.InterestTdsApplies && !partyDebit;

        WhoText.Text = $"{partyName}  ·  Journal dated {date:dd-MM-yyyy}";
        CalculatedText.Text = $"{calculated:N2} {side}";
        // The filling flag keeps these initial writes from firing the change handlers and marking
        // TDS as user-set.
        filling = true;
        InterestBox.Text = calculated.ToString("0.00", CultureInfo.InvariantCulture);
        TdsBox.Text = "0.00";
        filling = false;
        TdsLabel.Text = tdsAllowed ? $"TDS @ {tds.InterestRate:0.##}%" : "TDS";
        TdsBox.IsEnabled = tdsAllowed;
        NetLabel.Text = partyDebit ? "Net receivable" : "Net payable to the party";

        // Order matters: the TDS box must be derived from the interest before Recompute reads
        // both.
        ApplyAutoTds();
        Recompute();

        Loaded += (_, _) => { InterestBox.Focus(); InterestBox.SelectAll(); };
    }

    // One line explaining the state of the TDS question, in the bookkeeper's terms.
    private string TdsNote(decimal interest)
    {
        if (partyDebit)
            return "No TDS on interest receivable from a party - nothing is being paid out to deduct from.";
        if (!tds.InterestTdsApplies)
            return GroupInterestViewModel.TdsOffReason(tds);
        if (interest < tds.InterestThreshold)
            return $"No TDS: {interest:N2} is under the 194A limit of {tds.InterestThreshold:N0}. " +
                   $"At {tds.InterestThreshold:N0} and above, {tds.InterestRate:0.##}% is deducted.";
        return $"TDS 194A: {tds.InterestRate:0.##}% on interest of {tds.InterestThreshold:N0} and above.";
    }

    // Round half away from zero.
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static decimal Round0(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    // Never throws - a box that doesn't parse reads as zero.
    private static decimal Read(TextBox box)
    {
        // Invariant culture is tried first so the dialog's own "0.00" writes always read back; the
        // current culture is the fallback for typed input.
        if (!decimal.TryParse((box.Text ?? "").Trim(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var v) &&
            !decimal.TryParse((box.Text ?? "").Trim(), NumberStyles.Number,
                CultureInfo.CurrentCulture, out v))
            return 0m;
        return v;
    }

    /// <summary>TDS = the config's TDS on the interest, rounded if asked - but only while the user hasn't
    /// taken the TDS box over, so editing the interest never wipes a number out from under them.</summary>
    private void ApplyAutoTds()
    {
        if (tdsManual || !tdsAllowed)
            return;
        var t = tds.InterestTdsOn(Read(InterestBox));
        if (RoundBox.IsChecked == true) t = Round0(t);
        filling = true;
        TdsBox.Text = t.ToString("0.00", CultureInfo.InvariantCulture);
        filling = false;
    }

    private void Recompute()
    {
        var i = Read(InterestBox);
        // TDS is capped at the interest for the preview only, so the net never shows negative;
        // Post_Click refuses the overflow instead.
        var t = tdsAllowed ? Math.Min(Read(TdsBox), i) : 0m;
        // Example: calculated 1,250.00, typed 1,300.00 gives "More than calculated by 50.00".
        var adjust = Round2(i - calculated);

        TdsNoteText.Text = TdsNote(i);
        AdjustText.Text = adjust == 0
            ? $"Same as calculated ({calculated:N2} {side})."
            : $"{(adjust > 0 ? "More" : "Less")} than calculated by {Math.Abs(adjust):N2}  " +
              $"(calculated {calculated:N2} {side}).";
        NetText.Text = $"{Round2(i - t):N2} {side}";
        SummaryText.Text = t > 0
            ? $"Two Journals: interest {i:N2} {side}, then TDS {t:N2} taken back off the party " +
              $"and parked in TDS Payable A/c."
            : $"One Journal: interest {i:N2} {side} against Interest A/c.";

        // No TDS to post -> nothing to tick. Otherwise it is ticked on.
        WithTdsBox.IsEnabled = t > 0;
        // Keeps the checkbox consistent with the previewed TDS; an unticked box makes Post_Click
        // post no TDS even when the box has a figure.
        if (t <= 0) WithTdsBox.IsChecked = false;
        else if (WithTdsBox.IsChecked is null or false) WithTdsBox.IsChecked = true;
    }

    private void Interest_Changed(object sender, TextChangedEventArgs e)
    {
        if (filling) return;
        ApplyAutoTds();
        Recompute();
    }

    private void Tds_Changed(object sender, TextChangedEventArgs e)
    {
        if (filling) return;
        // Set only for edits the user makes, since every internal write is wrapped in filling.
        tdsManual = true; // taken over; let edits to the interest stop adjusting it.
        Recompute();
    }

    private void Round_Clicked(object sender, RoutedEventArgs e)
    {
        // One consistent read of the interest, rounded or not, before deriving the TDS off it.
        if (RoundBox.IsChecked == true)
        {
            filling = true;
            // Example: 1,234.50 becomes 1,235.00, away from zero at the midpoint.
            InterestBox.Text = Round0(Read(InterestBox)).ToString("0.00", CultureInfo.InvariantCulture);
            filling = false;
        }
        ApplyAutoTds();
        // A hand-typed TDS is skipped by ApplyAutoTds, so it is rounded here separately.
        if (RoundBox.IsChecked == true && tdsManual)
        {
            filling = true;
            TdsBox.Text = Round0(Read(TdsBox)).ToString("0.00", CultureInfo.InvariantCulture);
            filling = false;
        }
        Recompute();
    }

    private void Post_Click(object sender, RoutedEventArgs e)
    {
        // Validated on the rounded value, so 0.004 reads as zero and is refused.
        var i = Round2(Read(InterestBox));
        if (i <= 0m)
        {
            Fail("Enter the interest to post - it has to be more than zero.");
            return;
        }
        // The TDS amount is only taken when TDS is allowed and ticked.
        var t = tdsAllowed && WithTdsBox.IsChecked == true ? Round2(Read(TdsBox)) : 0m;
        if (t < 0m)
        {
            Fail("TDS cannot be less than zero.");
            return;
        }
        if (t > i)
        {
            Fail("TDS cannot be more than the interest itself.");
            return;
        }

        Interest = i;
        Tds = t;
        // Setting DialogResult closes the dialog; Interest and Tds are only filled on this path.
        DialogResult = true;
    }

    private void Fail(string why)
    {
        ErrorText.Text = why;
        ErrorText.Visibility = Visibility.Visible;
    }
}
