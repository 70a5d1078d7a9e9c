using BrineZo.Domain;

using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>One line of a Balance Sheet.</summary>
public record BsLine(string Label, string Amount, int Level, string Kind, long? AccountId = null, string? GroupName = null);

/// <summary>A Balance Sheet: liabilities lines with their total and assets lines with their total.</summary>
public record BalanceSheetResult(IReadOnlyList<BsLine> Liabilities, string LiabTotal, IReadOnlyList<BsLine> Assets, string AssetTotal);

/// <summary>One labelled point on a trend series.</summary>
public record MonthPoint(string Label, decimal Value);
