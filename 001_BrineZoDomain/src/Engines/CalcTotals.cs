/*
 * Holds the results of one calculation as a single immutable value: per-line, per-charge and tax
 * summary lists alongside decimal totals.
 */
namespace BrineZo.Domain.Engines;

/// <summary>
/// Record equality compares the list members by reference, so two results with equal contents but
/// separate list instances are not equal.
/// </summary>
public record CalcTotals(
    IReadOnlyList<CalcLineResult> Lines,
    IReadOnlyList<CalcChargeResult> Charges,
    IReadOnlyList<TaxSummaryRow> Taxes,
    decimal GoodsTotal,
    decimal ChargesTotal,
    decimal CommissionAmount,
    decimal TaxTotal,
    decimal TcsAmount,
    decimal TdsAmount,
    decimal RoundOff,
    decimal GrandTotal,
    decimal TotalQty,
    decimal TotalBags,
    IReadOnlyList<TdsLine> TdsLines
);
