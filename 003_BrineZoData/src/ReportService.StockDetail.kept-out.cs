using BrineZo.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.StockDetail.cs.
public partial class ReportService
{
    /// <summary>Tag-wise print (barcode stickers): one record per serial (third party item)
    /// sold in the range; issued stock and returned serials are excluded by
    /// StockMoveService.TaggedOut.</summary>
    public async Task<List<TagPrintRow>> TagPrintAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Rows come sorted by invoice date and then by third party item.
        var rows = await (
            from si in db.SaleItems.AsNoTracking()
            from t in si.Tags.Where(tg => tg.ThirdPartyItemId != null)
            where si.SaleDocument.EffectiveType == SaleDocType.Sale
                  && si.SaleDocument.InvoiceDate >= @from && si.SaleDocument.InvoiceDate <= to
                  // do not print labels for a tagged unit that came back
                  && StockMoveService.TaggedOut(db, si.Tags)
            orderby si.SaleDocument.InvoiceDate, t.ThirdPartyItemId
            select new TagPrintRow(t.ThirdPartyItem!.Name, t.ThirdPartyItem!.TagNo + (si.ItemBarcode != null && si.ItemBarcode.BarcodeNo > 0 ? t.SerialNo : ""), t.SerialNo, si.SaleDocument.InvoiceDate, si.SaleDocument.DocNo, si.SaleDocument.Party!.Name)
        ).ToListAsync();
        return rows;
    }
}
