using System.IO.Compression;
using System.Text.Json;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>
    /// Returns any coupon_no on an existing, non-cancelled FORM_I_CR
    /// document that collides with one of the supplied coupon numbers.
    /// The DB enforces NO such uniqueness, so a re-import of an
    /// overlapping file or a slip under a different number silently
    /// creates a DUPLICATE GST ITC claim. Treat any hit as a hard
    /// reject-the-file error.
    /// </summary>
    public async Task<List<string>> FindClaimedCouponNosAsync(
        IEnumerable<string> couponNos, long? excludeDocId = null)
    {
        // Blank entries are dropped and the rest trimmed and de-duplicated, so " A1" and "A1"
        // count as one coupon.
        var wanted = couponNos.Where(c => !string.IsNullOrWhiteSpace(c))
                              .Select(c => c.Trim()).Distinct().ToList();
        // An empty request returns at once without opening a context.
        if (wanted.Count == 0) return [];

        await using var db = await _factory.CreateDbContextAsync();

        // Scope the query to the coupons actually being imported
        // instead of materialising every line of every document in
        // memory. Deliberately NO fiscal-year gate. Broken out into
        // named locals so the expression trees EF translates to SQL
        // are readable.
        var q = db.DocumentLines.AsNoTracking()
            .Join(db.Documents, l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.DocTypeCode == "FORM_I_CR"
                     && (int)x.d.Status != (int)DocumentStatus.Cancelled
                     && (excludeDocId == null || x.d.Id != excludeDocId)
                     && x.l.CouponNo != null
                     && wanted.Contains(x.l.CouponNo))
            .Select(x => x.l.CouponNo!);
        return await q.Distinct().ToListAsync();
    }

    public async Task<string> PeekNextDocNoAsync(
        string docTypeCode, string? seriesCode = null)
    {
        var cfg = DocTypes.Get(docTypeCode);
        await using var db = await _factory.CreateDbContextAsync();
        var fy = await db.FiscalYears.SingleOrDefaultAsync(f => f.IsActive);
        // With no active fiscal year there is nothing to number against, so an empty string is
        // returned rather than throwing.
        if (fy == null) return "";
        var seq = await ResolveSeriesAsync(db, fy.Id, cfg, seriesCode);

        // Without a configured series the prefix falls back to the type's series code plus a dash,
        // unpadded, starting at 1.
        var prefix = seq?.Prefix ?? cfg.SeriesCode + "-";
        var digits = seq?.Digits ?? 0;
        int n      = seq?.NextNumber ?? 1;

        // The fiscal-year segment is per NUMBER, not per series: each
        // year's series restart at 1, so a single configured prefix
        // suffices, just with its numeric part advanced to the new
        // year (ITC-25 → ITC-26) at roll.
        var numPrefix = await BuildNumberPrefixAsync(db, fy);

        // Probes upward from the stored next number until no document in this fiscal year and type
        // holds the candidate, so numbers taken by hand or by import are skipped. Only reads, so
        // two callers can be shown the same number.
        while (true)
        {
            var padded = numPrefix + prefix +
                         (digits > 0 ? n.ToString($"D{digits}") : n.ToString());
            var plain = numPrefix + prefix + n;
            // Both the padded and unpadded forms are checked, since a document saved as "…-7" and
            // a candidate "…-0007" name the same slot.
            bool exists = await db.Documents.AnyAsync(d =>
                d.FiscalYearId == fy.Id && d.DocTypeCode == cfg.Code &&
                (d.DocNo == padded || d.DocNo == plain));
            if (!exists) return padded;
            n++;
        }
    }
}
