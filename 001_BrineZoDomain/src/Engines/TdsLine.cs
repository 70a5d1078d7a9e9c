namespace BrineZo.Domain.Engines;

/// <summary>One TDS line of a bill: the section (194Q, 194H…), the base taxed, the rate in % and
/// the tax.</summary>
public record TdsLine(string Section, decimal TaxableValue, decimal Rate, decimal Amount);
