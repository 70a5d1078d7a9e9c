using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>What an entry screen hands to DocumentService to save one document: the header,
/// the options, and the goods, charge, journal or voucher lines its kind uses.</summary>
public class DocumentInput
{
    public string DocTypeCode { get; set; } = "";
    public string? SubType { get; set; }
    public DateOnly DocDate { get; set; }
    public long? PartyId { get; set; }
    public long? PartyAccountId { get; set; }
    public long? CashAccountId { get; set; }
    public long? GoodsAccountId { get; set; }
    public decimal CashPaid { get; set; }

    // Print header fields.
    public string? PiNo { get; set; }
    public string? PoNo { get; set; }
    public string? DocTime { get; set; }
    public string? EwayBillNo { get; set; }
    public string? Irn { get; set; }
    public string? AgainstRef { get; set; }
    public string? LinkedDocNo { get; set; }
    public string? VehicleNo { get; set; }
    public string? AgentName { get; set; }
    public bool PackingMaterialTransfer { get; set; }
    public long? PackingMaterialItemId { get; set; }
    public string? GrNo { get; set; }
    public DateOnly? GrDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public string? DeliverAt { get; set; }
    public string? Form38No { get; set; }
    public string? Narration { get; set; }

    // Options.
    public bool ApplyTcs { get; set; }
    public bool ApplyTds { get; set; }
    /// <summary>Document-level GST; null = GST by line.</summary>
    public DocGstRates? DocGst { get; set; }
    /// <summary>Null = the commission rate from the settings.</summary>
    public decimal? CommissionRate { get; set; }
    public bool? CommissionOnExpenses { get; set; }
    public bool SelfStock { get; set; }
    public bool PrintCalcDetail { get; set; }
    public string? SeriesCode { get; set; }
    /// <summary>A number typed over the generated one; used as typed, a repeat is refused.</summary>
    public string? OverrideDocNo { get; set; }
    public PartyDetail? PartyDetail { get; set; }
    /// <summary>The total of a simple voucher entered without lines.</summary>
    public decimal Amount { get; set; }

    public List<DocLineDto> Lines { get; set; } = new();
    public List<DocChargeDto> Charges { get; set; } = new();
    public List<JournalLineDto> JournalLines { get; set; } = new();
    public List<VoucherLineDto> VoucherLines { get; set; } = new();
}

/// <summary>One goods line as entered; the item's slabs and charge rules apply where a line
/// leaves them unset.</summary>
public class DocLineDto
{
    public long ItemId { get; set; }
    public string? Description { get; set; }
    public decimal Bags { get; set; }
    public decimal PackQty { get; set; }
    public decimal ExtraQty { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal LossGain { get; set; }
    public decimal Moisture { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    /// <summary>The line's own HSN (an expense ledger's, on an accounting entry); unset takes the item's.</summary>
    public string? HsnCode { get; set; }
    public long? FarmerPartyId { get; set; }
    public long? BuyerPartyId { get; set; }
    public bool IsOutput { get; set; }
    public LevySlab? MarketFeeSlab { get; set; }
    public LevySlab? HrdfSlab { get; set; }
    public LabourRate? Labour { get; set; }
    public IReadOnlyDictionary<long, ChargeRule>? ChargeRules { get; set; }
    public string? GatePassNo { get; set; }
    public string? Remark { get; set; }
    public long? SourceLineId { get; set; }
    public string? CouponNo { get; set; }
    public string? CommissionAgent { get; set; }
    public string? FormINo { get; set; }
    public string? StackNo { get; set; }
    public string? BatchNo { get; set; }
    public DateOnly? ExpiryDate { get; set; }
}

/// <summary>One bill-level charge as entered.</summary>
public class DocChargeDto
{
    public long ChargeTypeId { get; set; }
    public decimal Rate { get; set; }
    public decimal FixedAmount { get; set; }
    public ChargeCalcBasis CalcBasis { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
}

/// <summary>One line of a journal.</summary>
public class JournalLineDto
{
    public long AccountId { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Remark { get; set; }
    /// <summary>The generator tag of a line a job posts (e.g. "TDS_SALE").</summary>
    public string? Source { get; set; }
}

/// <summary>One line of a receipt, payment or cash-book voucher.</summary>
public class VoucherLineDto
{
    public long AccountId { get; set; }
    public decimal Amount { get; set; }
    public string? Remark { get; set; }
    /// <summary>Cash book: true = cash paid out, false = cash received.</summary>
    public bool IsPayment { get; set; }
    public string? Source { get; set; }
}

/// <summary>One row of a document list.</summary>
public class DocumentListItem
{
    public long Id { get; set; }
    public string DocTypeCode { get; set; } = "";
    public string TypeLabel { get; set; } = "";
    public string DocNo { get; set; } = "";
    public int DocSeqNumber { get; set; }
    public string? SubType { get; set; }
    public DateOnly DocDate { get; set; }
    public string PartyName { get; set; } = "";
    public decimal GrandTotal { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>An earlier purchase of the same party carrying the same bill number.</summary>
public record DuplicateRefDoc(long Id, string DocTypeCode, string DocNo, DateOnly DocDate,
    decimal GrandTotal, decimal TotalBags, string? PiNo);
