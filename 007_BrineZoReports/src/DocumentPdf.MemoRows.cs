/*
 * Lays out the bordered body of a purchase or sale memo as a QuestPDF document, plus the helper
 * rows for totals, round-off, net amount and charges. ComposeMemo builds one memo copy from top to
 * bottom: a company and party header, a goods table whose columns depend on the lines, then
 * optional vehicle and agent details, charges and signatures. Each helper fills a RowDescriptor it
 * is handed and reads only the print model, so the caller decides where and in what order the rows
 * appear.
 */
using BrineZo.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    private static void SubTotalRow(RowDescriptor x, DocumentPrintModel m)
    {
        x.RelativeItem().Text("Sub Total").Bold();
        // The amount sits in a fixed LogoBox-wide column, so it lines up with the amounts drawn by
        // ChargeRow and TaxRow.
        x.ConstantItem(LogoBox).AlignRight().Text(m.GoodsExpCommTotal).Bold();
    }

    private static void GoodsTotalsRow(RowDescriptor tr, DocumentPrintModel m)
    {
        // One line with a non-blank gate pass number is enough to add a gate pass column to every
        // row.
        bool hasGatePass = m.Lines.Any(l => !string.IsNullOrWhiteSpace(l.GatePassNo));
        // With a gate pass the leading spacer shrinks to 2.4 and a 1.4 column follows, giving 3.8
        // in total instead of 3. The empty items that follow are spacers, so the bag, quantity and
        // total values land at fixed proportional positions.
        tr.RelativeItem(hasGatePass ? 2.4f : 3f);
        if (hasGatePass)
            tr.RelativeItem(1.4f);
        tr.RelativeItem(0.9f).AlignCenter().Text(m.TotalBags).Bold();
        tr.RelativeItem(0.9f);
        tr.RelativeItem(0.9f);
        tr.RelativeItem(1.3f).AlignRight().PaddingRight(3).Text(m.TotalQty).Bold();
        tr.RelativeItem(1.1f);
        tr.RelativeItem(1.5f).AlignRight().PaddingRight(3).Text(m.GoodsTotal).Bold();
        tr.RelativeItem(4f).AlignRight().PaddingRight(4).Text(m.GoodsExpCommTotal).Bold();
    }

    private static void RoundOffRow(RowDescriptor r, DocumentPrintModel m)
    {
        // The empty relative item takes up the spare width and pushes the 200-point label and
        // value block to the right edge.
        r.RelativeItem();
        r.ConstantItem(200).Row(x =>
        {
            x.RelativeItem().AlignRight().Text("Round Off");
            x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text(m.RoundOff);
        });
    }

    private static void NetAmountRow(RowDescriptor r, DocumentPrintModel m)
    {
        r.RelativeItem().PaddingLeft(4).Text(t =>
        {
            t.Span("Rupees :- ").Bold();
            t.Span(m.AmountInWords).Bold();
        });
        // This uses the same 200-point block and PpBookNoX value width as RoundOffRow, so the net
        // amount lines up under the round-off figure.
        r.ConstantItem(200).Row(x =>
        {
            x.RelativeItem().AlignRight().Text("Net Amount").Bold();
            x.ConstantItem(PpBookNoX).AlignRight().PaddingRight(4).Text(m.GrandTotal).Bold();
        });
    }

    private static void AadhtiHeaderRow(
        RowDescriptor r, DocumentPrintModel m,
        string aadhtiName, List<string> aadhtiLines,
        string purchaserName, List<string> purchaserLines, string refNo)
    {
        // The two relative weights give the party blocks two thirds of the width and the number
        // and date block one third.
        r.RelativeItem(2).Column(c =>
        {
            PartyBlock(c, "Kaccha Aadhti :-", aadhtiName, aadhtiLines, 10f);
            c.Item().PaddingTop(2);
            PartyBlock(c, "Purchaser's Name :-", purchaserName, purchaserLines, 9f);
        });
        r.RelativeItem().AlignMiddle().Column(c =>
        {
            c.Item().Row(x =>
            {
                x.ConstantItem(62).Text("No:").Bold();
                x.RelativeItem().Text(m.IsFormICredit ? refNo : m.DocNo);
            });
            if (m.IsFormICredit)
                c.Item().PaddingTop(3).Row(x => FormICreditRow(x, m));
            c.Item().PaddingTop(3).Row(x => DocDateRow(x, m));
        });
    }

    private static void ChargeRow(RowDescriptor x, DocumentPrintModel.AmountRow ch)
    {
        // ChargeRow and TaxRow lay out a label and amount in exactly the same way.
        x.RelativeItem().Text(ch.Label).FontSize(8.5f);
        x.ConstantItem(LogoBox).AlignRight().Text(ch.Amount);
    }

    private static void TaxRow(RowDescriptor x, DocumentPrintModel.AmountRow tx)
    {
        x.RelativeItem().Text(tx.Label).FontSize(8.5f);
        x.ConstantItem(LogoBox).AlignRight().Text(tx.Amount);
    }

    private static void ComposeMemo(ColumnDescriptor outer, Color black, DocumentPrintModel m, bool purchase, string copyLabel)
    {
        outer.Item().Border(1.2f).BorderColor(black).Column(col =>
        {
            col.Item().PaddingHorizontal(6).PaddingVertical(4).Column(h =>
            {
                h.Item().Row(r =>
                {
                    r.RelativeItem().Text(t =>
                    {
                        t.Span("GSTIN   ");
                        t.Span(m.CompanyGstin);
                    });
                    // The purchase flag picks the title here, the party label below and the extra
                    // Ref No row, and it is passed on to SignatureRow.
                    r.RelativeItem().AlignCenter().Text(purchase ? "Purchase Memo" : "Sale Memo").Bold().FontSize(13);
                    r.RelativeItem().AlignRight().Text(copyLabel).FontSize(8).FontColor(Colors.Grey.Darken2);
                });
                h.Item().PaddingTop(2).AlignCenter().Text(m.CompanyName).Bold().FontSize(13);
                // Blank parts are dropped before joining, so a missing city gives no trailing
                // comma, and the line is skipped when nothing remains.
                string companyAddress = string.Join(", ", new[] { m.CompanyAddress, m.CompanyCity }.Where(IsAddressPart));
                if (companyAddress.Length > 0)
                    h.Item().AlignCenter().Text(companyAddress).FontSize(8.5f);
                if (!string.IsNullOrWhiteSpace(m.CompanyPhone))
                    h.Item().AlignCenter().Text("Ph No:- " + m.CompanyPhone).FontSize(8);
                if (m.IsCancelled)
                    h.Item().AlignCenter().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                h.Item().PaddingTop(3).Row(r =>
                {
                    r.RelativeItem(2).Column(c =>
                    {
                        c.Item().Text(purchase ? "Seller Detail :-" : "Buyer (Bill to) :-").SemiBold().FontSize(8.5f);
                        c.Item().Text(m.PartyName).Bold().FontSize(10);
                        string partyAddress = string.Join(", ", new[] { m.PartyAddress, m.PartyCity, m.PartyState }.Where(x => !string.IsNullOrWhiteSpace(x)));
                        if (partyAddress.Length > 0)
                            c.Item().Text(partyAddress).FontSize(8.5f);
                        // The party GSTIN line is only added when the value is non-empty.
                        if (!string.IsNullOrEmpty(m.PartyGstin))
                            c.Item().Text("GSTIN:- " + m.PartyGstin).FontSize(8.5f);
                    });
                    r.RelativeItem().AlignMiddle().Column(c =>
                    {
                        c.Item().Row(x =>
                        {
                            x.ConstantItem(64).Text("No:").Bold();
                            x.RelativeItem().Text(m.DocNo);
                        });
                        // Ref No appears only on purchase memos that carry a PiNo.
                        if (purchase && !string.IsNullOrEmpty(m.PiNo))
                        {
                            c.Item().PaddingTop(3).Row(x =>
                            {
                                x.ConstantItem(64).Text("Ref No:").Bold();
                                x.RelativeItem().Text(m.PiNo);
                            });
                        }
                        c.Item().PaddingTop(3).Row(x =>
                        {
                            x.ConstantItem(64).Text("Date:").Bold();
                            x.RelativeItem().Text(m.DocDate);
                        });
                    });
                });
            });

            // Batch and Expiry columns are added only when at least one line has a batch, and they
            // then appear for every line.
            bool hasBatch = m.Lines.Any(LineHasBatch);
            // Each tuple holds a column weight, a header, an alignment code (L, C or R), a
            // per-line value getter and a footer total. Only Units, Qty and Amount have totals.
            // Without batch the weights add up to 8.55, so Commodity gets 2.6/8.55, about 30% of
            // the width. With batch they add up to 11.55 and Commodity's share falls to about
            // 22.5%.
            var gcols = new List<(float Weight, string Title, char Align, Func<DocumentPrintModel.LineRow, string> Value, string Total)>
            {
                (2.6f, "Commodity", 'L', LineCommodity, ""),
                (1.1f, "Info", 'L', LineInfo, "")
            };
            if (hasBatch)
            {
                gcols.Add((1.3f, "Batch", 'L', LineBatch, ""));
                gcols.Add((1.7f, "Expiry", 'C', LineExpiry, ""));
            }
            gcols.Add((1.1f, "Units", 'C', LineUnits, m.TotalBags));
            gcols.Add((1.15f, "Qty", 'R', LineQty, m.TotalQty));
            gcols.Add((1.1f, "Rate", 'R', LineRate, ""));
            gcols.Add((1.5f, "Amount", 'R', LineAmount, m.GoodsTotal));

            // The same gcols list drives both the body rows and the totals row, which keeps
            // headers, values and totals in the same columns.
            col.Item().BorderTop(1.2f).BorderColor(black).MinHeight(SignatureWidth).Row(r => GoodsTableRow(r, gcols, m, black));
            col.Item().BorderTop(1.2f).BorderColor(black).PaddingVertical(2).Row(r => GoodsTableTotalRow(r, gcols));

            // Empty parts are filtered out before joining with five spaces. If only a vehicle
            // number is set, the result is just "Vehicle No: X", with no stray separator.
            string vehAgent = string.Join("     ", new[]
            {
                !string.IsNullOrWhiteSpace(m.VehicleNo) ? "Vehicle No: " + m.VehicleNo : "",
                !string.IsNullOrWhiteSpace(m.AgentName) ? "Agent: " + m.AgentName : ""
            }.Where(IsFilled));
            // The row is also drawn when only a round-off value exists, so that value is never
            // left without a place on the memo.
            if (vehAgent != "" || !string.IsNullOrWhiteSpace(m.RoundOff))
                col.Item().BorderTop(1).BorderColor(black).PaddingVertical(2).Row(r => VehicleAgentRow(r, vehAgent, m));

            col.Item().BorderTop(1).BorderColor(black).PaddingVertical(3).Row(r => ChargesRow(r, m));
            // The padding above the signature row leaves blank space for handwritten signatures.
            col.Item().BorderTop(1.2f).BorderColor(black).PaddingTop(28).PaddingHorizontal(6).PaddingBottom(6).Row(r => SignatureRow(r, m, purchase));
        });
    }
}
