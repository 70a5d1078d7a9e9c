// Stand-in for the QuestPDF library (not served here), written from this program's calls: text.
// Spans are measured with the real font metrics (PDFsharp), wrapped on words (on characters with
// WrapAnywhere, or where a word is wider than the line), clamped to a number of lines where asked
// (ClampLines), and split across pages between lines.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>
    /// TextBlock turns its spans into laid lines with Wrap, styling each span over the style handed
    /// down through ApplyStyle. Lines keeps that result for one width, unless a span carries
    /// Dynamic text, which is wrapped again on every call. MeasureCore counts how many lines from
    /// _line fit the height, and DrawCore draws those same lines and advances _line, so the next
    /// page continues where this one stopped until Reset returns to the first line. Fonts keeps
    /// fonts, text widths and one measuring context per thread, so a repeated width is not measured
    /// twice.
    /// </summary>
    internal sealed class TextSpan
    {
        internal string Text = "";
        internal Func<string>? Dynamic; // page number and page count, known only at layout time
        internal TextStyle Style = TextStyle.Default;
    }

    /// <summary>Fonts by style, and word widths, measured with PDFsharp.</summary>
    internal static class Fonts
    {
        internal const string DefaultFamily = "Arial";
        [ThreadStatic] private static Dictionary<(string, float, XFontStyleEx), XFont>? _fonts;
        [ThreadStatic] private static Dictionary<(XFont, string), float>? _widths;
        [ThreadStatic] private static XGraphics? _measure;

        internal static XFont Get(TextStyle s)
        {
            FontResolver.EnsureRegistered();
            var style = (s.Weight ?? 400) >= 600
                ? (s.IsItalic == true ? XFontStyleEx.BoldItalic : XFontStyleEx.Bold)
                : (s.IsItalic == true ? XFontStyleEx.Italic : XFontStyleEx.Regular);
            var key = (s.Family ?? DefaultFamily, s.Size ?? 12f, style);
            _fonts ??= [];
            if (!_fonts.TryGetValue(key, out var font))
                _fonts[key] = font = new XFont(key.Item1, key.Item2, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
            return font;
        }

        internal static float Width(XFont font, string text)
        {
            if (text.Length == 0) return 0;
            _widths ??= [];
            if (_widths.TryGetValue((font, text), out var w)) return w;
            _measure ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return _widths[(font, text)] = (float)_measure.MeasureString(text, font).Width;
        }

        internal static float LineHeight(XFont font) => (float)font.GetHeight();

        internal static float Ascent(XFont font) => (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm);
    }

    internal sealed class TextBlock : Element
    {
        internal readonly List<TextSpan> Spans = [];
        internal int? MaxLines;
        internal string Ellipsis = "";
        private TextStyle _inherited = TextStyle.Default;
        private int _line;
        private (float Width, List<LaidLine> Lines)? _cache;

        private sealed record Run(string Text, TextStyle Style, XFont Font, float X, float Width);
        private sealed record LaidLine(List<Run> Runs, float Width, float Height, float Ascent);

        internal override void ApplyStyle(TextStyle style) => _inherited = style;
        internal override void Reset() { base.Reset(); _line = 0; }

        private TextStyle Resolve(TextSpan span) => _inherited.Override(span.Style);

        private List<LaidLine> Lines(float width)
        {
            bool dynamic = Spans.Any(s => s.Dynamic != null);
            if (!dynamic && _cache is { } c && Math.Abs(c.Width - width) < 0.001f) return c.Lines;
            var lines = Wrap(width);
            if (!dynamic) _cache = (width, lines);
            return lines;
        }

        /// <summary>Breaks the spans into lines no wider than <paramref name="width"/>.</summary>
        private List<LaidLine> Wrap(float width)
        {
            var lines = new List<LaidLine>();
            var runs = new List<(string Text, TextStyle Style, XFont Font)>();
            float x = 0;

            void Add(string text, TextStyle style, XFont font)
            {
                if (runs.Count > 0 && ReferenceEquals(runs[^1].Font, font) && runs[^1].Style == style)
                    runs[^1] = (runs[^1].Text + text, style, font);
                else runs.Add((text, style, font));
                x += Fonts.Width(font, text);
            }

            void Break(XFont fallback)
            {
                if (runs.Count > 0) runs[^1] = runs[^1] with { Text = runs[^1].Text.TrimEnd(' ') };
                var laid = new List<Run>();
                float at = 0, height = 0, ascent = 0;
                foreach (var (text, style, font) in runs)
                {
                    float w = Fonts.Width(font, text);
                    laid.Add(new Run(text, style, font, at, w));
                    at += w;
                }
                foreach (var f in runs.Count > 0 ? runs.Select(r => r.Font) : [fallback])
                {
                    height = Math.Max(height, Fonts.LineHeight(f));
                    ascent = Math.Max(ascent, Fonts.Ascent(f));
                }
                lines.Add(new LaidLine(laid, at, height, ascent));
                runs.Clear();
                x = 0;
            }

            XFont last = Fonts.Get(_inherited);
            foreach (var span in Spans)
            {
                var style = Resolve(span);
                var font = last = Fonts.Get(style);
                var text = (span.Dynamic?.Invoke() ?? span.Text).Replace("\r\n", "\n");
                foreach (var token in Tokens(text))
                {
                    if (token == "\n") { Break(font); continue; }
                    if (token == " ") { if (x > 0) Add(" ", style, font); continue; }
                    var word = token;
                    while (word.Length > 0)
                    {
                        float w = Fonts.Width(font, word);
                        float room = width - x;
                        if (w <= room + Tolerance) { Add(word, style, font); break; }
                        if (x > 0 && style.Anywhere != true && w <= width + Tolerance) { Break(font); continue; }
                        // Break the word on characters: WrapAnywhere, or a word wider than a whole line.
                        int n = 0;
                        while (n < word.Length && Fonts.Width(font, word[..(n + 1)]) <= room + Tolerance) n++;
                        if (n == 0 && x > 0) { Break(font); continue; }
                        n = Math.Max(n, 1);
                        Add(word[..n], style, font);
                        word = word[n..];
                        if (word.Length > 0) Break(font);
                    }
                }
            }
            if (runs.Count > 0 || lines.Count == 0 || x == 0) Break(last);
            if (MaxLines is int max && lines.Count > Math.Max(max, 1))
            {
                var keep = Math.Max(max, 1);
                lines.RemoveRange(keep, lines.Count - keep);
                lines[^1] = Ellipsize(lines[^1], width);
            }
            return lines;
        }

        /// <summary>The last kept line of clamped text, cut back until the ellipsis fits after it.</summary>
        private LaidLine Ellipsize(LaidLine line, float width)
        {
            if (line.Runs.Count == 0) return line;
            var runs = line.Runs.ToList();
            var last = runs[^1];
            string text = last.Text;
            while (text.Length > 0 && last.X + Fonts.Width(last.Font, text.TrimEnd(' ') + Ellipsis) > width + Tolerance)
                text = text[..^1];
            text = text.TrimEnd(' ') + Ellipsis;
            float w = Fonts.Width(last.Font, text);
            runs[^1] = last with { Text = text, Width = w };
            return line with { Runs = runs, Width = last.X + w };
        }

        private static IEnumerable<string> Tokens(string text)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != ' ' && text[i] != '\n') continue;
                if (i > start) yield return text[start..i];
                yield return text[i].ToString();
                start = i + 1;
            }
            if (start < text.Length) yield return text[start..];
        }

        protected override Plan MeasureCore(Space s)
        {
            var lines = Lines(s.Width);
            float height = 0, width = 0;
            int i = _line;
            for (; i < lines.Count && height + lines[i].Height <= s.Height + Tolerance; i++)
            {
                height += lines[i].Height;
                width = Math.Max(width, lines[i].Width);
            }
            if (i == _line && i < lines.Count) return Plan.Wrap;
            return new(i < lines.Count ? Fit.Partial : Fit.Full, width, height);
        }

        protected override void DrawCore(Canvas canvas, Space s)
        {
            var lines = Lines(s.Width);
            float y = 0;
            for (; _line < lines.Count && y + lines[_line].Height <= s.Height + Tolerance; _line++)
            {
                var line = lines[_line];
                if (canvas.Graphics is { } g)
                    foreach (var run in line.Runs)
                    {
                        float baseline = canvas.Y + y + line.Ascent;
                        if (run.Style.Background is { } bg) canvas.Fill(run.X, y, run.Width, line.Height, bg);
                        var color = Canvas.ToX(run.Style.Color ?? "#000000");
                        g.DrawString(run.Text, run.Font, new XSolidBrush(color), canvas.X + run.X, baseline, XStringFormats.BaseLineLeft);
                        if (run.Style.IsUnderline == true)
                        {
                            float size = (float)run.Font.Size;
                            canvas.Line(run.X, y + line.Ascent + size * 0.12f, run.X + run.Width, y + line.Ascent + size * 0.12f,
                                size * 0.06f, run.Style.Color ?? "#000000");
                        }
                    }
                y += line.Height;
            }
        }
    }
}
