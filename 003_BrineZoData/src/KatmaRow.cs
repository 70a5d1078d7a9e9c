/*
 * Immutable record for one Katma line. Every field is nullable, so a row can carry only its credit
 * side, only its debit side, or no day count.
 */
using ClosedXML.Excel;
using BrineZo.Domain;

namespace BrineZo.Data;

public record KatmaRow(
    string? Number,
    decimal? CrAmount, DateOnly? CrDate, decimal? CrIntOn, DateOnly? CrIntDate,
    decimal? DrAmount, DateOnly? DrDate, decimal? DrIntOn, DateOnly? DrIntDate,
    int? Days, decimal? InterestCr, decimal? InterestDr);
