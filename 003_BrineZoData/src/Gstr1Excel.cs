/*
 * Writes a GSTR-1 return to an .xlsx workbook with ClosedXML. Save builds the Summary sheet first,
 * then one sheet per section. Every section except HSN and Docs Issued is skipped when it has no
 * rows. Every sheet goes through Sheet, which puts headers on row 2 and data from row 3, leaving
 * row 1 free; Summary puts its title there. Put writes each cell according to the value's type, so
 * numbers stay numeric.
 */
using ClosedXML.Excel;

namespace BrineZo.Data;

/// <summary>GSTR-1 Excel workbook from the same tables — Summary plus one sheet per table, so the file lines
/// up 1-to-1 with the JSON upload (and can be pasted into the GST offline-tool).</summary>
public static class Gstr1Excel
{
    /// <summary>
    /// Dates go out as day-month-year text, e.g. 5 March 2024 becomes "05-03-2024", so these cells
    /// hold strings rather than Excel dates.
    /// </summary>
    private static string Dt(DateOnly d) => d.ToString("dd-MM-yyyy");

    public static void Save(Gstr1Return g, string path)
    {
        // The using declaration disposes the workbook when Save returns, after SaveAs has written
        // it.
        using var wb = new XLWorkbook();
        // Summary is added before any other sheet, so it is the first tab.
        Summary(wb, g);

        // Each row becomes an object array in the same order as its headers; the count check
        // leaves the sheet out entirely when the list is empty.
        if (g.B2b.Count > 0)
            Sheet(wb, "B2B", [
                "GSTIN", "Party", "Invoice No", "Date", "POS", "Rate %", "Taxable", "IGST", "CGST", "SGST", "Invoice Value",
            ], g.B2b.Select(x => new object[] { x.Ctin, x.PartyName, x.InvNo, Dt(x.InvDate), x.Pos, x.Rate, x.Taxable, x.Igst, x.Cgst, x.Sgst, x.InvVal }));

        if (g.B2cl.Count > 0)
            Sheet(wb, "B2CL", [
                "POS", "Invoice No", "Date", "Party", "Rate %", "Taxable", "IGST", "Invoice Value",
            ], g.B2cl.Select(x => new object[] { x.Pos, x.InvNo, Dt(x.InvDate), x.PartyName, x.Rate, x.Taxable, x.Igst, x.InvVal }));

        if (g.B2cs.Count > 0)
            Sheet(wb, "B2CS", ["Type", "POS", "Rate %", "Taxable", "IGST", "CGST", "SGST"],
                g.B2cs.Select(x => new object[] { x.Inter ? "INTER" : "INTRA", x.Pos, x.Rate, x.Taxable, x.Igst, x.Cgst, x.Sgst }));

        if (g.Cdnr.Count > 0)
            Sheet(wb, "CDNR", [
                "GSTIN", "Party", "Note Type", "Note No", "Date", "POS", "Rate %", "Taxable", "IGST", "CGST", "SGST", "Value",
            ], g.Cdnr.Select(x => new object[] { x.Ctin, x.PartyName, x.NoteType, x.InvNo, Dt(x.InvDate), x.Pos, x.Rate, x.Taxable, x.Igst, x.Cgst, x.Sgst, x.InvVal }));

        if (g.Cdnur.Count > 0)
            Sheet(wb, "CDNUR", [
                "Note Type", "Note No", "Date", "Party", "POS", "Rate %", "Taxable", "IGST", "CGST", "SGST", "Value",
            ], g.Cdnur.Select(x => new object[] { x.NoteType, x.InvNo, Dt(x.InvDate), x.PartyName, x.Pos, x.Rate, x.Taxable, x.Igst, x.Cgst, x.Sgst, x.InvVal }));

        // Nil-Exempt always has exactly four rows, one per inter/intra and registered/unregistered
        // pair, and is written whenever g.Nil.Any is true.
        if (g.Nil.Any)
            Sheet(wb, "Nil-Exempt", ["Category", "Nil-Rated", "Exempt", "Non-GST", "Total"], new[]
            {
                new object[] { "Inter-State to Registered", g.Nil.InterReg.NilRated, g.Nil.InterReg.Exempt, g.Nil.InterReg.NonGst, g.Nil.InterReg.Total },
                new object[] { "Inter-State to Unregistered", g.Nil.InterUnreg.NilRated, g.Nil.InterUnreg.Exempt, g.Nil.InterUnreg.NonGst, g.Nil.InterUnreg.Total },
                new object[] { "Intra-State to Registered", g.Nil.IntraReg.NilRated, g.Nil.IntraReg.Exempt, g.Nil.IntraReg.NonGst, g.Nil.IntraReg.Total },
                new object[] { "Intra-State to Unregistered", g.Nil.IntraUnreg.NilRated, g.Nil.IntraUnreg.Exempt, g.Nil.IntraUnreg.NonGst, g.Nil.IntraUnreg.Total },
            });

        // HSN and Docs Issued have no count check, so a return with no such rows still gets these
        // two sheets with headers only.
        Sheet(wb, "HSN", [
            "HSN", "Description", "UQC", "Qty", "Rate %", "Taxable", "IGST", "CGST", "SGST", "Total",
        ], g.Hsn.Select(x => new object[] { x.Hsn, x.Description, x.Uqc, x.Qty, x.Rate, x.Taxable, x.Igst, x.Cgst, x.Sgst, x.Total }));

        Sheet(wb, "Docs Issued", [
            "Nature of Document", "Document", "Vch No. From", "To", "Voucher Count", "Cancelled", "Nett Issued",
        ], g.Docs.Select(x => new object[] { x.Group, x.Nature, x.From, x.To, x.Total, x.Cancelled, x.Net }));

        // The Form-J Date is already a string, so it is written as is without going through Dt.
        if (g.FormJSelf.Count > 0)
            Sheet(wb, "Form-J Self", ["Doc No", "Date", "Farmer", "Commodity", "Qty", "Amount"],
                g.FormJSelf.Select(x => new object[] { x.DocNo, x.Date, x.Farmer, x.Commodity, x.Qty, x.Amount }));

        wb.SaveAs(path);
    }

    private static void Summary(XLWorkbook wb, Gstr1Return g)
    {
        // This local helper only shortens the invoice sums; B2cs rows are a different type, so
        // their line calls Sum directly.
        static decimal S(IEnumerable<Gstr1Invoice> xs, Func<Gstr1Invoice, decimal> f) => xs.Sum(f);

        // Each row holds the section label, the row count, the taxable sum and three tax sums,
        // with Total Tax as IGST+CGST+SGST. The Nil row shows 1 or 0 instead of a count, and only
        // its total with zero taxes.
        var rows = new List<object[]>
        {
            new object[] { "4  B2B (Registered)", g.B2b.Count, S(g.B2b, x => x.Taxable), S(g.B2b, x => x.Igst), S(g.B2b, x => x.Cgst), S(g.B2b, x => x.Sgst), S(g.B2b, x => x.Igst + x.Cgst + x.Sgst) },
            new object[] { "5  B2C Large", g.B2cl.Count, S(g.B2cl, x => x.Taxable), S(g.B2cl, x => x.Igst), S(g.B2cl, x => x.Cgst), S(g.B2cl, x => x.Sgst), S(g.B2cl, x => x.Igst + x.Cgst + x.Sgst) },
            new object[] { "7  B2C Small", g.B2cs.Count, g.B2cs.Sum(x => x.Taxable), g.B2cs.Sum(x => x.Igst), g.B2cs.Sum(x => x.Cgst), g.B2cs.Sum(x => x.Sgst), g.B2cs.Sum(x => x.Igst + x.Cgst + x.Sgst) },
            new object[] { "9B  CDN Registered", g.Cdnr.Count, S(g.Cdnr, x => x.Taxable), S(g.Cdnr, x => x.Igst), S(g.Cdnr, x => x.Cgst), S(g.Cdnr, x => x.Sgst), S(g.Cdnr, x => x.Igst + x.Cgst + x.Sgst) },
            new object[] { "9B  CDN Unregistered", g.Cdnur.Count, S(g.Cdnur, x => x.Taxable), S(g.Cdnur, x => x.Igst), S(g.Cdnur, x => x.Cgst), S(g.Cdnur, x => x.Sgst), S(g.Cdnur, x => x.Igst + x.Cgst + x.Sgst) },
            new object[] { "8  Nil / Exempt / Non-GST", g.Nil.Any ? 1 : 0, g.Nil.Total, 0m, 0m, 0m, 0m },
            new object[] { "12  HSN Summary", g.Hsn.Count, g.Hsn.Sum(x => x.Taxable), g.Hsn.Sum(x => x.Igst), g.Hsn.Sum(x => x.Cgst), g.Hsn.Sum(x => x.Sgst), g.Hsn.Sum(x => x.Igst + x.Cgst + x.Sgst) },
        };
        // The Form-J count is of distinct document numbers, so rows A, A, B count as 2, while
        // Amount sums every row.
        if (g.FormJSelf.Count > 0)
            rows.Add(new object[] { "Form-J (Self)", g.FormJSelf.Select(f => f.DocNo).Distinct().Count(), g.FormJSelf.Sum(f => f.Amount), 0m, 0m, 0m, 0m });

        var ws = Sheet(wb, "Summary", ["Section", "Count", "Taxable", "IGST", "CGST", "SGST", "Total Tax"], rows);
        // Sheet leaves row 1 empty, so the title goes into A1 and is merged across A1:G1 to span
        // the seven columns.
        ws.Cell(1, 1).Value = $"GSTR-1  |  GSTIN {g.Gstin}  |  Period {g.Fp}  |  {Dt(g.From)} to {Dt(g.To)}";
        ws.Range(1, 1, 1, 7).Merge().Style.Font.SetBold().Font.SetFontSize(12);
    }

    private static IXLWorksheet Sheet(XLWorkbook wb, string name, string[] headers, IEnumerable<object[]> rows)
    {
        var ws = wb.Worksheets.Add(name);
        for (var c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(2, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#E2E8F0"));
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }
        // Data starts at row 3, directly below the header row.
        var r = 3;
        foreach (var row in rows)
        {
            // Cells are placed by position, so each array must follow the header order; a shorter
            // array leaves its trailing columns blank.
            for (var c = 0; c < row.Length; c++) Put(ws.Cell(r, c + 1), row[c]);
            r++;
        }
        // Widths are fitted only after all rows are written, so they cover the data. Freezing two
        // rows keeps the title row and the headers in view while scrolling.
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(2);
        return ws;
    }

    private static void Put(IXLCell cell, object? v)
    {
        // A null leaves the cell empty; strings and ints are written unchanged.
        switch (v)
        {
            case null: break;
            case string s: cell.Value = s; break;
            case int i: cell.Value = i; break;
            case decimal d:
                // A decimal is stored as a double and given a two-decimal, thousands-separated
                // format, e.g. 1234.5 shows as 1,234.50.
                cell.Value = (double)d;
                cell.Style.NumberFormat.Format = "#,##0.00";
                break;
            // Any other type, e.g. a bool, is written as its text.
            default: cell.Value = v.ToString() ?? ""; break;
        }
    }
}
