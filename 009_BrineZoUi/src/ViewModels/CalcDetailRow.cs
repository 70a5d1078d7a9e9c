/*
 * Holds one row of the calculation detail report as ready-to-show strings plus a Kind tag. The
 * static factories set Kind and format amounts through Money, and IsBanner and IsBold derive
 * styling from Kind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Reports;

namespace BrineZo.Ui.ViewModels;

/// <summary>One row of the calculation detail report (banner, data, sub, or total).</summary>
public class CalcDetailRow
{
    public string Kind { get; init; } = "Data";
    public string Particulars { get; init; } = "";
    public string Working { get; init; } = "";
    public string Amount { get; init; } = "";
    public bool IsBanner => Kind == "Banner";
    /// <summary>
    /// Banner and Total rows are bold; Data and Sub rows are not.
    /// </summary>
    public bool IsBold => Kind is "Banner" or "Total";

    public static CalcDetailRow Banner(string text) =>
        new() { Kind = "Banner", Particulars = text };
    public static CalcDetailRow Total(string text, decimal amount) =>
        new() { Kind = "Total", Particulars = text, Amount = Money(amount) };
    public static CalcDetailRow Row(string particulars, string working, decimal amount) =>
        new() { Particulars = particulars, Working = working, Amount = Money(amount) };
    public static CalcDetailRow Sub(string particulars, string working, decimal amount) =>
        new() { Kind = "Sub", Particulars = "    " + particulars, Working = working, Amount = Money(amount) };
    /// <summary>
    /// "N2" uses the current culture, with group separators and two decimals: 1234.5 gives
    /// "1,234.50" under en-US.
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2");
    /// <summary>
    /// Shows up to three decimals and drops trailing zeros: 2.500 gives "2.5" and 3 gives "3".
    /// </summary>
    public static string Qty(decimal v) => v.ToString("0.###");
    public static string Pct(decimal v) => v.ToString("0.##");
}
