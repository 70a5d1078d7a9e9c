namespace BrineZo.Domain.Entities;

/// <summary>
/// One charge-type rule bound to an item, captured once at the item master and
/// RE-APPLIED at every transaction post (bill-entry, challan, frt-bill, billing) — the
/// rule's rate/fixed amount is NEVER copied onto a document (HANDOVER.md's charge-
/// propagation rule), only the formula SHAPE is inherited. <see cref="Mode"/> decides
/// which of the Pct/Upto/PerQtl/PerUnit/PerQty/Fixed fields below are read and in what
/// shape — same <see cref="ChargeRuleMode"/> formulas DocumentLineChargeRule uses.
/// </summary>
public class ItemChargeRule
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public Item? Item { get; set; }

    /// <summary>The charge type this rule applies (e.g. Market Fee, Raw Material, Frt).</summary>
    public long ChargeTypeId { get; set; }
    public ChargeType? ChargeType { get; set; }

    /// <summary>Side is copied from the charge type's own catalogue value — never chosen here.</summary>
    public ChargeSide Side { get; set; }

    // The formula SHAPE (see ChargeRuleMode) plus whichever parameters it uses. Engines
    // derive the charge amount from these at post time; nothing below is re-read as a
    // final amount, only re-applied as a rule.
    public ChargeRuleMode Mode { get; set; }
    public decimal Pct { get; set; }                 // PctAmount, AmountPct, SlabPctUpto
    public decimal Upto { get; set; }                // PctAmount, SlabPctUpto, SlabFlat
    public decimal PerQtl { get; set; }              // PerQtl, AmountPct (outside-cap slab), SlabPctUpto (outside-cap slab), SlabFlat (outside-cap fallback)
    /// <summary>
    /// Example in PerQtl mode: 10 qtl at PerQtl 5 gives 50, and PerUnit is then added on top of
    /// that.
    /// </summary>
    public decimal PerUnit { get; set; }             // every mode — per-unit dimension; baked into qty in PerQty, applied after PerQtl in PerQtl mode, added after capped slab / flat fallback in slab modes
    public decimal PerQty { get; set; }              // PerQty only
    public decimal Fixed { get; set; }               // PerQty, Fixed (and any other mode that wants a base amount)

    /// <summary>
    /// Disabled rules stay stored but are skipped at post time.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
