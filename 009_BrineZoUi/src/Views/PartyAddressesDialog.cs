namespace BrineZo.Ui.Views;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

// Sub-form for one ledger's mailing-address book.
//
// Editing happens into a working list here and the caller only sees the
// result on OK, so Cancel really is cancel.
public partial class PartyAddressesDialog { public PartyAddressesDialog(string partyName, IReadOnlyList<PartyAddress> existing,
                                  IReadOnlySet<string>? usedAddressNames = null,
                                  string defaultStateCode = "06") {
    InitializeComponent();
    HeadingText.Text = "Mailing Addresses - " + partyName;
    usedNames = new HashSet<string>(usedAddressNames ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
    StateBox.ItemsSource = IndianStates.All;
    GstTypeBox.ItemsSource = GstRegTypes.All;
    this.defaultStateCode = defaultStateCode;

    // Each row is copied, so edits made here never reach the caller's objects unless OK returns
    // them in Result.
    foreach (var a in existing) addresses.Add(Copy(a));
    AddressList.ItemsSource = addresses;
    if (addresses.Count > 0) AddressList.SelectedIndex = 0;
    ShowForm(addresses.Count > 0);

    // First field takes focus: every window in a data-entry flow opens with
    // the cursor already on the field to type into.
    Loaded += (_, _) => {
        if (addresses.Count == 0) AddButton.Focus();
        else LabelBox.Focus();
    };
}
    public List<PartyAddress> Result { get; private set; } = [];

    private readonly ObservableCollection<PartyAddress> addresses = new();
    private readonly HashSet<string> usedNames;

    private PartyAddress? current;
    private bool switching;
    private readonly string defaultStateCode;

    private static PartyAddress Copy(PartyAddress a) => new() {
        Id = a.Id, PartyId = a.PartyId, SortOrder = a.SortOrder,
        Label = a.Label, MailingName = a.MailingName, Address = a.Address,
        City = a.City, District = a.District, MandiCode = a.MandiCode,
        Pan = a.Pan, State = a.State, StateCode = a.StateCode,
        Country = a.Country, Pincode = a.Pincode, GstRegType = a.GstRegType,
        Gstin = a.Gstin,
    };

    // The "nothing here yet" state is not an empty form - it is no form.
    private void ShowForm(bool show) {
        FormPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        EmptyHint.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AddressList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // SelectionChanged also fires from RefreshList setting SelectedItem, and handling that
        // again would flush the form a second time.
        if (switching) return;
        var incoming = AddressList.SelectedItem as PartyAddress;
        // The outgoing row is flushed before current moves, otherwise its edits would be written
        // into the incoming row.
        FlushForm();
        RefreshList(incoming);
        current = incoming;
        LoadForm(current);
        ShowForm(current is not null);
        UpdateDeleteState();
    }

    // The list is refreshed so an edited label shows up in it, keeping the
    // row that is meant to be selected.
    private void RefreshList(PartyAddress? keep) {
        switching = true;
        try {
            AddressList.Items.Refresh();
            AddressList.SelectedItem = keep;
        } finally { switching = false; }
    }

    private void LoadForm(PartyAddress? a) {
        // The flag stops the TextChanged and SelectionChanged handlers from treating the values
        // loaded here as typing.
        switching = true;
        try {
            LabelBox.Text = a?.Label ?? "";
            AddressBox.Text = a?.Address ?? "";
            CityBox.Text = a?.City ?? "";
            DistrictBox.Text = a?.District ?? "";
            PincodeBox.Text = a?.Pincode ?? "";
            MandiCodeBox.Text = a?.MandiCode ?? "";
            PanBox.Text = a?.Pan ?? "";
            GstinBox.Text = a?.Gstin ?? "";

            // A blank state code falls back to the caller's default, and an unknown code leaves
            // the state box empty while the code box below keeps the code.
            var code = string.IsNullOrWhiteSpace(a?.StateCode) ? defaultStateCode : a!.StateCode;
            StateBox.SelectedItem = IndianStates.ByCode(code);
            // Kept in its own box as well, so a mid-transit address whose
            // state is outside the list survives a save.
            StateCodeBox.Text = (StateBox.SelectedItem as IndianState)?.Code ?? code;

            // A stored type that is not in the list is replaced by a guess from the GSTIN: none
            // means "Un-Registered", any other value means "Regular".
            GstTypeBox.SelectedItem = !string.IsNullOrWhiteSpace(a?.GstRegType)
                                      && GstRegTypes.All.Contains(a!.GstRegType)
                ? a.GstRegType
                : (string.IsNullOrWhiteSpace(a?.Gstin) ? "Un-Registered" : "Regular");
            GstinError.Text = "";
            // Called inside the switching block, so switching to an unregistered row does not clear
            // its GSTIN, while the box is still disabled.
            ApplyGstTypeEnabled();
        } finally { switching = false; }
    }

    private void FlushForm() {
        if (current is null) return;
        current.Label = LabelBox.Text.Trim();
        current.Address = AddressBox.Text.Trim();
        current.City = CityBox.Text.Trim();
        current.District = DistrictBox.Text.Trim();
        current.Pincode = PincodeBox.Text.Trim();
        current.MandiCode = MandiCodeBox.Text.Trim();
        current.Pan = PanBox.Text.Trim().ToUpperInvariant();
        current.Gstin = GstinBox.Text.Trim().ToUpperInvariant();
        // With no state selected, the row keeps its old state name but still takes a code from the
        // code box.
        current.State = (StateBox.SelectedItem as IndianState)?.Name ?? current.State;
        current.StateCode = (StateBox.SelectedItem as IndianState)?.Code
                            ?? (string.IsNullOrWhiteSpace(StateCodeBox.Text)
                                ? defaultStateCode
                                : StateCodeBox.Text.Trim());
        current.GstRegType = GstTypeBox.SelectedItem as string ?? "Regular";
        current.Country = string.IsNullOrWhiteSpace(current.Country) ? "India" : current.Country;
    }

    private void Add_Click(object sender, RoutedEventArgs e) {
        // Flushing away a half-typed name would replace one bad edit with
        // an empty row, so insist on a name before adding another.
        if (current is not null && !ValidateCurrent()) return;
        FlushForm();
        var a = new PartyAddress {
            SortOrder = addresses.Count, StateCode = defaultStateCode, Country = "India",
        };
        addresses.Add(a);
        RefreshList(a);
        current = a;
        LoadForm(a);
        ShowForm(true);
        UpdateDeleteState();
        // Straight into the one field the operator must fill in.
        LabelBox.Focus();
    }

    private void Delete_Click(object sender, RoutedEventArgs e) {
        var a = AddressList.SelectedItem as PartyAddress;
        if (a is null) return;
        // A row already named on saved bills cannot be removed from here.
        if (usedNames.Contains(a.Label.Trim())) {
            MessageBox.Show(
                $"\"{a.Label}\" cannot be deleted - bills have already been raised on this address.\n\n" +
                "Documents keep the address they were made out to, so removing it here would leave " +
                "those bills naming an address this ledger no longer has.\n\n" +
                "You can still correct its details.",
                "Address in use", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(
                $"Delete the address \"{(a.Label.Length>0 ? a.Label : "(unnamed)")}\"?",
                "Manditally", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // Cleared first, so the selection change caused by Remove does not flush the form into the
        // row being deleted.
        current = null;
        addresses.Remove(a);
        // Renumbering keeps SortOrder a gap-free run from zero, e.g. deleting the middle of three
        // rows leaves 0 and 1.
        foreach (var (row, i) in addresses.Select((x, i) => (x, i))) row.SortOrder = i;
        AddressList.SelectedIndex = addresses.Count > 0 ? 0 : -1;
        current = AddressList.SelectedItem as PartyAddress;
        LoadForm(current);
        ShowForm(current is not null);
        UpdateDeleteState();
    }

    private void UpdateDeleteState() {
        var a = AddressList.SelectedItem as PartyAddress;
        DeleteButton.IsEnabled = a is not null;
        StatusText.Text = a is not null && usedNames.Contains(a.Label.Trim())
            ? "This address is used on saved bills, so it cannot be deleted."
            : "";
    }

    private bool ValidateCurrent() {
        if (current is null) return true;
        var name = LabelBox.Text.Trim();
        if (name.Length == 0) {
            Warn("Give this address a name (Branch, Factory, Delhi Office…). The bill shows it as the Address Type.");
            LabelBox.Focus();
            return false;
        }
        // Enforced here, as well as on OK, so the message appears on the
        // address being typed.
        if (PartyAddressBook.IsReservedName(name)) {
            Warn("\"Primary\" is reserved for the ledger's own address - the one on the ledger master.\n\nGive this address a different name.");
            LabelBox.Focus();
            LabelBox.SelectAll();
            return false;
        }
        // Checked here, as the operator leaves the address, rather than only
        // at Ok: a name that is wrong should be wrong on the row being edited,
        // with the row still in front of them. By the time Ok runs the
        // operator has typed the rest too, so the caret, and sometimes the
        // row, has moved on.
        if (addresses.Any(a => a != current && string.Equals(a.Label.Trim(), name, StringComparison.OrdinalIgnoreCase))) {
            Warn($"This ledger already has an address called \"{name}\".\n\n" +
                 "Each address needs its own name, because that is how the bill identifies it.");
            LabelBox.Focus();
            LabelBox.SelectAll();
            return false;
        }
        var g = GstinBox.Text.Trim();
        if (g.Length > 0 && !GstinValidator.IsValid(g, out var reason)) {
            Warn(reason);
            GstinBox.Focus();
            return false;
        }
        return true;
    }

    private static void Warn(string message)
        => MessageBox.Show(message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);

    private void StateBox_SelectionChanged(object sender, EventArgs e) {
        if (StateBox.SelectedItem is IndianState s) StateCodeBox.Text = s.Code;
    }

    private void GstTypeBox_Changed(object sender, SelectionChangedEventArgs e) => ApplyGstTypeEnabled();

    private void ApplyGstTypeEnabled() {
        var unregistered = GstTypeBox.SelectedItem as string == "Un-Registered";
        GstinBox.IsEnabled = !unregistered;
        GstinBox.Background = unregistered ? Brushes.WhiteSmoke : Brushes.White;
        // Only a change made by the operator clears the GSTIN. Loading a row keeps its stored
        // value.
        if (unregistered && !switching) { GstinBox.Clear(); GstinError.Text = ""; }
    }

    // Typing the GSTIN selects the state and fills the PAN.
    private void GstinBox_TextChanged(object sender, TextChangedEventArgs e) {
        if (switching) return;
        var g = GstinBox.Text.Trim();
        // The first two characters of a GSTIN are read as a state code. An unknown prefix leaves
        // the chosen state as it is.
        if (g.Length >= 2) {
            var st = IndianStates.ByCode(g[..2]);
            if (st is not null && !ReferenceEquals(StateBox.SelectedItem, st))
                StateBox.SelectedItem = st;
        }
        var pan = GstinValidator.ExtractPan(g);
        // PanBox is written only when it differs, so it does not raise a redundant TextChanged.
        if (pan.Length == 10 && PanBox.Text != pan) PanBox.Text = pan;
        // Only while there is something to be wrong. A patch of red at 3 characters
        // says nothing the empty box did not already say.
        GstinError.Text = g.Length >= 15 && !GstinValidator.IsValid(g, out _) ? Why(g) : "";
    }

    internal static string Why(string gstin) {
        GstinValidator.IsValid(gstin, out var reason);
        return reason;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) {
        // ValidateCurrent only checks the row on screen. The checks below cover every row once the
        // form has been flushed into it.
        if (!ValidateCurrent()) return;
        FlushForm();

        // Addresses left empty are dropped rather than saved as an empty
        // row - an empty row is what turns into the blank line on the
        // printed bill.
        var kept = addresses.Where(a => a.HasAnything).ToList();
        var dup = kept.GroupBy(a => a.Label.Trim(), StringComparer.OrdinalIgnoreCase)
                      .FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) {
            Warn($"Two addresses are both called \"{dup.Key}\". Each address needs its own name.");
            // Selecting the duplicate moves the form to that row, so the operator lands on the one
            // to rename.
            AddressList.SelectedItem = dup.First();
            return;
        }
        var reserved = kept.FirstOrDefault(a => PartyAddressBook.IsReservedName(a.Label));
        if (reserved is not null) {
            Warn("\"Primary\" is reserved for the ledger's own address. Rename that address.");
            AddressList.SelectedItem = reserved;
            return;
        }
        var unnamed = kept.FirstOrDefault(a => a.Label.Trim().Length == 0);
        if (unnamed is not null) {
            Warn("One address has no name. Give it one, or delete it.");
            AddressList.SelectedItem = unnamed;
            return;
        }

        // Rows that were dropped leave gaps, so the kept rows are numbered again from zero.
        for (int i = 0; i < kept.Count; i++) kept[i].SortOrder = i;
        Result = kept;
        DialogResult = true;
    }
}
