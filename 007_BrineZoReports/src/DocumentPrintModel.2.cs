namespace BrineZo.Reports;

/// <summary>
/// This model holds only display strings. The PDF builder does no arithmetic on it, so totals,
/// round-off and words must already agree when it is filled.
/// </summary>
public sealed partial class DocumentPrintModel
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

    public bool IsBillOfSupply { get; set; }

    public sealed partial class LineRow
    {
        public string Sn { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string Huid { get; set; } = "";
        /// <summary>
        /// HuidTagNo is not among the printed grid columns.
        /// </summary>
        public string HuidTagNo { get; set; } = "";
        public string NetWeight { get; set; } = "";
        public string GrossWeight { get; set; } = "";
    }
}
