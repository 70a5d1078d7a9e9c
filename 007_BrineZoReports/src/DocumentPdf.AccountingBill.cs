/*
 * Builds the content area of an accounting bill page with QuestPDF's fluent API. It stacks a
 * masthead, a buyer box beside a number and date box, a four-column journal table with totals, an
 * optional narration and a signature strip inside one bordered frame. All text comes from the
 * DocumentPrintModel, and copyLabel only sets the caption at the top right.
 */
using System;
using System.Linq;
using BrineZo.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    /// <summary>Accounting bill: masthead + framed Buyer/No-Date box + Account/Dr/Cr/Remark journal + Narration + E&amp;OE.</summary>
    static void AccountingBillContent(PageDescriptor page, DocumentPrintModel m, string copyLabel)
        => page.Content().Column(outer =>   // Column-in-Column gives a hard outer frame
        {
            // The 1.5-point border draws the outer frame. Each later section draws only a 1-point
            // top rule, so the sections read as stacked boxes inside that frame.
            outer.Item().Border(1.5f).BorderColor(FrameColor).Column(col =>
            {
            // ===== Masthead =====
            Masthead(col, m, head =>
            {
                head.Item().Row(r =>
                {
                    // The GSTIN moves 78 points right only when LogoBytes is non-null. With no
                    // logo it starts at the left edge of the row.
                    r.RelativeItem().PaddingLeft(m.LogoBytes is null ? 0 : 78).Text($"GSTIN :- {m.CompanyGstin}").FontSize(8).SemiBold();
                    r.RelativeItem().AlignCenter().Text(m.EffectiveBillTitle).FontSize(8).Italic();
                    r.RelativeItem().AlignRight().Text(copyLabel).FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                });
                head.Item().AlignCenter().Text(m.CompanyName).FontSize(17).Bold();
                // Address and city lines are dropped when they equal the empty string, so no blank
                // rows are left in the masthead.
                if (m.CompanyAddress != "") head.Item().AlignCenter().Text(m.CompanyAddress).FontSize(9);
                if (m.CompanyCity != "")    head.Item().AlignCenter().Text(m.CompanyCity).FontSize(9);
                // The phone is always printed, and the email part is appended only when it is
                // non-empty; with no email the line ends right after the phone number.
                head.Item().AlignCenter().Text($"Ph No:- {m.CompanyPhone}{(m.CompanyEmail != "" ? $"   Email:- {m.CompanyEmail}" : "")}").FontSize(8);
                if (m.IsCancelled) head.Item().AlignCenter().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                head.Item().PaddingBottom(4);
            });

            // ===== Buyer box (left) + No/Date box (right) =====
            col.Item().BorderTop(1).BorderColor(RuleColor).Row(r =>
            {
                // The relative widths 2 and 1.5 give the buyer box 4/7 of the row and the number
                // and date box 3/7.
                r.RelativeItem(2).Padding(6).Column(c =>
                {
                    c.Item().Text("Buyer (Bill to) :-").FontSize(8).SemiBold();
                    c.Item().Text(m.PartyName).Bold().Italic();
                    if (m.PartyAddress != "") c.Item().Text(m.PartyAddress).FontSize(8);
                    c.Item().Text(t =>
                    {
                        t.Span(m.PartyState).FontSize(8);
                        // The state code shares one text line with the state, and its label is
                        // added only when there is a code.
                        if (m.PartyStateCode != "") { t.Span("      State Code : ").SemiBold().FontSize(8); t.Span(m.PartyStateCode).FontSize(8); }
                    });
                    if (!string.IsNullOrEmpty(m.PartyGstin)) c.Item().Text($"GSTIN:- {m.PartyGstin}").FontSize(8);
                    // A separate empty item adds a 4-point gap above Place of Supply, and both
                    // appear only when PlaceOfSupply is non-empty.
                    if (m.PlaceOfSupply != "") { c.Item().PaddingTop(4); Field(c, "Place of Supply : ", m.PlaceOfSupply); }
                });
                r.RelativeItem(1.5f).BorderLeft(1).BorderColor(RuleColor).Padding(8).Column(c =>
                {
                    BigField(c, "No", m.DocNo);
                    BigField(c, "Date", m.DocDate);
                });
            });

            // ===== Journal table =====
            col.Item().BorderTop(1).BorderColor(RuleColor).MinHeight(180).PaddingHorizontal(6).PaddingTop(6).Column(dc =>
            {
                // The container above keeps the journal area at least 180 points tall, so a bill
                // with few rows still has a full-sized table region.
                dc.Item().Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The relative widths total 8.2, so Account takes about 37% of the table,
                        // Debit and Credit about 17% each, and Remark about 29%.
                        cols.RelativeColumn(3);     // Account
                        cols.RelativeColumn(1.4f);  // Debit
                        cols.RelativeColumn(1.4f);  // Credit
                        cols.RelativeColumn(2.4f);  // Remark
                    });

                    table.Header(h =>
                    {
                        h.Cell().Element(HeaderCell).Text("Account").SemiBold();
                        h.Cell().Element(HeaderCell).AlignRight().Text("Debit").SemiBold();
                        h.Cell().Element(HeaderCell).AlignRight().Text("Credit").SemiBold();
                        h.Cell().Element(HeaderCell).Text("Remark").SemiBold();
                    });

                    // Cells fill the four columns left to right. Each row must add exactly four
                    // cells or every later cell shifts column.
                    foreach (var j in m.JournalRows)
                    {
                        table.Cell().Element(Cell).Text(j.Account);
                        table.Cell().Element(Cell).AlignRight().Text(j.Debit);
                        table.Cell().Element(Cell).AlignRight().Text(j.Credit);
                        table.Cell().Element(Cell).Text(j.Remark);
                    }

                    table.Cell().Element(FooterCell).Text("Total").SemiBold();
                    // The Debit and Credit totals are summed separately by SumAmounts from the
                    // same row values printed above.
                    table.Cell().Element(FooterCell).AlignRight().Text(SumAmounts(m.JournalRows.Select(x => x.Debit))).Bold();
                    table.Cell().Element(FooterCell).AlignRight().Text(SumAmounts(m.JournalRows.Select(x => x.Credit))).Bold();
                    // The empty cell fills the Remark column to complete the four-cell footer row.
                    table.Cell().Element(FooterCell).Text("");
                });

                if (!string.IsNullOrEmpty(m.Narration))
                {
                    dc.Item().PaddingTop(10).Text(t =>
                    {
                        t.Span("Narration: ").SemiBold();
                        t.Span(m.Narration);
                    });
                }
            });

            // ===== E&OE + signature (bottom of frame) =====
            col.Item().BorderTop(1).BorderColor(RuleColor).Padding(6).Row(row =>
            {
                // Bottom alignment lines E. & O.E. up with the lower edge of the signature column.
                row.RelativeItem().AlignBottom().Text("E. & O.E.").FontSize(7);
                row.RelativeItem().AlignRight().Column(c =>
                {
                    c.Item().Text("For " + m.CompanyName).FontSize(8);
                    // The 16-point top padding leaves blank space between the company line and the
                    // signatory caption.
                    c.Item().PaddingTop(16).Text("Authorised Signatory").FontSize(8);
                });
            });
            });  // end framed column
        });
}
