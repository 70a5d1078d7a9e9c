/*
 * Builds ledger, bilty and bill models in memory and renders them to PDF files or PNG images
 * through the BrineZo.Reports generators or the fluent document API. It then reads the output back
 * with PdfPig and checks page counts, printed words and word positions. File-based tests take a
 * path from Path.GetTempFileName, render into it, open it, assert and delete it. The helpers Words
 * and Text flatten a page or a whole document into one space-joined string, so a multi-word
 * Contains check passes only where those words come out adjacent in PdfPig's reading order. The
 * fixtures Ledger and SaleBill build a new model on each call, so a test can change its copy
 * freely.
 */
using BrineZo.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;
using Xunit;

namespace BrineZo.Tests;

/// <summary>The printed reports and their page layout (the QuestPDF stand-in drawing through PDFsharp), read back with PdfPig.</summary>
public class ReportsPdfTests
{
    /// <summary>
    /// Joins one page's words with single spaces; page is 1-based, as GetPage expects.
    /// </summary>
    private static string Words(PdfDocument pdf, int page) => string.Join(" ", pdf.GetPage(page).GetWords().Select(w => w.Text));

    /// <summary>
    /// Each row is a dictionary keyed by the column keys, so every row fills all three columns. Row
    /// i's amount is i × 100.5, so row 1 prints 100.50 and row 80 prints 8040.00.
    /// </summary>
    private static ReportPdfModel Ledger(int rows)
    {
        var m = new ReportPdfModel { CompanyName = "ACME TRADERS", Title = "Ledger: Ram Lal" };
        // Each column tuple starts with the key that rows and Totals use, followed by the heading
        // printed in the header row.
        m.Columns.Add(("date", "Date", false, 1, 0, 0, 0));
        m.Columns.Add(("part", "Particulars", false, 3, 0, 0, 0));
        m.Columns.Add(("amt", "Amount", true, 1, 0, 0, 0));
        for (int i = 1; i <= rows; i++)
            m.Rows.Add(new() { ["date"] = "01-04-2026", ["part"] = "Sale bill " + i, ["amt"] = (i * 100.5m).ToString("0.00") });
        // 100.5 × (1 + … + 80) = 100.5 × 3240 = 325620.00. The total is set as text, not computed,
        // so it matches the Amount cells only for an 80-row ledger.
        m.Totals["amt"] = "325620.00";
        return m;
    }

    [Fact]
    public void Ledger_of_80_rows_runs_to_two_pages_with_the_header_repeated()
    {
        var path = Path.GetTempFileName();
        ReportPdf.Generate(Ledger(80), path);
        using var pdf = PdfDocument.Open(path);
        // Eighty rows overflow the first page. Page 2 must then show the repeated header, the last
        // row, the total and the footer, and page 1 the first row.
        Assert.Equal(2, pdf.NumberOfPages);
        var second = Words(pdf, 2);
        Assert.Contains("Date Particulars Amount", second);
        Assert.Contains("Sale bill 80 8040.00", second);
        Assert.Contains("325620.00", second);
        Assert.Contains("Page 2 of 2", second);
        Assert.Contains("Sale bill 1 100.50", Words(pdf, 1));
        File.Delete(path);
    }

    [Fact]
    public void Report_images_give_one_png_per_page()
    {
        // Renders to in-memory PNG byte arrays instead of a file; the same 80-row ledger should
        // give one image per page, two in all.
        var images = ReportPdf.GenerateImages(Ledger(80));
        Assert.Equal(2, images.Count);
        // Compares each image's first four bytes with the start of the PNG signature.
        Assert.All(images, png => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png.Take(4)));
    }

    [Fact]
    public void Bilty_prints_two_copies_on_one_page()
    {
        var path = Path.GetTempFileName();
        BiltyPdf.Generate(new BiltyModel { TransporterName = "SHIV ROADWAYS", GrNo = "GR-4711", BuyerName = "Ram Lal", Quantity = "50", FreightRate = "20" }, path);
        using var pdf = PdfDocument.Open(path);
        Assert.Equal(1, pdf.NumberOfPages);
        // The GR number appears once per copy, so two matches on the single page mean both copies
        // share it.
        Assert.Equal(2, pdf.GetPage(1).GetWords().Count(w => w.Text == "GR-4711"));
        File.Delete(path);
    }

    [Fact]
    public void Relative_items_share_the_width_and_long_text_wraps_in_its_box()
    {
        // Built directly with the fluent API to check layout arithmetic, without any report model.
        var doc = Document.Create(c => c.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(24);
            page.Content().Column(col =>
            {
                col.Item().Row(r => { r.RelativeItem().Text("LEFTCELL"); r.RelativeItem(3).Text("RIGHTCELL"); });
                // The fixed 120-point width is narrower than the note, which forces it to wrap
                // inside that box.
                col.Item().Width(120).Text("a long note that cannot stay on one line of a narrow box");
            });
        }));
        using var pdf = PdfDocument.Open(doc.GeneratePdf());
        var words = pdf.GetPage(1).GetWords().ToList();
        // Content width 595.3 - 48: the first of weights 1:3 takes a quarter.
        Assert.InRange(words.Single(w => w.Text == "RIGHTCELL").BoundingBox.Left, 24 + 547.3 / 4 - 1, 24 + 547.3 / 4 + 1);
        // "a" occurs twice in the note, so the two "a" words and "box" must give exactly two
        // distinct rounded bottoms. That cannot happen if the note stays on one line.
        Assert.True(words.Where(w => w.Text is "a" or "box").Select(w => Math.Round(w.BoundingBox.Bottom)).Distinct().Count() == 2);
        // No wrapped word may end past the box's right edge at 24 + 120, allowing half a point.
        Assert.All(words.Where(w => w.Text is "narrow" or "box"), w => Assert.True(w.BoundingBox.Right <= 24 + 120 + 0.5));
    }
}

/// <summary>Bills and vouchers through DocumentPdf, read back with PdfPig.</summary>
public class DocumentPdfTests
{
    /// <summary>
    /// A GST sale bill with one taxed line and one untaxed line. Amounts 30000.00 + 5000.00 give
    /// GoodsTotal 35000.00, and CGST 750.00 + SGST 750.00 bring the grand total to 36500.00.
    /// </summary>
    private static DocumentPrintModel SaleBill() => new()
    {
        CompanyName = "ACME TRADERS", CompanyGstin = "08AAACA1111A1Z5", DocNo = "GS/0042", DocDate = "01-04-2026",
        PartyName = "Ram Lal & Sons", PartyCity = "Jaipur", IsGstSaleBill = true, UseGstHeaderFooter = true,
        BillTo = new DocumentPrintModel.PartyBlock { Name = "Ram Lal & Sons", Address = "Mandi Road", State = "Rajasthan", StateCode = "08", Gstin = "08BBBCB2222B1Z1" },
        Lines =
        [
            new() { Item = "Mustard Seed", Hsn = "1207", Bags = "10", Qty = "500", Unit = "KG", Rate = "60.00", Amount = "30000.00", CgstRate = "2.5", CgstAmt = "750.00", SgstRate = "2.5", SgstAmt = "750.00", LineTotal = "31500.00" },
            new() { Item = "Wheat", Hsn = "1001", Bags = "4", Qty = "200", Unit = "KG", Rate = "25.00", Amount = "5000.00", LineTotal = "5000.00" }
        ],
        GoodsTotal = "35000.00",
        Taxes = [new() { Label = "CGST 2.5%", Amount = "750.00" }, new() { Label = "SGST 2.5%", Amount = "750.00" }],
        GrandTotal = "36500.00",
        AmountInWords = "Thirty Six Thousand Five Hundred Only",
        TotalsTailLeftLabel = "Amount Chargeable (in words)",
        TotalsTailLeftValue = "Thirty Six Thousand Five Hundred Only"
    };

    /// <summary>
    /// Joins the words of every page, so a check can match text on any page.
    /// </summary>
    private static string Text(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    [Fact]
    public void Gst_sale_bill_prints_number_party_amounts_tax_and_words()
    {
        var path = Path.GetTempFileName();
        // One copy label gives one copy of the bill.
        DocumentPdf.GenerateCopies(SaleBill(), path, ["Original"]);
        var text = Text(path);
        Assert.Contains("GS/0042", text);
        Assert.Contains("Ram Lal", text);
        Assert.Contains("30000.00", text);
        Assert.Contains("750.00", text);
        Assert.Contains("36500.00", text);
        Assert.Contains("Thirty Six Thousand Five Hundred Only", text);
        File.Delete(path);
    }

    [Fact]
    public void Gst_sale_bill_copies_carry_their_copy_label()
    {
        var path = Path.GetTempFileName();
        // With two labels, the second copy's label must appear on page 2, so each copy of this
        // bill starts on a page of its own.
        DocumentPdf.GenerateCopies(SaleBill(), path, ["ORIGINAL FOR RECIPIENT", "DUPLICATE FOR TRANSPORTER"]);
        using (var pdf = PdfDocument.Open(path))
            Assert.Contains("DUPLICATE FOR TRANSPORTER", string.Join(" ", pdf.GetPage(2).GetWords().Select(w => w.Text)));
        File.Delete(path);
    }

    [Fact]
    public void Gst_sale_bill_prints_the_unit_pack_rate_inc_tax_and_discount_columns_its_flags_ask_for()
    {
        var m = SaleBill();
        // The chained assignment turns on all four optional columns at once.
        m.ShowUnitCol = m.ShowPackCol = m.ShowRateIncTaxCol = m.ShowDiscCol = true;
        m.Lines[0].Gst = "5";
        m.Lines[0].Pack = "50";
        m.Lines[0].RateIncTax = "63.00";
        m.Lines[0].DiscPct = "2";
        var path = Path.GetTempFileName();
        // A single empty label prints one copy with a blank copy line.
        DocumentPdf.GenerateCopies(m, path, [""]);
        var text = Text(path);
        // The headings must come in this order, with Unit and Pack placed between GST% and Qty.
        Assert.Contains("Description of Goods HSN/SAC GST% Unit Pack Qty Rate", text);
        Assert.Contains("Disc%", text);
        // HSN/SAC, GST%, Unit, Pack, Qty, Rate (Inc. Tax), Rate, Per, Disc%, Amount.
        Assert.Contains("1207 5 10 50 500 63.00 60.00 KG 2 30000.00", text);
        File.Delete(path);
    }

    [Fact]
    public void Sale_bill_line_detail_stays_inside_the_description_column()
    {
        var m = SaleBill();
        m.ShowFormIDetail = true;
        m.Lines[0].CommissionAgent = "Shree Ganesh Trading Company Commission Agents Private Limited";
        m.Lines[0].FormINo = "FI/2026/000123";
        var path = Path.GetTempFileName();
        DocumentPdf.GenerateCopies(m, path, [""]);
        using (var pdf = PdfDocument.Open(path))
        {
            var words = pdf.GetPage(1).GetWords().ToList();
            // The one-line detail under the item is cut at its cell, short of the HSN column.
            double hsnLeft = words.First(w => w.Text == "HSN/SAC").BoundingBox.Left;
            // Requires "Shree" to be printed at all; otherwise the Assert.All below would pass on
            // no words.
            Assert.Contains(words, w => w.Text == "Shree");
            Assert.All(words.Where(w => w.Text is "Shree" or "Agents" or "Private" or "Limited" or "FI/2026/000123"),
                w => Assert.True(w.BoundingBox.Right < hsnLeft, w.Text + " runs into the HSN column"));
        }
        File.Delete(path);
    }

    [Fact]
    public void Packing_list_prints_each_item_total_under_its_own_heading()
    {
        var m = SaleBill();
        // The extra Wheat line gives Wheat two lines, whose amounts the packing list on page 2
        // must total. Single() requires 7500.00 and 12500.00 to each appear exactly once on that
        // page.
        m.PackingList = true;
        m.Lines.Add(new() { Item = "Wheat", Hsn = "1001", Bags = "6", Qty = "300", Unit = "KG", Rate = "25.00", Amount = "7500.00", LineTotal = "7500.00" });
        var path = Path.GetTempFileName();
        DocumentPdf.GenerateCopies(m, path, [""]);
        using (var pdf = PdfDocument.Open(path))
        {
            var words = pdf.GetPage(2).GetWords().ToList();
            // Wheat's 5000.00 and 7500.00 total 12500.00, right-aligned in the Amount column.
            Assert.Equal(words.Single(w => w.Text == "7500.00").BoundingBox.Right, words.Single(w => w.Text == "12500.00").BoundingBox.Right, 1);
        }
        File.Delete(path);
    }

    [Fact]
    public void Sale_bill_prints_a_five_figure_rate_unwrapped()
    {
        // As the Ui's PdfExporter fills a plain sale bill: jeera at 24500.00 a quintal.
        var m = new DocumentPrintModel
        {
            CompanyName = "ACME TRADERS", DocNo = "SB-7", DocDate = "10-06-2025", PartyName = "Ram Lal & Sons",
            Lines = [new() { Item = "Jeera", Hsn = "0909", Bags = "50", Qty = "25.5", Unit = "QTL", Rate = "24500.00", Amount = "624750.00" }],
            TotalBags = "50", TotalQty = "25.5", GoodsTotal = "624750.00", GrandTotal = "624750.00"
        };
        var path = Path.GetTempFileName();
        DocumentPdf.GenerateCopies(m, path, [""]);
        // A wrapped rate would split into separate words, so finding 24500.00 as one word shows it
        // stayed on a single line.
        Assert.Contains("24500.00", Text(path));
        File.Delete(path);
    }

    [Fact]
    public void Challan_prints_its_challan_value_under_challan_and_the_quantity_once()
    {
        // A delivery challan line carries only bags, quantity and unit, with no rate or amount.
        var m = new DocumentPrintModel
        {
            CompanyName = "ACME TRADERS", DocNo = "DC/0007", DocDate = "01-04-2026", PartyName = "Ram Lal & Sons", IsDeliveryChallan = true,
            Lines = [new() { Item = "Wheat", Bags = "4", Qty = "2.5", Unit = "QTL" }],
            TotalBags = "4", TotalQty = "2.5", Challan = "CH-77"
        };
        var path = Path.GetTempFileName();
        DocumentPdf.GenerateCopies(m, path, [""]);
        // Item, Bags, Challan, Qty, Unit: the value row follows its headings.
        Assert.Contains("Wheat 4 CH-77 2.5 QTL", Text(path));
        File.Delete(path);
    }

    [Theory]
    [InlineData("multitax"), InlineData("memo"), InlineData("challan"), InlineData("formi"), InlineData("formj")]
    public void Two_line_bill_prints_firm_party_number_lines_and_total_on_one_page(string layout)
    {
        // As the Ui's PdfExporter fills it for a saved document of that kind.
        var m = new DocumentPrintModel
        {
            CompanyName = "ACME TRADERS", CompanyGstin = "08AAACA1111A1Z5", DocNo = "M/0042", Series = "IJ", DocDate = "01-04-2026",
            PartyName = "Ram Lal & Sons", PartyCity = "Jaipur", PartyGstin = "08BBBCB2222B1Z1",
            IsMultitaxBill = layout == "multitax", IsMemo = layout == "memo", IsDeliveryChallan = layout == "challan",
            IsFormI = layout == "formi", IsFormJ = layout == "formj",
            Lines =
            [
                new() { Item = "Mustard Seed", Bags = "10", Qty = "5.25", Unit = "QTL", Rate = "2420.00", Amount = "12705.00", LineTotal = "12705.00" },
                new() { Item = "Wheat", Bags = "4", Qty = "2.5", Unit = "QTL", Rate = "2275.00", Amount = "5687.50", LineTotal = "5687.50" }
            ],
            TotalBags = "14", TotalQty = "7.75", GoodsTotal = "18392.50", GrandTotal = "18392.50"
        };
        var path = Path.GetTempFileName();
        DocumentPdf.GenerateCopies(m, path, [""]);
        using var pdf = PdfDocument.Open(path);
        var text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        // A two-line bill must fit on a single page in every layout.
        Assert.Equal(1, pdf.NumberOfPages);
        // A challan carries no rates or amounts: its total is the quantity.
        string[] printed = layout == "challan" ? ["Mustard Seed", "Wheat", "7.75"]
            : ["Mustard Seed", "5.25", "2420.00", "12705.00", "Wheat", "2.5", "2275.00", "5687.50", "18392.50"];
        // Firm, party, number and date are checked in every layout. The layout-specific values
        // follow, matched as substrings of the joined text, so "Ram Lal" matches "Ram Lal & Sons".
        foreach (var s in new[] { "ACME TRADERS", "Ram Lal", "M/0042", "01-04-2026" }.Concat(printed))
            Assert.Contains(s, text);
        File.Delete(path);
    }
}
