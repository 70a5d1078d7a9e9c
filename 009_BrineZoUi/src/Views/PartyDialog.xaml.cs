/*
 * Shows a window for creating or editing a party ledger and exposes the entered values through
 * read-only properties that trim, parse or default the raw control text. The group, state, GST
 * type and GSTIN controls drive each other. The picked group shows or hides the share and bank
 * rows, and those rows decide whether their values count. A GSTIN whose first two characters are a
 * known state code selects that state and fills the PAN. On save, the dialog closes with a true
 * result if SaveHandler is null. Otherwise it calls SaveHandler, and on success clears the form
 * for the next ledger while staying open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Behaviors;

namespace BrineZo.Ui.Views;

public partial class PartyDialog : Window
{
    /// <summary>
    /// New-party constructor. The group falls back from SUNDRY DEBTORS to SUNDRY CREDITORS to the
    /// first group, and stays null if the list is empty.
    /// </summary>
    public PartyDialog(List<AccountGroup> groups, string? prefillName = null, string? prefillGstin = null,
        IReadOnlyDictionary<string, string?>? companyDefaults = null)
    {
        InitializeComponent();
        GroupBox.ItemsSource = groups;
        GroupBox.SelectedItem = groups.FirstOrDefault(g => g.NameNorm == "SUNDRY DEBTORS")
            ?? groups.FirstOrDefault(g => g.NameNorm == "SUNDRY CREDITORS")
            ?? groups.FirstOrDefault();
        StateBox.ItemsSource = IndianStates.All;
        GstTypeBox.ItemsSource = GstRegTypes.All;
        GstTypeBox.SelectedItem = "Regular";

        // Each company default comes from its key, and a null dictionary or missing key gives an
        // empty string.
        defaultCity = companyDefaults is not null && companyDefaults.TryGetValue("company.city", out var ct) ? ct! : "";
        // The state code also treats a blank value as missing and falls back to "06".
        defaultStateCode = companyDefaults is not null && companyDefaults.TryGetValue("company.state_code", out var sc)
                           && !string.IsNullOrWhiteSpace(sc) ? sc! : "06";
        defaultDistrict = companyDefaults is not null && companyDefaults.TryGetValue("company.district", out var di) ? di! : "";
        defaultMandiCode = companyDefaults is not null && companyDefaults.TryGetValue("company.mandi_code", out var mc) ? mc! : "";
        defaultPincode = companyDefaults is not null && companyDefaults.TryGetValue("company.pincode", out var pc) ? pc! : "";
        CityBox.Text = defaultCity;
        // An unknown default code still lands on code "06" rather than leaving no state picked.
        StateBox.SelectedItem = IndianStates.ByCode(defaultStateCode) ?? IndianStates.ByCode("06");
        DistrictBox.Text = defaultDistrict;
        MandiCodeBox.Text = defaultMandiCode;
        PincodeBox.Text = defaultPincode;

        // A prefilled name is trimmed and passed through TitleCaseText.AsTyped, so it matches what
        // typing would produce.
        if (!string.IsNullOrWhiteSpace(prefillName))
            NameBox.Text = BrineZo.Ui.Behaviors.TitleCaseText.AsTyped(prefillName.Trim());

        if (!string.IsNullOrWhiteSpace(prefillGstin))
        {
            GstinBox.Text = prefillGstin.Trim().ToUpperInvariant();
            if (prefillGstin.Length >= 2)
            {
                var state = IndianStates.ByCode(prefillGstin[..2]);
                if (state is not null) StateBox.SelectedItem = state;
            }
        }

        // "+" beside the group box creates a new group
        GroupBox.AddCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => _ = AddGroupAsync());

        // Focus is set on Loaded because the controls cannot take focus before the window is
        // shown.
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Runs fire-and-forget from the "+" command, so every exception is caught here and shown,
    /// since nothing awaits the task.
    /// </summary>
    private async Task AddGroupAsync()
    {
        try
        {
            var groups = GroupBox.ItemsSource is System.Collections.IEnumerable e ? e.Cast<AccountGroup>().ToList() : [];
            var dlg = new AccountGroupDialog(groups, null) { Owner = this };
            if (GroupBox.SelectedItem is AccountGroup sel)
                dlg.PreselectUnder(sel.Id);
            if (dlg.ShowDialog() != true) return;

            // Id 0 saves a new group. The full list is then reloaded from Masters so the new group
            // appears, and it is reselected by Id.
            var saved = await AppServices.Masters.SaveAccountGroupAsync(0, dlg.GroupName, dlg.UnderId, 0);
            var list = await AppServices.Masters.GetAccountGroupsAsync();
            GroupBox.ItemsSource = list;
            GroupBox.SelectedItem = list.FirstOrDefault(g => g.Id == saved.Id);
            // The handler ignores both arguments, so a null sender is harmless.
            GroupBox_SelectionChanged(null!, EventArgs.Empty);   // BANK row visibility, if it's a bank under Bank Accounts
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "New Account Group", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // Enter on an empty line of the address moves on to the next field;
    // on a line with text it starts a new line as usual.
    private void AddressBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter and other modified Enters fall through and keep their normal behaviour.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;

        // Finds the line holding the caret. Its text includes the line break, which is trimmed
        // before the emptiness test. Example: after "12 Main Rd", an Enter on the blank next line
        // moves focus instead of adding a line.
        int caret = AddressBox.GetLineIndexFromCharacterIndex(AddressBox.CaretIndex);
        if (!string.IsNullOrWhiteSpace((AddressBox.GetLineText(caret) ?? "").TrimEnd('\r', '\n'))) return;

        e.Handled = true;
        AddressBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    // the Partners share row and the BANK row follow the picked group
    private void GroupBox_SelectionChanged(object sender, EventArgs e)
    {
        var g = GroupBox.SelectedItem as AccountGroup;
        // The share row is shown only for groups of Equity nature.
        ShareRow.Visibility = g?.Nature == AccountNature.Equity ? Visibility.Visible : Visibility.Collapsed;
        BankRow.Visibility = IsBankGroup(GroupBox.SelectedItem as AccountGroup) ? Visibility.Visible : Visibility.Collapsed;
    }

    // whether a group is a bank account group - decides whether the
    // BankRow is shown and whether its fields are saved
    private static bool IsBankGroup(AccountGroup? g)
        => g is not null && (g.Path.Length > 0 ? g.Path : g.Name).Contains("BANK", StringComparison.OrdinalIgnoreCase);

    public string PartyName => NameBox.Text.Trim();
    public long GroupId => (GroupBox.SelectedItem as AccountGroup)?.Id ?? 0;
    /// <summary>
    /// Returns 0 while the share row is hidden, even if ShareBox still holds a number. Unparsable
    /// text also gives 0.
    /// </summary>
    public decimal SharePercent
        => ShareRow.Visibility == Visibility.Visible && decimal.TryParse(ShareBox.Text, out var s) ? s : 0m;
    public string PropName => PropBox.Text;
    public string Address => AddressBox.Text;
    public string City => CityBox.Text;
    public string District => DistrictBox.Text;
    public string Pincode => PincodeBox.Text;
    /// <summary>
    /// The stored name is used only when no state is picked, and only the edit constructor sets it.
    /// </summary>
    public string? State => (StateBox.SelectedItem as IndianState)?.Name ?? storedState;
    private string? storedState;
    /// <summary>
    /// Order of preference: the picked state's code, then the trimmed code box text, then "06".
    /// </summary>
    public string StateCode => (StateBox.SelectedItem as IndianState)?.Code ?? (string.IsNullOrWhiteSpace(StateCodeBox.Text) ? "06" : StateCodeBox.Text.Trim());
    public string GstRegType => GstTypeBox.SelectedItem as string ?? "Regular";
    public string Gstin => GstinBox.Text;
    public string Pan => PanBox.Text;
    public string MobileNo => MobileBox.Text;
    public string Email => EmailBox.Text;
    public string MandiCode => MandiCodeBox.Text;
    public string Hsn => HsnBox.Text;
    /// <summary>
    /// Non-positive or unparsable entries become 0. This also applies to due days and interest
    /// rate.
    /// </summary>
    public decimal GstRate => decimal.TryParse(GstRateBox.Text, out var r) && r > 0 ? r : 0m;

    public int DefaultDueDays => int.TryParse(DueDaysBox.Text, out var d) && d > 0 ? d : 0;
    public decimal InterestRate => decimal.TryParse(InterestRateBox.Text, out var r) && r > 0 ? r : 0m;
    public bool IsFarmer => FarmerBox.IsChecked == true;
    public bool IsTransporter => TransporterBox.IsChecked == true;

    // bank fields count only while the BANK row is shown
    private bool BankShown => BankRow.Visibility == Visibility.Visible;

    /// <summary>
    /// While the bank row is hidden these properties return null, and WithExtras writes those nulls
    /// onto the party.
    /// </summary>
    public string? BankName => BankShown ? BankNameBox.Text.Trim() : null;
    public string? BankBranch => BankShown ? BankBranchBox.Text.Trim() : null;
    public string? BankAccountNo => BankShown ? BankAccountNoBox.Text.Trim() : null;
    public string? BankIfsc => BankShown ? BankIfscBox.Text.Trim().ToUpperInvariant() : null;
    public bool PrintBankInSaleBill => BankShown && PrintBankBox.IsChecked == true;

    public List<PartyAddress> ExtraAddresses => extraAddresses;

    /// <summary>
    /// Mutates and returns the same Party instance. Addresses gets the dialog's current list
    /// object, which ClearForNext later replaces with a new list rather than emptying it.
    /// </summary>
    public Party WithExtras(Party party)
    {
        party.BankName = BankName;
        party.BankBranch = BankBranch;
        party.BankAccountNo = BankAccountNo;
        party.BankIfsc = BankIfsc;
        party.PrintBankInSaleBill = PrintBankInSaleBill;
        party.Addresses = ExtraAddresses;
        return party;
    }

    private void Addresses_Click(object sender, RoutedEventArgs e)
    {
        // "New Ledger" stands in for a blank name in the address dialog. The current state code is
        // passed along too.
        var dlg = new PartyAddressesDialog(
            PartyName.Length > 0 ? PartyName : "New Ledger",
            extraAddresses,
            usedAddressNames,
            StateCode) { Owner = this };
        // Cancelling keeps the previous address list untouched.
        if (dlg.ShowDialog() != true) return;
        extraAddresses = dlg.Result;
        UpdateAddressCount();
    }

    /// <summary>
    /// Examples: 0 gives an empty label, 1 gives "1 more address", 3 gives "3 more addresses".
    /// </summary>
    private void UpdateAddressCount()
        => AddressCountText.Text = extraAddresses.Count switch
        {
            0 => "",
            1 => "1 more address",
            var n => $"{n} more addresses"
        };

    /// <summary>
    /// Edit constructor. It chains to the first constructor without company defaults, so
    /// ClearForNext later resets city, district, mandi code and pincode to empty and the state to
    /// "06".
    /// </summary>
    public PartyDialog(List<AccountGroup> groups, Party existing, IReadOnlyList<PartyAddress>? addresses = null,
        IReadOnlySet<string>? usedAddressNames = null) : this(groups)
    {
        Title = "Edit Party - " + existing.Name;
        extraAddresses = addresses?.ToList() ?? [];
        this.usedAddressNames = usedAddressNames ?? new HashSet<string>();
        UpdateAddressCount();
        NameBox.Text = existing.Name;
        // If the party's account group is not in the list, the group chosen by the chained
        // constructor stays.
        GroupBox.SelectedItem = groups.FirstOrDefault(g => g.Id == existing.Account?.AccountGroupId) ?? GroupBox.SelectedItem;
        ShareBox.Text = existing.SharePercent.ToString("0.##");
        PropBox.Text = existing.PropName;
        AddressBox.Text = existing.Address;
        CityBox.Text = existing.City;
        DistrictBox.Text = existing.District;
        PincodeBox.Text = existing.Pincode;
        // An unknown stored code leaves no state picked, so the code box and stored name are what save.
        StateBox.SelectedItem = IndianStates.ByCode(existing.StateCode)
            ?? (string.IsNullOrWhiteSpace(existing.StateCode) ? StateBox.SelectedItem : null);
        // Holds the saved state name for the case where its code matches no known state.
        storedState = existing.State;
        // Set after StateBox so the stored code wins over whatever the state selection wrote into
        // the box.
        StateCodeBox.Text = existing.StateCode;
        GstinBox.Text = existing.Gstin;
        PanBox.Text = existing.Pan;
        // With no stored type, the type is inferred from the GSTIN: blank means "Un-Registered",
        // otherwise "Regular".
        GstTypeBox.SelectedItem = string.IsNullOrEmpty(existing.GstRegType)
            ? (string.IsNullOrWhiteSpace(existing.Gstin) ? "Un-Registered" : "Regular")
            : existing.GstRegType;
        MobileBox.Text = existing.MobileNo;
        EmailBox.Text = existing.Email;
        MandiCodeBox.Text = existing.MandiCode;
        HsnBox.Text = existing.Account?.HsnCode;
        GstRateBox.Text = (existing.Account?.GstRate ?? 0m).ToString("0.##");
        DueDaysBox.Text = existing.DefaultDueDays.ToString();
        InterestRateBox.Text = existing.InterestRate.ToString("0.##");
        FarmerBox.IsChecked = existing.IsFarmer;
        TransporterBox.IsChecked = existing.IsTransporter;
        BankNameBox.Text = existing.BankName;
        BankBranchBox.Text = existing.BankBranch;
        BankAccountNoBox.Text = existing.BankAccountNo;
        BankIfscBox.Text = existing.BankIfsc;
        PrintBankBox.IsChecked = existing.PrintBankInSaleBill;
        GroupBox_SelectionChanged(null!, EventArgs.Empty);   // show the share and BANK rows as the group needs
    }

    private void StateBox_SelectionChanged(object sender, EventArgs e)
    {
        // A null selection leaves the code box as it is, so a manually entered code survives.
        if (StateBox.SelectedItem is IndianState s) StateCodeBox.Text = s.Code;
    }

    private void GstTypeBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Choosing Un-Registered disables the GSTIN box and wipes its text and error styling.
        // Switching back re-enables it but does not restore the old text.
        bool unregistered = GstTypeBox.SelectedItem as string == "Un-Registered";
        GstinBox.IsEnabled = !unregistered;
        GstinBox.Background = unregistered ? System.Windows.Media.Brushes.WhiteSmoke : System.Windows.Media.Brushes.White;
        if (unregistered)
        {
            GstinBox.Clear();
            GstinError.Text = "";
            GstinBox.ClearValue(Control.BorderBrushProperty);
            GstinBox.ClearValue(Control.BorderThicknessProperty);
        }
    }

    private void GstinBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var g = (GstinBox.Text ?? "").Trim();

        // state dropdown mirrors the typed state code
        if (g.Length >= 2)
        {
            // The selection is changed only when it differs, which avoids reassigning the same
            // state.
            var st = IndianStates.ByCode(g[..2]);
            if (st is not null && StateBox.SelectedItem != st)
                StateBox.SelectedItem = st;
        }

        // PAN is filled in from the GSTIN
        var pan = GstinValidator.ExtractPan(g);
        // The PAN box is written only when the extractor yields exactly ten characters, so partial
        // GSTINs leave a typed PAN alone.
        if (pan.Length == 10 && PanBox.Text != pan)
            PanBox.Text = pan;

        UpdateGstinBorder(g);
    }

    /// <summary>
    /// The warning is queued at Background priority so the focus move finishes before the modal box
    /// appears.
    /// </summary>
    private void GstinBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // a real pop-up only when the user has committed (left the field) -
        // never while they're still typing
        var g = (GstinBox.Text ?? "").Trim();
        if (g.Length > 0 && !GstinValidator.IsValid(g, out var err))
            Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(err, "Invalid GSTIN",
                MessageBoxButton.OK, MessageBoxImage.Warning)), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateGstinBorder(string g)
    {
        // Below 15 characters the entry is treated as unfinished and gets no border or message. At
        // 15 or more, it gets a green border if valid, or a red border with the validator's
        // message.
        if (g.Length < 15)
        {
            GstinError.Text = "";
            GstinBox.ClearValue(Control.BorderBrushProperty);
            GstinBox.ClearValue(Control.BorderThicknessProperty);
        }
        else if (GstinValidator.IsValid(g, out var err))
        {
            GstinError.Text = "";
            GstinBox.BorderBrush = System.Windows.Media.Brushes.SeaGreen;
            GstinBox.BorderThickness = new System.Windows.Thickness(1.4);
        }
        else
        {
            GstinError.Text = err;
            GstinBox.BorderBrush = System.Windows.Media.Brushes.Red;
            GstinBox.BorderThickness = new System.Windows.Thickness(1.4);
        }
    }

    /// <summary>
    /// Async void wrapper so the click event can await SaveAsync.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    private async Task SaveAsync()
    {
        if (PartyName.Length == 0)
        { MessageBox.Show("Party name is required.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // GSTIN isn't strictly mandatory - an unregistered party may have none
        var g = (GstinBox.Text ?? "").Trim();
        // A non-empty invalid GSTIN blocks saving. The pop-up appears only while the box has
        // keyboard focus, and focus returns to the box in both cases.
        if (g.Length > 0 && !GstinValidator.IsValid(g, out var err))
        {
            // only popup if the user is actively interacting (not on form entry)
            if (GstinBox.IsKeyboardFocused)
                MessageBox.Show(err, "Invalid GSTIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            GstinBox.Focus();
            return;
        }

        // without a save handler the dialog just closes with a result
        if (SaveHandler is null)
        {
            // Setting DialogResult closes a window shown with ShowDialog, and the caller reads the
            // properties afterwards.
            DialogResult = true;
            return;
        }

        // A false result leaves every field as entered so the user can correct it. A true result
        // counts the save and readies the form for another ledger.
        if (await SaveHandler(this))
        {
            savedCount++;
            SavedHint.Text = $"✓  Saved ({savedCount}). Enter the next ledger, or press Esc to close.";
            ClearForNext();
        }
    }

    // fields that don't sensibly carry to the next ledger reset to the
    // company defaults, not whatever the last entry happened to be
    private void ClearForNext()
    {
        NameBox.Clear();
        PropBox.Clear();
        AddressBox.Clear();
        CityBox.Text = defaultCity;
        DistrictBox.Text = defaultDistrict;
        PincodeBox.Text = defaultPincode;
        StateBox.SelectedItem = IndianStates.ByCode(defaultStateCode) ?? StateBox.SelectedItem;
        GstinBox.Clear();
        PanBox.Clear();
        MobileBox.Clear();
        EmailBox.Clear();
        MandiCodeBox.Text = defaultMandiCode;
        HsnBox.Clear();
        GstRateBox.Text = "0";
        ShareBox.Text = "0";
        DueDaysBox.Text = "0";
        InterestRateBox.Text = "0";
        FarmerBox.IsChecked = false;
        TransporterBox.IsChecked = false;
        BankNameBox.Clear();
        BankBranchBox.Clear();
        BankAccountNoBox.Clear();
        BankIfscBox.Clear();
        PrintBankBox.IsChecked = false;
        // A fresh list is assigned, so the list already handed to the saved party through
        // WithExtras is not emptied.
        extraAddresses = [];
        usedAddressNames = new HashSet<string>();
        UpdateAddressCount();
        NameBox.Focus();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Ctrl+S saves without awaiting. Alt combinations arrive as a system key, so the actual
        // key is checked in both Key and SystemKey.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        { e.Handled = true; _ = SaveAsync(); return; }
        if ((e.Key == Key.X || e.SystemKey == Key.X) && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        { e.Handled = true; Close(); return; }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Replaced wholesale by the addresses dialog and by ClearForNext, never edited in place here.
    /// </summary>
    private List<PartyAddress> extraAddresses = [];
    /// <summary>
    /// Names passed to the addresses dialog. This is empty for a new party, and the edit
    /// constructor supplies it.
    /// </summary>
    private IReadOnlySet<string> usedAddressNames = new HashSet<string>();
    private readonly string defaultCity, defaultStateCode, defaultDistrict, defaultMandiCode, defaultPincode;
    /// <summary>
    /// Assigned by the caller after construction. Its true/false return decides whether the form
    /// clears for the next entry.
    /// </summary>
    public Func<PartyDialog, Task<bool>>? SaveHandler;
    /// <summary>
    /// Counts successful saves in this dialog session, shown in the saved hint.
    /// </summary>
    private int savedCount;
}
