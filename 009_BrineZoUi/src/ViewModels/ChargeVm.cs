using CommunityToolkit.Mvvm.ComponentModel;
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Base for charge rows. Carries the rate × basis × tax wiring.
///
/// When <see cref="SelectedChargeType"/> is <c>null</c>, the user is
/// typing an amount directly into <see cref="FixedAmount"/>.
///
/// When SelectedChargeType is set, Rate/Basis snap to its defaults
/// (and Updating guards roundtrip with FixedAmount-change triggers).
/// </summary>
public partial class ChargeVm : ObservableObject
{
    /// <summary>Charge basis as the strongly-typed enum. Reads
    /// <see cref="Basis"/> through the ChargeBasis.FromLabel mapper.</summary>
    public ChargeCalcBasis BasisEnum => ChargeBasis.FromLabel(Basis);

    [ObservableProperty] private ChargeType? selectedChargeType;

    /// <summary>True when no charge type is selected.</summary>
    public bool IsEmpty => SelectedChargeType == null;

    [ObservableProperty] private decimal rate;

    [ObservableProperty] private decimal fixedAmount;

    [ObservableProperty] private decimal amount;
    [ObservableProperty] private decimal cgstRate;
    [ObservableProperty] private decimal sgstRate;
    [ObservableProperty] private decimal igstRate;

    [ObservableProperty] private decimal cgstAmount;
    [ObservableProperty] private decimal sgstAmount;
    [ObservableProperty] private decimal igstAmount;

    [ObservableProperty] private decimal chargeTotal;

    /// <summary>
    /// Set only while a handler writes dependent properties.
    /// </summary>
    internal bool Updating;

    [ObservableProperty] private string basis = "% Value";

    partial void OnSelectedChargeTypeChanged(ChargeType? value)
    {
        // A cleared selection keeps the previous Rate and Basis. The Updating check stops a change
        // raised while another handler holds the flag from resetting the row.
        if (value == null || Updating)
            return;

        // The flag stays set while Rate and Basis are written so handlers reacting to them see
        // Updating and do not undo the defaults.
        Updating = true;
        Rate = value.DefaultRate;
        Basis = ChargeBasis.ToLabel(value.CalcBasis);
        Updating = false;
    }

    partial void OnFixedAmountChanged(decimal value)
    {
        // Zero is ignored so clearing the fixed amount leaves the rate as it was; any other value
        // means a typed amount and drops the rate to 0.
        if (Updating || value == 0)
            return;
        Rate = 0;
    }
}
