/*
 * Holds the view models behind a register screen: DocTypePick is one voucher type in a
 * multi-select filter, and SaleRowVm is one immutable display row whose columns are all text.
 */
using System.Windows;
using BrineZo.Data;
using BrineZo.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui.ViewModels;

/// <summary>A selectable voucher-type row for the multi-select filter.</summary>
public partial class DocTypePick : ObservableObject
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// The toolkit source generator turns this field into a public IsSelected property that raises
    /// PropertyChanged, which is why the class must stay partial.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}

/// <summary>One row of Sales/Purchase Register.</summary>
public class SaleRowVm
{
    public string RowKind { get; init; } = "Data";
    /// <summary>
    /// Any RowKind other than the default "Data" counts as bold, so every non-data row kind is
    /// shown bold.
    /// </summary>
    public bool IsBold => RowKind != "Data";
    public long DocId { get; init; }
    /// <summary>
    /// A row is drillable only with both a positive DocId and a non-empty DocTypeCode, so a row
    /// with DocId 0 or an empty code is not.
    /// </summary>
    public bool IsDrillable => DocId > 0 && DocTypeCode.Length > 0;
    public string Date { get; init; } = "";
    public string DocNo { get; init; } = "";
    public string Party { get; init; } = "";
    public string Commodity { get; init; } = "";
    /// <summary>
    /// This and the following quantity and money columns hold display text, not numbers.
    /// </summary>
    public string Bags { get; init; } = "";
    public string Extra { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Dami { get; init; } = "";
    public string Labour { get; init; } = "";
    public string Auction { get; init; } = "";
    public string Dalali { get; init; } = "";
    public string Others { get; init; } = "";
    public string Tax { get; init; } = "";
    public string Net { get; init; } = "";
    /// <summary>VoucherType.Code of the source voucher (for drill-down).</summary>
    public string DocTypeCode { get; init; } = "";
}
