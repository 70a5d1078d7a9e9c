namespace BrineZo.Domain.Entities;

/// <summary>A unit of measure; quantity = bags x pack quantity, converted by the factor.</summary>
public class Unit
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameNorm { get; set; } = "";
    public ConversionOp ConversionOp { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;
    /// <summary>GST unit quantity code (QTL, KGS, PCS…) for e-invoice and e-way bill exports.</summary>
    public string? UqcCode { get; set; }
}
