namespace BrineZo.Domain.Entities;

// Aggregated per document by type+rate. Input tax posts as a debit and
// output tax as a credit on the same ITaxAccount column, mirroring a
// ledger row's Debit/Credit split.
public class DocumentTax
{
    public long Id { get; set; }
    public long DocumentId { get; set; }

    public TaxType TaxType { get; set; }
    public decimal Rate { get; set; }
    public decimal TaxableValue { get; set; }
    public decimal Amount { get; set; }
    public long AccountId { get; set; }   // which ITaxAccount pooled balance
    /// <summary>
    /// The same tax account takes input tax as a debit and output tax as a credit, so its balance
    /// nets the two.
    /// </summary>
    public bool IsInput { get; set; }     // posts as debit when true, credit when false

    // TDS breakup column ("194Q(108.31)") — null for GST/TCS bills.
    public string? Section { get; set; }
}
