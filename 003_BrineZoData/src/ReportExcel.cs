/*
 * Turns a ReportResult into an Excel workbook with ClosedXML. Write first builds a combined sheet
 * through WriteSheet. SplitGroups then cuts the rows at "__group" marker rows, and when there are
 * two or more groups each one gets its own sheet, named by UniqueSheetName and written without a
 * totals row. WriteSheet lays out the title, optional subtitle, a spacer row, the header, the body
 * rows and the totals, then adds borders, a filter, frozen rows and width limits. WriteRow stores
 * amount and quantity text as real numbers whenever TryNumber can parse it.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace BrineZo.Data;

/// <summary>
/// Writes a ReportBuilder ReportResult to a premium formatted .xlsx file via
/// ClosedXML — styled header band, striped detail rows, highlighted
/// group/grand total rows, thin borders, frozen header and auto-filter.
/// </summary>
public static class ReportExcel
{
    const string HeaderFill = "#2F5D62";
    const string GroupFill = "#DCE6F1";
    const string TotalFill = "#EFF6FF";
    const string AltFill = "#F8FAFC";

    /// <summary>
    /// Writes the report to a combined Report sheet; when the report has two or
    /// more groups, every group also becomes its own worksheet (named after the
    /// group value).
    /// </summary>
    public static void Write(ReportResult report, string path)
    {
        using XLWorkbook wb = new();
        // Only the combined sheet receives report.Totals; the per-group sheets below pass null, so
        // they end at their last detail row.
        WriteSheet(wb, "Report", report.Title, report.SubTitle, report.Columns, report.Rows, report.Totals);
        foreach ((string grp, List<IReadOnlyDictionary<string, string>> grows) in SplitGroups(report.Rows, report.Columns))
        {
            WriteSheet(wb, UniqueSheetName(wb, grp), report.Title + " - " + grp, report.SubTitle,
                report.Columns, grows, null);
        }
        wb.SaveAs(path);
    }

    static void WriteSheet(XLWorkbook wb, string sheetName, string title, string subTitle,
        IReadOnlyList<ReportColumn> cols, IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        IReadOnlyDictionary<string, string>? totals)
    {
        IXLWorksheet ws = wb.AddWorksheet(sheetName);
        // Clamped to at least 1 so that the title and subtitle merge ranges stay valid even when
        // the report has no columns.
        int colCount = Math.Max(1, cols.Count);
        int r = 1;
        ws.Cell(r, 1).Value = title;
        ws.Range(r, 1, r, colCount).Merge();
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        r++;
        if (!string.IsNullOrEmpty(subTitle))
        {
            ws.Cell(r, 1).Value = subTitle;
            ws.Range(r, 1, r, colCount).Merge();
            ws.Cell(r, 1).Style.Font.Italic = true;
            ws.Cell(r, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");
            r++;
        }
        // Blank spacer row, so the header lands on row 4 when there is a subtitle and on row 3
        // when there is none.
        r++;

        int headerRow = r;
        for (int c = 0; c < cols.Count; c++)
        {
            IXLCell cell = ws.Cell(r, c + 1);
            cell.Value = cols[c].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
            cell.Style.Alignment.Horizontal = (cols[c].IsAmount || cols[c].IsQty)
                ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        r++;

        int firstData = r;
        // Counts only plain detail rows, so group and total rows do not shift the striping. For
        // example, detail, detail, group, detail gives no fill, AltFill, GroupFill, no fill.
        int stripe = 0;
        foreach (IReadOnlyDictionary<string, string> row in rows)
        {
            bool isGroup = row.ContainsKey("__group");
            bool isTotal = row.ContainsKey("__bold");
            // A row that carries both marker keys is styled as a group row, because the group
            // check comes first.
            string? fill = isGroup ? GroupFill
                : isTotal ? TotalFill
                : (stripe % 2 == 1 ? AltFill : null);
            WriteRow(ws, row, r, cols, bold: isGroup || isTotal, fill: fill);
            if (!isGroup && !isTotal)
            {
                stripe++;
            }
            r++;
        }

        if (totals != null && totals.Count > 0)
        {
            WriteRow(ws, totals, r, cols, bold: true, fill: TotalFill);
            r++;
        }
        int lastRow = r - 1;
        if (lastRow >= headerRow)
        {
            IXLRange full = ws.Range(headerRow, 1, lastRow, colCount);
            full.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            full.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            full.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");
            full.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
            // The auto-filter is added only when at least one body or totals row follows the
            // header.
            if (lastRow >= firstData)
            {
                ws.Range(headerRow, 1, lastRow, colCount).SetAutoFilter();
            }
            // Freezes every row from the title down to the header, so they stay visible while
            // scrolling.
            ws.SheetView.FreezeRows(headerRow);
        }
        // Columns are fitted to their contents and then capped at a width of 42, so long text
        // cannot make a column very wide.
        ws.Columns().AdjustToContents();
        foreach (IXLColumn col in ws.ColumnsUsed())
        {
            if (col.Width > 42)
            {
                col.Width = 42;
            }
        }
    }

    // Split report rows on the __group markers into (sheet name, rows) pairs,
    // in order; empty list if there are fewer than two groups.
    static List<(string Name, List<IReadOnlyDictionary<string, string>> Rows)> SplitGroups(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows, IReadOnlyList<ReportColumn> cols)
    {
        List<(string Name, List<IReadOnlyDictionary<string, string>> Rows)> groups = new();
        // Stays null until the first group marker appears, so detail rows before it appear only on
        // the combined sheet.
        List<IReadOnlyDictionary<string, string>>? current = null;
        foreach (IReadOnlyDictionary<string, string> row in rows)
        {
            if (row.ContainsKey("__group"))
            {
                current = new List<IReadOnlyDictionary<string, string>>();
                // groups.Count + 1 makes the fallback label 1-based, so the third group with no
                // usable text is called "Group 3".
                groups.Add((GroupLabel(row, cols, groups.Count + 1), current));
            }
            else
            {
                current?.Add(row);
            }
        }
        // With fewer than two groups the list comes back empty, so Write adds no extra sheets.
        return groups.Count < 2 ? new List<(string, List<IReadOnlyDictionary<string, string>>)>()
            : groups.Select(g => (g.Name, g.Rows)).ToList();
    }

    // Group label: the first non-blank column value of the group row, trimmed;
    // falls back to "Group n".
    static string GroupLabel(IReadOnlyDictionary<string, string> row, IReadOnlyList<ReportColumn> cols, int n)
    {
        foreach (ReportColumn c in cols)
        {
            // Columns are checked in their declared order, and only keys that belong to a column
            // are read.
            if (row.TryGetValue(c.Key, out string? v) && !string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }
        return $"Group {n}";
    }

    // Excel sheet names: max 31 chars, no []:*?/\; dedupe with " 2", " 3", ...
    // suffixes and keep the result within 31.
    static string UniqueSheetName(XLWorkbook wb, string name)
    {
        string b = new string((name ?? "").Where(ch => !"[]:*?/\\".Contains(ch)).ToArray()).Trim();
        if (b.Length == 0)
        {
            b = "Group";
        }
        // Cut to 28 characters so that a suffix from " 2" to " 99" still fits within 31. For
        // example, a 30-character name becomes 28 characters plus " 2", which is 30 in total.
        if (b.Length > 28)
        {
            b = b.Substring(0, 28);
        }
        string candidate = b;
        int dup = 2;
        // The comparison ignores case because Excel treats sheet names that differ only in case as
        // the same name.
        while (wb.Worksheets.Any(w => string.Equals(w.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{b} {dup++}";
        }
        // The final cut matters only when the suffix reaches three digits.
        return candidate.Length > 31 ? candidate.Substring(0, 31) : candidate;
    }

    static bool TryNumber(string s, out double num)
    {
        num = 0;
        // Commas are dropped as thousands separators, so "1,234.50" parses as 1234.5. With
        // NumberStyles.Any, "(1,200.00)" parses as -1200. Blank text returns false, so the cell
        // keeps its text.
        string t = s.Replace(",", "").Trim();
        return t.Length > 0
            && double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out num);
    }

    static void WriteRow(IXLWorksheet ws, IReadOnlyDictionary<string, string> row, int r,
        IReadOnlyList<ReportColumn> cols, bool bold, string? fill)
    {
        for (int c = 0; c < cols.Count; c++)
        {
            ReportColumn col = cols[c];
            // A column key that is missing from the row produces an empty cell.
            string s = row.TryGetValue(col.Key, out string? v) ? v : "";
            IXLCell cell = ws.Cell(r, c + 1);
            if ((col.IsAmount || col.IsQty) && TryNumber(s, out double num))
            {
                cell.Value = num;
                // Amounts always show two decimals, while quantities show up to three and hide
                // trailing zeros.
                cell.Style.NumberFormat.Format = col.IsAmount ? "#,##0.00" : "#,##0.###";
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
            else
            {
                // Text columns, and numeric columns whose text fails to parse, are written as
                // strings and keep their default alignment.
                cell.Value = s;
            }
            if (bold)
            {
                cell.Style.Font.Bold = true;
            }
            if (fill != null)
            {
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(fill);
            }
        }
    }
}
