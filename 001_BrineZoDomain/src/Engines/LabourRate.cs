namespace BrineZo.Domain.Engines;

/// <summary>bags × PerBag + qty × PerQty + Fixed.</summary>
public record LabourRate(bool Enabled, decimal PerBag, decimal PerQty, decimal Fixed)
{
    public static readonly LabourRate Off = new(false, 0, 0, 0);

    /// <summary>Null when charge-applicable is off (caller treats as a manual value).</summary>
    public decimal? On(decimal bags, decimal qty)
        => Enabled ? MoneyMath.Round2(bags * PerBag + qty * PerQty + Fixed) : null;
}
