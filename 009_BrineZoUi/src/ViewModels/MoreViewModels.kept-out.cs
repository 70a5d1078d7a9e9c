/*
 * Holds one number series for editing. The identifying fields are plain properties, while the
 * editable settings are toolkit-generated observable properties that notify bound views when they
 * change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

/// <summary>One number series.</summary>
public partial class SequenceRow : ObservableObject
{
    public int Id { get; set; }
    public string SeriesCode { get; set; } = "";
    public string DocTypeCode { get; set; } = "";
    public string UsedBy { get; set; } = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private bool isDefault;
    [ObservableProperty] private string prefix = "";
    [ObservableProperty] private int nextNumber, digits;
    /// <summary>Print-on-Save for this row's series.</summary>
    [ObservableProperty] private bool printOnSave;
}
