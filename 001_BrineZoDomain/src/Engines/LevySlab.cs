namespace BrineZo.Domain.Engines;

/// <summary>
/// A percentage of the line value while the rate is at or below the slab limit;
/// above the limit it switches to an amount per quintal of qty. Upto = 0 means no
/// slab — the percentage always applies.
/// </summary>
public record LevySlab(bool Enabled, decimal Pct, decimal Upto, decimal PerQtl)
{
    public static readonly LevySlab Off = new(false, 0, 0, 0);

    /// <summary>Null when charge-applicable is off (caller treats as a manual value).</summary>
    public decimal? On(decimal rate, decimal value, decimal qty)
        => Enabled ? (Upto > 0 && rate > Upto ? MoneyMath.Round2(qty * PerQtl) : MoneyMath.Round2(value * Pct / 100m)) : null;
}
