namespace BrineZo.Reports;

/// <summary>
/// This model holds only display strings. The PDF builder does no arithmetic on it, so totals,
/// round-off and words must already agree when it is filled.
/// </summary>
public sealed class DocumentPrintModel
{
    /// <summary>
    /// The builder compares ScreenType exactly with "purchase", so other casing gives the sale
    /// layout.
    /// </summary>
    public string ScreenType { get; set; } = "purchase";
    /// <summary>
    /// The builder never reads SaleType. Bill-of-supply wording comes from IsBillOfSupply.
    /// </summary>
    public string SaleType { get; set; } = "TAX_INVOICE";
    /// <summary>
    /// The builder labels only "RETURN", "SHORTAGE", "GAIN" and "GENERAL". The default "CHALLAN"
    /// prints no label.
    /// </summary>
    public string SubType { get; set; } = "CHALLAN";

    public string CompanyName { get; set; } = "";
    public string CompanyGstin { get; set; } = "";
    public string CompanyCity { get; set; } = "";
    public string CompanyAddress { get; set; } = "";
    public string CompanyPhone { get; set; } = "";

    public string PartyName { get; set; } = "";
    public string PartyAddress { get; set; } = "";
    public string PartyCity { get; set; } = "";
    public string PartyState { get; set; } = "";
    public string PartyGstin { get; set; } = "";

    public string DocNo { get; set; } = "";
    public string DocDate { get; set; } = "";
    public string LinkedDocNo { get; set; } = "";
    public bool IsCancelled { get; set; }

    /// <summary>
    /// Lines and the amount lists start out empty rather than null, because the builder iterates
    /// them and reads Charges.Count without a null check.
    /// </summary>
    public List<LineRow> Lines { get; set; } = [];
    public string GoodsTotal { get; set; } = "";
    public string GoodsExpCommTotal { get; set; } = "";
    public List<AmountRow> Taxes { get; set; } = [];
    public List<AmountRow> Charges { get; set; } = [];
    /// <summary>
    /// A blank RoundOff, whitespace included, hides the Round Off row.
    /// </summary>
    public string RoundOff { get; set; } = "";
    public string GrandTotal { get; set; } = "";
    public string AmountInWords { get; set; } = "";
    /// <summary>
    /// CopyLabel is upper-cased into the header, so an empty value still prints "()".
    /// </summary>
    public string CopyLabel { get; set; } = "";
    public bool IsBillOfSupply { get; set; }

    public sealed class LineRow
    {
        public string Sn { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string Huid { get; set; } = "";
        /// <summary>
        /// HuidTagNo is not among the printed grid columns.
        /// </summary>
        public string HuidTagNo { get; set; } = "";
        public string Description { get; set; } = "";
        public string Hsn { get; set; } = "";
        public string NetWeight { get; set; } = "";
        public string Rate { get; set; } = "";
        public string GrossWeight { get; set; } = "";
        public string Amount { get; set; } = "";
    }

    public sealed class AmountRow
    {
        public string Label { get; set; } = "";
        public string Amount { get; set; } = "";
    }
}
