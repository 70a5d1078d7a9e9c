using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;

namespace BrineZo.Import;

/// <summary>Reads a bank statement — spreadsheet (.xlsx, .csv) or PDF — and turns each
/// transaction row into a <see cref="BankTxn"/>. Dr/Cr is inferred from the balance column when the
/// columns do not name the side.</summary>
public static class BankStatementParser
{
    public static BankStatementResult Parse(string path, string? password = null)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".csv" || ext == ".xlsx" || ext == ".xlsm")
        {
            var table = ParseTable(ext == ".csv" ? ReadCsv(path) : ReadExcel(path));
            if (!table.SidesKnown)
                InferSides(table.Transactions);
            return table;
        }
        if (ext == ".xls")
            throw new InvalidOperationException("This is an old-style .xls file. Open it in Excel and save as .xlsx (or CSV), then import that.");

        // PDF (or a statement photo) — extract the text, OCRing a scanned page if there is no text.
        var doc = FileTextExtractor.Extract(path, password);
        var result = new BankStatementResult();
        // Text PDFs carry positioned words, so columns can be matched into rows.
        if (PdfStatementTable.TryRead(doc, result))
        {
            result.SidesKnown = true;          // the withdrawal/deposit columns are exact — no guessing
            result.Note = $"{result.Transactions.Count} transaction(s) read from the statement table.";
        }
        else
        {
            result = ParseTextLines(doc.FullText);   // statement text, one transaction per line
        }
        // Set after the table/text branch, because ParseTextLines returns a new result object.
        result.UsedOcr = doc.UsedOcr;
        var period = StatementPeriod(doc.FullText);
        // The period is appended whatever parse path was taken, so it must come after result is
        // reassigned by ParseTextLines.
        if (period != null) result.Note += "  ·  statement period: " + period;
        // This runs after the period note and overwrites it, so the scanned-image message is the
        // only note shown.
        if (doc.IsEmpty)
            result.Note = "This PDF holds only scanned images, so there is no text to read. Download the statement as CSV or Excel from net banking, or supply a clear photo of each page (those are read with OCR).";

        // Infer each row's side from the running balance, unless the columns already named it.
        if (!result.SidesKnown)
            InferSides(result.Transactions);
        return result;
    }

    private static string? StatementPeriod(string text)
    {
        // The lazy 6–60 character group stops at the line end, so only the period text on that
        // line is captured.
        var m = Regex.Match(text, @"for the period\s+(.{6,60}?)\s*(?:\r?\n|$)", RegexOptions.IgnoreCase);
        return m.Success ? Regex.Replace(m.Groups[1].Value, @"\s{2,}", " ").Trim() : null;
    }

    // ---------------------------------------------------------------- CSV / Excel

    private static List<string[]> ReadCsv(string path)
    {
        var rows = new List<string[]>();
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = false,
            BadDataFound = null,
            MissingFieldFound = null,
            DetectDelimiter = true,
        };
        using var reader = new StreamReader(path);
        using var csv = new CsvParser(reader, config);
        while (csv.Read())
        {
            var record = csv.Record;
            if (record != null) rows.Add(record);
        }
        return rows;
    }

    private static List<string[]> ReadExcel(string path)
    {
        var rows = new List<string[]>();
        using var wb = new XLWorkbook(path);
        // Only the first worksheet is read.
        var ws = wb.Worksheets.First();
        var last = ws.LastCellUsed();
        if (last == null) return rows;
        var colCount = last.Address.ColumnNumber;
        var rowCount = last.Address.RowNumber;
        for (var r = 1; r <= rowCount; r++)
        {
            // Every row is padded to the widest used column, so column indexes match across rows.
            var cells = new string[colCount];
            for (var c = 1; c <= colCount; c++)
                cells[c - 1] = ws.Cell(r, c).DataType == XLDataType.DateTime
                    ? ws.Cell(r, c).GetDateTime().ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : ws.Cell(r, c).GetString().Trim();
            rows.Add(cells);
        }
        return rows;
    }

    // ---------------------------------------------------------------- transaction table

    // Column names, most specific first - a plain "date" is matched last.
    private static readonly string[] DateKeys =
    {
        "transaction date", "txn date", "tran date", "trans date", "posting date", "post date",
        "entry date", "book date", "value date", "effective date", "date",
    };

    // Columns whose values merely *look like* dates - never the statement date.
    private static readonly string[] DateNotes = { "maturity", "expiry", "open", "statement", "print", "due", "birth" };

    private static readonly string[] NarrationKeys =
    {
        "narration", "particular", "description", "remark", "narrative", "transaction detail", "detail", "transaction",
    };

    // Column *names* that must never be read as the narration (narration is matched by substring).
    private static readonly string[] NarrationNotes = { "date", "amount", "balance", "no.", "number", "code", "mode", "ref", "cheque", "chq", "type" };

    private static BankStatementResult ParseTable(List<string[]> rows)
    {
        var headerIdxs = HeaderCandidates(rows);
        if (headerIdxs.Count == 0)
            return new BankStatementResult { Note = "Could not find a Date / Narration / Amount header row in the file." };

        BankStatementResult? best = null;
        foreach (var hi in headerIdxs)
        {
            var candidate = ParseTableAt(rows, hi);
            // Keeps the header candidate that yields the most rows. On a tie, the header that
            // matched more columns wins, so a summary row holding "date" and "balance" loses to
            // the real table header.
            if (best == null || candidate.Transactions.Count > best.Transactions.Count ||
                (candidate.Transactions.Count == best.Transactions.Count && candidate.HeaderQuality > best.HeaderQuality))
                best = candidate;
        }
        // best is never null here, because the candidate list is non-empty and the first candidate
        // is always taken.
        best!.Note = best.Transactions.Count > 0
            ? $"{best.Transactions.Count} transaction(s) read."
            : "A header row was found but no transactions could be read from it.";
        return best;
    }

    private static BankStatementResult ParseTableAt(List<string[]> rows, int headerIdx)
    {
        var rt = new BankStatementResult();
        var lower = rows[headerIdx].Select(h => h.ToLowerInvariant()).ToArray();

        var dCol = FindCol(lower, DateNotes, DateKeys);
        var nCol = FindCol(lower, NarrationNotes, NarrationKeys);
        // Money columns: exact name first, so a statement's withdrawal / deposit columns are not
        // swallowed by an adjacent TXN No or Instrument No column matched only loosely.
        var wCol = FindMoneyCol(lower, "withdrawal", "withdrawl", "debit", "paid out", "payment", "dr amount", "dr");
        var pCol = FindMoneyCol(lower, "deposit", "credit", "paid in", "receipt", "cr amount", "cr");
        var bCol = FindMoneyCol(lower, "balance");
        var aCol = FindMoneyCol(lower, "amount", "value");
        var typeCol = FindCol(lower, System.Array.Empty<string>(), "dr/cr", "cr/dr", "dr / cr", "debit/credit", "credit/debit", "indicator", "type");

        // Without a date column and at least one money column the header is useless, and the empty
        // result loses to any other candidate.
        if (dCol < 0 || (wCol < 0 && pCol < 0 && aCol < 0)) return rt;

        rt.HeaderQuality = new[] { dCol, nCol, wCol, pCol, bCol, aCol }.Count(c => c >= 0);
        // A statement header names its sides explicitly (Dr / Cr, Withdrawal / Deposit), so each row's
        // side is exact - do not overwrite it by inferring the side from running balances afterwards.
        rt.SidesKnown = wCol >= 0 && pCol >= 0;
        for (var i = headerIdx + 1; i < rows.Count; i++)
        {
            var row = rows[i];
            string Cell(int c) => (c >= 0 && c < row.Length) ? row[c].Trim() : string.Empty;

            var date = ParseHelpers.ParseDate(Cell(dCol));
            // Rows without a parsable date are skipped: opening-balance lines, subtotals, and the
            // wrapped continuation of a narration.
            if (date == null && dCol >= 0) continue;   // row carries no transaction date

            var t = new BankTxn
            {
                Date = date,
                Narration = Cell(nCol),
                Withdrawal = ParseHelpers.ParseAmount(Cell(wCol)),
                Deposit = ParseHelpers.ParseAmount(Cell(pCol)),
                Balance = ParseHelpers.ParseAmount(Cell(bCol)),
                RawLine = string.Join(" | ", row),
            };

            if (t.Withdrawal == null && t.Deposit == null && aCol >= 0)
            {
                var amt = ParseHelpers.ParseAmount(Cell(aCol));
                if (amt != null)
                {
                    var marker = (Cell(typeCol) + Regex.Match(Cell(aCol), "(?i)[dc]r$").Value).ToUpperInvariant();
                    if (marker.StartsWith('D')) t.Withdrawal = amt;
                    else if (marker.StartsWith('C')) t.Deposit = amt;
                    else if (amt < 0) t.Withdrawal = -amt;   // a signed amount column: minus is money out
                    else t.Deposit = amt;   // a positive amount column defaults to credit
                }
            }

            // A zero in a money column means the other side is the one used, so it is cleared.
            // Otherwise InferSides would take the 0 as the amount through ??.
            if (t.Withdrawal == 0) t.Withdrawal = null;
            if (t.Deposit == 0) t.Deposit = null;
            // Fully blank rows are dropped. A row with only a balance is kept, because it still
            // anchors InferSides.
            if (t.Narration.Length == 0 && t.Withdrawal == null && t.Deposit == null && t.Balance == null)
                continue;
            rt.Transactions.Add(t);
        }
        return rt;
    }

    /// <summary>Rows that look like a transaction header: contains "Date" and an amount-ish word.
    /// Excludes single-field title rows ("FIXED DEPOSIT STATEMENT OF LOAN ACCOUNT").</summary>
    private static List<int> HeaderCandidates(List<string[]> rows)
    {
        var idxs = new List<int>();
        for (var i = 0; i < rows.Count; i++)
        {
            var joined = string.Join(" ", rows[i]).ToLowerInvariant();
            // A header row must mention a date and a money word. This rejects title rows that
            // contain only one of them.
            if (!joined.Contains("date")) continue;
            // "Date" is common; the table header also has a money column. Reject the statement's own title rows.
            if (!(joined.Contains("balance") || joined.Contains("amount") || joined.Contains("withdrawal") || joined.Contains("debit") || joined.Contains("credit") || joined.Contains("deposit") || Regex.IsMatch(joined, @"\b(dr|cr)\b")))
                continue;
            idxs.Add(i);
        }
        return idxs;
    }

    private static int FindCol(string[] header, string[] notes, params string[] keys)
    {
        // The outer loop runs over keys, so key order is the priority. A header that matches an
        // earlier key wins even when it sits further right.
        foreach (var k in keys)
            for (var i = 0; i < header.Length; i++)
            {
                if (!header[i].Contains(k)) continue;
                // "Maturity Date" holds the key "date", but it is not the transaction date.
                if (!notes.Any(n => header[i].Contains(n)) || header[i].Trim().Equals(k))
                    return i;
            }
        return -1;
    }

    /// <summary>A column whose name holds none of <see cref="NotMoney"/>, so it is not an ID, a number
    /// or a date - this is what keeps "TXN No", "Account No" and the like out of the money match.</summary>
    private static int FindMoneyCol(string[] header, params string[] keys)
    {
        foreach (var k in keys)
            for (var i = 0; i < header.Length; i++)
                if (!NotMoney.Any(x => header[i].Contains(x)) &&
                    (k.Length > 2 ? header[i].Contains(k) : Regex.IsMatch(header[i], @"\b" + Regex.Escape(k) + @"\b")))
                    return i;
        return -1;
    }

    private static readonly string[] NotMoney =
        { "no.", "number", "nomination", "roi", "%", "date", "description", "period", " id", "ref", "mode", "dr/cr", "cr/dr", "dr / cr", "debit/credit", "credit/debit", "indicator", "type" };

    // ---------------------------------------------------------------- text parsing

    /// <summary>Line-per-transaction parsing of PDF (or OCR) text: a line with a date and at least
    /// one amount is a transaction; the last amount is the balance when there are two or more.</summary>
    private static BankStatementResult ParseTextLines(string text)
    {
        var result = new BankStatementResult();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var date = ParseHelpers.FindDate(line);
            // An opening-balance line is no transaction, as the table reading skips it.
            if (date == null || line.Contains("opening balance", StringComparison.OrdinalIgnoreCase)) continue;
            var amounts = ParseHelpers.MoneyOnLine(line);
            if (amounts.Count == 0) continue;

            // With two or more amounts, the last is taken as the balance and the one before it as
            // the transaction amount. Example: "…  500.00  12,300.00" gives amount 500 and balance
            // 12,300. A single amount is taken as the amount, with no balance.
            decimal? balance = amounts.Count >= 2 ? amounts[^1] : null;
            var money = amounts.Count >= 2 ? amounts[^2] : amounts[^1];
            result.Transactions.Add(new BankTxn
            {
                Date = date,
                Narration = NarrationBetween(line),
                Deposit = money,            // side unknown from text; inferred from balances
                Balance = balance,
                RawLine = line,
            });
        }
        result.Note = result.Transactions.Count > 0
            ? $"{result.Transactions.Count} transaction(s) read from text - please verify Dr/Cr."
            : "No transactions detected in the text.";
        return result;
    }

    private static string NarrationBetween(string line)
    {
        // Text between the date and the first amount.
        var afterDate = Regex.Match(line, @"\d{1,2}[/\-.]\d{1,2}[/\-.]\d{2,4}|\d{1,2}[\-/ ][A-Za-z]{3,9}[\-/ ]\d{2,4}");
        // With no dd/mm/yy or dd-Mon-yy date found, the narration starts at the beginning of the line.
        var start = afterDate.Success ? afterDate.Index + afterDate.Length : 0;
        // Dates are blanked, so a value date printed after the transaction date does not end the narration.
        var rest = ParseHelpers.MaskDates(line[start..]);
        // The first number after the date ends the narration. A narration that contains digits,
        // such as a cheque number, is cut short there.
        var m = Regex.Match(rest, @"-?(?:\d{1,3}(?:,\d{2,3})+|\d+)(?:\.\d{1,2})?");
        var seg = m.Success ? rest[..m.Index] : rest;
        return seg.Trim(' ', '\t', '|', '-');
    }

    private static void InferSides(List<BankTxn> txns)
    {
        decimal? prev = null;
        foreach (var t in txns)
        {
            if (t.Balance != null && prev != null)
            {
                var move = t.Balance.Value - prev.Value;
                var amt = t.Withdrawal ?? t.Deposit;
                if (amt is decimal a && a > 0)
                {
                    if (move < 0) { t.Withdrawal = a; t.Deposit = null; }
                    else if (move > 0) { t.Deposit = a; t.Withdrawal = null; }
                }
            }
            // prev only advances on rows that carry a balance, so a row with no balance does not
            // break the chain.
            if (t.Balance != null) prev = t.Balance.Value;
        }
    }
}
