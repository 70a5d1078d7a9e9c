using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Domain.Entities;
using BrineZo.Domain;

namespace BrineZo.Ui.ViewModels;

// ============================================================
// Number-series configuration.
// ============================================================
public partial class NumberSeriesConfigViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>What a number starts with. It is set by the year and
    /// the firm initials. The per-row prefix box shows the rest.</summary>
    [ObservableProperty] private bool useYear, useFirmShort;
    [ObservableProperty] private string firmShort = "";
    [ObservableProperty] private string prefixPreview = "";
    /// <summary>"2025-26/" — computed once at open time.</summary>
    private string yearToken = "";

    public NumberSeriesConfigViewModel(MainViewModel main)
    {
        _main = main;
    }

    public ObservableCollection<SequenceRow> SequenceRows { get; } = [];

    // ---- Multiple series ----
    //
    // A set is a NAME. Every document type gets its own series row under
    // that name. Selecting a set shows only those rows.

    /// <summary>Series kept off this screen.</summary>
    private static readonly string[] HiddenSeries =
    [
        DocTypes.Get("CASH_BOOK").SeriesCode,
        DocTypes.Get("JOURNAL_BOOK").SeriesCode,
        DocTypes.Get("MILLING").SeriesCode,
        DocTypes.Get("TDS_ON_SALE").SeriesCode
    ];
    [ObservableProperty] private bool multiSeriesEnabled;

    /// <summary>The order the series are listed in. Anything not named here
    /// sorts to the end rather than erroring.</summary>
    private static readonly string[] SeriesOrder =
    [
        "JB", "IP", "IJ",
        "INV",
        "SBM",
        "PINV",
        "PBM",
        "SCM",
        "PCM",
        "PAY",
        "RCT",
        "CON",
        "JRN",
        "TC",
        "CTC",
        "CN",
        "DN",
        "CHL",
        "BRV",
        "INW",
        "OUT",
        "STJ",
        "PRV",
        "SLV",
        "OPB",
        "OPS"
    ];

    public ObservableCollection<string> SeriesSets { get; } = [];
    [ObservableProperty] private string? selectedSet;
    [ObservableProperty] private string newName = "", newPrefix = "";
    /// <summary>
    /// Needs multi-series on and a non-empty selection. "Main" is matched ignoring case.
    /// </summary>
    public bool CanRemoveSet => MultiSeriesEnabled && (SelectedSet?.Length ?? 0) > 0
        // The Main set cannot be removed.
    && !string.Equals(SelectedSet, "Main", StringComparison.OrdinalIgnoreCase);

    /// <summary>The rows of every set. <see cref="SequenceRows"/> shows only
    /// the selected set's rows.</summary>
    private readonly List<SequenceRow> allRows = [];

    partial void OnUseYearChanged(bool value) => UpdatePreview();

    partial void OnUseFirmShortChanged(bool value) => UpdatePreview();

    partial void OnFirmShortChanged(string value) => UpdatePreview();

    /// <summary>
    /// CanRemoveSet is computed, so its change must be raised by hand from each input it reads.
    /// </summary>
    partial void OnMultiSeriesEnabledChanged(bool value) => OnPropertyChanged(nameof(CanRemoveSet));

    partial void OnSelectedSetChanged(string? value)
    {
        OnPropertyChanged(nameof(CanRemoveSet));
        ApplySetFilter();
    }

    private void ApplySetFilter()
    {
        SequenceRows.Clear();
        // A null selection shows the rows of every set.
        foreach (var r in allRows.Where(r => SelectedSet == null || r.Name == SelectedSet))
            SequenceRows.Add(r);
    }

    public async Task InitializeAsync()
    {
        // ---- Options ----
        var cfgSettings = await AppServices.Masters.GetSettingsAsync();
        // Only the exact value "1" turns an option on. A missing key reads as off.
        UseYear = cfgSettings.TryGetValue("opt.number_use_year", out var uy) && uy == "1";
        UseFirmShort = cfgSettings.TryGetValue("opt.number_use_firm_short", out var uf) && uf == "1";

        // Example: a year from 2025 to 2026 gives "2025-26/". The end year keeps two digits, so
        // 2100 gives "00".
        yearToken = $"{AppServices.FyStartDt.Year}-{AppServices.FyTrueEndDt.Year % 100:D2}/";

        var companyName = cfgSettings.GetValueOrDefault("company.name", "") ?? "";
        // One upper-case letter per word, splitting on spaces, tabs, dots and hyphens. "alpha
        // beta-traders pvt." gives "ABTP". An empty company name gives "".
        var computed = new string([.. companyName.Split(new[] { ' ', '\t', '.', '-' },
            StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]))]);
        // Initials from the company name, but a firm can set its own short name.
        var saved = (cfgSettings.GetValueOrDefault("opt.number_firm_short", "") ?? "").Trim();
        // A saved value is trimmed first, so one made only of spaces falls back to the computed
        // initials.
        FirmShort = saved.Length > 0 ? saved : computed;
        UpdatePreview();

        await LoadSequencesAsync();
    }

    private void UpdatePreview()
    {
        var f = (FirmShort ?? "").Trim();
        // The firm part is added only when the trimmed short name is non-empty. Both parts on
        // gives e.g. "2025-26/ABT/".
        var prefix = (UseYear ? yearToken : "")
                     + (UseFirmShort && f.Length > 0 ? f + "/" : "");
        PrefixPreview = prefix.Length > 0
            ? "Every number will start with:  " + prefix
            : "No auto-prefix - numbers use only the series prefix below.";
    }

    private async Task LoadSequencesAsync()
    {
        var byType = DocTypes.All.Values.ToDictionary(c => c.Code, c => c);
        // When several document types share a series, the first one listed stands for it.
        var bySeries = DocTypes.All.Values.GroupBy(c => c.SeriesCode)
            .ToDictionary(g => g.Key, g => g.First());
        var settings = await AppServices.Masters.GetSettingsAsync();
        MultiSeriesEnabled = settings.GetValueOrDefault("opt.multi_series") == "1";
        // Taken before the rows are rebuilt, because setting SelectedSet below re-runs the filter.
        var keepSet = SelectedSet;
        allRows.Clear();
        foreach (var s in (await AppServices.Config.GetSequencesAsync())
            .Where(s => !HiddenSeries.Contains(s.SeriesCode))
            // In series order, the default book first, then by series code.
            .OrderBy(s => {
                // Which series section a book belongs to, so they group together.
                var grp = !string.IsNullOrEmpty(s.DocTypeCode) && byType.TryGetValue(s.DocTypeCode, out var dt)
                    ? dt.SeriesCode : s.SeriesCode;
                var i = Array.IndexOf(SeriesOrder, grp);
                // Series not in SeriesOrder all share the last position. The later sorts then
                // order them default first, then by series code.
                return i < 0 ? int.MaxValue : i;
            })
            .ThenByDescending(s => s.IsDefault).ThenBy(s => s.SeriesCode))
        {
            DocTypeConfig? cfg;
            // The book's own document type if it has one, otherwise the first
            // document type using its series.
            cfg = !string.IsNullOrEmpty(s.DocTypeCode) && byType.TryGetValue(s.DocTypeCode, out var bt)
                ? bt : bySeries.GetValueOrDefault(s.SeriesCode);
            allRows.Add(new SequenceRow
            {
                Id = s.Id,
                SeriesCode = s.SeriesCode,
                DocTypeCode = cfg?.Code ?? "",
                UsedBy = cfg?.Name ?? "",
                Name = s.Name,
                IsDefault = s.IsDefault,
                Prefix = s.Prefix,
                NextNumber = s.NextNumber,
                Digits = s.Digits,
                // On unless explicitly switched off ("0").
                PrintOnSave = settings.GetValueOrDefault(
                    SettingKeys.PrintOnSave(s.SeriesCode), "1") != "0"
            });
        }

        SeriesSets.Clear();
        foreach (var n in allRows.Select(r => r.Name).Distinct()
            .OrderByDescending(n => n == "Main").ThenBy(n => n))
            SeriesSets.Add(n);
        // The set that was open before the list rebuilt STAYS OPEN.
        SelectedSet = SeriesSets.Contains(keepSet ?? "") ? keepSet
                      : SeriesSets.FirstOrDefault();
        // Still needed when SelectedSet keeps the same value: no change event fires then, and
        // SequenceRows would still hold the old row objects.
        ApplySetFilter();
    }

    /// <summary>Adds a named series set across every document type.</summary>
    [RelayCommand]
    private async Task AddSeriesAsync()
    {
        try
        {
            var n = await AppServices.Config.AddSeriesSetAsync(NewName, NewPrefix);
            // Read before the boxes are cleared, so the status text names the set that was added.
            var added = NewName.Trim();
            // Cleared only on success. On an error the typed name and prefix stay for correcting.
            NewName = NewPrefix = "";
            await LoadSequencesAsync();
            _main.StatusText = $"Series \"{added}\" added for {n} document type(s).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>Removes the selected series set for every document type at once.</summary>
    [RelayCommand]
    private async Task DeleteSeriesAsync()
    {
        var name = SelectedSet;
        // Nothing to remove when no set is selected.
        if (string.IsNullOrEmpty(name)) return;
        if (MessageBox.Show($"Remove the series \"{name}\"?\n\n" +
                "This removes its numbering for EVERY voucher type.",
                "Manditally", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        try
        {
            var n = await AppServices.Config.DeleteSeriesSetAsync(name);
            // Set before reloading so the reload keeps "Main" open. If no "Main" set exists, the
            // reload falls back to the first set.
            SelectedSet = "Main";
            await LoadSequencesAsync();
            _main.StatusText = $"Series removed ({n} book(s)).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // The date / firm prefix options. Saved with the numbering, because
            // they are what decides how every number on this form reads.
            var opts = new Dictionary<string, string>
            {
                ["opt.number_use_year"] = UseYear ? "1" : "0",
                ["opt.number_use_firm_short"] = UseFirmShort ? "1" : "0",
                ["opt.multi_series"] = MultiSeriesEnabled ? "1" : "0",
                // Sent even empty, so a blank box is saved as blank.
                ["opt.number_firm_short"] = (FirmShort ?? "").Trim()
            };

            // The Print-on-Save switch of every series.
            foreach (var row in allRows)
                opts[SettingKeys.PrintOnSave(row.SeriesCode)] =
                    row.PrintOnSave ? "1" : "0";
            // Options and Print-on-Save switches are stored before the duplicate-prefix check, so
            // they stay saved even when that check then stops the series rows from saving.
            await AppServices.Masters.SaveSettingsAsync(opts);

            // Two series SHARING one prefix put the same document number on two
            // different entries. Refused.
            var duplicate = allRows.GroupBy(r => r.Prefix.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Key.Length > 0 && g.Count() > 1);
            if (duplicate != null)
            {
                MessageBox.Show(
                    $"Prefix \"{duplicate.Key}\" is on more than one series " +
                    $"({string.Join(", ", duplicate.Select(r => r.Name + " · " + r.UsedBy))}).\n\n" +
                    "Two series on the same prefix produce the same document number twice.",
                    "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Writes every row of every set, hidden or not, one call per row. The screen closes
            // only after all of them succeed.
            foreach (var row in allRows)
                await AppServices.Config.SaveSequenceAsync(
                    row.Id, row.Prefix, row.NextNumber, row.Digits, row.Name, row.IsDefault);
            _main.StatusText = "Number series saved.";
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Set when shown in a popup; otherwise closing returns to
    /// the configuration page.</summary>
    public Action? OnClose { get; set; }

    [RelayCommand]
    private void Close()
    {
        // Popup callers get their callback; otherwise the main window returns to the configuration
        // page.
        if (OnClose != null) OnClose();
        else _main.ShowConfig();
    }
}
