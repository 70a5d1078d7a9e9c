using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.Views;

/// <summary>
/// Bill-to and ship-to details for a tax invoice. The dialog is seeded from the given
/// details, and the edited details come back in <see cref="Result"/>.
///
/// Each side has a picker listing the party's saved addresses. Choosing one fills the
/// fields below it, and those fields stay editable for a one-off address.
/// </summary>
public partial class PartyDetailsDialog : Window
{
    private readonly List<PartyAddress> book;
    private readonly bool billToOnly;

    /// <summary>The edited details, valid once the dialog has closed with OK.</summary>
    public PartyDetail Result { get; private set; } = new();

    // State codes have no field of their own. They come with the seed or the picked
    // address, one per side.
    private string billToStateCode = "";
    private string shipToStateCode = "";

    /// <summary>
    /// The registration boxes are editable, so text outside this list is also accepted and
    /// returned.
    /// </summary>
    private static readonly string[] RegTypes = ["Regular", "Unregistered/Consumer", "Composition", "Consumer"];

    /// <summary>
    /// <paramref name="billToOnly"/> is for transactions that have no separate ship-to:
    /// the consignee column goes and the dialog becomes a single form.
    /// </summary>
    public PartyDetailsDialog(PartyDetail seed, IReadOnlyList<PartyAddress>? addressBook = null, bool billToOnly = false)
    {
        InitializeComponent();
        this.billToOnly = billToOnly;

        if (billToOnly)
        {
            ConsigneePanel.Visibility    = Visibility.Collapsed;
            // The gap column is zeroed too, or the single form would keep a 24-unit empty strip on
            // its right.
            ConsigneeGap.Width           = new System.Windows.GridLength(0);
            ConsigneeColumn.Width        = new System.Windows.GridLength(0);
            Width                        = 510;
            HeadingText.Text             = "Billing Address";
            SubHeadingText.Text          = "This party has more than one address - choose the one this bill is made out to.";
        }

        book = (addressBook ?? []).ToList();
        // With no saved addresses both pickers show a single "Primary" entry. Picking it matches
        // nothing in the empty book, so no field changes.
        var labels = book.Count > 0 ? book.Select(a => a.Label).ToList() : ["Primary"];
        BillToAddressType.ItemsSource = labels;
        ShipToAddressType.ItemsSource = labels;
        BillToGstRegType.ItemsSource = RegTypes;
        ShipToGstRegType.ItemsSource = RegTypes;

        BillToAddressType.SelectionChanged += (_, _) => ApplyPicked(BillToAddressType.SelectedItem as string, bill: true);
        ShipToAddressType.SelectionChanged += (_, _) => ApplyPicked(ShipToAddressType.SelectedItem as string, bill: false);

        // Fill runs after the pickers are wired, so each SelectLabel inside it raises ApplyPicked.
        // The seed's own field values are assigned after that, so they override what the picked
        // address wrote.
        Fill(seed);

        // Focus the address picker for a bill-to-only form or when there is more than one
        // address to choose from. Otherwise focus the consignee name with its text selected.
        Loaded += (_, _) =>
        {
            if (billToOnly || book.Count > 1) BillToAddressType.Focus();
            else { ShipToName.Focus(); ShipToName.SelectAll(); }
        };
    }

    /// <summary>Fills one side's fields from the saved address with this label.</summary>
    private void ApplyPicked(string? label, bool bill)
    {
        // When labels repeat, the first address with that label wins. An exact, case-sensitive
        // match is needed here, which holds because the label comes from the picker's own items.
        var picked = label is null ? null : book.FirstOrDefault(a => a.Label == label);
        if (picked is null) return;

        if (bill)
        {
            // A blank mailing name leaves the typed party name in place rather than clearing it.
            if (!string.IsNullOrWhiteSpace(picked.MailingName)) BillToName.Text = picked.MailingName;
            BillToMailingName.Text = picked.MailingName;
            BillToAddress.Text     = picked.Address;
            BillToState.Text       = picked.State;
            BillToCountry.Text     = picked.Country;
            BillToPincode.Text     = picked.Pincode;
            BillToGstRegType.Text  = picked.GstRegType;
            BillToGstin.Text       = picked.Gstin;
            billToStateCode        = picked.StateCode;
            if (!string.IsNullOrWhiteSpace(picked.State))
                PlaceOfSupply.Text = picked.State;
        }
        else
        {
            shipToStateCode = picked.StateCode;
            if (!string.IsNullOrWhiteSpace(picked.MailingName)) ShipToName.Text = picked.MailingName;
            ShipToMailingName.Text = picked.MailingName;
            ShipToAddress.Text     = picked.Address;
            ShipToState.Text       = picked.State;
            ShipToCountry.Text     = picked.Country;
            ShipToPincode.Text     = picked.Pincode;
            ShipToGstRegType.Text  = picked.GstRegType;
            ShipToGstin.Text       = picked.Gstin;
        }
    }

    private void Fill(PartyDetail d)
    {
        // Labels match case-insensitively, so the dropdown's own entry is selected. An
        // unknown label falls back to the first entry.
        SelectLabel(BillToAddressType, d.BillToAddressType);
        BillToName.Text        = d.BillToName;
        BillToMailingName.Text = d.BillToMailingName;
        BillToAddress.Text     = d.BillToAddress;
        BillToState.Text       = d.BillToState;
        BillToCountry.Text     = d.BillToCountry;
        BillToPincode.Text     = d.BillToPincode;
        BillToGstRegType.Text  = d.BillToGstRegType;
        BillToGstin.Text       = d.BillToGstin;
        billToStateCode        = d.BillToStateCode;

        SelectLabel(ShipToAddressType, d.ShipToAddressType);
        ShipToName.Text        = d.ShipToName;
        ShipToMailingName.Text = d.ShipToMailingName;
        ShipToAddress.Text     = d.ShipToAddress;
        ShipToState.Text       = d.ShipToState;
        ShipToCountry.Text     = d.ShipToCountry;
        ShipToPincode.Text     = d.ShipToPincode;
        ShipToGstRegType.Text  = d.ShipToGstRegType;
        ShipToGstin.Text       = d.ShipToGstin;
        shipToStateCode        = d.ShipToStateCode;

        // Place of supply is assigned last because selecting the bill-to label may already have
        // set it from the address book's state.
        PlaceOfSupply.Text     = d.PlaceOfSupply;
    }

    private static void SelectLabel(ComboBox box, string? label)
    {
        var items = box.ItemsSource as IEnumerable<string> ?? [];
        // A null label is treated as empty and matches nothing, so the first entry is selected.
        box.SelectedItem = items.FirstOrDefault(i => string.Equals(i, (label ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                           ?? items.FirstOrDefault();
    }

    private static string LabelOf(ComboBox box) => box.SelectedItem as string ?? "";

    /// <summary>
    /// In a multi-line address box, Enter on a line that has text starts a new line. Enter
    /// on an empty line moves on to the next field instead.
    /// </summary>
    private void AddressBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        if (sender is not TextBox box) return;

        var line = box.GetLineIndexFromCharacterIndex(box.CaretIndex);
        // GetLineText includes the line break, so it is trimmed before the blank check.
        // Whitespace-only lines count as empty.
        if (!string.IsNullOrWhiteSpace((box.GetLineText(line) ?? "").TrimEnd('\r', '\n'))) return;

        e.Handled = true;
        box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    /// <summary>
    /// Focusing a multi-line address puts the caret at the end of the text and scrolls there.
    /// </summary>
    private void AddressBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Deferred so it wins over the click that focused it, which places the caret itself.
        box.Dispatcher.BeginInvoke(() =>
        {
            // The caret is set before scrolling so ScrollToEnd lands on the line holding it.
            box.CaretIndex = box.Text.Length;
            box.ScrollToEnd();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CopyBuyer_Click(object sender, RoutedEventArgs e)
    {
        // Selecting the label raises ApplyPicked for the ship side. The buyer's fields copied
        // below then overwrite whatever that filled in, and the state code is copied last so the
        // buyer's code replaces the picked one.
        SelectLabel(ShipToAddressType, LabelOf(BillToAddressType));
        ShipToName.Text        = BillToName.Text;
        ShipToMailingName.Text = BillToMailingName.Text;
        ShipToAddress.Text     = BillToAddress.Text;
        ShipToState.Text       = BillToState.Text;
        ShipToCountry.Text     = BillToCountry.Text;
        ShipToPincode.Text     = BillToPincode.Text;
        ShipToGstRegType.Text  = BillToGstRegType.Text;
        ShipToGstin.Text       = BillToGstin.Text;
        shipToStateCode        = billToStateCode;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Without a consignee every ship-to field goes back empty, whatever the hidden fields
        // still hold.
        var consignee = !billToOnly;

        Result = new PartyDetail
        {
            BillToName          = BillToName.Text.Trim(),
            BillToAddressType   = LabelOf(BillToAddressType),
            BillToMailingName   = BillToMailingName.Text.Trim(),
            BillToAddress       = BillToAddress.Text.Trim(),
            BillToState         = BillToState.Text.Trim(),
            BillToStateCode     = billToStateCode,
            BillToCountry       = BillToCountry.Text.Trim(),
            BillToPincode       = BillToPincode.Text.Trim(),
            BillToGstRegType    = BillToGstRegType.Text.Trim(),
            BillToGstin         = BillToGstin.Text.Trim(),

            ShipToName          = consignee ? ShipToName.Text.Trim() : "",
            ShipToAddressType   = consignee ? LabelOf(ShipToAddressType) : "",
            ShipToMailingName   = consignee ? ShipToMailingName.Text.Trim() : "",
            ShipToAddress       = consignee ? ShipToAddress.Text.Trim() : "",
            ShipToState         = consignee ? ShipToState.Text.Trim() : "",
            ShipToStateCode     = consignee ? shipToStateCode : "",
            ShipToCountry       = consignee ? ShipToCountry.Text.Trim() : "",
            ShipToPincode       = consignee ? ShipToPincode.Text.Trim() : "",
            ShipToGstRegType    = consignee ? ShipToGstRegType.Text.Trim() : "",
            ShipToGstin         = consignee ? ShipToGstin.Text.Trim() : "",

            PlaceOfSupply       = PlaceOfSupply.Text.Trim(),
        };
        DialogResult = true;
    }

    public void CentreOver(FrameworkElement element)
    {
        // A hidden or unmeasured element is ignored and the window keeps its XAML start location,
        // centred on the owner.
        if (element is null || !element.IsVisible || element.ActualWidth <= 0) return;
        centreTarget = element;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Positioning waits for Loaded because the dialog's ActualWidth and ActualHeight are zero
        // before layout.
        Loaded += (_, _) => PositionOverTarget();
    }

    private FrameworkElement? centreTarget;

    private void PositionOverTarget()
    {
        if (centreTarget is null) return;
        try
        {
            var src = PresentationSource.FromVisual(centreTarget);
            var m = src?.CompositionTarget;
            if (m is null) return;

            // PointToScreen gives device pixels. TransformFromDevice turns them into the units
            // Left and Top use, so at 150% scaling, 1500 px becomes 1000.
            var tl = m.TransformFromDevice.Transform(centreTarget.PointToScreen(new Point(0, 0)));
            var br = m.TransformFromDevice.Transform(centreTarget.PointToScreen(new Point(centreTarget.ActualWidth, centreTarget.ActualHeight)));
            // For example, with target edges at 100 and 900 and a dialog 500 wide, x = 100 + (800
            // - 500) / 2 = 250.
            double x = tl.X + (br.X - tl.X - ActualWidth)  / 2;
            double y = tl.Y + (br.Y - tl.Y - ActualHeight) / 2;

            var o = Owner;
            if (o is not null && o.WindowState != WindowState.Minimized)
            {
                // A maximised window's Left and Top hold its restored position, so the work area
                // is used instead.
                double ol = o.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Left : o.Left;
                double ot = o.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Top  : o.Top;
                double ow = o.ActualWidth;
                double oh = o.ActualHeight;
                // This keeps the dialog inside the owner. If the dialog is larger than the owner,
                // Max is applied last and the dialog aligns to the owner's left or top edge.
                x = Math.Max(ol, Math.Min(x, ol + ow - ActualWidth));
                y = Math.Max(ot, Math.Min(y, ot + oh - ActualHeight));
            }
            Left = x; Top = y;
        }
        catch { }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Esc anywhere closes the dialog without saving.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Closing without setting DialogResult makes ShowDialog return false, so Result is not
            // rebuilt.
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With WindowStyle None there is no title bar, so the body is the drag handle. DragMove
        // throws unless the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
