/*
 * Extends DocumentPrintModel with the settings and values that print layouts read, plus extra
 * string fields on each line row. Every string defaults to "" and every flag to false, so anything
 * the caller leaves unset prints blank or stays switched off. ScreenType starts as "purchase", and
 * Generate compares it with that exact text, so a model built without setting it gets supplier and
 * seller wording.
 */
namespace BrineZo.Reports;

public sealed partial class DocumentPrintModel
{
    /// <summary>
    /// Generate matches only the exact text "purchase"; any other value gives buyer wording.
    /// </summary>
    public string ScreenType { get; set; } = "purchase";
    public string SaleType { get; set; } = "TAX_INVOICE";

    /// <summary>
    /// In Generate this flag alone chooses between the bill of supply and tax invoice titles;
    /// SaleType is not consulted there.
    /// </summary>
    public bool IsBillOfSupply { get; set; }

    // Data that the Form I/J, memo, challan, packing-list and bill layouts print beyond the fields
    // above; the Ui's PdfExporter fills what the document has, and the rest print blank.
    public string BuyerOrderDate { get; set; } = "";
    public string CalcFromFormLabel { get; set; } = "";
    public string Challan { get; set; } = "";
    public string CourseCode { get; set; } = "";
    public string GateGst { get; set; } = "";
    public string GoodsDescription { get; set; } = "";
    public string Hsn { get; set; } = "";
    public string InString { get; set; } = "";
    public string MandiCode { get; set; } = "";
    public string Note { get; set; } = "";
    public string PanNo { get; set; } = "";
    public string PurchaseDate { get; set; } = "";
    public string Series { get; set; } = "";
    public string TotalBoxes { get; set; } = "";
    public string TotalsTailLeftLabel { get; set; } = "";
    public string TotalsTailLeftValue { get; set; } = "";
    public string TranCode { get; set; } = "";
    public string TransporterName { get; set; } = "";
    public bool HasWeightRow { get; set; }
    public bool IsFormJPaperDrop { get; set; }
    public bool IsTex { get; set; }
    public bool IsUnregistered { get; set; }
    public bool PrintNetTotal { get; set; }
    public bool ShowBagCols { get; set; }
    public bool ShowBatchCol { get; set; }
    public bool ShowDiscountCols { get; set; }
    public bool ShowHsn { get; set; }
    public bool ShowQuantityCol { get; set; }
    public bool UseIgstColumn { get; set; }
    /// <summary>Packing-list boxes; when there are any, lines are grouped by box.</summary>
    public List<string> Boxes { get; set; } = [];

    public sealed partial class LineRow
    {
        /// <summary>
        /// The line values are preformatted strings that Generate prints as given. Sn, ItemCode,
        /// Huid, NetWeight and GrossWeight feed grid columns directly, so any number formatting
        /// must happen before they are set.
        /// </summary>
        public string Sn { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string Huid { get; set; } = "";
        public string HuidTagNo { get; set; } = "";
        public string NetWeight { get; set; } = "";
        public string GrossWeight { get; set; } = "";
        public string MkRate { get; set; } = "";
        public string MkAmt { get; set; } = "";
        public string Net { get; set; } = "";
        public string BillAmt { get; set; } = "";
        // Packing-list grouping: where the line stands in its item or box group.
        public bool IsFirstOfGroup { get; set; }
        public bool IsLastOfGroup { get; set; }
        public bool IsLast { get; set; }
        public bool IsSubtotalRow { get; set; }
        /// <summary>
        /// BoxNo is a plain string like the other fields, so it defaults to "" when a line is not
        /// assigned to a box.
        /// </summary>
        public string BoxNo { get; set; } = "";
        public string StackInner { get; set; } = "";
        public string StackUnit { get; set; } = "";
    }
}
