namespace BrineZo.Reports;

/// <summary>
/// One layout a sale bill can print in: <c>MANDI</c> (the classic bill, the default and the
/// fallback for an unknown or missing key), <c>GST</c> (a plain tax invoice) and
/// <c>MULTITAX</c> (per-line tax rates).
/// </summary>
/// <param name="Key">The stored key: MANDI, GST or MULTITAX.</param>
/// <param name="Name">The operator's-eye name, shown in the template picker.</param>
/// <param name="Description">One line on when to choose it.</param>
public sealed record BillTemplate(string Key, string Name, string Description);

/// <summary>
/// The sale bill's print templates and a worked sample of each for the picker's preview.
/// The Mandi Bill is the default, and the fallback for any key that is not recognised.
/// </summary>
public static class BillTemplates
{
    /// <summary>
    /// These are the values stored with a bill. Renaming one sends every stored row holding the old
    /// value to the Mandi Bill through Normalise.
    /// </summary>
    public const string Mandi = "MANDI";        // the existing bill (default / fallback)
    public const string Gst = "GST";        // plain tax invoice
    public const string MultiTax = "MULTITAX";  // per-line CGST/SGST|IGST

    /// <summary>
    /// Keys here must stay upper-case. Get compares the upper-cased key with ==, so a mixed-case
    /// key would make First throw.
    /// </summary>
    public static readonly IReadOnlyList<BillTemplate> All = new[]
    {
        new BillTemplate(Mandi, "Mandi Bill (classic)",
            "The bill this app has always printed. Goods on the left with an expenses and GST panel down the right, and the Average Rate / Freight boxes beneath. Use it where the bill carries dami, labour, market fee and the rest."),
        new BillTemplate(Gst, "GST Tax Invoice",
            "A plain tax invoice. Description of Goods / HSN-SAC / GST% / Qty / Rate / Per / Amount across the page, each item's own description under its name, the firm's full details in the heading, Buyer and Consignee blocks, and only the tax rows beneath the goods - no expenses panel."),
        new BillTemplate(MultiTax, "Bill Multi Tax",
            "Every line carries its own tax rate - CGST and SGST within the state, IGST outside it - with the expenses listed in their own table underneath, each with its tax. Use it where one bill mixes commodities taxed at different rates.")
    };

    /// <summary>The key a store holds, normalised: upper-cased, and an unknown value mapped to
    /// <see cref="Mandi"/>. Every report goes through this, so a legacy row or a typo still prints.</summary>
    public static string Normalise(string key) =>
        All.Any(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase))
            ? key.ToUpperInvariant()
            : Mandi;

    /// <summary>The template for a key, falling back to the Mandi Bill.</summary>
    public static BillTemplate Get(string key)
    {
        // Normalise returns either a key from All or Mandi, so First always finds a match. A null
        // or space-padded key matches nothing, since nothing is trimmed, and so becomes Mandi.
        var k = Normalise(key);
        return All.First(t => t.Key == k);
    }

    /// <summary>A worked sample of a template for the picker's preview - the same numbers on every
    /// page, so choosing a template means choosing a look, nothing else. Firm details, HSN, the
    /// vehicle row, signature and logo are all filled in, so the preview exercises what the
    /// template offers.</summary>
    /// <param name="logo">The firm's logo, when one has been set, so the preview carries it like
    /// a real bill.</param>
    public static DocumentPrintModel Sample(string key, byte[]? logo = null,
        bool swapHeaderFooter = false, byte[]? signature = null)
    {
        // The two flags never both hold, and the Mandi Bill leaves both false. Swapping header and
        // footer gives the GST invoice the Mandi ones and the other two templates the GST ones.
        var gst = Normalise(key) == Gst;
        var mt = Normalise(key) == MultiTax;
        var m = new DocumentPrintModel
        {
            CompanyName = "YOUR FIRM NAME", CompanyAddress = "Shop No. 24-25, New Grain Market",
            CompanyCity = "Panipat", CompanyDistrict = "Panipat", CompanyState = "Haryana",
            CompanyPincode = "132103", CompanyPhone = "0180-2650123",
            CompanyEmail = "info@yourfirm.example", CompanyGstin = "06AAACM1234A1Z7", CompanyPan = "AAACM1234A",
            LogoBytes = logo,
            SignatureBytes = signature, IsGstSaleBill = gst, IsMultitaxBill = mt,
            UseGstHeaderFooter = swapHeaderFooter && !gst,
            UseMandiHeaderFooter = swapHeaderFooter && gst,
            DocNo = "SB-0001", DocDate = "01-04-2026", DueDate = "16-04-2026", PrintTime = "11:42 AM",
            VehicleNo = "HR-06-AB-4421", GrNo = "7781", GrDate = "01-04-2026", PoNo = "PO/001",
            DeliveryAddress = "Sector 25, HSIIDC, Panipat",
            PartyName = "SAMPLE BUYER & CO.", PartyAddress = "Model Town, Panipat",
            PartyState = "Haryana", PartyStateCode = "06", PartyGstin = "06AAHCD1234F1ZK",
            PlaceOfSupply = "Haryana",
            TotalBags = "220", TotalQty = "110", GoodsTotal = "1,94,000.00",
            GoodsExpCommTotal = "1,94,000.00", TaxTotal = "9,700.00", InvoiceExact = "2,03,700.00",
            GrandTotal = "2,03,700.00", AvgWithoutExp = "1,763.64", AvgWithExp = "1,851.82",
            AmountInWords = "Rupees Two Lakh Three Thousand Seven Hundred Only",
            Jurisdiction = "Panipat"
        };
        // Qty is bags × pack in kg over 100: 120 × 50 = 6,000 kg = 60 Qtl. So the amount is 60 ×
        // 2,150 = 1,29,000, and 2,150 × 1.05 = 2,257.50 including tax. With the next line the
        // totals come to 220 bags, 110 Qtl and 1,94,000.
        m.Lines.Add(new DocumentPrintModel.LineRow { Item = "Wheat (Sharbati)", Description = "New crop", Hsn = "1001", Gst = "5", Bags = "120", Pack = "50", Qty = "60", Rate = "2150.00", RateIncTax = "2257.50", Unit = "Qtl", Amount = "1,29,000.00" });
        m.Lines.Add(new DocumentPrintModel.LineRow { Item = "Mustard Seed", Description = "Grade A", Hsn = "1207", Gst = "5", Bags = "100", Pack = "50", Qty = "50", Rate = "1300.00", RateIncTax = "1365.00", Unit = "Qtl", Amount = "65,000.00" });
        // 2.5% of 1,94,000 is 4,850 each, 9,700 in all, and 1,94,000 + 9,700 = 2,03,700. The
        // averages are per quintal: 1,94,000 / 110 = 1,763.64 and 2,03,700 / 110 = 1,851.82.
        m.Taxes.Add(new DocumentPrintModel.AmountRow { Label = "CGST @2.5%", Amount = "4,850.00" });
        m.Taxes.Add(new DocumentPrintModel.AmountRow { Label = "SGST @2.5%", Amount = "4,850.00" });
        // Only the plain tax invoice leaves out the expense table and the Average Rate card, so
        // the sample shows them exactly as a real bill of that template does.
        if (!gst)
        {
            // Labour at 5 a bag is 220 × 5 = 1,100, and the market fee is 1% of 1,94,000 = 1,940.
            // The totals below take in the 3,040: 1,94,000 + 3,040 = 1,97,040, plus the unchanged
            // 9,700 tax gives 2,06,740.
            m.Charges.Add(new DocumentPrintModel.AmountRow { Label = "Labour @5", Amount = "1,100.00" });
            m.Charges.Add(new DocumentPrintModel.AmountRow { Label = "Market Fee @1", Amount = "1,940.00" });
            m.ChargesTotal = "3,040.00";
            m.GoodsExpCommTotal = "1,97,040.00";
            m.InvoiceExact = "2,06,740.00";
            m.GrandTotal = "2,06,740.00";
            m.AmountInWords = "Rupees Two Lakh Six Thousand Seven Hundred Forty Only";
            m.ShowAvgRate = true;
        }
        else
        {
            // The tax invoice shows each item's description, unit, pack and rate including tax.
            m.ShowUnitCol = m.ShowPackCol = m.ShowDescriptionCol = true;
            m.ShowRateIncTaxCol = true;
        }
        // Multi-tax is never the GST key, so the expense rows added above are always present for
        // the second loop.
        if (mt)
        {
            foreach (var l in m.Lines)
            {
                l.CgstRate = l.SgstRate = "2.5";
                // The split — within-state, so the preview shows CGST and SGST, not IGST.
                // 2.5% each of the taxable value.
                l.CgstAmt = l.SgstAmt = l.Item.StartsWith("Wheat") ? "3,225.00" : "1,625.00";
                // The line total is the amount plus both halves of the tax: 1,29,000 + 2 × 3,225 =
                // 1,35,450.
                l.LineTotal = l.Item.StartsWith("Wheat") ? "1,35,450.00" : "68,250.00";
            }
            // Each expense row carries the same CGST/SGST split on the sample.
            foreach (var r in m.Charges) { r.CgstRate = r.SgstRate = "2.5"; r.CgstAmt = r.SgstAmt = "27.50"; r.Total = r.Amount; }
        }
        return m;
    }

    /// <summary>The sample as PNG pages.</summary>
    public static List<byte[]> SampleImages(string key, byte[]? logo = null,
        bool swapHeaderFooter = false, byte[]? signature = null) =>
        DocumentPdf.GenerateImages(Sample(key, logo, swapHeaderFooter, signature), [""]);
}
