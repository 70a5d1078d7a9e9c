using System.Text.RegularExpressions;

namespace BrineZo.Import;

/// <summary>
/// Reads a Form-I that another aadhti's software printed as a digital PDF: the header (aadhti,
/// GSTIN, number, date) from its text and the goods table (Commodity / Units or Bags / Pack / Extra
/// / Qty / Rate / Amount) from where its words sit. The cells are placed column by column, so the
/// page text does not keep a row together; the word positions do.
/// </summary>
public static class FormIParser
{
    /// <summary>Header names of the goods columns, after <see cref="PdfStatementTable.Clean"/>.
    /// Any other header word (Gate Pass, GP.No., Info) is a column whose cells are not read.</summary>
    static readonly Dictionary<string, string> ColumnNames = new()
    {
        ["unit"] = "Bags", ["units"] = "Bags", ["bags"] = "Bags", ["nug"] = "Bags",
        ["pack"] = "Pack", ["extra"] = "Extra", ["qty"] = "Qty", ["quantity"] = "Qty", ["weight"] = "Qty",
        ["rate"] = "Rate", ["amount"] = "Amount",
    };

    /// <summary>The printed title (FORM-I, Form I), the Kaccha Aadhti block or the goods table's
    /// header (Commodity … Amount).</summary>
    public static bool LooksLikeFormI(ExtractedDocument doc) =>
        Regex.IsMatch(doc.FullText, @"\bform\s*-?\s*i\b|kaccha\s+a(?:adh|rh)ti", RegexOptions.IgnoreCase)
        || doc.Pages.Any(p => PdfStatementTable.ToLines(p.Words).Any(l => HeaderOf(l) is not null));

    public static ParsedInvoice Parse(ExtractedDocument doc)
    {
        // The header fields are read as on any invoice; the lines come from the table below.
        var inv = PurchaseInvoiceParser.Parse(doc);
        inv.Lines.Clear();
        inv.Charges.Clear();
        inv.Commission = null;
        // A column heading is no firm's name: without a Kaccha Aadhti block the supplier is unknown
        // unless the goods table names it (below).
        var aadhti = AadhtiName(inv.RawText);
        inv.SupplierName = aadhti
            ?? (inv.SupplierName?.Contains("commodity", StringComparison.OrdinalIgnoreCase) == true ? null : inv.SupplierName);
        inv.InvoiceNo ??= BookNo(inv.RawText);

        List<TextWord>? header = null;
        foreach (var page in doc.Pages)
        {
            // The header printed on the first page carries over to pages that do not repeat it.
            var lines = PdfStatementTable.ToLines(page.Words);
            var at = lines.FindIndex(l => HeaderOf(l) is not null);
            if (at >= 0) header = HeaderOf(lines[at]);
            if (header is null) continue;
            foreach (var line in lines.Skip(at + 1))
            {
                var row = ReadRow(line, header);
                if (row is null) break;              // the Total row ends the table
                if (row.Description.Length > 0 && (row.Qty ?? row.Amount) is not null) inv.Lines.Add(row);
                // The program's own Form I prints its firm in the table's first row, without figures.
                else if (aadhti is null && line == lines[at + 1] && row.Description.Length > 0) inv.SupplierName = row.Description;
            }
        }
        return inv;
    }

    /// <summary>The header words from Commodity to the first Amount, left to right, or null when the
    /// line is not the goods header.</summary>
    static List<TextWord>? HeaderOf(List<TextWord> line)
    {
        var sorted = line.OrderBy(w => w.Left).ToList();
        var first = sorted.FindIndex(w => PdfStatementTable.Clean(w.Text) == "commodity");
        var last = sorted.FindIndex(Math.Max(first, 0), w => PdfStatementTable.Clean(w.Text) == "amount");
        if (first < 0 || last < 0 || last - first < 2) return null;
        return sorted.GetRange(first, last - first + 1);
    }

    /// <summary>One table line as a goods line; null for the Total row.</summary>
    static ParsedInvoiceLine? ReadRow(List<TextWord> line, List<TextWord> header)
    {
        // The commodity cell runs from its header to the next column's header.
        var descEnd = header[1].Left - 2;
        var desc = string.Join(" ", line.Where(w => w.Left >= header[0].Left - 5 && w.Right <= descEnd)
            .OrderBy(w => w.Left).Select(w => w.Text.Trim()));
        if (desc.StartsWith("total", StringComparison.OrdinalIgnoreCase)) return null;

        var row = new ParsedInvoiceLine { Description = desc };
        foreach (var w in line)
        {
            if (w.Left < descEnd || ParseHelpers.ParseAmount(w.Text) is not { } value) continue;
            // A cell ends where its header ends (right-aligned or centred headers) and starts after
            // the header before it: the figure belongs to the first header whose right edge is
            // past the figure's middle. Past the last header is the charges panel.
            var middle = (w.Left + w.Right) / 2;
            var col = header.Skip(1).FirstOrDefault(h => h.Right >= middle);
            if (col is null) continue;
            switch (ColumnNames.GetValueOrDefault(PdfStatementTable.Clean(col.Text)))
            {
                case "Bags": row.Bags = value; break;
                case "Pack": row.Pack = value; break;
                case "Extra": row.Extra = value; break;
                case "Qty": row.Qty = value; break;
                case "Rate": row.Rate = value; break;
                case "Amount": row.Amount = value; break;
            }
        }
        return row;
    }

    /// <summary>The program's own Form I prints its book number unlabelled, in a box above the date:
    /// a line of one digit-bearing word, not a date, above the goods table.</summary>
    static string? BookNo(string text) => text.Split('\n').Select(l => l.Trim())
        .TakeWhile(l => !l.Contains("commodity", StringComparison.OrdinalIgnoreCase))
        .FirstOrDefault(l => l.Length is > 0 and < 20 && !l.Contains(' ') && l.Any(char.IsDigit) && ParseHelpers.FindDate(l) is null);

    /// <summary>The name under (or after) the "Kaccha Aadhti :-" label.</summary>
    static string? AadhtiName(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).ToList();
        var at = lines.FindIndex(l => Regex.IsMatch(l, @"kaccha\s+a(?:adh|rh)ti", RegexOptions.IgnoreCase));
        if (at < 0) return null;
        var after = Regex.Replace(lines[at], @"^.*?kaccha\s+a(?:adh|rh)ti[\s:\-]*", "", RegexOptions.IgnoreCase);
        return after.Length > 0 ? after : lines.Skip(at + 1).FirstOrDefault(l => l.Length > 0);
    }
}
