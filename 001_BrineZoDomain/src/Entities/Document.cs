namespace BrineZo.Domain.Entities;

/// <summary>
/// A bill or voucher header: its totals, ledger rows, tax rows and stock moves all hang off this
/// one row, and the child lists start empty rather than null.
/// </summary>
public class Document
{
    public long Id { get; set; }
    public string DocTypeCode { get; set; } = "";
    public string SeriesCode { get; set; } = "";
    public string? SubType { get; set; }       // null = decided by the series' SubtypeConfig
    public string DocNo { get; set; } = "";
    public long FiscalYearId { get; set; }
    public FiscalYear? FiscalYear { get; set; }
    /// <summary>
    /// Sequence within the series and fiscal year; DocNo is the printed form of it.
    /// </summary>
    public int DocSeqNumber { get; set; }
    public DateOnly DocDate { get; set; }

    public long? PartyId { get; set; }
    public Party? Party { get; set; }          // seller (purchase bill) / merchant (sale bill)
    /// <summary>
    /// Ledger side depends on the form: the party is credited on a purchase bill, the buyer debited
    /// on a sale bill.
    /// </summary>
    public long? PartyAccountId { get; set; }  // ledger affected: the party (credit) / BUYER (debit)
    public long? CashAccountId { get; set; }   // the FIRM's own designated Cash account (Form F / cash sale)
    /// <summary>
    /// Part or all of GrandTotal taken in cash; zero means fully on credit.
    /// </summary>
    public decimal CashPaid { get; set; }      // cash received at counter — partial or full (cash sale)
    public long? GoodsAccountId { get; set; }  // real Purchase / Sales account (debit or credit by line sign)
    /// <summary>
    /// Compared with the firm's own state to choose IGST or CGST plus SGST, taking precedence over
    /// the party's state.
    /// </summary>
    public string PlaceOfSupplyState { get; set; } = "";   // overrides party state for IGST-vs-CGST+SGST
    public SupplyType SupplyType { get; set; }
    public DateOnly? DueDate { get; set; }

    // Print/interstate header details
    public string? PiNo { get; set; }
    public string? PoNo { get; set; }
    public string? DocTime { get; set; }
    public string? EwayBillNo { get; set; }
    public string? Irn { get; set; }
    public string? AgainstRef { get; set; }
    /// <summary>
    /// Matched by DocNo text, not by Id, so renumbering the target breaks the link.
    /// </summary>
    public string? LinkedDocNo { get; set; }   // the related document, by its DocNo reference
    public string? VehicleNo { get; set; }
    public string? AgentName { get; set; }
    public bool PackingMaterialTransfer { get; set; }   // packing mterl transfer (no goods ledger)
    public long? PackingMaterialItemId { get; set; }    // FK on packing-mterl docs — the packing item they move
    public string? GrNo { get; set; }
    public DateOnly? GrDate { get; set; }
    public string? DeliverAt { get; set; }
    public string? Form38No { get; set; }   // Form I (govt-requisition, RC order-based) / Bill Return (returned FORM 38)

    public string? Narration { get; set; }     // shows on print, not on ledger
    public decimal GoodsTotal { get; set; }
    public decimal ChargesTotal { get; set; }
    // Commission picked from an AGENT party (not a manually typed name): the agent and
    // his commission rate are captured here; the rate is derived from the agent party's
    // own type + alternative contact number. CommissionOnExpenses captures the user's
    // "Com. on Exps." choice for this commission document.
    public decimal CommissionRate { get; set; }      // %, BrineZo agent rate
    public decimal CommissionAmount { get; set; }    // this doc's commission @ rate on goods value
    /// <summary>
    /// Nullable on purpose: null means fall back to the stored default, while false is a deliberate
    /// "no" that must not be overwritten by it.
    /// </summary>
    public bool? CommissionOnExpenses { get; set; }  // null = never asked (use default) ; true/false = explicit choice on this doc
    public decimal TaxTotal { get; set; }
    public decimal TcsAmount { get; set; }
    /// <summary>
    /// Stored positive; the posting side decides the sign.
    /// </summary>
    public decimal TdsAmount { get; set; }              // TDS collected/deducted (stored positive)
    public decimal RoundOff { get; set; }
    /// <summary>
    /// Expected to equal goods plus charges plus tax, with TCS and round-off applied; keep these
    /// totals in step when a line changes.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public decimal TotalQty { get; set; }
    public decimal TotalBags { get; set; }
    public bool PrintCalcDetail { get; set; }
    public DocumentStatus Status { get; set; }
    public string? CancelReason { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public List<DocumentLine> Lines { get; set; } = new();
    public List<DocumentCharge> Charges { get; set; } = new();
    public List<DocumentTax> Taxes { get; set; } = new();
    public List<JournalLine> JournalLines { get; set; } = new();
    public List<LedgerEntry> LedgerEntries { get; set; } = new();
    /// <summary>Bags count per stock pile on this document. Hook kept ready — no UI yet.</summary>
    public List<StockMove> StockMoves { get; set; } = new();

    public bool MobileUnreviewed { get; set; } // true = received from DrabedexPay, needs review

    /// <summary>Per-bill override of the seller's address/phone/GSTIN/GR-lorry. Print-only (no ledger).</summary>
    public PartyDetail? PartyDetail { get; set; }
}
