namespace BrineZo.Domain.Entities;

/// <summary>
/// The code is what gets stored, and the label is only shown.
/// </summary>
public record StockValuationOption(string Code, string Label);

public static class StockValuationMethods
{
    public const string Average = "AVERAGE";
    public const string LastPurchase = "LAST_PURCHASE";
    public const string Market = "MARKET";

    // Stock Valuation dropdown captions — one place, shared by the view-model and the export XML.
    public static string Label(string code) => code switch
    {
        LastPurchase => "Last Purchase Rate",
        Market => "Current Market Rate",
        _ => "Average Rate",
    };

    /// <summary>
    /// Its order sets the dropdown order; a new method needs a case in Label too.
    /// </summary>
    public static readonly StockValuationOption[] All =
    [
        new(Average, Label(Average)),
        new(LastPurchase, Label(LastPurchase)),
        new(Market, Label(Market)),
    ];
}
