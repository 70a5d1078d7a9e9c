/*
 * Backs a tag-printing screen: it loads report lines for a date range into selectable rows, then
 * expands each ticked row into tags and passes them to TagPrinter along with a layout profile and
 * a starting cell. InitializeAsync sets the range to the active fiscal year and reads the city
 * printed on every tag, so an uninitialised model prints an empty city. The layout profile is
 * cached after its first lookup. EditLayout clears that cache so the next print picks up the saved
 * layout.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

public partial class TagRowVm : ObservableObject
{
    public string No { get; init; } = "";
    public string FormINo { get; init; } = "";
    public string Date { get; init; } = "";
    public string Name { get; init; } = "";
    public string Commodity { get; init; } = "";
    public string Bags { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Rate { get; init; } = "";
    /// <summary>
    /// Defaults to true, so every freshly loaded row is printed unless the user unticks it.
    /// </summary>
    [ObservableProperty] private bool isSelected = true;

    // Raw values for the tag (kept alongside the display strings).
    public DateOnly RawDate { get; init; }
    public string RawCommodity { get; init; } = "";
    public string RawName { get; init; } = "";
    public decimal RawBags { get; init; }
    public decimal RawQty { get; init; }
    public decimal RawRate { get; init; }
}

public partial class TagPrintViewModel : ObservableObject
{
    private readonly MainViewModel main;
    private string city = "";
    private TagProfile? profile;

    public ObservableCollection<TagRowVm> Rows { get; } = new();

    [ObservableProperty] private DateTime fromDate = AppServices.FyStartDt;
    [ObservableProperty] private DateTime toDate   = AppServices.FyEndDt;
    [ObservableProperty] private bool isBusy;
    /// 1-based first cell of the first page to use — rows / columns before
    /// it on that page print blank so a partially-used sheet can be
    /// continued without wasting tags.
    [ObservableProperty] private int startRow = 1;

    public TagPrintViewModel(MainViewModel main) { this.main = main; }

    public string Title => "Tag Print";

    public async Task InitializeAsync()
    {
        try
        {
            var (fyStart, fyEnd) = await AppServices.Masters.GetActiveFiscalYearAsync();
            FromDate = fyStart.ToDateTime(TimeOnly.MinValue);
            ToDate   = fyEnd.ToDateTime(TimeOnly.MinValue);
            var c = await AppServices.Masters.GetSettingAsync("company.city");
            // A missing setting yields an empty city. Any failure here is swallowed, leaving the
            // default dates and an empty city.
            city = (c ?? "").Trim();
        }
        catch { }
    }

    [RelayCommand]
    private async Task Show()
    {
        // Blocks overlapping loads so that two runs cannot each clear and then both append rows.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var rows = await AppServices.Reports.TagPrintAsync(
                DateOnly.FromDateTime(FromDate), DateOnly.FromDateTime(ToDate));
            Rows.Clear();
            foreach (var r in rows)
                Rows.Add(new TagRowVm
                {
                    No = r.DocNo, FormINo = r.FormINo,
                    Date = r.Date.ToString("dd-MM-yyyy"),
                    Name = r.Party, Commodity = r.Commodity,
                    Bags = Num(r.Bags), Qty = Num(r.Qty), Rate = Num(r.Rate),
                    RawDate = r.Date,
                    RawCommodity = r.Commodity, RawName = r.Party,
                    RawBags = r.Bags, RawQty = r.Qty, RawRate = r.Rate
                });
            main.StatusText = $"Tag Print: {Rows.Count} dheri line(s).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void SelectAll() { foreach (var r in Rows) r.IsSelected = true; }

    [RelayCommand]
    private void SelectNone() { foreach (var r in Rows) r.IsSelected = false; }

    private async Task<TagProfile> ProfileAsync()
    {
        // Takes the first stored profile, or a new one named Default if none exist. The result is
        // kept until EditLayout resets the field.
        profile ??= (await AppServices.Masters.GetTagProfilesAsync()).FirstOrDefault()
                    ?? new TagProfile { Name = "Default" };
        return profile;
    }

    [RelayCommand]
    private async Task Print()
    {
        var chosen = Rows.Where(r => r.IsSelected).ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show("Select at least one dheri (tick the Y/N box).",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var p = await ProfileAsync();

        // One tag per bag per selected line.
        var tags = new List<TagData>();
        foreach (var r in chosen)
        {
            // Bag counts are rounded to whole tags, at least one per line; for example 2.5 becomes
            // 3 tags, and 0 or 0.4 becomes 1. Every tag carries the full line's bags, quantity and
            // rate, not a per-bag share.
            var bags = Math.Max(1, (int)Math.Round(r.RawBags, MidpointRounding.AwayFromZero));
            for (var i = 0; i < bags; i++)
                tags.Add(new TagData(r.RawDate, city, r.RawName,
                                     r.RawBags, r.RawQty, r.RawRate));
        }
        // A StartRow below 1, such as 0, is treated as 1.
        try { TagPrinter.Print(p, tags, StartRow < 1 ? 1 : StartRow); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task EditLayout()
    {
        // Reads the stored profile directly instead of the cache. Its fallback is named
        // differently from the one ProfileAsync creates.
        var p = (await AppServices.Masters.GetTagProfilesAsync()).FirstOrDefault()
                ?? new TagProfile { Name = "A4 5-up", IsDefault = true };
        var dlg = new TagProfileDialog(p) { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() == true)
        {
            await AppServices.Masters.SaveTagProfileAsync(dlg.Profile);
            // Dropping the cache makes the next Print reload the profile just saved.
            profile = null;
        }
    }

    [RelayCommand]
    private async Task ChangeDate()
    {
        var r = ReportDatePrompt.AskRange(false);
        // A cancelled prompt returns null and leaves the dates unchanged; otherwise the rows
        // reload for the new range.
        if (r is { } d) { FromDate = d.From; ToDate = d.To; await Show(); }
    }

    [RelayCommand] private void Close() => main.GoBack();

    /// <summary>
    /// Whole values print without decimals and fractions keep up to three places, e.g. 12 gives
    /// "12", 12.50 gives "12.5", 1.23456 gives "1.235". The invariant culture always uses a dot.
    /// </summary>
    private static string Num(decimal v) =>
        v == decimal.Truncate(v)
            ? v.ToString("0", CultureInfo.InvariantCulture)
            : v.ToString("0.###", CultureInfo.InvariantCulture);
}
