/*
 * Builds one inter-state sale bill in memory and checks the e-invoice JSON, the e-way bill JSON
 * and the Form J PDF made from it. Each e-invoice test starts from the same bill and changes only
 * the fields its case needs. It then parses the builder's output with JsonDocument and reads
 * single properties, so the assertions depend on the exact property names the builders emit. The
 * PDF test writes to a temporary file and reads the words back with PdfPig.
 */
using System.Text.Json;
using BrineZo.Domain.Entities;
using BrineZo.Reports;
using UglyToad.PdfPig;
using Xunit;

namespace BrineZo.Tests;

/// <summary>The e-invoice and e-way bill JSON, and Form J through DocumentPdf.</summary>
public class ReportsJsonTests
{
    /// <summary>
    /// The seller's state code is "08" and the buyer's is "27" by default, so the bill is
    /// inter-state and its one line carries IGST only. 500 x 60 gives 30000 in goods, plus 1500
    /// IGST at 5%, for a grand total of 31500. Passing null leaves the party's state code empty,
    /// which the validation test relies on.
    /// </summary>
    private static Document InterStateBill(string? buyerStateCode = "27") => new()
    {
        DocTypeCode = "SALE_BILL", DocNo = "GS/0042", DocDate = new DateOnly(2026, 4, 1),
        Party = new Party { Name = "Shah Traders", Gstin = "27AAACS3333C1Z2", StateCode = buyerStateCode ?? "", Pincode = "411001", Address = "Market Yard", City = "Pune" },
        GoodsTotal = 30000m, TaxTotal = 1500m, GrandTotal = 31500m,
        Lines =
        [
            new DocumentLine { LineNo = 1, Qty = 500, Rate = 60, Amount = 30000, HsnCode = "1207", IgstRate = 5, IgstAmount = 1500,
                Item = new Item { Name = "Mustard Seed", HsnCode = "1207", Unit = new Unit { Name = "KG", UqcCode = "KGS" } } }
        ]
    };

    private static readonly EInvoiceSeller Seller = new("08AAACA1111A1Z5", "ACME TRADERS", "Mandi Road", "Jaipur", "302001", "08", "", "");

    [Fact]
    public void E_invoice_for_an_inter_state_bill_carries_igst_per_line_and_passes_validation()
    {
        var doc = InterStateBill();
        Assert.Empty(EInvoiceJsonBuilder.Validate(doc, Seller));
        // The builder returns a JSON array, and its first element is the invoice for this one
        // document.
        var invoice = JsonDocument.Parse(EInvoiceJsonBuilder.Build(doc, Seller)).RootElement[0];
        var item = invoice.GetProperty("ItemList")[0];
        Assert.Equal(1500m, item.GetProperty("IgstAmt").GetDecimal());
        // GetProperty throws on a missing property, so CGST must be written as zero rather than
        // left out.
        Assert.Equal(0m, item.GetProperty("CgstAmt").GetDecimal());
        Assert.Equal("GS/0042", invoice.GetProperty("DocDtls").GetProperty("No").GetString());
    }

    [Fact]
    public void E_invoice_item_with_a_discount_keeps_assessable_equal_to_total_less_discount()
    {
        // 500 x 60.00 = 30000.00 less a 2% discount of 600.00 gives the line amount 29400.00.
        var doc = InterStateBill();
        // All four fields change together so the line stays consistent: 30000 - 600 = 29400, and
        // IGST at 5% of 29400 is 1470.
        doc.Lines[0].DiscountPct = 2; doc.Lines[0].DiscountAmount = 600; doc.Lines[0].Amount = 29400; doc.Lines[0].IgstAmount = 1470;
        var item = JsonDocument.Parse(EInvoiceJsonBuilder.Build(doc, Seller)).RootElement[0].GetProperty("ItemList")[0];
        // TotAmt is expected at the gross 30000, not at the discounted line amount, so that AssAmt
        // = TotAmt - Discount = 29400 holds.
        Assert.Equal(30000m, item.GetProperty("TotAmt").GetDecimal());
        Assert.Equal(600m, item.GetProperty("Discount").GetDecimal());
        Assert.Equal(29400m, item.GetProperty("AssAmt").GetDecimal());
    }

    [Fact]
    public void E_invoice_charges_that_reduce_a_credit_note_go_to_the_discount_not_a_negative_other_charge()
    {
        // A credit note nets its charges against the party: 30000.00 + 1500.00 tax - 300.00 charges.
        var doc = InterStateBill();
        // The grand total of 31200 is 30000 + 1500 - 300, with the charges reducing the note.
        doc.DocTypeCode = "CREDIT_NOTE"; doc.ChargesTotal = 300m; doc.GrandTotal = 31200m;
        var val = JsonDocument.Parse(EInvoiceJsonBuilder.Build(doc, Seller)).RootElement[0].GetProperty("ValDtls");
        // The 300 must show up as a positive invoice-level Discount while OthChrg stays zero, and
        // TotInvVal still equals 31200.
        Assert.Equal(0m, val.GetProperty("OthChrg").GetDecimal());
        Assert.Equal(300m, val.GetProperty("Discount").GetDecimal());
        Assert.Equal(31200m, val.GetProperty("TotInvVal").GetDecimal());
    }

    [Fact]
    public void E_invoice_validation_names_the_missing_buyer_state_code()
    {
        // Only the buyer state code is blanked, and the assertion matches the text of the issue,
        // so rewording that message breaks this test.
        var issues = EInvoiceJsonBuilder.Validate(InterStateBill(buyerStateCode: null), Seller);
        Assert.Contains(issues, i => i.Contains("Buyer GST state code"));
    }

    [Fact]
    public void E_way_bill_carries_the_transport_details_given()
    {
        var transport = new EwayTransport("O", "Supply", "INV", 302001, 411001, "1", "1200", "RJ14 GA 1234", "R",
            "08AABCT4444D1Z9", "SHIV ROADWAYS");
        var from = new EwayCompany("08AAACA1111A1Z5", "ACME TRADERS", "Mandi Road", "", "Jaipur", 8);
        var bill = JsonDocument.Parse(EwayBillJsonBuilder.Build(InterStateBill(), from, transport)).RootElement;
        var json = bill.ToString();
        // The vehicle number was passed with spaces and must appear with them removed.
        Assert.Contains("RJ14GA1234", json);
        Assert.Contains("SHIV ROADWAYS", json);
        // These are substring checks over the whole JSON text, so they show each value appears
        // somewhere but not in which field.
        Assert.Contains("1200", json);
    }

    [Fact]
    public void E_way_bill_for_a_transfer_challan_keeps_the_sub_supply_description_within_20_characters()
    {
        // The export dialog picks sub-supply 8 ("Others") for a transfer; the portal's field is Text(20).
        var doc = InterStateBill();
        doc.DocTypeCode = "TRANSFER_CHALLAN";
        // Here the second argument is the code the dialog picks, where the previous test passed
        // free text.
        var transport = new EwayTransport("O", "8", "CHL", 302001, 411001, "1", "1200", "RJ14GA1234", "R", "", "");
        var from = new EwayCompany("08AAACA1111A1Z5", "ACME TRADERS", "Mandi Road", "", "Jaipur", 8);
        var bill = JsonDocument.Parse(EwayBillJsonBuilder.Build(doc, from, transport)).RootElement.GetProperty("billLists")[0];
        // The expected value is the first 20 characters of the description written for a transfer
        // challan, so changing that text or where it is cut breaks this test.
        Assert.Equal("Transfer Challan (ou", bill.GetProperty("subSupplyDesc").GetString());
    }

    [Fact]
    public void Form_j_with_fewer_than_five_charges_prints()
    {
        // One charge is fewer than five. The test checks that generation finishes and that the
        // date, the first line and the goods total can be read back.
        var m = new DocumentPrintModel
        {
            IsFormJ = true, CompanyName = "ACME TRADERS", DocNo = "J/7", DocDate = "01-04-2026", PartyName = "Ram Lal",
            Lines = [new() { Item = "Mustard Seed", Bags = "10", Qty = "500", Rate = "60.00", Amount = "30000.00" }],
            Charges = [new() { Label = "Mandi Fee", Amount = "300.00" }],
            GoodsTotal = "30000.00", GrandTotal = "29700.00"
        };
        // GetTempFileName creates an empty file for GenerateCopies to write into. The file is
        // deleted only when every assertion before it passes.
        var path = Path.GetTempFileName();
        DocumentPdf.GenerateCopies(m, path, ["Original"]);
        using var pdf = PdfDocument.Open(path);
        // Words from every page are joined with single spaces, so "Mustard Seed 10" matches only
        // when the item name and the bag count come out as adjacent words.
        var text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("01-04-2026", text);
        Assert.Contains("Mustard Seed 10", text);
        Assert.Contains("30000.00", text);
        File.Delete(path);
    }
}
