using System.Globalization;
using System.Windows;
using BrineZo.Reports;

namespace BrineZo.Ui.Views;

/// <summary>
/// The three form-print options, in one place, asked at the moment of
/// printing.
/// <list type="bullet">
///   <item><b>2 copies per page.</b> Two voucher copies on each page.</item>
///   <item><b>Pre-printed letter-head.</b> The stationery already carries
///   the letter-head, so the printed sheet leaves that area blank.</item>
///   <item><b>Letter-head offset.</b> Shifts the print by X/Y millimetres
///   so it can be lined up with the pre-printed artwork. Editable only
///   while pre-printed is on.</item>
/// </list>
/// </summary>
public partial class FormPrintSettingsDialog : Window
{
    public bool TwoCopiesPerPage { get; private set; }
    public bool PrePrinted { get; private set; }
    /// <summary>
    /// The letter-head offset in millimetres, either sign, clamped to
    /// ±25; "" when the entry was blank or unreadable.
    /// </summary>
    public string OffsetX { get; private set; } = "";
    public string OffsetY { get; private set; } = "";

    public FormPrintSettingsDialog(bool twoCopies, bool prePrinted,
        string offsetX, string offsetY)
    {
        InitializeComponent();
        TwoUpBox.IsChecked = twoCopies;
        PrePrintBox.IsChecked = prePrinted;
        OffsetXBox.Text = offsetX;
        OffsetYBox.Text = offsetY;
        // Sets the offset panel's enabled state for the starting values, since the Checked and
        // Unchecked events do not report the value set here.
        ApplyOffsetEnabled();
    }

    private void PrePrint_Toggled(object sender, RoutedEventArgs e) => ApplyOffsetEnabled();

    private void ApplyOffsetEnabled() =>
        OffsetPanel.IsEnabled = PrePrintBox.IsChecked == true;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as off.
        TwoCopiesPerPage = TwoUpBox.IsChecked == true;
        PrePrinted = PrePrintBox.IsChecked == true;
        // Normalise what is kept: a trimmed, clamped, invariant-culture
        // "mm" string, or "" for an unreadable entry — never whatever
        // free text the operator left in the box.
        OffsetX = Mm(OffsetXBox.Text);
        OffsetY = Mm(OffsetYBox.Text);
        // The offsets are still saved while pre-printed is off; the disabled panel keeps the last
        // values the operator typed.
        DialogResult = true;
    }

    /// <summary>An unreadable entry means "no offset", not a guess.</summary>
    private static string Mm(string? typed)
    {
        // Invariant culture with NumberStyles.Number accepts "2.5", "-3" and "1,000" but reads
        // "2,5" as 25, never as two and a half.
        if (!decimal.TryParse((typed ?? "").Trim(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var mm))
            return "";
        // Out-of-range values are pulled in rather than rejected: "40" is kept as "25" and "-30"
        // as "-25". Decimal keeps the typed scale, so "2.50" is kept as "2.50".
        return Math.Clamp(mm, -DocumentPdf.MaxPrintOffsetMm, DocumentPdf.MaxPrintOffsetMm)
            .ToString(CultureInfo.InvariantCulture);
    }
}
