// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// table. Cells sit on the column grid in the order they are added (or where they are placed),
// with column and row spans; each cell is drawn the full height of its rows; rows break across
// pages and the header repeats at the top of each page.
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>
    /// Layout does both the measuring and the drawing, told apart by whether a canvas is given, and
    /// its first call fixes the position of every unplaced cell for good. Rows bound together by
    /// row spans are measured and drawn as one group, so such a group is never cut across pages;
    /// only a lone row that overflows a page holding no row yet is cut to the room left. Header
    /// cells are reset and laid out again on every call. _currentRow moves only when drawing, so
    /// the next page resumes after the last drawn row, and measuring never moves it.
    /// </summary>
    internal sealed class TableCell : Container, ITableCellContainer
    {
        internal int Row, Column; // 1-based; 0 while not placed
        internal int RowSpan = 1, ColumnSpan = 1;
    }

    internal sealed class Table : Element
    {
        internal readonly List<(bool Constant, float Size)> Columns = [];
        internal readonly List<TableCell> HeaderCells = [];
        internal readonly List<TableCell> Cells = [];
        private int _currentRow = 1;
        private bool _placed;

        internal override IEnumerable<Element> Children => HeaderCells.Concat(Cells);

        internal override void Reset() { base.Reset(); _currentRow = 1; }

        protected override Plan MeasureCore(Space s) => Layout(s, null);
        protected override void DrawCore(Canvas canvas, Space s) => Layout(s, canvas);

        /// <summary>Puts each cell not yet placed in the next free position, row by row.</summary>
        private void Place(List<TableCell> cells)
        {
            int columns = Math.Max(1, Columns.Count);
            var taken = new HashSet<(int, int)>();
            foreach (var c in cells.Where(c => c.Row > 0 && c.Column > 0)) Take(c);
            int row = 1, col = 1;
            foreach (var c in cells.Where(c => c.Row == 0 || c.Column == 0))
            {
                c.ColumnSpan = Math.Clamp(c.ColumnSpan, 1, columns);
                while (col + c.ColumnSpan - 1 > columns || !Free(c, row, col))
                    if (++col > columns) { col = 1; row++; }
                (c.Row, c.Column) = (row, col);
                Take(c);
            }

            bool Free(TableCell c, int r, int k)
            {
                for (int i = 0; i < c.RowSpan; i++)
                    for (int j = 0; j < c.ColumnSpan; j++)
                        if (taken.Contains((r + i, k + j))) return false;
                return true;
            }

            void Take(TableCell c)
            {
                for (int i = 0; i < c.RowSpan; i++)
                    for (int j = 0; j < c.ColumnSpan; j++)
                        taken.Add((c.Row + i, c.Column + j));
            }
        }

        private float[] ColumnWidths(float width)
        {
            float constant = Columns.Where(c => c.Constant).Sum(c => c.Size);
            float weights = Columns.Where(c => !c.Constant).Sum(c => c.Size);
            float rest = Math.Max(0, width - constant);
            return Columns.Select(c => c.Constant ? c.Size : weights > 0 ? rest * c.Size / weights : 0).ToArray();
        }

        private static float Span(float[] widths, int from, int count) => widths.Skip(from - 1).Take(count).Sum();

        /// <summary>The last row bound to <paramref name="row"/> by a row span.</summary>
        private static int GroupEnd(List<TableCell> cells, int row)
        {
            int end = row;
            for (bool grown = true; grown;)
            {
                grown = false;
                foreach (var c in cells)
                    if (c.Row >= row && c.Row <= end && c.Row + c.RowSpan - 1 > end) { end = c.Row + c.RowSpan - 1; grown = true; }
            }
            return end;
        }

        /// <summary>Heights of rows first..last: each row as tall as its tallest cell, spanned cells adding to their last row.</summary>
        private static float[] RowHeights(List<TableCell> cells, float[] widths, int first, int last)
        {
            var heights = new float[last - first + 1];
            var inGroup = cells.Where(c => c.Row >= first && c.Row <= last).OrderBy(c => c.RowSpan).ToList();
            foreach (var c in inGroup)
            {
                var p = c.Measure(new Space(Span(widths, c.Column, c.ColumnSpan), float.PositiveInfinity));
                int top = c.Row - first, bottom = Math.Min(top + c.RowSpan - 1, heights.Length - 1);
                float have = heights.Skip(top).Take(bottom - top + 1).Sum();
                if (p.Height > have) heights[bottom] += p.Height - have;
            }
            return heights;
        }

        private static void DrawGroup(Canvas canvas, List<TableCell> cells, float[] widths, int first, float[] heights, float y)
        {
            foreach (var c in cells.Where(c => c.Row >= first && c.Row < first + heights.Length))
            {
                float x = Span(widths, 1, c.Column - 1);
                float top = y + heights.Take(c.Row - first).Sum();
                float h = heights.Skip(c.Row - first).Take(c.RowSpan).Sum();
                DrawAt(canvas, c, x, top, new Space(Span(widths, c.Column, c.ColumnSpan), h));
            }
        }

        private Plan Layout(Space s, Canvas? canvas)
        {
            if (!_placed) { Place(HeaderCells); Place(Cells); _placed = true; }
            var widths = ColumnWidths(s.Width);
            float y = 0;

            if (HeaderCells.Count > 0)
            {
                foreach (var c in HeaderCells) c.Reset();
                int headerRows = HeaderCells.Max(c => c.Row + c.RowSpan - 1);
                var hh = RowHeights(HeaderCells, widths, 1, headerRows);
                y = hh.Sum();
                if (y > s.Height + Tolerance) return Plan.Wrap;
                if (canvas != null) DrawGroup(canvas, HeaderCells, widths, 1, hh, 0);
            }

            int lastRow = Cells.Count == 0 ? 0 : Cells.Max(c => c.Row + c.RowSpan - 1);
            int row = _currentRow;
            bool any = false;
            while (row <= lastRow)
            {
                int end = GroupEnd(Cells, row);
                var heights = RowHeights(Cells, widths, row, end);
                float groupHeight = heights.Sum();
                if (y + groupHeight <= s.Height + Tolerance)
                {
                    if (canvas != null) DrawGroup(canvas, Cells, widths, row, heights, y);
                    y += groupHeight;
                    row = end + 1;
                    any = true;
                    continue;
                }

                // A single row taller than the room left on a page that has no row yet is split.
                if (!any && end == row)
                {
                    float room = s.Height - y, tallest = 0;
                    foreach (var c in Cells.Where(c => c.Row == row))
                    {
                        var p = c.Measure(new Space(Span(widths, c.Column, c.ColumnSpan), room));
                        if (p.Kind == Fit.Wrap) return Plan.Wrap;
                        tallest = Math.Max(tallest, p.Height);
                    }
                    if (canvas != null) DrawGroup(canvas, Cells, widths, row, [room], y);
                    y += tallest;
                    any = true;
                }
                break;
            }

            if (canvas != null) _currentRow = row;
            if (row > lastRow) return new(Fit.Full, s.Width, y);
            return any ? new(Fit.Partial, s.Width, y) : Plan.Wrap;
        }
    }
}
