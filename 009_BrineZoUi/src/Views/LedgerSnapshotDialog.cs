using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Data;
using BrineZo.Domain;

namespace BrineZo.Ui.Views;

/// <summary>
/// A small read-only window: the most recent entries of one party's ledger, the
/// closing balance and how old the oldest still-open item is. It is a summary, not
/// the ledger - the <i>Full ledger</i> button tells the caller the user wants that screen.
/// </summary>
public partial class LedgerSnapshotDialog : Window
{
    /// <summary>
    /// Rows arrive already cut to the latest entries; TotalEntries counts all of them, so the two
    /// can differ.
    /// </summary>
    public LedgerSnapshotDialog(string partyName, DateOnly asOn, LedgerSnapshot snapshot)
    {
        InitializeComponent();

        HeadingText.Text = "Ledger snapshot  -  " + partyName;
        // When every entry fits, say "3 entries"; when trimmed, "Last 20 of 57 entries". Count 1
        // gives "1 entry".
        SubHeadingText.Text = snapshot.TotalEntries <= snapshot.Rows.Count
            ? $"{snapshot.TotalEntries} entr{(snapshot.TotalEntries == 1 ? "y" : "ies")} up to {asOn:dd-MM-yyyy}"
            : $"Last {snapshot.Rows.Count} of {snapshot.TotalEntries} entries up to {asOn:dd-MM-yyyy}";

        // DocType or DocNo may be empty; Trim drops the lone space left between them.
        Grid.ItemsSource = snapshot.Rows.Select(r => new Row(
            r.Date, (r.DocType + " " + r.DocNo).Trim(),
            BlankIfZero(r.Debit), BlankIfZero(r.Credit), LedgerBalance.Text(r.Running))).ToList();
        // Empty rows alone do not switch views; only a zero total shows the empty message.
        if (snapshot.TotalEntries == 0) { Grid.Visibility = Visibility.Collapsed; EmptyText.Visibility = Visibility.Visible; }

        ClosingLabel.Text = $"Closing balance as on {asOn:dd-MM-yyyy}";
        ClosingValue.Text = LedgerBalance.Text(snapshot.Closing);
        // The brush is chosen from the formatted text, so it follows whatever LedgerBalance.Text
        // writes, not the sign of Closing.
        ClosingValue.Foreground = (Brush)new DrCrBrushConverter().Convert(ClosingValue.Text, typeof(Brush), null!, System.Globalization.CultureInfo.CurrentCulture);

        // Age counts whole days between midnights, e.g. open on 01-04 and viewed on 30-04 gives 29
        // days. "Square" needs at least one entry, so an unused party shows nothing.
        OldestText.Text = snapshot.OldestOpenDate is { } oldest
            ? $"Oldest open item: {snapshot.OldestOpenDocNo} of {oldest:dd-MM-yyyy}  -  {snapshot.OldestOpenAmount:N2} still outstanding, {(asOn.ToDateTime(TimeOnly.MinValue) - oldest.ToDateTime(TimeOnly.MinValue)).Days} days"
            : snapshot.Closing == 0 && snapshot.TotalEntries > 0 ? "Nothing outstanding - this account is square." : "";
    }

    /// <summary>True when the user asked for the full ledger; the caller opens it.</summary>
    public bool OpenFullLedger { get; private set; }

    private void Close_Executed(object sender, ExecutedRoutedEventArgs e) => Close();

    private void Ledger_Click(object sender, RoutedEventArgs e)
    {
        OpenFullLedger = true;
        Close();
    }

    /// <summary>Blank rather than 0.00 in an empty cell, so the eye lands on the amounts that matter.</summary>
    internal static string BlankIfZero(decimal v) => v == 0 ? "" : v.ToString("N2");

    public sealed record Row(DateOnly Date, string Voucher, string DebitText, string CreditText, string RunningText);
}
