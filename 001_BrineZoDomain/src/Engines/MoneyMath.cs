namespace BrineZo.Domain.Engines;

/// <summary>Commercial rounding: a midpoint goes away from zero (2.345 gives 2.35, -2.345 gives
/// -2.35), not to the even neighbour.</summary>
public static class MoneyMath
{
    /// <summary>Money, to paise.</summary>
    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Quantities, to three places.</summary>
    public static decimal Round3(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
}
