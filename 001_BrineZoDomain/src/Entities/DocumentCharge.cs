namespace BrineZo.Domain.Entities;

/// <summary>One charge row of a document, with the GST charged on it.</summary>
public class DocumentCharge
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public int LineNo { get; set; }
    public long ChargeTypeId { get; set; }
    public ChargeType? ChargeType { get; set; }
    /// <summary>The ledger the charge posts to (the charge type's income or expense ledger).</summary>
    public long AccountId { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    public ChargeCalcBasis CalcBasis { get; set; }
    public decimal CgstRate { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstRate { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstRate { get; set; }
    public decimal IgstAmount { get; set; }
}
