/*
 * Backs one in-page form that either edits the open company's stored settings or creates a new
 * company, depending on the constructor's createMode flag. InitializeAsync fills the form: in
 * create mode it only sets a default start date, and in edit mode it copies key/value settings
 * into the observable properties. SaveAsync runs a fixed chain of checks, then writes everything
 * back. In create mode it registers the company in the catalog, points the services at the new
 * database, writes the settings and optional login security, and opens the company. Login
 * credentials come from a dialog when EnableSecurity is ticked and stay in private fields until
 * saving.
 */
using System.Windows;
using BrineZo.Data;
using BrineZo.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>Company details (edit mode) and new-company creation (create mode), as in-page forms.</summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Shell view model used after saving or closing to set status text and switch pages.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Fixed at construction; selects the titles, which validations apply, and which save branch
    /// runs.
    /// </summary>
    private readonly bool _createMode;

    /// <summary>
    /// Changing this runs OnEnableSecurityChanged, which opens the password dialog when ticked and
    /// clears held credentials when unticked.
    /// </summary>
    [ObservableProperty] private bool enableSecurity;
    [ObservableProperty] private string securitySummary;
    [ObservableProperty] private DateTime? startDate;
    [ObservableProperty] private string companyName;
    [ObservableProperty] private string companyAddress;
    [ObservableProperty] private string companyCity;
    [ObservableProperty] private string companyDistrict;
    [ObservableProperty] private string companyPincode;
    [ObservableProperty] private string companyState;
    [ObservableProperty] private string companyStateCode;
    /// <summary>
    /// Assigning a state copies its Name and Code into CompanyState and CompanyStateCode; SaveAsync
    /// refuses to continue while this is null.
    /// </summary>
    [ObservableProperty] private IndianState? selectedState;
    [ObservableProperty] private string companyMarketLicense;
    [ObservableProperty] private string companyGstin;
    [ObservableProperty] private string companyPan;
    [ObservableProperty] private string companyTan;
    [ObservableProperty] private string companyPhone;
    [ObservableProperty] private string companyEmail;
    [ObservableProperty] private string companyMandiCode;
    [ObservableProperty] private string companyAadhtiCode;
    [ObservableProperty] private string billTerms;

    /// <summary>
    /// Credentials from the password dialog, held only in memory; WriteSecurityAsync is what
    /// persists them.
    /// </summary>
    private string secUsername, secPassword, secConfirm, secQuestion1, secAnswer1, secQuestion2, secAnswer2;
    /// <summary>
    /// Lets the change handler set EnableSecurity back to false without opening the dialog a second
    /// time.
    /// </summary>
    private bool suppressSecurityPrompt;

    public SettingsViewModel(MainViewModel main, bool createMode = false)
    {
        _main = main;
        _createMode = createMode;
        // Every text field starts as an empty string, so the Trim calls in validation and saving
        // work even in create mode, where nothing is loaded.
        securitySummary = string.Empty;
        secUsername = secPassword = secConfirm = secQuestion1 = secAnswer1 = secQuestion2 = secAnswer2 = string.Empty;
        companyName = companyAddress = companyCity = companyDistrict = companyPincode = companyState = companyStateCode =
            companyMarketLicense = companyGstin = companyPan = companyTan = companyPhone = companyEmail =
            companyMandiCode = companyAadhtiCode = billTerms = string.Empty;
    }

    public string PageTitle => _createMode ? "Create Company" : "Company Information";
    public string SaveLabel => _createMode ? "Create & Open (Ctrl+S)" : "Save (Ctrl+S)";
    public bool IsCreateMode => _createMode;

    /// <summary>Read-only Financial Year derived from the start date (April 1 – March 31 only).</summary>
    public string FinancialYear
    {
        get
        {
            // Financial years run April to March, so January to March belong to the previous year:
            // 15 Feb 2025 gives "2024-2025" and 1 Apr 2025 gives "2025-2026". With no date the
            // text is empty.
            if (StartDate is not { } d) return string.Empty;
            int startYear = d.Month >= 4 ? d.Year : d.Year - 1;
            return $"{startYear}-{startYear + 1}";
        }
    }

    public IReadOnlyList<IndianState> States => IndianStates.All;

    /// <summary>Loads existing values (edit mode) or defaults (create mode).</summary>
    public async Task InitializeAsync()
    {
        // A new company has no stored settings, so only the start date gets a default.
        if (_createMode) {
            var today = DateTime.Today;
            // Example: on 10 Jan 2026 the month is below 4, so fy is 2025 and StartDate becomes 1
            // Apr 2025.
            int fy = today.Month >= 4 ? today.Year : today.Year - 1;
            StartDate = new DateTime(fy, 4, 1);
            return;
        }

        var s = await AppServices.Masters.GetSettingsAsync();
        // Name, address, city, state code, GSTIN and phone use the indexer; the other keys fall
        // back to empty through GetValueOrDefault.
        CompanyName = s["company.name"];
        CompanyAddress = s["company.address"];
        CompanyCity = s["company.city"];
        CompanyDistrict = s.GetValueOrDefault("company.district", string.Empty);
        CompanyPincode = s.GetValueOrDefault("company.pincode", string.Empty);
        CompanyState = s.GetValueOrDefault("company.state", string.Empty);
        CompanyStateCode = s["company.state_code"];
        // Matches by state code first, then by a case-insensitive match on the trimmed state name.
        // A match overwrites CompanyState and CompanyStateCode with the list's values. With no
        // match SelectedState stays null, and Save asks the user to pick one.
        SelectedState = IndianStates.ByCode(CompanyStateCode)
            ?? IndianStates.All.FirstOrDefault(x => x.Name.Equals(CompanyState.Trim(), StringComparison.OrdinalIgnoreCase));
        CompanyMarketLicense = s.GetValueOrDefault("company.market_license", string.Empty);
        CompanyGstin = s["company.gstin"];
        CompanyPan = s.GetValueOrDefault("company.pan", string.Empty);
        CompanyTan = s.GetValueOrDefault("company.tan", string.Empty);
        CompanyPhone = s["company.phone"];
        CompanyEmail = s.GetValueOrDefault("company.email", string.Empty);
        CompanyMandiCode = s.GetValueOrDefault("company.mandi_code", string.Empty);
        CompanyAadhtiCode = s.GetValueOrDefault("company.aadhti_code", string.Empty);
        BillTerms = s.GetValueOrDefault("company.terms", string.Empty);
        // A missing or unparsable date leaves StartDate null, so FinancialYear shows nothing and
        // FyStartYear falls back to today.
        StartDate = DateTime.TryParse(s.GetValueOrDefault("company.start_date", string.Empty), out var d) ? d : null;
    }

    /// <summary>
    /// Same April rule as FinancialYear, but uses today when no start date is set, so it always
    /// yields a year.
    /// </summary>
    private int FyStartYear()
    {
        DateTime d = StartDate ?? DateTime.Today;
        return d.Month >= 4 ? d.Year : d.Year - 1;
    }

    partial void OnEnableSecurityChanged(bool value)
    {
        if (suppressSecurityPrompt) return;
        if (value) {
            // The dialog is prefilled with whatever credentials are currently held and owned by
            // the main window.
            var dlg = new Views.SetPasswordDialog(secUsername, secPassword, secQuestion1, secAnswer1, secQuestion2, secAnswer2)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            if (dlg.ShowDialog() == true) {
                secUsername = dlg.Username;
                // The dialog returns a single password, so the confirmation copy is set to the
                // same value.
                secPassword = secConfirm = dlg.Password;
                secQuestion1 = dlg.Question1;
                secAnswer1 = dlg.Answer1;
                secQuestion2 = dlg.Question2;
                secAnswer2 = dlg.Answer2;
                SecuritySummary = $"🔒 Login password set for user '{dlg.Username}'.  Tick off to remove.";
            }
            else {
                suppressSecurityPrompt = true;   // User cancelled — revert without re-prompting
                EnableSecurity = false;
                suppressSecurityPrompt = false;
            }
        }
        else {
            // Unticking discards the held credentials and the summary line.
            secUsername = secPassword = secConfirm = secQuestion1 = secAnswer1 = secQuestion2 = secAnswer2 = string.Empty;
            SecuritySummary = string.Empty;
        }
    }

    /// <summary>
    /// FinancialYear is computed from StartDate, so its change must be raised here for the bound
    /// text to update.
    /// </summary>
    partial void OnStartDateChanged(DateTime? value) =>
        OnPropertyChanged(nameof(FinancialYear));

    partial void OnSelectedStateChanged(IndianState? value)
    {
        // A null selection is ignored, keeping the existing state text.
        if (value is null) return;
        CompanyState = value.Name;
        CompanyStateCode = value.Code;
    }

    private bool ValidateSecurity()
    {
        // Requires a non-blank username, a non-empty password and a matching confirmation;
        // otherwise it warns and returns false.
        if (string.IsNullOrWhiteSpace(secUsername)
            || string.IsNullOrEmpty(secPassword) || secPassword != secConfirm)
        {
            MessageBox.Show(
                "Set a valid username and matching password (tick the box to open the password window).",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private async Task WriteSecurityAsync()
    {
        // Only a hash of the password is stored. Each security question is saved only when both
        // the question and its answer are non-blank, and answers pass through
        // Security.NormalizeAnswer before hashing.
        await AppServices.Masters.SaveSettingAsync("security.enabled", "1");
        await AppServices.Masters.SaveSettingAsync("security.username", secUsername.Trim());
        await AppServices.Masters.SaveSettingAsync("security.password_hash", Security.Hash(secPassword));
        if (!string.IsNullOrWhiteSpace(secQuestion1) && !string.IsNullOrWhiteSpace(secAnswer1)) {
            await AppServices.Masters.SaveSettingAsync("security.question1", secQuestion1.Trim());
            await AppServices.Masters.SaveSettingAsync("security.answer1_hash", Security.Hash(Security.NormalizeAnswer(secAnswer1)));
        }
        if (!string.IsNullOrWhiteSpace(secQuestion2) && !string.IsNullOrWhiteSpace(secAnswer2)) {
            await AppServices.Masters.SaveSettingAsync("security.question2", secQuestion2.Trim());
            await AppServices.Masters.SaveSettingAsync("security.answer2_hash", Security.Hash(Security.NormalizeAnswer(secAnswer2)));
        }
    }

    private async Task WriteSettingsAsync()
    {
        // Every field is trimmed and written under its company key, even when empty, so a cleared
        // field overwrites the old stored value.
        await AppServices.Masters.SaveSettingAsync("company.name", CompanyName.Trim());
        await AppServices.Masters.SaveSettingAsync("company.address", CompanyAddress.Trim());
        await AppServices.Masters.SaveSettingAsync("company.city", CompanyCity.Trim());
        await AppServices.Masters.SaveSettingAsync("company.district", CompanyDistrict.Trim());
        await AppServices.Masters.SaveSettingAsync("company.pincode", CompanyPincode.Trim());
        await AppServices.Masters.SaveSettingAsync("company.state", CompanyState.Trim());
        await AppServices.Masters.SaveSettingAsync("company.state_code", CompanyStateCode.Trim());
        await AppServices.Masters.SaveSettingAsync("company.market_license", CompanyMarketLicense.Trim());
        await AppServices.Masters.SaveSettingAsync("company.gstin", CompanyGstin.Trim());
        await AppServices.Masters.SaveSettingAsync("company.pan", CompanyPan.Trim());
        await AppServices.Masters.SaveSettingAsync("company.tan", CompanyTan.Trim());
        await AppServices.Masters.SaveSettingAsync("company.phone", CompanyPhone.Trim());
        await AppServices.Masters.SaveSettingAsync("company.email", CompanyEmail.Trim());
        await AppServices.Masters.SaveSettingAsync("company.mandi_code", CompanyMandiCode.Trim());
        await AppServices.Masters.SaveSettingAsync("company.aadhti_code", CompanyAadhtiCode.Trim());
        await AppServices.Masters.SaveSettingAsync("company.terms", BillTerms.Trim());
        // Written as yyyy-MM-dd so DateTime.TryParse in InitializeAsync can read it back; no date
        // is stored as an empty string.
        await AppServices.Masters.SaveSettingAsync("company.start_date",
            StartDate?.ToString("yyyy-MM-dd") ?? string.Empty);
        // Runs only after all settings are written, so the refresh sees the new values.
        await AppServices.RefreshCompanyInfoAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checks run in order, and the first failure shows a warning and returns before anything
        // is written. The company name is required only when creating.
        if (_createMode && string.IsNullOrWhiteSpace(CompanyName)) {
            MessageBox.Show("Enter a company name.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (SelectedState is null) {
            MessageBox.Show("Select the State from the list.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The validators receive trimmed values and supply the message shown on failure.
        if (!GstinValidator.IsValid(CompanyGstin.Trim(), out var gstinMessage)) {
            MessageBox.Show(gstinMessage, "Invalid GSTIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!GstinValidator.IsValidPan(CompanyPan.Trim(), out var panMessage)) {
            MessageBox.Show(panMessage, "Invalid PAN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The licence period is checked only for a new company, against its start date or today.
        if (_createMode && LicensePeriodGuard.IsBeyondLicence(StartDate ?? DateTime.Today, out var licenceMessage)) {
            MessageBox.Show(licenceMessage, "Renew your subscription", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Login security is validated only in create mode, and only when the box is ticked.
        if (_createMode && EnableSecurity && !ValidateSecurity()) return;

        try {
            // Example: StartDate 1 Apr 2025 gives fyStartYear 2025, which both the catalog entry
            // and the period string use.
            int fyStartYear = FyStartYear();
            string period = CompanyCatalog.FyPeriod(fyStartYear);

            if (_createMode) {
                // The catalog entry comes first, and AppServices is initialised on its database
                // before any write, so the settings go through services set up for the new
                // company.
                var entry = CompanyCatalog.Create(CompanyName.Trim(), fyStartYear);
                AppServices.Initialize(entry.DbPath, fyStartYear);
                await WriteSettingsAsync();
                if (EnableSecurity) await WriteSecurityAsync();
                _main.StatusText = $"Company '{CompanyName.Trim()}' created.";
                _main.EnterCompany(entry);    // Open the newly created company
            }
            else {
                await WriteSettingsAsync();
                // Updates the catalog record for the current database with the trimmed name and
                // the period derived from the start date.
                CompanyCatalog.Sync(AppServices.DbPath, CompanyName.Trim(), period);
                _main.RefreshCompanyHeader();
                _main.StatusText = "Settings saved. Restart to apply company state changes.";
                _main.ShowDocuments();
            }
        }
        catch (Exception ex) {
            // Any exception from creating or saving is shown as a warning, and the form stays open
            // with its values.
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Leaves without saving: create mode returns to company selection, and edit mode returns
        // to the documents page.
        if (_createMode) _main.ShowCompanySelection();
        else _main.ShowDocuments();
    }
}
