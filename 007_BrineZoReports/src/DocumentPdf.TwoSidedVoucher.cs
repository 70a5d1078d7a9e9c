/*
 * Lays out a two-sided voucher page with QuestPDF, with credit entries on the left and debit
 * entries on the right of one table. Journal rows are filtered with HasValue on Credit and on
 * Debit, so a row passing both filters appears on both sides. An opening balance is put at the top
 * of the credit side and a closing balance at the bottom of the debit side, and each side is
 * totalled before layout. The page then shows the company and document heading, the paired table
 * with totals, an optional narration and a signature block, with page numbering in the footer.
 */
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace BrineZo.Reports;

public static partial class DocumentPdf
{
    /// <summary>
    /// Serves as the company name's font size and as the width of the blank spacer column between
    /// the two sides.
    /// </summary>
    const float PpLine = 14f;

    static void TwoSidedVoucherContent(PageDescriptor page, DocumentPrintModel m)
    {
        // Prints "Page X of Y" in the footer, using the page count QuestPDF resolves for the whole
        // document.
        page.Footer().AlignRight().Text(t =>
        {
            t.Span("Page ").FontSize(7);
            t.CurrentPageNumber().FontSize(7);
            t.Span(" of ").FontSize(7);
            t.TotalPages().FontSize(7);
        });

        // Adds only the values that parse as decimals and silently skips the rest; with no
        // parsable values it returns "0.00". For example, "100.50", "abc" and "20" give "120.50".
        static string Sum(IEnumerable<string> v)
        {
            decimal total = 0;
            foreach (var x in v)
                if (decimal.TryParse(x, out var n)) total += n;
            return total.ToString("0.00");
        }

        var credits = m.JournalRows.Where(j => HasValue(j.Credit)).ToList();
        var debits = m.JournalRows.Where(j => HasValue(j.Debit)).ToList();
        // The check ignores case, so any type label containing "cash", such as "Cash Book",
        // switches both column headings to Receipt and Payment.
        bool cash = m.TypeLabel.ToUpperInvariant().Contains("CASH");
        string crLabel = cash ? "Receipt (Cr.)" : "Amount (Cr.)";
        string drLabel = cash ? "Payment (Dr.)" : "Amount (Dr.)";

        var credit = new List<DocumentPrintModel.JournalRow>();
        // The opening balance must be added before the other credits so that it becomes the first
        // credit row and is included in crTotal.
        if (!string.IsNullOrEmpty(m.CashOpening))
            credit.Add(new DocumentPrintModel.JournalRow { Account = "Opening Balance", Remark = "b/d", Credit = m.CashOpening });
        credit.AddRange(credits);

        var debit = new List<DocumentPrintModel.JournalRow>(debits);
        // The closing balance is appended after the debits so that it becomes the last debit row
        // and is counted in drTotal.
        if (!string.IsNullOrEmpty(m.CashClosing))
            debit.Add(new DocumentPrintModel.JournalRow { Account = "Closing Balance", Remark = "c/d", Debit = m.CashClosing });

        string crTotal = Sum(credit.Select(r => r.Credit));
        string drTotal = Sum(debit.Select(r => r.Debit));

        page.Content().Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(m.CompanyName).Bold().FontSize(PpLine);
                    c.Item().Text(m.CompanyAddress + ", " + m.CompanyCity);
                    c.Item().Text("GSTIN: " + m.CompanyGstin + "   Ph: " + m.CompanyPhone).FontSize(8);
                });
                row.ConstantItem(180).Column(c =>
                {
                    c.Item().AlignRight().Text(m.TypeLabel).Bold().FontSize(10);
                    if (m.IsCancelled)
                        c.Item().AlignRight().Text("*** CANCELLED ***").Bold().FontColor(Colors.Red.Medium);
                    c.Item().AlignRight().Text(t =>
                    {
                        t.Span("Date: ").SemiBold();
                        t.Span(m.DocDate);
                    });
                });
            });

            col.Item().PaddingTop(6).Table(table =>
            {
                // Sets up seven columns, three per side plus a fixed spacer. Every row below must
                // add exactly seven cells, or later cells shift into the wrong columns.
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(2); cols.RelativeColumn(1.3f); cols.RelativeColumn(1.4f);
                    cols.ConstantColumn(PpLine);
                    cols.RelativeColumn(2); cols.RelativeColumn(1.3f); cols.RelativeColumn(1.4f);
                });

                table.Header(h =>
                {
                    static IContainer TH(IContainer c) => c.BorderBottom(1).Padding(3).PaddingBottom(1);
                    h.Cell().Element(TH).Text("Particulars").SemiBold();
                    h.Cell().Element(TH).Text("Remarks").SemiBold();
                    h.Cell().Element(TH).AlignRight().Text(crLabel).SemiBold();
                    h.Cell().Element(TH).Text("");
                    h.Cell().Element(TH).Text("Particulars").SemiBold();
                    h.Cell().Element(TH).Text("Remarks").SemiBold();
                    h.Cell().Element(TH).AlignRight().Text(drLabel).SemiBold();
                });

                // Adds a single cell spanning all seven columns that shows the document date above
                // the entries.
                table.Cell().ColumnSpan(7).PaddingTop(3).PaddingBottom(1).PaddingHorizontal(3)
                    .Text(m.DocDate).Bold();

                // Pairs entries by index, and the shorter side gets blank cells. For example, 3
                // credit rows and 5 debit rows give 5 table rows, and the last two have empty
                // credit cells.
                int rows = System.Math.Max(credit.Count, debit.Count);
                for (int i = 0; i < rows; i++)
                {
                    var cr = i < credit.Count ? credit[i] : null;
                    var dr = i < debit.Count ? debit[i] : null;
                    table.Cell().Element(BillCell).Text(cr?.Account ?? "");
                    table.Cell().Element(BillCell).Text(cr?.Remark ?? "");
                    table.Cell().Element(BillCell).AlignRight().Text(cr?.Credit ?? "");
                    table.Cell().Element(BillCell).Text("");
                    table.Cell().Element(BillCell).Text(dr?.Account ?? "");
                    table.Cell().Element(BillCell).Text(dr?.Remark ?? "");
                    table.Cell().Element(BillCell).AlignRight().Text(dr?.Debit ?? "");
                }

                // The totals row keeps the seven-cell pattern, with the word Total under Remarks
                // and each side's total under its amount column.
                static IContainer TT(IContainer c) => c.BorderTop(1).Padding(3).PaddingBottom(1);
                table.Cell().Element(TT).Text("");
                table.Cell().Element(TT).Text("Total ------->").Bold();
                table.Cell().Element(TT).AlignRight().Text(crTotal).Bold();
                table.Cell().Element(TT).Text("");
                table.Cell().Element(TT).Text("");
                table.Cell().Element(TT).Text("Total ------->").Bold();
                table.Cell().Element(TT).AlignRight().Text(drTotal).Bold();
            });

            // Adds the narration only when it is non-empty, so a blank narration leaves no label
            // behind.
            if (!string.IsNullOrEmpty(m.Narration))
                col.Item().PaddingTop(12).Text(t =>
                {
                    t.Span("Narration: ").SemiBold();
                    t.Span(m.Narration);
                });

            col.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().AlignLeft().AlignBottom().Text("E. & O.E.").FontSize(7);
                row.RelativeItem().AlignRight().Column(c =>
                {
                    c.Item().PaddingTop(14).Text("For " + m.CompanyName).FontSize(8);
                    c.Item().PaddingTop(12).Text("Authorised Signatory").FontSize(8);
                });
            });
        });
    }
}
