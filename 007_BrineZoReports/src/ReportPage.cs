using QuestPDF.Helpers;

namespace BrineZo.Reports;

public static class ReportPage
{
    /// <summary>
    /// TableWidth subtracts these, so changing them changes how much room every fitted column gets.
    /// </summary>
    public const float Margin = 24f;     // right + bottom margin in points
    public const float MarginLeft = 36f; // left margin in points
    public const float CellPadding = 2f; // horizontal cell padding either side of every value

    /// <summary>Landscape when asked, or auto for wide registers (more columns than a narrow page holds).</summary>
    public static bool IsLandscape(ReportPdfModel m) => m.Landscape ?? m.Columns.Count > 6;

    /// <summary>
    /// In landscape the A4 height becomes the usable width. Example: portrait 595.4 - 36 - 24 is
    /// about 535 pt.
    /// </summary>
    public static float TableWidth(ReportPdfModel m) =>
        (IsLandscape(m) ? PageSizes.A4.Height : PageSizes.A4.Width) - MarginLeft - Margin;
}
