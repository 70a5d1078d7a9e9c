namespace BrineZo.Domain.Entities;

/// <summary>
/// A numbering book: one series of document numbers within a fiscal year. The printed number is
/// Prefix plus NextNumber, padded to Digits (0 = no padding).
/// </summary>
public class DocSequence
{
    public long Id { get; set; }
    public long FiscalYearId { get; set; }
    public string DocTypeCode { get; set; } = "";
    public string SeriesCode { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public string Prefix { get; set; } = "";
    public int NextNumber { get; set; } = 1;
    public int Digits { get; set; }
}
