using BrineZo.Data;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

public partial class ChargeConfigRow : ObservableObject
{
    public ChargeType ChargeType { get; init; }
    public string Name => ChargeType.Name;

    [ObservableProperty] private bool enabled;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private string basis = ChargeBasis.ToLabel(ChargeCalcBasis.PercentOfGoods);

    /// <summary>
    /// Any label outside the known set maps to percent of value, matching the fallback of ToLabel.
    /// </summary>
    public ChargeCalcBasis BasisEnum => ChargeBasis.FromLabel(Basis);
    internal bool loading;

    partial void OnBasisChanged(string value)
    {
        // Set while rows are filled from stored data, so loading a saved basis cannot wipe a saved
        // rate.
        if (loading) return;
        // "As per Commodity" has no single rate of its own, so zero the (now
        // unused) column rate rather than leave a stale number hidden in the grid.
        if (BasisEnum == ChargeCalcBasis.CommoditySlab) Rate = 0m;
    }
}

/// <summary>
/// Display labels and enum mapping for a charge row's "Basis of calc.".
/// </summary>
public static class ChargeBasis
{
    public const string PercentOfGoods = "% Value";
    public const string PerQty = "Per Qty";
    /// <summary>
    /// The PerBag basis is shown to users as "Per Unit"; only the label differs from the enum name.
    /// </summary>
    public const string PerBag = "Per Unit";
    public const string Fixed = "Fixed";
    public const string CommoditySlab = "As per Commodity";

    /// <summary>Display order for the per-charge-row Basis ComboBox.</summary>
    public static readonly List<string> Options = new() { PercentOfGoods, PerQty, PerBag, Fixed, CommoditySlab };

    /// <summary>
    /// Unmapped enum values show as "% Value", so ToLabel and FromLabel round-trip for every listed
    /// basis.
    /// </summary>
    public static string ToLabel(ChargeCalcBasis basis) => basis switch
    {
        ChargeCalcBasis.PerQty => PerQty,
        ChargeCalcBasis.PerBag => PerBag,
        ChargeCalcBasis.Fixed => Fixed,
        ChargeCalcBasis.CommoditySlab => CommoditySlab,
        _ => PercentOfGoods
    };

    public static ChargeCalcBasis FromLabel(string label) => label switch
    {
        PerQty => ChargeCalcBasis.PerQty,
        PerBag => ChargeCalcBasis.PerBag,
        Fixed => ChargeCalcBasis.Fixed,
        CommoditySlab => ChargeCalcBasis.CommoditySlab,
        _ => ChargeCalcBasis.PercentOfGoods
    };
}

/// <summary>One number series (Settings → Number Series) — editable name,
/// prefix, counter and digits.</summary>
public partial class SequenceRow : ObservableObject
{
    public long Id { get; init; }
    public string SeriesCode { get; init; } = "";
    public string DocTypeCode { get; init; } = "";
    public string UsedBy { get; init; } = "";

    [ObservableProperty] private string name = "";
    [ObservableProperty] private string prefix = "";

    [ObservableProperty]
    private bool isDefault;

    [ObservableProperty]
    private int nextNumber;

    [ObservableProperty]
    private int digits;

    /// <summary>"Print after saving" setting for this document type.</summary>
    [ObservableProperty]
    private bool printOnSave = true;

    /// <summary>
    /// Digits pads with leading zeros, e.g. prefix "INV", NextNumber 7, Digits 4 gives "INV0007";
    /// with Digits 0 the number is unpadded, and a longer number is never cut.
    /// </summary>
    public string Sample => Prefix + (Digits > 0 ? NextNumber.ToString($"D{Digits}") : NextNumber.ToString());

    /// <summary>
    /// Sample is computed, so each of its three inputs must raise its change for the preview to
    /// refresh.
    /// </summary>
    partial void OnPrefixChanged(string value) => OnPropertyChanged(nameof(Sample));
    partial void OnNextNumberChanged(int value) => OnPropertyChanged(nameof(Sample));
    partial void OnDigitsChanged(int value) => OnPropertyChanged(nameof(Sample));
}

/// <summary>
/// Per-document-type credit days on a Financial Details row.
/// </summary>
public partial class DueDaysRow : ObservableObject
{
    public string DocTypeCode { get; init; } = "";
    public string FormName { get; init; } = "";

    [ObservableProperty] private int dueDays;
}
