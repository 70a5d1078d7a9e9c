namespace BrineZo.Import;

/// <summary>A purchase invoice line as printed. NOTHING is derived here: a
/// bag marka "1226 STD 1X15KGS" is a description, not a quantity.
/// Bags / Pack size / Extra kg stay separate from Qty, Rate and Amount.</summary>
public sealed class ParsedInvoiceLine
{
    /// <summary>
    /// Printed text of the line; can be null because it has no initialiser.
    /// </summary>
    public string Description { get; set; }
    public string? Hsn { get; set; }
    public decimal? Bags { get; set; }
    public decimal? Pack { get; set; }
    public decimal? Extra { get; set; }
    public decimal? Qty { get; set; }
    public decimal? Rate { get; set; }
    public decimal? Amount { get; set; }
    public decimal? TaxPercent { get; set; }
}

/// <summary>A non-goods line on an invoice: Gadipatti, Kati, Vetti, Weigh bridge,
/// Hire charges.</summary>
public sealed class ParsedCharge
{
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>A PURCHASE (supplier) invoice.</summary>
public sealed class ParsedInvoice
{
    public string? SupplierName { get; set; }
    public string? Gstin { get; set; }
    public string? InvoiceNo { get; set; }
    public DateOnly? InvoiceDate { get; set; }
    public List<ParsedInvoiceLine> Lines { get; } = new();
    /// <summary>Extra charges lines (Gadipatti, Kati, Vetti, Weigh bridge) with
    /// their amounts.</summary>
    public List<ParsedCharge> Charges { get; } = new();
    /// <summary>
    /// Held apart from Charges; null means no commission figure was read, not zero.
    /// </summary>
    public decimal? Commission { get; set; }
    public decimal? TaxableValue { get; set; }
    public decimal? CgstAmount { get; set; }
    public decimal? SgstAmount { get; set; }
    public decimal? IgstAmount { get; set; }
    /// <summary>
    /// As printed on the invoice; nothing here checks it against the tax and line totals.
    /// </summary>
    public decimal? GrandTotal { get; set; }
    public bool UsedOcr { get; set; }
    public string RawText { get; set; } = "";
}
