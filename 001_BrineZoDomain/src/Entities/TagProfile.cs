/*
 * Holds one saved layout for a sheet of tags, in millimetres and points. The defaults describe an
 * A4 page of 210 by 297 mm holding five 39 mm wide tags per row.
 */
namespace BrineZo.Domain.Entities;

/// <summary>Page and tag layout for printing a sheet of tags, in millimetres.</summary>
public class TagProfile
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public decimal PageWidthMm { get; set; } = 210m;
    public decimal PageHeightMm { get; set; } = 297m;
    public decimal MarginLeftMm { get; set; } = 6m;
    public decimal MarginTopMm { get; set; } = 10m;
    /// <summary>
    /// With the defaults, five columns and four 1 mm gaps after the 6 mm left margin span 6 + 195 +
    /// 4 = 205 mm of the 210 mm page.
    /// </summary>
    public int Columns { get; set; } = 5;
    public decimal TagWidthMm { get; set; } = 39m;
    public decimal TagHeightMm { get; set; } = 25m;
    public decimal ColGapMm { get; set; } = 1m;
    public decimal RowGapMm { get; set; } = 2m;
    public decimal OffsetXMm { get; set; }
    public decimal OffsetYMm { get; set; }
    public string FontName { get; set; } = "Segoe UI";
    public decimal FontSize { get; set; } = 8m;
    public decimal DateFontSize { get; set; } = 6.5m;
    public decimal NameFontSize { get; set; } = 7m;
    public decimal PadXMm { get; set; } = 2m;
    public decimal PadYMm { get; set; } = 1.5m;
    public decimal LineGapMm { get; set; } = 3.8m;
}
