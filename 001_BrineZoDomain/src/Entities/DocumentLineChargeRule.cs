namespace BrineZo.Domain.Entities;

/// <summary>
/// A per-line charge rule SNAPSHOT — one row per (document-line, charge-type) instance,
/// stamped by the transaction UI (or copied forward by the billing engine off the
/// challan/bill being billed). Mirrors ItemChargeRule's own formula fields (same
/// <see cref="ChargeRuleMode"/> shapes), but is a concrete per-document-line instance:
/// <see cref="DocumentLineId"/> is the FK that makes it one of the document's generic
/// charge lines (lived charge). The engines pick the ITEM-TYPE fee's real amount up via
/// GetCharge at post time; this row is the operator-facing preview/default, Form-F
/// convention, with the user free to override it per document.
/// A row with no <see cref="DocumentLineId"/> is not bound to any charge line (reachable
/// only through a reconstructed in-memory document — the real lived charge is unbound).
/// </summary>
public class DocumentLineChargeRule
{
    public long Id { get; set; }
    /// <summary>
    /// Zero is the unbound case the summary describes.
    /// </summary>
    public long DocumentLineId { get; set; }
    public DocumentLine? DocumentLine { get; set; }
    public long ChargeTypeId { get; set; }

    public ChargeRuleMode Mode { get; set; }
    public decimal Pct { get; set; }     // PctAmount, AmountPct, SlabPctUpto
    public decimal Upto { get; set; }    // PctAmount, SlabPctUpto, SlabFlat
    public decimal PerQtl { get; set; }  // PerQtl, AmountPct (outside-cap slab), SlabPctUpto (outside-cap slab), SlabFlat (outside-cap fallback)
    public decimal PerUnit { get; set; } // every mode — per-unit dimension; multiplies the quantity in PerQty, applied after PerQtl in PerQtl mode, added after capped slab / flat fallback in slab modes
    public decimal PerQty { get; set; }  // PerQty only
    public decimal Fixed { get; set; }   // PerQty, Fixed (and any other mode that wants a base amount)
}
