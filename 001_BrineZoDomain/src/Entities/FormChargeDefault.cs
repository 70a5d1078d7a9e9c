namespace BrineZo.Domain.Entities;

/// <summary>Per-form (Sale/Purchase/…) default charges, edited in the
/// FORM CHARGES screen. Mirror of FormSetting, but keyed by
/// (DocTypeCode, ChargeTypeId) instead of a single per-form scalar.</summary>
public class FormChargeDefault
{
    public long Id { get; set; }
    public string DocTypeCode { get; set; } = "";
    public long ChargeTypeId { get; set; }
    public ChargeType? ChargeType { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// Null means the UI derives the basis from the charge type, so an explicit value always wins.
    /// </summary>
    public ChargeCalcBasis? CalcBasis { get; set; }   // null = derive in UI (PerTon/PerQty => PerQtyTon/PerBag, else FixedAmt)
    public int SortOrder { get; set; }
}
