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

    /// <summary>
    /// Adds a Group / Account line of a trial balance (columns name, debit, credit), indented by
    /// level; an account line carries its id for the drill-down.
    /// </summary>
    public void Add(string name, decimal debit, decimal credit, int level, long? accountId = null)
    {
        var row = new Dictionary<string, string>
        {
            ["name"] = new string(' ', level * 4) + name,
            ["debit"] = debit == 0 ? "" : debit.ToString("N2"),
            ["credit"] = credit == 0 ? "" : credit.ToString("N2"),
        };
        if (accountId is long id) row["__accountid"] = id.ToString();
        else row["__bold"] = "1";
        Rows.Add(row);
    }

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
