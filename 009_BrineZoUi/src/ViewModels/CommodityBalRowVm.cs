/*
 * Holds one commodity balance row as ready-formatted text: opening, purchase, sale and balance
 * figures, each split into bags, extra and quantity, plus a summary, keyed by item id.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.ViewModels;

public class CommodityBalRowVm : ObservableObject
{
    public long ItemId { get; init; }

    public string Commodity { get; init; } = "";
    public string OpBags { get; init; } = "";
    public string OpExtra { get; init; } = "";
    public string OpQty { get; init; } = "";
    public string PurBags { get; init; } = "";
    public string PurExtra { get; init; } = "";
    public string PurQty { get; init; } = "";
    public string SaleBags { get; init; } = "";
    public string SaleExtra { get; init; } = "";
    public string SaleQty { get; init; } = "";
    public string BalBags { get; init; } = "";
    public string BalExtra { get; init; } = "";
    public string BalQty { get; init; } = "";
    public string Summary { get; init; } = "";

    public string RowKind { get; init; } = "Data";

    /// <summary>
    /// The comparison is exact and case-sensitive, so any other kind, even "data", is bold.
    /// </summary>
    public bool IsBold => RowKind != "Data";
}
