namespace BrineZo.Domain.Engines;

/// <summary>
/// Milling arithmetic. Qty is apportioned through <b>percentage fields</b> of a slot's source
/// total: a row's quantity becomes its percentage, and a percentage scales back to a quantity.
/// </summary>
public static class MillingShare
{
    /// <summary>A row's 6-dp percentage of its slot's source total. 0 when the source has no qty.</summary>
    public static decimal Percent(decimal qty, decimal totalSource) =>
        totalSource == 0 ? 0m : Math.Round(qty / totalSource * 100m, 6, MidpointRounding.AwayFromZero);

    /// <summary>Scales a percentage to a slot's source total, rounded at 3 dp.</summary>
    public static decimal Scale(decimal totalSource, decimal percent) =>
        MoneyMath.Round3(totalSource * percent / 100m);
}
