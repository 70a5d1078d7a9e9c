/*
 * Holds one display row of a sale register as preformatted strings; its row kind decides bold
 * styling and whether the row opens its document.
 */
using BrineZo.Data;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace BrineZo.Ui.ViewModels;

public class SaleRegRowVm
{
    /// <summary>
    /// Needs both a "Data" row and a positive DocId, so a summary row carrying an id stays closed.
    /// </summary>
    public bool IsDrillable => RowKind == "Data" && DocId > 0;

    /// <summary>
    /// Every kind other than "Data", Month included, is bold.
    /// </summary>
    public bool IsBold => RowKind != "Data";
    public bool IsMonth => RowKind == "Month";

    /// <summary>
    /// Rows built without RowKind count as data rows.
    /// </summary>
    public string RowKind { get; init; } = "Data";
    public long DocId { get; init; }                // 0 = not drillable
    public int MonthYear { get; init; }
    public int MonthNum { get; init; }
    public string DocTypeCode { get; init; } = "";
    public string Date { get; init; } = "";
    public string No { get; init; } = "";
    public string Party { get; init; } = "";
    public string Farmer { get; init; } = "";
    public string Purchaser { get; init; } = "";
    public string Gstin { get; init; } = "";
    public string Commodity { get; init; } = "";
    /// <summary>
    /// Numeric columns are kept as display text.
    /// </summary>
    public string Bags { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Goods { get; init; } = "";
    public string OtherExp { get; init; } = "";
    public string TaxPercent { get; init; } = "";

    public string Tax { get; init; } = "";
    public string Net { get; init; } = "";
}
