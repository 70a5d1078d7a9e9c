namespace BrineZo.Reports;

/// <summary>
/// Text-fit sizing for flex report columns. Fixed-Pt columns keep their widths; flex columns
/// measure their widest value at the base font and, when it does not fit the column's share of
/// the table, get a smaller font size instead.
/// </summary>
public static class ReportColumnFit
{
    /// <summary>Floor so a column can never shrink below a readable size; overflow beats unreadable text.</summary>
    public const double FloorPoints = 5.5;

    /// <summary>Number of longest distinct cell texts measured per column.</summary>
    private const int Sampled = 8;

    public static void Apply(ReportPdfModel m, Func<string, double, bool, double> measure)
    {
        // An empty column list would make weightSum 0, so it returns here before the division.
        if (m.StatutoryForm is not null || m.Columns.Count == 0)
            return; // statutory forms keep their own layout

        double basePt = ReportPdf.CellPoints * m.EffectiveScale;
        // A Flex of zero or less counts as weight 1, both here and in the share below, so every
        // column gets some width.
        double weightSum = m.Columns.Sum(c => c.Flex <= 0 ? 1 : c.Flex);
        if (weightSum <= 0)
            return;
        float tableWidth = ReportPage.TableWidth(m);
        var result = new List<(string Key, string Heading, bool Right, double Flex, double Pt, double Minimum, double Preferred)>(m.Columns.Count);
        foreach (var c in m.Columns)
        {
            if (c.Pt > 0 || m.NoFitKeys.Contains(c.Key))
            {
                result.Add(c); // fixed column, or opted out of fitting
                continue;
            }
            // The share is reduced by the padding on both sides and by MinPt. Example: table 535,
            // weight 1 of 5, MinPt 0 gives 107 - 4 = 103 pt.
            double avail = tableWidth * (c.Flex <= 0 ? 1 : c.Flex) / weightSum - 2 * ReportPage.CellPadding - c.MinPt;
            double minPt = Shrink(measure(c.Heading, basePt, true), avail, basePt);
            double shrunk = Shrink(Widest(m, c.Key, basePt, measure), avail, basePt);
            // Sizes are divided by EffectiveScale because basePt was multiplied by it; 0 means no
            // shrink, so the base size is kept.
            result.Add((c.Key, c.Heading, c.Right, c.Flex, shrunk > 0 ? shrunk / m.EffectiveScale : 0, c.MinPt, minPt > 0 ? minPt / m.EffectiveScale : 0));
        }
        m.Columns = result;
    }

    /// <summary>Widest measured width among the column's longest cell texts (rows and totals).</summary>
    private static double Widest(ReportPdfModel m, string key, double basePoints, Func<string, double, bool, double> measure)
    {
        var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
        void Add(string? text, bool bold)
        {
            if (string.IsNullOrEmpty(text))
                return;
            // A text that is bold anywhere stays bold, so the wider bold rendering is the one
            // measured.
            seen[text] = seen.TryGetValue(text, out var wasBold) ? wasBold || bold : bold;
        }
        foreach (var row in m.Rows)
        {
            // Banner rows span the whole table and are not a cell of this column.
            if (row.ContainsKey("__banner"))
                continue;
            bool cellBold = row.ContainsKey("__bold") || row.ContainsKey("__boldtext")
                || (row.TryGetValue("__boldcols", out var bc) && Array.IndexOf(bc.Split(','), key) >= 0);
            Add(row.GetValueOrDefault(key), cellBold);
        }
        Add(m.Totals.GetValueOrDefault(key), bold: true);

        double width = 0;
        // Only the longest 8 distinct texts are measured; text length stands in for width, so a
        // shorter but wider string can be missed.
        foreach (var (text, bold) in seen.OrderByDescending(kv => kv.Key.Length).Take(Sampled))
            width = Math.Max(width, measure(text, basePoints, bold));
        return width;
    }

    private static double Shrink(double needed, double avail, double basePoints)
    {
        if (needed <= 0 || avail <= 0 || needed <= avail)
            return 0; // measurement failure or fits: no shrink
        // The font is scaled in proportion to the space. Example: base 8.5, needs 120, has 100
        // gives 7.08; a result under 5.5 returns 0 and the text overflows at full size.
        double fitted = basePoints * avail / needed;
        return fitted < FloorPoints ? 0 : fitted;
    }
}
