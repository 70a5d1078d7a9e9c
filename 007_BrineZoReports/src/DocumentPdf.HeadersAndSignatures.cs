/*
 * Builds reusable QuestPDF fragments for document PDFs: a packing-list header, a centred FORM-I
 * title and two signature rows. Each method only appends items to the column or row descriptor the
 * caller passes in, so placement depends on where the caller invokes it, and no state is shared.
 * Blank optional fields from the print model are skipped rather than printed as empty labels.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    /// <summary>Packing list page header: title + company on the left, copy label + date on the right,
    /// a rule, then the buyer panel beside the bill / vehicle / G.R. numbers.</summary>
    private static void ComposePackingListHeader(ColumnDescriptor h, DocumentPrintModel m, string? copyLabel, Color black)
    {
        // Top row: the title column takes whatever width the fixed 170-point right column leaves.
        h.Item().Row(r =>
        {
            r.RelativeItem(1).Column(c =>
            {
                c.Item().Text("PACKING LIST").Bold().FontSize(PpLine);
                if (!string.IsNullOrWhiteSpace(m.CompanyName)) c.Item().Text(m.CompanyName).SemiBold().FontSize(10);
            });
            r.ConstantItem(170).AlignRight().Column(c =>
            {
                if (!string.IsNullOrWhiteSpace(copyLabel)) c.Item().Text(copyLabel!).FontSize(8).Italic();
                c.Item().Text(t => { t.Span("Date  ").SemiBold(); t.Span(m.DocDate); });
            });
        });
        h.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(black);
        h.Item().PaddingTop(5).Row(r =>
        {
            // Weights 2 and 1 give the buyer panel two thirds of the width and the number panel
            // one third.
            r.RelativeItem(2).Column(c =>
            {
                c.Item().Text("Buyer").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                c.Item().Text(m.PartyName).Bold().FontSize(11);
                // Blank parts are filtered before joining, so an empty city gives "address, state"
                // with no doubled comma; if all three are blank, no address line is added.
                string addr = string.Join(", ", new[] { m.PartyAddress, m.PartyCity, m.PartyState }.Where(x => !string.IsNullOrWhiteSpace(x)));
                if (addr.Length > 0) c.Item().Text(addr).FontSize(8.5f);
                if (!string.IsNullOrWhiteSpace(m.DeliveryAddress)) c.Item().PaddingTop(2).Text($"Deliver at: {m.DeliveryAddress}").FontSize(8.5f);
            });
            r.RelativeItem(1).Column(c =>
            {
                // Labels sit in a fixed LogoBox-wide cell so values in all three rows line up;
                // Bill No always prints, the others only when present.
                c.Item().Row(x => { x.ConstantItem(LogoBox).Text("Bill No").SemiBold(); x.RelativeItem().Text(m.DocNo); });
                if (!string.IsNullOrWhiteSpace(m.VehicleNo)) c.Item().PaddingTop(2).Row(x => { x.ConstantItem(LogoBox).Text("Vehicle No").SemiBold(); x.RelativeItem().Text(m.VehicleNo); });
                if (!string.IsNullOrWhiteSpace(m.GrNo)) c.Item().PaddingTop(2).Row(x => { x.ConstantItem(LogoBox).Text("G.R. No").SemiBold(); x.RelativeItem().Text(m.GrNo); });
            });
        });
        // This empty padded item leaves a 5-point gap below the header.
        h.Item().PaddingTop(5);
    }

    /// <summary>FORM-I title block, centred.</summary>
    private static void ComposeFormITitle(ColumnDescriptor c)
    {
        c.Item().AlignCenter().Text("FORM-I").Bold().FontSize(13);
        c.Item().AlignCenter().Text("See Rule 24(12) & 24(13)");
    }

    /// <summary>Signature row: purchaser on the left, commission agent on the right.</summary>
    private static void ComposePurchaserSignatureRow(RowDescriptor r)
    {
        // Equal weights split the row in half, and right-aligning the second label puts the two
        // signatures at opposite margins.
        r.RelativeItem(1).Text("Purchaser's Signature");
        r.RelativeItem(1).AlignRight().Text("Kaccha Arhti Signature");
    }

    /// <summary>Signature row: farmer on the left, commission agent on the right.</summary>
    private static void ComposeFarmerSignatureRow(RowDescriptor r)
    {
        r.RelativeItem(1).Text("Farmer's Signature");
        r.RelativeItem(1).AlignRight().Text("Kaccha Arhti Signature");
    }
}
