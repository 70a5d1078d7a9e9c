/*
 * Holds one display row of text values (a number, paired Cr and Dr amount, date and interest
 * columns, days) plus an IsHeader flag; values are set only at construction through init.
 */
namespace BrineZo.Ui.ViewModels;

/// <summary>View-model row for Katma.</summary>
public class KatmaRowVm
{
    public bool IsHeader { get; init; }
    /// <summary>
    /// Each text column defaults to an empty string, so a column left out of the initializer reads
    /// as "" rather than null.
    /// </summary>
    public string Number { get; init; } = "";
    public string CrAmount { get; init; } = "";
    public string CrDate { get; init; } = "";
    public string CrIntOn { get; init; } = "";
    public string CrIntDate { get; init; } = "";
    public string DrAmount { get; init; } = "";
    public string DrDate { get; init; } = "";
    public string DrIntOn { get; init; } = "";
    public string DrIntDate { get; init; } = "";
    public string Days { get; init; } = "";
    public string InterestCr { get; init; } = "";
    public string InterestDr { get; init; } = "";
}
