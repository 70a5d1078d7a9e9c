namespace BrineZo.Ui.ViewModels;

/// <summary>
/// A view-ready row for the date-wise Stock-Detail register: a Date /
/// Party | Number leftmost header band over PURCHASE / SALE / BALANCE, each
/// with Bags / Extra / Qty (can be negative — the shortage alarm).
/// </summary>
public class StockDetailRowVm
{
    /// <summary>Virtual marker, never a DB row: Opening / FY Closing, bolded.</summary>
    public string RowKind { get; init; } = "Data";
    /// <summary>
    /// Any kind other than "Data" is a marker row, so Opening and FY Closing both render bold.
    /// </summary>
    public bool IsBold => RowKind != "Data";
    /// <summary>The real transaction row — a marker row has no DocId.</summary>
    public long DocId { get; init; }
    /// <summary>
    /// Drill-down needs a real document: marker rows have no DocId and a blank type code, so they
    /// never qualify.
    /// </summary>
    public bool IsDrillable => RowKind == "Data" && DocId > 0 && DocTypeCode.Length > 0;

    public string Date { get; init; } = "";
    public string Party { get; init; } = "";
    public string Number { get; init; } = "";

    /// <summary>
    /// Cells are preformatted text; a blank string leaves the cell empty.
    /// </summary>
    public string PurBags { get; init; } = "";
    public string PurExtra { get; init; } = "";
    public string PurQty { get; init; } = "";

    public string SaleBags { get; init; } = "";
    public string SaleExtra { get; init; } = "";
    public string SaleQty { get; init; } = "";

    public string BalBags { get; init; } = "";
    public string BalExtra { get; init; } = "";
    public string BalQty { get; init; } = "";

    /// <summary>Source GST doc-type code (PURCHASE_BILL etc.). Blank for markers.</summary>
    public string DocTypeCode { get; init; } = "";
}
