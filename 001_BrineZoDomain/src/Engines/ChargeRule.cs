using BrineZo.Domain;
using BrineZo.Domain.Engines;

namespace BrineZo.Domain.Engines
{
    /// <summary>
    /// A method value for one built-in charge key (`fee` / `hrdf` / `labour`).
    /// `mode` says how `On` combines it with the line figures:
    /// • Slab    — Pct% of the value, or per quintal once the rate is past
    ///             a positive Upto.
    /// • AddUp   — a flat-component stack: the components all apply
    ///             together (per unit / per quantity / fixed).
    /// </summary>
    public record ChargeRule(
        bool Enabled,
        ChargeRuleMode Mode,
        decimal Pct,
        decimal Upto,
        decimal PerQtl,
        decimal PerUnit,
        decimal PerQty,
        decimal Fixed)
    {
        /// <summary>
        /// Disabled slab with every figure zero, so On yields null for any line. Kept as one shared
        /// instance for keys whose method is unset or disabled.
        /// </summary>
        public static readonly ChargeRule Off =
            new(false, ChargeRuleMode.Slab, 0m, 0m, 0m, 0m, 0m, 0m);

        /// <summary>
        /// The charge this method makes on the given line figures.
        /// `rate` is the per-quintal rate; `value` the line's value base;
        /// `qty`/`units` the engine quantities. null when disabled, i.e.
        /// "the method returns no charge".
        /// </summary>
        public decimal? On(
            decimal rate,
            decimal value,
            decimal qty,
            decimal units) => !Enabled
            ? null
            : Mode == ChargeRuleMode.Slab
                ? Upto > 0m && rate > Upto
                    ? MoneyMath.Round2(qty * PerQtl)
                    : MoneyMath.Round2(value * Pct / 100m)
                : MoneyMath.Round2(units * PerUnit + qty * PerQty + Fixed);

        /// <summary>
        /// A levy slab row's values as a slab rule.
        /// </summary>
        public static ChargeRule From(LevySlab s) => new(s.Enabled, ChargeRuleMode.Slab, s.Pct, s.Upto, s.PerQtl, 0m, 0m, 0m);

        /// <summary>
        /// A labour rate row's values as flat add-up components: per bag,
        /// per quantity and fixed amounts stack, each zero term adding
        /// nothing.
        /// </summary>
        public static ChargeRule From(LabourRate l) => new(l.Enabled, ChargeRuleMode.AddUp, 0m, 0m, 0m, l.PerBag, l.PerQty, l.Fixed);
    }
}
