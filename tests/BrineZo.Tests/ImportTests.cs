/*
 * Checks the import readers against files built at run time. BankStatementParser is fed CSV, Excel
 * and text PDF statements, plus a password-protected PDF. The invoice parsers are fed an OCR'd
 * image, in-memory text, and bills printed by DocumentPdf and read back through FileTextExtractor.
 * The shared Statement table is written as CSV, Excel and PDF, and AssertStatementRows applies the
 * same expectations to every form. The other statement tests build small layouts that each
 * exercise one rule: how a row's side and amount are found, which dates and lines count as
 * transactions, and what stays in the narration.
 */
using BrineZo.Import;
using ClosedXML.Excel;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace BrineZo.Tests;

public class ImportTests
{
    /// <summary>
    /// The first row is a title line and the second is the header, so only the last two rows should
    /// become transactions. The dates use both "/" and "-" separators, and the money cells use
    /// thousands separators.
    /// </summary>
    private static readonly string[][] Statement =
    {
        ["Statement of account 1234"],
        ["Txn Date", "Narration", "Withdrawal", "Deposit", "Balance"],
        ["01/04/2026", "NEFT ACME TRADERS", "", "5,000.00", "15,000.00"],
        ["03-04-2026", "CHQ 0042 MANDI FEE", "1,200.50", "", "13,799.50"],
    };

    /// <summary>
    /// Every call creates a new temporary subdirectory, so paths from different calls never
    /// collide.
    /// </summary>
    private static string Temp(string ext) =>
        Path.Combine(Directory.CreateTempSubdirectory("import").FullName, "file" + ext);

    private static void AssertStatementRows(BankStatementResult r)
    {
        // Exactly two transactions means the title and header rows were skipped.
        Assert.Equal(2, r.Transactions.Count);
        var (a, b) = (r.Transactions[0], r.Transactions[1]);
        // "01/04/2026" must be read day-first as 1 April, and "03-04-2026" as 3 April.
        Assert.Equal(new DateOnly(2026, 4, 1), a.Date);
        Assert.Equal(5000m, a.Deposit);
        Assert.Null(a.Withdrawal);
        Assert.Equal(new DateOnly(2026, 4, 3), b.Date);
        Assert.Equal(1200.50m, b.Withdrawal);
        Assert.Null(b.Deposit);
        // The balance checks out: 15,000.00 − 1,200.50 = 13,799.50 after the cheque.
        Assert.Equal(13799.50m, b.Balance);
        Assert.Contains("MANDI FEE", b.Narration);
        Assert.True(r.SidesKnown);
    }

    [Theory]
    [InlineData(".csv")]
    [InlineData(".xlsx")]
    public void Spreadsheet_statement_with_withdrawal_and_deposit_columns_gives_sides_and_dates(string ext)
    {
        var path = Temp(ext);
        if (ext == ".csv")
            File.WriteAllLines(path, Statement.Select(r => string.Join(",", r.Select(c => $"\"{c}\""))));
        else
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Sheet1");
            for (var r = 0; r < Statement.Length; r++)
                for (var c = 0; c < Statement[r].Length; c++)
                    ws.Cell(r + 1, c + 1).SetValue(Statement[r][c]);
            wb.SaveAs(path);
        }
        AssertStatementRows(BankStatementParser.Parse(path));
    }

    [Fact]
    public void Amount_column_without_sides_takes_each_side_from_the_running_balance()
    {
        var path = Temp(".csv");
        // A single Amount column carries no side. The balance falls 1,000 → 700, so 300 is a
        // withdrawal, and rises 700 → 750, so 50 is a deposit. The opening row is kept as
        // Transactions[0].
        File.WriteAllLines(path, ["Date,Description,Amount,Balance", "01-04-2026,Opening,,1000", "02-04-2026,Cash paid,300,700",
            "03-04-2026,Cash in,50,750"]);
        var r = BankStatementParser.Parse(path);
        Assert.False(r.SidesKnown);
        Assert.Equal(300m, r.Transactions[1].Withdrawal);
        Assert.Null(r.Transactions[1].Deposit);
        Assert.Equal(50m, r.Transactions[2].Deposit);
    }

    [Fact]
    public void Excel_date_cells_keep_day_and_month()
    {
        var path = Temp(".xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Sheet1");
            ws.Cell(1, 1).SetValue("Date"); ws.Cell(1, 2).SetValue("Narration"); ws.Cell(1, 3).SetValue("Withdrawal"); ws.Cell(1, 4).SetValue("Deposit");
            // These cells hold real date values, not text. The expected dates are 3 April and 13
            // April.
            ws.Cell(2, 1).SetValue(new DateTime(2026, 4, 3)); ws.Cell(2, 2).SetValue("NEFT ACME"); ws.Cell(2, 4).SetValue(5000m);
            ws.Cell(3, 1).SetValue(new DateTime(2026, 4, 13)); ws.Cell(3, 2).SetValue("CHQ MANDI"); ws.Cell(3, 3).SetValue(1200.5m);
            wb.SaveAs(path);
        }
        Assert.Equal([new DateOnly(2026, 4, 3), new DateOnly(2026, 4, 13)], BankStatementParser.Parse(path).Transactions.Select(t => t.Date));
    }

    [Fact]
    public void Single_amount_column_takes_its_side_from_a_dr_cr_tag_or_a_minus()
    {
        var path = Temp(".csv");
        // Amounts here use Indian digit grouping ("1,00,000.00" is 100,000). A trailing Cr means a
        // deposit, a trailing Dr means a withdrawal, and a leading minus is also expected as a
        // withdrawal.
        File.WriteAllLines(path, ["Date,Particulars,Amount", "05-Apr-26,NEFT ACME,\"1,00,000.00 Cr\"", "06-Apr-26,CHQ MANDI,\"12,500.50 Dr\"",
            "07-Apr-26,ATM CASH,-2000.00"]);
        var r = BankStatementParser.Parse(path);
        Assert.Equal([(null, 100000m), (12500.50m, null), (2000m, null)], r.Transactions.Select(t => (t.Withdrawal, t.Deposit)));
    }

    [Fact]
    public void Amount_column_takes_its_side_from_a_debit_credit_column()
    {
        var path = Temp(".csv");
        File.WriteAllLines(path, ["S.No,Transaction Date,Particulars,Amount(INR),Debit/Credit,Balance(INR)",
            "1,01/08/2025,NEFT ACME,\"7,560.00\",CR,\"17,560.00\"", "2,02/08/2025,UPI MANDI,\"1,000.00\",DR,\"16,560.00\""]);
        // The side comes from the separate Debit/Credit column: CR puts 7,560 in Deposit and DR
        // puts 1,000 in Withdrawal.
        Assert.Equal([(null, 7560m), (1000m, null)], BankStatementParser.Parse(path).Transactions.Select(t => (t.Withdrawal, t.Deposit)));
    }

    [Fact]
    public void Amount_after_rs_with_a_dot_is_read()
    {
        // The "Rs." prefix has a dot that must not be taken as a decimal point, and the amount is
        // 1,200.
        Assert.Equal(1200m, ParseHelpers.ParseAmount("Rs. 1,200.00"));
    }

    [Fact]
    public void Cr_column_beside_a_description_column_gives_the_deposits()
    {
        var path = Temp(".csv");
        // With bare Dr/Cr headers, a value only in Cr is a deposit of 100,000, read through Indian
        // grouping.
        File.WriteAllLines(path, ["Date,Description,Dr,Cr,Balance", "05-04-2026,NEFT ACME,,\"1,00,000.00\",\"1,50,000.00\""]);
        Assert.Equal(100000m, Assert.Single(BankStatementParser.Parse(path).Transactions).Deposit);
    }

    [Fact]
    public void Header_naming_its_money_columns_only_dr_and_cr_is_found()
    {
        var path = Temp(".csv");
        // The header names its money columns only DR and CR (with BAL for balance), among other
        // short codes, and the 500 under DR is a withdrawal.
        File.WriteAllLines(path, ["Tran Date,CHQNO,PARTICULARS,DR,CR,BAL,SOL", "01-04-2026,,UPI MANDI,500.00,,9500.00,123"]);
        Assert.Equal(500m, Assert.Single(BankStatementParser.Parse(path).Transactions).Withdrawal);
    }

    /// <summary>A text PDF statement: each cell written where a bank's table puts it.</summary>
    private static string StatementPdf()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // The x positions give each column a fixed left edge, and each row sits 20 points below
        // the one before.
        double[] x = [40, 120, 300, 390, 480];
        double y = 760;
        foreach (var row in Statement)
        {
            for (var c = 0; c < row.Length; c++)
                if (row[c].Length > 0)
                    page.AddText(row[c], 9, new PdfPoint(x[c], y), font);
            y -= 20;
        }
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public void Text_pdf_statement_is_read_from_its_table()
    {
        var r = BankStatementParser.Parse(StatementPdf());
        AssertStatementRows(r);
        // The PDF has a real text layer, so it is read without OCR.
        Assert.False(r.UsedOcr);
    }

    [Fact]
    public void Statement_text_line_with_a_month_name_date_keeps_its_narration()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // The whole row is one text run with a month-name date. Only the words between the date
        // and the amounts are expected as narration.
        page.AddText("05-Apr-26  NEFT ACME TRADERS  5,000.00  15,000.00", 9, new PdfPoint(40, 760), builder.AddStandard14Font(Standard14Font.Helvetica));
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        Assert.Equal("NEFT ACME TRADERS", Assert.Single(BankStatementParser.Parse(path).Transactions).Narration);
    }

    [Fact]
    public void Statement_text_line_with_a_value_date_keeps_its_narration()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // Two dates begin the line, a transaction date then a value date. The second must not leak
        // into the narration.
        page.AddText("05-04-2026 05-04-2026 NEFT ACME TRADERS 5,000.00 15,000.00", 9, new PdfPoint(40, 760), builder.AddStandard14Font(Standard14Font.Helvetica));
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        Assert.Equal("NEFT ACME TRADERS", Assert.Single(BankStatementParser.Parse(path).Transactions).Narration);
    }

    [Fact]
    public void Statement_text_opening_balance_line_is_no_deposit()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // An opening balance line with a single amount must not become a deposit, so only the NEFT
        // line is a transaction.
        page.AddText("01-04-2026  Opening Balance  10,000.00", 9, new PdfPoint(40, 760), font);
        page.AddText("05-04-2026  NEFT ACME TRADERS  5,000.00  15,000.00", 9, new PdfPoint(40, 740), font);
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        Assert.Equal("NEFT ACME TRADERS", Assert.Single(BankStatementParser.Parse(path).Transactions).Narration);
    }

    [Fact]
    public void Pdf_value_date_column_in_dd_mon_yyyy_stays_out_of_the_narration()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        string[][] rows = [["Txn Date", "Value Date", "Description", "Debit", "Credit", "Balance"],
            ["01-Apr-2026", "01-Apr-2026", "NEFT ACME", "", "5,000.00", "15,000.00"], ["03-Apr-2026", "03-Apr-2026", "CHQ MANDI", "1,200.50", "", "13,799.50"]];
        // The value-date column sits between the transaction date and the description. Its
        // dd-Mon-yyyy dates must be kept out of the narration.
        double[] x = [40, 110, 180, 330, 410, 490];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c].Length > 0) page.AddText(rows[r][c], 9, new PdfPoint(x[c], 760 - 20 * r), font);
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        Assert.Equal(["NEFT ACME", "CHQ MANDI"], BankStatementParser.Parse(path).Transactions.Select(t => t.Narration));
    }

    [Fact]
    public void Pdf_dates_centred_in_their_column_each_start_a_row()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // The shorter date sits 5 units right of the longer one, as a centred column prints it.
        string[][] rows = [["Txn Date", "Narration", "Withdrawal", "Deposit", "Balance"],
            ["13/04/2026", "NEFT ACME", "", "5,000.00", "15,000.00"], ["3/05/2026", "CHQ MANDI", "1,200.50", "", "13,799.50"]];
        // Only the second data row's date is shifted, from x 42 to 47. That row must still start a
        // transaction, and "3/05/2026" is read as 3 May.
        double[][] x = [[42, 120, 300, 390, 480], [42, 120, 300, 390, 480], [47, 120, 300, 390, 480]];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c].Length > 0) page.AddText(rows[r][c], 9, new PdfPoint(x[r][c], 760 - 20 * r), font);
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        Assert.Equal([(new DateOnly(2026, 4, 13), null), (new DateOnly(2026, 5, 3), 1200.50m)],
            BankStatementParser.Parse(path).Transactions.Select(t => (t.Date, t.Withdrawal)));
    }

    [Fact]
    public void Pdf_last_row_narration_naming_an_account_is_kept_whole()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        string[][] rows = [["Txn Date", "Narration", "Withdrawal", "Deposit", "Balance"],
            ["01-04-2026", "NEFT ACME", "", "5,000.00", "15,000.00"], ["03-04-2026", "TRANSFER", "1,200.50", "", "13,799.50"]];
        double[] x = [40, 120, 300, 390, 480];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c].Length > 0) page.AddText(rows[r][c], 9, new PdfPoint(x[c], 760 - 20 * r), font);
        // The text sits 10 points below the last row (at 720) at the narration column's x. It is
        // expected to join that row's narration, not to be dropped as a separate line.
        page.AddText("TO SAVINGS ACCOUNT", 9, new PdfPoint(120, 710), font);
        var path = Temp(".pdf");
        File.WriteAllBytes(path, builder.Build());
        Assert.Equal("TRANSFER TO SAVINGS ACCOUNT", BankStatementParser.Parse(path).Transactions[^1].Narration);
    }

    [Fact]
    public void Password_pdf_asks_for_the_password_then_reads_with_it()
    {
        var path = Temp(".pdf");
        // The statement PDF is reopened with PdfSharp in Modify mode so that user and owner
        // passwords can be set before saving a protected copy.
        var doc = PdfReader.Open(StatementPdf(), PdfDocumentOpenMode.Modify);
        doc.SecuritySettings.UserPassword = "pass123";
        doc.SecuritySettings.OwnerPassword = "owner123";
        doc.Save(path);

        // Without a password the parser asks for one, with WrongPassword false. A wrong password
        // sets WrongPassword to true. The right password then reads the same rows.
        Assert.False(Assert.Throws<StatementPasswordRequiredException>(() => BankStatementParser.Parse(path)).WrongPassword);
        Assert.True(Assert.Throws<StatementPasswordRequiredException>(() => BankStatementParser.Parse(path, "wrong")).WrongPassword);
        AssertStatementRows(BankStatementParser.Parse(path, "pass123"));
    }

    [Fact]
    public void Photo_of_an_invoice_is_read_through_ocr()
    {
        string[] lines =
        [
            "SHREE GANESH TRADERS", "Invoice No: 4521", "Date: 15-07-2026",
            "HSN   Description   Qty   Rate   Amount", "1001   Wheat   500   25.00   12500.00", "Total   12500.00",
        ];
        var path = Temp(".png");
        // The invoice is drawn as black text on a white PNG, so the file has no text layer and
        // must be read through OCR. The DejaVu font has to exist at this path.
        using (var bmp = new SKBitmap(1100, 80 + 60 * lines.Length))
        using (var canvas = new SKCanvas(bmp))
        using (var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 30))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            for (var i = 0; i < lines.Length; i++)
                canvas.DrawText(lines[i], 40, 70 + 60 * i, font, paint);
            using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, png.ToArray());
        }

        var doc = FileTextExtractor.Extract(path);
        Assert.True(doc.UsedOcr);
        var inv = PurchaseInvoiceParser.Parse(doc);
        Assert.Equal("SHREE GANESH TRADERS", inv.SupplierName);
        Assert.Equal("4521", inv.InvoiceNo);
        Assert.Equal(new DateOnly(2026, 7, 15), inv.InvoiceDate);
        var line = Assert.Single(inv.Lines);
        Assert.Equal("Wheat", line.Description);
        Assert.Equal("1001", line.Hsn);
        // The line's figures are consistent: 500 × 25.00 = 12,500.00.
        Assert.Equal((500m, 25m, 12500m), (line.Qty, line.Rate, line.Amount));
    }

    [Fact]
    public void Invoice_line_of_ground_nut_is_read_not_dropped_as_a_round_off_row()
    {
        // The text is built without word positions. "Ground Nut" contains the letters "round", yet
        // it must stay a line while the "Round off 0.40" and "Total" rows do not become lines.
        var text = "GOYAL BROTHERS\nItem  Qty  Rate  Amount\nGround Nut  10  5000  50000\nRound off  0.40\nTotal  50000\n";
        var doc = new ExtractedDocument { Pages = [new ExtractedPage(1, text, Array.Empty<TextWord>())] };
        var line = Assert.Single(PurchaseInvoiceParser.Parse(doc).Lines);
        Assert.Equal(("Ground Nut", 10m, 5000m, 50000m), (line.Description, line.Qty, line.Rate, line.Amount));
    }

    [Fact]
    public void Bill_with_hsn_after_the_description_reads_the_code_as_hsn_not_as_bags()
    {
        // GST sale bill layout with unit and pack columns. The HSN 1001 is printed after the item,
        // and it must come back as HSN, not be read as a bag count.
        var m = new BrineZo.Reports.DocumentPrintModel
        {
            IsGstSaleBill = true, ShowUnitCol = true, ShowPackCol = true, DocNo = "SB-42", CompanyName = "SHIV KUMAR AND SONS", DocDate = "05-11-2026", PartyName = "ACME TRADERS",
            Lines = [new() { Item = "Wheat Desi", Hsn = "1001", Bags = "10", Pack = "50", Qty = "500.00", Rate = "2450.00", Amount = "12250.00" }],
            GoodsTotal = "12250.00", GrandTotal = "12250.00",
        };
        var path = Temp(".pdf");
        BrineZo.Reports.DocumentPdf.Generate(m, path);
        var line = Assert.Single(PurchaseInvoiceParser.Parse(FileTextExtractor.Extract(path)).Lines);
        // In these figures bags × pack = qty (10 × 50 = 500), and amount = qty × rate / 100 (500 ×
        // 2,450 / 100 = 12,250).
        Assert.Equal(("1001", 10m, 50m, 500m, 2450m, 12250m), (line.Hsn, line.Bags, line.Pack, line.Qty, line.Rate, line.Amount));
    }

    [Fact]
    public void Bill_of_supply_printed_by_the_program_reads_back_its_qty_rate_and_amount()
    {
        // This is the same line printed without IsGstSaleBill, which is the bill-of-supply layout.
        // Only qty, rate and amount are checked.
        var m = new BrineZo.Reports.DocumentPrintModel
        {
            DocNo = "SB-42", CompanyName = "SHIV KUMAR AND SONS", DocDate = "05-11-2026", PartyName = "ACME TRADERS",
            Lines = [new() { Item = "Wheat Desi", Hsn = "1001", Bags = "10", Pack = "50", Qty = "500.00", Rate = "2450.00", Amount = "12250.00" }],
            GoodsTotal = "12250.00", GrandTotal = "12250.00",
        };
        var path = Temp(".pdf");
        BrineZo.Reports.DocumentPdf.Generate(m, path);
        var line = Assert.Single(PurchaseInvoiceParser.Parse(FileTextExtractor.Extract(path)).Lines);
        Assert.Equal((500m, 2450m, 12250m), (line.Qty, line.Rate, line.Amount));
    }

    [Theory]
    [InlineData(""), InlineData("331000112233")]
    public void Bill_printed_by_the_program_takes_no_bill_number_from_its_e_way_bill_no(string eway)
    {
        var m = new BrineZo.Reports.DocumentPrintModel
        {
            DocNo = "SB-42", UseGstHeaderFooter = true, EwayBillNo = eway, DeliveryAddress = "Jaipur", CompanyName = "SHIV KUMAR AND SONS", PartyName = "ACME TRADERS",
            Lines = [new() { Item = "Wheat Desi", Qty = "500.00", Rate = "2450.00", Amount = "12250.00" }],
        };
        var path = Temp(".pdf");
        BrineZo.Reports.DocumentPdf.Generate(m, path);
        // This layout prints its own number under a bare "No", which is not read: nothing is taken.
        Assert.Null(PurchaseInvoiceParser.Parse(FileTextExtractor.Extract(path)).InvoiceNo);
    }

    [Fact]
    public void Form_i_printed_by_the_program_is_recognised_and_read_back_into_its_lines()
    {
        // The second line has an Extra of 0.5: 4 × 37.5 + 0.5 = 150.50 qty, and 150.50 × 3,900 /
        // 100 = 5,869.50. Goods come to 12,250 + 5,869.50 = 18,119.50, and the 300 fee brings the
        // grand total to 18,419.50.
        var m = new BrineZo.Reports.DocumentPrintModel
        {
            IsFormI = true, DocNo = "42", CompanyName = "SHIV KUMAR AND SONS", CompanyGstin = "08AAACA1111A1Z5", Series = "IJ", DocDate = "05-11-2026", PartyName = "ACME TRADERS",
            Lines = [new() { Item = "Wheat Desi", Bags = "10", Pack = "50", Qty = "500.00", Rate = "2450.00", Amount = "12250.00" },
                     new() { Item = "Paddy 1121", Bags = "4", Pack = "37.5", Extra = "0.5", Qty = "150.50", Rate = "3900.00", Amount = "5869.50" }],
            Charges = [new() { Label = "Mandi Fee", Amount = "300.00" }],
            GoodsTotal = "18119.50", GrandTotal = "18419.50",
        };
        var path = Temp(".pdf");
        // GenerateCopies with a single "Original" label prints one copy, so each line is read back
        // once.
        BrineZo.Reports.DocumentPdf.GenerateCopies(m, path, ["Original"]);

        var doc = FileTextExtractor.Extract(path);
        Assert.True(FormIParser.LooksLikeFormI(doc));
        // The bank statement PDF must not pass as a Form I, so LooksLikeFormI tells the two apart.
        Assert.False(FormIParser.LooksLikeFormI(FileTextExtractor.Extract(StatementPdf())));
        var inv = FormIParser.Parse(doc);
        Assert.Equal("42", inv.InvoiceNo);
        // The supplier read back is the printing company's name, not the party name on the form.
        Assert.Equal("SHIV KUMAR AND SONS", inv.SupplierName);
        Assert.Equal(new DateOnly(2026, 11, 5), inv.InvoiceDate);
        Assert.Equal(2, inv.Lines.Count);
        var (a, b) = (inv.Lines[0], inv.Lines[1]);
        // The first line printed no Extra, and it must come back as null, not zero.
        Assert.Equal(("Wheat Desi", 10m, 50m, null), (a.Description, a.Bags, a.Pack, a.Extra));
        Assert.Equal((500m, 2450m, 12250m), (a.Qty, a.Rate, a.Amount));
        Assert.Equal(("Paddy 1121", 4m, 37.5m, 0.5m), (b.Description, b.Bags, b.Pack, b.Extra));
        Assert.Equal((150.50m, 3900m, 5869.50m), (b.Qty, b.Rate, b.Amount));
    }
}
