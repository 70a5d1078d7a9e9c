/*
 * Dialog that collects e-Way Bill transport details for a document and exposes them as an
 * EwayTransport in Result once OK passes validation. The constructor prefills the vehicle and PINs
 * and preselects combo items by their Tag codes, with choices that depend on whether the document
 * is a transfer. OK validates both PINs and the distance, reads the selected tags into the record
 * and fixes the supply type to "O". Result stays null when the dialog is cancelled.
 */
using BrineZo.Reports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>Dialog: capture the e-Way Bill transport fields before exporting.</summary>
public partial class EwayDetailsDialog : Window
{
    public EwayTransport Result { get; private set; }

    public EwayDetailsDialog(string docNo, string vehicleNo, bool isTransfer,
        string fromPin = null, string toPin = null)
    {
        InitializeComponent();
        SubHeading.Text = $"Document {docNo}";
        VehicleBox.Text = vehicleNo ?? "";
        FromPinBox.Text = fromPin ?? "";
        ToPinBox.Text = toPin ?? "";
        // Items are matched by their Tag string, so a tag with no matching item leaves the box's
        // selection unchanged.
        Select(DocTypeBox, isTransfer ? "CHL" : "INV");
        Select(SubSupplyBox, isTransfer ? "8" : "1"); // delivery challan ⇒ other
        Select(ModeBox, "1");                        // Road
        Select(VehicleTypeBox, "R");                 // Regular
        Loaded += (_, _) =>
        {
            // Focus goes to the first field that still needs input: From PIN if it is blank,
            // otherwise distance.
            if (string.IsNullOrWhiteSpace(FromPinBox.Text)) FromPinBox.Focus();
            else DistanceBox.Focus();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The 100000–999999 range requires exactly six digits with no leading zero: 560001 passes,
        // while 56001 fails, and so does 056001 because it parses as 56001.
        if (!int.TryParse(FromPinBox.Text.Trim(), out int fromPin) || fromPin is < 100000 or > 999999)
        {
            MessageBox.Show("Enter a valid 6-digit dispatch (From) PIN code.", "e-Way Bill",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            FromPinBox.Focus();
            return;
        }
        if (!int.TryParse(ToPinBox.Text.Trim(), out int toPin) || toPin is < 100000 or > 999999)
        {
            MessageBox.Show("Enter a valid 6-digit delivery (To) PIN code.", "e-Way Bill",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ToPinBox.Focus();
            return;
        }
        // The distance must parse as a positive decimal, but Result carries the trimmed text
        // rather than the parsed number.
        if (!decimal.TryParse(DistanceBox.Text.Trim(), out decimal km) || km <= 0)
        {
            MessageBox.Show("Enter the approximate transport distance in km (greater than zero).",
                "e-Way Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
            DistanceBox.Focus();
            return;
        }
        Result = new EwayTransport(
            SupplyType: "O",
            SubSupplyType: TagOf(SubSupplyBox),
            DocType: TagOf(DocTypeBox),
            FromPincode: fromPin,
            ToPincode: toPin,
            TransMode: TagOf(ModeBox),
            TransDistance: DistanceBox.Text.Trim(),
            VehicleNo: VehicleBox.Text.Trim().ToUpperInvariant(),
            VehicleType: TagOf(VehicleTypeBox),
            TransporterId: TransporterIdBox.Text.Trim(),
            TransporterName: TransporterNameBox.Text.Trim());
        DialogResult = true;
    }

    /// <summary>
    /// Selects the first item whose Tag equals the code and stops there.
    /// </summary>
    private static void Select(ComboBox box, string tag)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
            if ((string)item.Tag == tag) { box.SelectedItem = item; return; }
    }

    /// <summary>
    /// Gives an empty string when nothing is selected or the Tag is not a string.
    /// </summary>
    private static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
}
