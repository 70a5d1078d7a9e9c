namespace BrineZo.Domain.Entities;

/// <summary>
/// One goods row of a bill. Rates and HSN are copied here at save time so later edits to the item
/// never change a posted bill.
/// </summary>
public class DocumentLine
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public Document? Document { get; set; }
    public int LineNo { get; set; }

    public long ItemId { get; set; }
    public Item? Item { get; set; }
    public decimal Bags { get; set; }
    public decimal PackQty { get; set; }
    public decimal ExtraQty { get; set; }
    /// <summary>
    /// Quantity actually billed; Amount is normally Qty times Rate, less discount.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }   // free text, not the catalogue Item.Name
    public decimal DiscountPct { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LossGain { get; set; }
    public decimal Moisture { get; set; }      // sale bill: moisture %
    public string? Remark { get; set; }        // sale bill: free text per line

    // GST snapshot — inclusive serialization design; if someone later
    // adds purely-additive buyer lookups that justify the restructure,
    // pull HSN/rate out to those lookups instead of snapshotting here.
    public string? HsnCode { get; set; }
    public decimal CgstRate { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstRate { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstRate { get; set; }
    public decimal IgstAmount { get; set; }

    // Invoice-level addressing/identity capture, snapshotted from the firm's
    // own invoice reference. All print-only — none of this may ever affect
    // GST, ledgers, stock or the engines, and no invoice-level "total" is
    // ever derived from these.
    public long? FarmerPartyId { get; set; }
    public Party? FarmerParty { get; set; }
    public long? BuyerPartyId { get; set; }
    public Party? BuyerParty { get; set; }
    /// <summary>
    /// Print-only like the fields around it; it must not steer tax or ledger posting.
    /// </summary>
    public bool IsOutput { get; set; }
    public string? GatePassNo { get; set; }
    /// <summary>
    /// Links back to the challan line, so one challan line can be traced to the outward line that
    /// billed it.
    /// </summary>
    public long? SourceLineId { get; set; }  // sale CHALLAN line this outward line came from
    public string? CouponNo { get; set; }

    /// <summary>Commission agent name for this line (print/aggregation reference only — no ledger).</summary>
    public string? CommissionAgent { get; set; }

    /// <summary>Form "I" number linked to this line (print/audit only — no ledger).</summary>
    public string? FormINo { get; set; }

    // Batch tracking (stock info / assessment): the identifier carried on this line's
    // StockMove, and its nullable expiry, for sale lines off batch-tracked items.
    public string? StackNo { get; set; }   // goods stack number (goods on the move) — raised by ISSUE
    public string? BatchNo { get; set; }
    public DateOnly? ExpiryDate { get; set; }

    // Per-item market-fee/HRDF/labour rule snapshot: mirrors ItemChargeRule in shape
    // (see DocumentLineChargeRule) but concrete-column, not a list, since an item has
    // exactly one statutory-fee row each.
    public bool MarketFeeSlabOn { get; set; }
    public decimal MarketFeeSlabPct { get; set; }
    /// <summary>
    /// Cap in amount; beyond it the per-quintal figure applies instead of the percentage.
    /// </summary>
    public decimal MarketFeeSlabUpto { get; set; }
    public decimal MarketFeeSlabPerQtl { get; set; }

    public bool HrdfSlabOn { get; set; }
    public decimal HrdfSlabPct { get; set; }
    public decimal HrdfSlabUpto { get; set; }
    public decimal HrdfSlabPerQtl { get; set; }

    public bool LabourOn { get; set; }
    public decimal LabourPerBag { get; set; }
    public decimal LabourPerQty { get; set; }
    public decimal LabourFixed { get; set; }

    public List<DocumentLineChargeRule> ChargeRules { get; set; } = new();
}
