/*
 * Holds everything a print template needs for one saved document as ready-to-print strings, flags
 * and row lists, so rendering code only reads properties. Company and party header fields,
 * shipping details and document-kind flags sit on the root object, while the nested LineRow,
 * AmountRow, JournalRow and CalcRow types describe the repeating tables. The only computed member,
 * EffectiveBillTitle, reads the Taxes list, so its result reflects whatever tax rows exist when it
 * is read. Most string fields default to empty text, and every list property starts as an empty
 * list.
 */
namespace BrineZo.Reports;

/// <summary>
/// Vendor-neutral data contract handed to the active <see cref="IDocumentTemplate"/>.
/// Pre-formatted to display (dd/MM/yyyy dates, 2-dp numbers) so templates never parse the
/// dynamic JSON. Built from one saved document JSON + its config by
/// <c>DocumentPrintData.Build</c>. List initializers are required so a template never sees null.
/// </summary>
public partial class DocumentPrintModel
{
    public string CompanyName { get; set; } = "";
    public string CompanyAddress { get; set; } = "";
    public string CompanyCity { get; set; } = "";
    public string CompanyDistrict { get; set; } = "";
    public string CompanyState { get; set; } = "";
    public string CompanyPincode { get; set; } = "";
    public string CompanyPan { get; set; } = "";
    public string CompanyGstin { get; set; } = "";
    public string CompanyPhone { get; set; } = "";
    public string CompanyEmail { get; set; } = "";
    /// <summary>
    /// Raw image bytes rather than paths. Unlike the string fields these are nullable, so a
    /// template has to check for null before drawing a logo or signature.
    /// </summary>
    public byte[]? LogoBytes { get; set; }
    public byte[]? SignatureBytes { get; set; }

    /// <summary>
    /// Sentinel title. Only while BillTitle still holds exactly this text does EffectiveBillTitle
    /// choose a title from the tax rows; any other title is printed as set.
    /// </summary>
    public const string GenericBillTitle = "Bill of Supply / Tax Invoice";

    public string BillTitle { get; set; } = GenericBillTitle;
    /// <summary>
    /// A tax row counts only if its Amount is not null, empty, "0" or "0.00". This is a literal
    /// string match, so it depends on amounts being formatted that way. Example: Taxes with Amounts
    /// "0.00" and "" gives "Bill of Supply", and adding one row with "18.00" gives "Tax Invoice".
    /// With no tax rows at all, Any is false and the result is "Bill of Supply".
    /// </summary>
    public string EffectiveBillTitle =>
        BillTitle == GenericBillTitle
            ? Taxes.Any(t => t.Amount is not (null or "" or "0" or "0.00")) ? "Tax Invoice" : "Bill of Supply"
            : BillTitle;
    public string DocNo { get; set; } = "";
    /// <summary>Tag printed after the invoice number; "" prints nothing (e.g. for an unregistered
    /// bill-of-supply, which their designer templates show plain). Caller decides.</summary>
    public string TypeLabel { get; set; } = "";
    public string CopyLabel { get; set; } = "";
    public string DocDate { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string CashOpening { get; set; } = "";
    public string CashClosing { get; set; } = "";
    /// <summary>
    /// PiNo has no initializer, so it stays null unless the builder assigns it; the same holds for
    /// AgainstRef and Narration below.
    /// </summary>
    public string PiNo { get; set; }
    public string LinkedDocNo { get; set; } = "";
    public string SubType { get; set; } = "";
    public string PartyDetailPlaceOfSupply { get; set; } = "";
    public string AgainstRef { get; set; }

    // Shipping block
    public string VehicleNo { get; set; } = "";
    public string GrNo { get; set; } = "";
    public string GrDate { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string PoNo { get; set; } = "";
    public string EwayBillNo { get; set; } = "";
    public string Irn { get; set; } = "";

    public string PrintDate { get; set; } = "";
    public string PrintTime { get; set; } = "";
    public string PlaceOfSupply { get; set; } = "";
    public string DeliveryAddress { get; set; } = "";
    public string PartyName { get; set; } = "";
    public string PartyAddress { get; set; } = "";
    public string PartyCity { get; set; } = "";
    public string PartyState { get; set; } = "";
    public string PartyStateCode { get; set; } = "";
    public string Narration { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsStockJournal { get; set; }
    public bool IsFormI { get; set; }
    public bool TwoCopiesPerPage { get; set; }
    public bool PrePrinted { get; set; }

    /// <summary>Pre-print alignment offsets in points, applied to the content block. Positive X
    /// moves right, positive Y moves down.</summary>
    public float PrePrintOffsetX { get; set; }
    public float PrePrintOffsetY { get; set; }
    public bool IsFormICredit { get; set; }
    public bool IsReceiptPayment { get; set; }
    public bool IsTwoSidedVoucher { get; set; }
    public bool IsAccountingBill { get; set; }
    public bool IsOpeningStock { get; set; }
    public bool IsMultitaxBill { get; set; }
    public bool IsPurchaseDoc { get; set; }
    public bool IsMemo { get; set; }
    public bool IsTransferChallan { get; set; }
    public bool IsDeliveryChallan { get; set; }
    public bool IsNote { get; set; }
    public bool IsInwardOutward { get; set; }
    public bool IsFormJ { get; set; }
    public bool IsGstSaleBill { get; set; }
    public bool UseGstHeaderFooter { get; set; }
    public bool UseMandiHeaderFooter { get; set; }

    // Column visibility (item×party pairing)
    public bool ShowDescriptionCol { get; set; }
    public bool ShowUnitCol { get; set; }
    public bool ShowPackCol { get; set; }
    public bool ShowRateIncTaxCol { get; set; }
    public bool ShowDiscCol { get; set; }

    /// <summary>
    /// Address block reused for both BillTo and ShipTo, so each party carries its own name, state
    /// code, registration type and GSTIN.
    /// </summary>
    public class PartyBlock
    {
        public string Name { get; set; } = "";
        public string AddressType { get; set; } = "";
        public string MailingName { get; set; } = "";
        public string Address { get; set; } = "";
        public string State { get; set; } = "";
        public string StateCode { get; set; } = "";
        public string Country { get; set; } = "";
        public string Pincode { get; set; } = "";
        public string GstRegType { get; set; } = "";
        public string Gstin { get; set; } = "";
    }

    /// <summary>
    /// BillTo, ShipTo and PartyGstin have no initializer, so they start null. A template reading
    /// them must allow for null.
    /// </summary>
    public PartyBlock BillTo { get; set; }
    public PartyBlock ShipTo { get; set; }
    public string PartyGstin { get; set; }
    public bool PackingList { get; set; }
    public bool ShowAvgRate { get; set; }
    public bool ShowFreightDetail { get; set; }
    public bool ShowCouponDetail { get; set; }
    public bool ShowFormIDetail { get; set; }

    public partial class LineRow
    {
        /// <summary>
        /// One printed row of the item table, holding every column a layout might need as display
        /// text. The parent's ShowDescriptionCol, ShowUnitCol, ShowPackCol, ShowRateIncTaxCol and
        /// ShowDiscCol flags sit alongside the matching fields here.
        /// </summary>
        public bool IsOutput { get; set; }
        public string Item { get; set; } = "";
        public string Description { get; set; } = "";
        public string RateIncTax { get; set; } = "";
        public string DiscPct { get; set; } = "";
        public string Buyer { get; set; } = "";
        public string GatePassNo { get; set; } = "";
        public string Hsn { get; set; } = "";
        public string Bags { get; set; } = "";
        public string Pack { get; set; } = "";
        public string Extra { get; set; } = "";
        public string Qty { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Rate { get; set; } = "";
        public string Gst { get; set; } = "";
        public string Amount { get; set; } = "";
        public string CgstRate { get; set; } = "";
        public string CgstAmt { get; set; } = "";
        public string SgstRate { get; set; } = "";
        public string SgstAmt { get; set; } = "";
        public string IgstRate { get; set; } = "";
        public string IgstAmt { get; set; } = "";
        public string LineTotal { get; set; } = "";
        public string StackNo { get; set; } = "";
        public string BatchNo { get; set; } = "";
        public string ExpiryDate { get; set; } = "";
        public string Remark { get; set; } = "";
        public string LossGain { get; set; } = "";
        public string Moisture { get; set; } = "";
        public string CouponNo { get; set; } = "";
        public string CommissionAgent { get; set; } = "";
        public string FormINo { get; set; } = "";
    }

    /// <summary>
    /// Starts as an empty list, so a document with no item lines gives an empty table instead of a
    /// null. TotalBags, TotalExtra and TotalQty below are separate stored strings, not computed
    /// from these rows.
    /// </summary>
    public List<LineRow> Lines { get; set; } = new();
    public string TotalBags { get; set; } = "";
    public string TotalExtra { get; set; } = "";
    public string TotalQty { get; set; } = "";

    public partial class AmountRow
    {
        /// <summary>
        /// Shared shape for charge and tax rows: a label, a base amount, CGST, SGST and IGST
        /// rate-and-amount pairs, and a row total, all as display text.
        /// </summary>
        public string Label { get; set; } = "";
        public string Amount { get; set; } = "";
        public string CgstRate { get; set; } = "";
        public string CgstAmt { get; set; } = "";
        public string SgstRate { get; set; } = "";
        public string SgstAmt { get; set; } = "";
        public string IgstRate { get; set; } = "";
        public string IgstAmt { get; set; } = "";
        public string Total { get; set; } = "";
    }

    /// <summary>
    /// Charges and Taxes use the same row type, but only Taxes feeds EffectiveBillTitle, so a
    /// charge row never changes the printed title.
    /// </summary>
    public List<AmountRow> Charges { get; set; } = new();
    public List<AmountRow> Taxes { get; set; } = new();

    public class JournalRow
    {
        /// <summary>
        /// One account line, with debit and credit held as separate display strings rather than as
        /// a signed amount.
        /// </summary>
        public string Account { get; set; } = "";
        public string Debit { get; set; } = "";
        public string Credit { get; set; } = "";
        public string Remark { get; set; } = "";
    }

    public List<JournalRow> JournalRows { get; set; } = new();

    public class CalcRow
    {
        /// <summary>
        /// One line of a worked calculation. Particulars, Working and Amount are text columns, and
        /// IsBanner and IsBold are per-row flags the template reads when drawing it.
        /// </summary>
        public string Particulars { get; set; } = "";
        public string Working { get; set; } = "";
        public string Amount { get; set; } = "";
        public bool IsBanner { get; set; }
        public bool IsBold { get; set; }
    }

    public List<CalcRow> CalcDetail { get; set; } = new();

    // Totals row (rendered right under the line tables)
    public string GoodsTotal { get; set; } = "";
    /// <summary>
    /// Each total is stored independently. GrandTotal is not derived here from RoundOff,
    /// InvoiceExact or the other totals, so the builder must keep them consistent.
    /// </summary>
    public string ChargesTotal { get; set; } = "";
    public string Commission { get; set; } = "";
    public string GoodsExpCommTotal { get; set; } = "";
    public string TaxTotal { get; set; } = "";
    public string RoundOff { get; set; } = "";
    public string InvoiceExact { get; set; } = "";
    public string GrandTotal { get; set; } = "";
    public string SubTotal { get; set; } = "";
    public string AvgWithoutExp { get; set; } = "";
    public string AvgWithExp { get; set; } = "";

    // Freight (shown on the totals panel)
    public string FreightTotal { get; set; } = "";
    /// <summary>
    /// FreightNetBalance is stored, not computed from FreightTotal and FreightAdvance.
    /// </summary>
    public string FreightAdvance { get; set; } = "";
    public string FreightNetBalance { get; set; } = "";

    public string AmountInWords { get; set; } = "";
    public string Terms { get; set; } = "";
    /// <summary>
    /// Bank details as ordered label and value pairs, so a template can print them in list order
    /// without knowing which fields are present.
    /// </summary>
    public List<(string Label, string Value)> BankLines { get; set; } = new();
    public string Jurisdiction { get; set; } = "";
}
