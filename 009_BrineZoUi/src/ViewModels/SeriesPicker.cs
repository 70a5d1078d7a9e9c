using System;
using System.Linq;
using System.Threading.Tasks;
using BrineZo.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Document-series dropdown for a document entity screen. Loads the doc-type's
/// series, defaults to the default series (or the first one), and notifies on a
/// user change. Hidden when the master OFF-switch is off or the type has ≤1 series.
/// </summary>
public partial class SeriesPicker : ObservableObject
{
    private readonly string docTypeCode;     // GST doc-type code (SALE_INVOICE / PURCHASE_BILL)
    private bool loading;

    public SeriesPicker(string docTypeCode)
    {
        this.docTypeCode = docTypeCode;
        Items = new System.Collections.ObjectModel.ObservableCollection<DocSequence>();
    }

    /// <summary>Raised on a user (not programmatic) series change.</summary>
    public event Action? Changed;

    public System.Collections.ObjectModel.ObservableCollection<DocSequence> Items { get; }

    [ObservableProperty] private DocSequence? selected;
    [ObservableProperty] private bool isVisible;

    /// <summary>Selected series code, or null when no series is selected.</summary>
    public string? Code => Selected?.SeriesCode;

    public async Task LoadAsync()
    {
        // The flag stays set across both awaits so the default selection made below is not
        // reported as a user change; finally clears it even when loading fails.
        loading = true;
        try
        {
            // Clearing first means a reload replaces the list rather than appending duplicates.
            Items.Clear();
            foreach (var d in await AppServices.Documents.GetSeriesForTypeAsync(docTypeCode)) Items.Add(d);
            // With no series loaded, Selected becomes null and Code returns null.
            Selected = Items.FirstOrDefault(s => s.IsDefault) ?? Items.FirstOrDefault();
            var on = await AppServices.Masters.GetSettingAsync("opt.multi_series") == "1";
            // A single series gives the user nothing to choose, so the picker stays hidden even
            // when the setting is "1".
            IsVisible = on && Items.Count > 1;
        }
        catch { IsVisible = false; }
        finally { loading = false; }
    }

    /// <summary>
    /// Fires only outside LoadAsync, so listeners hear about user picks alone.
    /// </summary>
    partial void OnSelectedChanged(DocSequence? value) { if (!loading) Changed?.Invoke(); }
}
