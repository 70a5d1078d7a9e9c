using System.Text.RegularExpressions;
namespace BrineZo.Import;

/// <summary>
/// Reads native bank-statement PDFs from where the words sit, not the text they produce.
///
/// The dated lines are anchored first, by a date in the date column. The column ruling comes from the header
/// line. The money is then attached by the right edge of its figure.
/// </summary>
public static class PdfStatementTable
{
    /// <summary>
    /// A figure counts for a column only if its right edge lies within this many units of the
    /// column's right reference.
    /// </summary>
    private const double ColumnTolerance = 55;

    /// <summary>
    /// Returns true only if at least one transaction with a withdrawal or deposit was added across
    /// all pages.
    /// </summary>
    public static bool TryRead(ExtractedDocument doc, BankStatementResult result)
    {
        List<Column>? columns = null;
        var read = 0;
        foreach (var page in doc.Pages)
        {
            if (page.Words.Count == 0) continue;
            // Sticky: SBI, Canara and BoB print the header on the first page alone, so every rule must carry forward.
            columns ??= FindColumns(page.Words);
            if (columns is not null) read += ReadPage(page.Words, columns, result);
        }
        return read > 0;
    }

    /// <summary>
    /// Entries are matched after Clean, so a header word such as "Dr.Amount" matches "dramount".
    /// </summary>
    static readonly string[] WithdrawalNames = ["withdrawal", "withdrawals", "debit", "debits", "paidout", "dramount", "debitamount"];
    static readonly string[] DepositNames = ["deposit", "deposits", "credit", "credits", "paidin", "cramount", "creditamount"];
    static readonly string[] BalanceNames = ["balance"];
    static readonly string[] HeaderCompanions = ["balance", "date", "narration", "description", "particulars", "particular",
        "remarks", "remark", "transaction", "cheque", "chq", "reference", "ref", "mode", "details"];
    /// <summary>
    /// Matched where a word of a lowercased line starts, so "count" does not hit "account"; "subtotal" is listed on its own.
    /// </summary>
    static readonly string[] SummaryWords = ["opening balance", "closing balance", "total", "subtotal", "count", "summary",
        "legend", "statement of", "generated", "this is a", "please"];

    /// <summary>One column, by the right edge of its figures and where its header starts.</summary>
    sealed record Column(string Kind, double Left, double RightRef);

    /// <summary>A dated line: the words that hold its date, and the date they spell.</summary>
    sealed record Anchor(List<TextWord> Words, DateOnly Date)
    {
        /// <summary>
        /// Top grows upward, so sorting by descending Top orders lines from the top of the page
        /// down.
        /// </summary>
        public double Top => Words[0].Top;
        public double Left => Words[0].Left;
        public bool Holds(TextWord w) => Words.Any(a => ReferenceEquals(a, w));
    }

    /// <summary>
    /// Takes the first line holding both a withdrawal and a deposit name, or returns null so the
    /// caller tries the next page.
    /// </summary>
    static List<Column>? FindColumns(IReadOnlyList<TextWord> words)
    {
        foreach (var line in ToLines(words))
        {
            var withdrawal = line.FirstOrDefault(w => WithdrawalNames.Contains(Clean(w.Text)));
            var deposit = line.FirstOrDefault(w => DepositNames.Contains(Clean(w.Text)));
            var balance = line.FirstOrDefault(w => BalanceNames.Contains(Clean(w.Text)));
            if (withdrawal is null || deposit is null) continue;
            // A header line names more than the money columns.
            if (!line.Any(w => HeaderCompanions.Contains(Clean(w.Text)))) continue;
            var columns = new List<Column> { new("W", withdrawal.Left, RightEdge(words, withdrawal)), new("D", deposit.Left, RightEdge(words, deposit)) };
            // Balance is kept only if it starts right of both money columns.
            if (balance is not null && balance.Left > withdrawal.Left && balance.Left > deposit.Left)
                columns.Add(new Column("B", balance.Left, RightEdge(words, balance)));
            return columns;
        }
        return null;
    }

    /// <summary>
    /// Widens the header's right edge to the furthest word within 16 units below it and 25 units to
    /// either side. Right-aligned figures often stick out past a short header word.
    /// </summary>
    static double RightEdge(IReadOnlyList<TextWord> words, TextWord header)
    {
        var edge = header.Right;
        foreach (var w in words)
        {
            // Only words below the header line, which have a smaller Top, can widen it.
            if (w.Top >= header.Top || header.Top - w.Top > 16) continue;
            if (w.Right < header.Left - 25 || w.Left > header.Right + 25) continue;
            if (w.Right > edge) edge = w.Right;
        }
        return edge;
    }

    static int ReadPage(IReadOnlyList<TextWord> words, List<Column> columns, BankStatementResult result)
    {
        var anchors = FindDateColumnAnchors(words);
        if (anchors.Count == 0) return 0;
        var narrLeft = RemarksColumnLeft(words, anchors);

        // A cell's words run from its own date down to the next dated line; the last cell ends a typical row
        // below its date, or at the summary block under it.
        var narrFloor = anchors[^1].Top - TypicalRowHeight(anchors);
        var summaryTop = SummaryBlockTop(words, anchors[^1].Top);
        // Max picks the higher bound, so a summary block closer than one typical row still ends
        // the last cell.
        if (summaryTop.HasValue) narrFloor = Math.Max(narrFloor, summaryTop.Value);

        var read = 0;
        for (var i = 0; i < anchors.Count; i++)
        {
            var anchor = anchors[i];
            var top = anchor.Top + 12;
            var bottom = i + 1 < anchors.Count ? anchors[i + 1].Top + 12 : narrFloor;

            var cell = words.Where(w => w.Top <= top && w.Top > bottom).ToList();
            var narration = string.Join(" ", ToLines(cell.Where(w => IsRemark(w, anchor, narrLeft, columns)))
                .SelectMany(l => l.OrderBy(w => w.Left))
                .Select(w => w.Text.Trim()));

            var txn = new BankTxn
            {
                Date = anchor.Date,
                Narration = Collapse(narration),
                RawLine = Collapse(string.Join(" ", cell.OrderBy(w => w.Left).Select(w => w.Text)))
            };
            // If two figures fall in the same column, the later word overwrites the earlier one.
            foreach (var word in cell)
            {
                var column = FigureColumn(word, columns);
                if (column is null) continue;
                // FigureColumn returns a column only for text ParseAmount accepts, so the value is
                // present here.
                var amount = ParseHelpers.ParseAmount(word.Text)!.Value;
                switch (column.Kind)
                {
                    case "W": txn.Withdrawal = amount; break;
                    case "D": txn.Deposit = amount; break;
                    default: txn.Balance = amount; break;
                }
            }
            if (txn.Date is null || (txn.Withdrawal is null && txn.Deposit is null)) continue;
            result.Transactions.Add(txn);
            read++;
        }
        return read;
    }

    static List<Anchor> FindDateColumnAnchors(IReadOnlyList<TextWord> words)
    {
        var anchors = new List<Anchor>();
        foreach (var line in ToLines(words))
        {
            var sorted = line.OrderBy(w => w.Left).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                // A date may be split over up to three adjacent words.
                for (var n = 1; n <= 3 && i + n <= sorted.Count; n++)
                {
                    // Words more than 8 units apart are not joined into one date.
                    if (n > 1 && sorted[i + n - 1].Left - sorted[i + n - 2].Right > 8) break;
                    var span = sorted.GetRange(i, n);
                    var date = ParseHelpers.WholeDate(string.Join(" ", span.Select(w => w.Text)));
                    if (date is { } d)
                    {
                        anchors.Add(new Anchor(span, d));
                        // Skips the words the date used so they do not start another date.
                        i += n - 1;
                        break;
                    }
                }
            }
        }
        if (anchors.Count == 0) return [];

        // The date column is the left edge most dates share.
        var dateColumn = anchors
            .GroupBy(a => Math.Round(a.Left / 10))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .First()
            .Key;
        return anchors
            .Where(a => Math.Abs(Math.Round(a.Left / 10) - dateColumn) <= 1)
            .OrderByDescending(a => a.Top)
            .ToList();
    }

    static double TypicalRowHeight(List<Anchor> anchors)
    {
        // With one date there is no gap to measure, so a fixed 40 is used.
        if (anchors.Count < 2) return 40;
        var gaps = new List<double>();
        for (var i = 1; i < anchors.Count; i++)
            gaps.Add(anchors[i - 1].Top - anchors[i].Top);
        gaps.Sort();
        // Median gap between dates, clamped to 15–90. Gaps 20, 22 and 60 give 22.
        return Math.Clamp(gaps[gaps.Count / 2], 15, 90);
    }

    static double? SummaryBlockTop(IReadOnlyList<TextWord> words, double lastAnchorTop)
    {
        // Looks only in the 200 units below the last date and returns the first matching line from
        // the top.
        foreach (var line in ToLines(words.Where(w => w.Top < lastAnchorTop && w.Top > lastAnchorTop - 200)))
        {
            var text = string.Join(" ", line.Select(w => w.Text)).ToLowerInvariant();
            if (SummaryWords.Any(s => Regex.IsMatch(text, "\\b" + Regex.Escape(s)))) return line[0].Top;
        }
        return null;
    }

    static Column? FigureColumn(TextWord w, List<Column> columns)
    {
        if (ParseHelpers.ParseAmount(w.Text) is null) return null;
        var nearest = columns.OrderBy(c => Math.Abs(c.RightRef - w.Right)).First();
        return Math.Abs(nearest.RightRef - w.Right) <= ColumnTolerance ? nearest : null;
    }

    static bool IsRemark(TextWord w, Anchor anchor, double narrLeft, List<Column> columns) =>
        !anchor.Holds(w) && w.Left >= narrLeft - 8 && !IsSerial(w.Text) && FigureColumn(w, columns) is null;

    static double RemarksColumnLeft(IReadOnlyList<TextWord> words, List<Anchor> anchors)
    {
        var top = anchors[0].Top + 12;
        // Samples from just above the first date to 90 units below the last.
        var bottom = anchors[^1].Top - 90;
        var inDateCell = anchors.SelectMany(a => a.Words).ToHashSet();
        var remarks = words.Where(w => w.Top <= top && w.Top > bottom
            && w.Text.Any(char.IsLetter) && !inDateCell.Contains(w)
            && !ParseHelpers.IsDateToken(w.Text) && !IsSerial(w.Text)).ToList();
        // With no lettered words the left bound is 0, and any non-figure word counts as remark.
        if (remarks.Count == 0) return 0;

        // The remarks column is the left edge most lettered words share.
        return remarks
            .GroupBy(w => Math.Round(w.Left / 10) * 10)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .First()
            .Key;
    }

    internal static List<List<TextWord>> ToLines(IEnumerable<TextWord> words, double tolerance = 5)
    {
        var lines = new List<List<TextWord>>();
        var lineTop = double.NaN;
        foreach (var w in words.OrderByDescending(w => w.Top))
        {
            // Compares with the first word of the current line, not the previous word, so a slow
            // drift in Top starts a new line.
            if (lines.Count == 0 || Math.Abs(w.Top - lineTop) > tolerance)
            {
                lines.Add([]);
                lineTop = w.Top;
            }
            lines[^1].Add(w);
        }
        return lines;
    }

    /// <summary>
    /// Excludes short all-digit words, up to three digits, from remarks and from finding the
    /// remarks column.
    /// </summary>
    static bool IsSerial(string text) => text.Length <= 3 && text.All(char.IsDigit);

    internal static string Clean(string text) => new(text.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

    static string Collapse(string text) => Regex.Replace(text, "\\s{2,}", " ").Trim();
}
