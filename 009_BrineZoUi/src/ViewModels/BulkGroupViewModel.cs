/*
 * Two observable row models for a bulk grid: one wraps a buyer lot as display strings and tracks
 * selection, a typed FormINo, status and completion; the other pairs a charge type with an
 * editable basis label and rate. Selection changes call back through Ticked.
 */
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Sync;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

public partial class BulkFormIRow : ObservableObject
{
    /// <summary>
    /// Lot starts null, so it must be set at creation because every display getter reads it.
    /// </summary>
    public FormJBuyerLot Lot { get; init; } = null!;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private string formINo = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool isDone;

    public string BuyerName => Lot.BuyerName;
    public string FormJNos => Lot.FormJNos;
    public string Commodities => Lot.Commodities;
    public string Dheris => Lot.DheriCount.ToString();
    /// <summary>
    /// The "0.##" format drops trailing zeros, so 2.50 shows as 2.5 and 3 as 3.
    /// </summary>
    public string Units => Lot.Units.ToString("0.##");
    public string Qty => Lot.Qty.ToString("N2");
    public string Amount => Lot.Amount.ToString("N2");
    public bool CanPick => !IsDone;

    // Raised whenever the row's selection changes.
    internal Action? Ticked;

    partial void OnIsSelectedChanged(bool value) => Ticked?.Invoke();

    /// <summary>
    /// CanPick is computed from IsDone, so without this notification bound controls would keep
    /// showing the old value.
    /// </summary>
    partial void OnIsDoneChanged(bool value) => OnPropertyChanged(nameof(CanPick));
}

public partial class BulkExpenseRow : ObservableObject
{
    public ChargeType ChargeType { get; init; } = null!;
    /// <summary>
    /// Basis stores the label text rather than the enum, and BasisEnum converts it back on each
    /// read.
    /// </summary>
    [ObservableProperty] private string basis = ChargeBasis.ToLabel(ChargeCalcBasis.Fixed);
    [ObservableProperty] private decimal rate;

    public string Name => ChargeType.Name;
    public ChargeCalcBasis BasisEnum => ChargeBasis.FromLabel(Basis);
}
