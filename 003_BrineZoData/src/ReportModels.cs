namespace BrineZo.Data;

/// <summary>
/// Width, CellFontSize, PadLeft, PrintHidden and NoFit are not read by ReportExcel; the Excel
/// column width comes from auto-fit instead.
/// </summary>
public record ReportColumn(string Key, string Header, bool IsAmount = false, bool IsQty = false,
    double Width = 1.0, double CellFontSize = 0, double PadLeft = 0, bool PrintHidden = false, bool NoFit = false);

public class ReportResult
{
    public string Title { get; init; } = "";
    public string SubTitle { get; set; } = "";
    /// <summary>
    /// The title and header alignment, Landscape, StatutoryForm, header text, footer and receipt
    /// lines are not used by the Excel export.
    /// </summary>
    public bool TitleAlignLeft { get; init; }
    public bool TitleAlignCenter { get; init; }
    public bool? Landscape { get; init; }
    public string? StatutoryForm { get; init; }
    public List<ReportColumn> Columns { get; set; } = new();
    /// <summary>
    /// Rows may carry the keys "__group" and "__bold", which ReportExcel reads as group and total
    /// markers.
    /// </summary>
    public List<Dictionary<string, string>> Rows { get; set; } = new();
    public Dictionary<string, string> Totals { get; init; } = new();
    public string HeaderRight { get; init; } = "";
    public string HeaderCenter { get; init; } = "";
    public List<(string Label, string Value)> FooterLines { get; init; } = new();
    public List<string> ReceiptDetailLines { get; } = new();

    /// <summary>Row key carrying a row's sign in a GSTR summary (1, -1, or 0 for count-only rows).</summary>
    public const string Sign = "__sign";
    /// <summary>Row key naming the GSTR section a summary row drills into.</summary>
    public const string TaxTag = "__gstrsection";
}

public record DueBalanceLine(string Name, decimal Amount);

/// <summary>
/// A levy (market fee / HRDF) payment found in the books: the paying voucher's date and number,
/// the levy account debited and the amount; DocId is the voucher's document.
/// </summary>
public record MarketFeePayment(DateOnly Date, string Number, string Account, decimal Amount, string Remark = "", long DocId = 0);
