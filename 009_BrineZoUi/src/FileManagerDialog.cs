using System.Windows;
using BrineZo.Data;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui;

/// <summary>One financial year of a company: its start year, folder and period.</summary>
public sealed class FyInfo
{
    public int    StartYear { get; set; }
    public string Folder    { get; set; } = "";
    public string Period    { get; set; } = "";
}

/// <summary>A company's identity and its financial years.</summary>
public sealed class CompanyInfo
{
    public string Id    { get; set; } = "";
    public string Name  { get; set; } = "";
    public string Number { get; set; } = "";

    /// <summary>The financial years; the current one by CurrentFyStartYear.</summary>
    public List<FyInfo> FinancialYears { get; set; } = new();
    /// <summary>
    /// Picks the current entry in FinancialYears by StartYear; no entry is required to match.
    /// </summary>
    public int CurrentFyStartYear { get; set; }

    public DateTime CreatedAt    { get; set; }
    public DateTime? LastOpenedAt { get; set; }
    /// <summary>Integrity check value.</summary>
    public string? Integrity     { get; set; }
}

/// <summary>One company and financial year, with the path of its database.</summary>
public sealed class CompanyEntry
{
    public string Id      { get; set; } = "";
    public string Name    { get; set; } = "";
    public string Number  { get; set; } = "";
    /// <summary>
    /// StartYear names the financial year, so one company appears once per year, each with its own
    /// DbPath.
    /// </summary>
    public int    StartYear { get; set; }
    public string DbPath  { get; set; } = "";
    public string Period  { get; set; } = "";
}
