/*
 * Answers one free-text search term against vouchers and masters. The term is trimmed, then tried
 * as text, an invariant-culture amount and an exact-format date. Matching vouchers are loaded
 * newest first, and each is labelled with the first field that contains the term. Accounts, active
 * items and groups whose normalised name contains the normalised term follow, each list sorted by
 * name.
 */
using System.Globalization;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// The one search box: a voucher by its number, its party, the vehicle it went on, a reference
/// number, an amount on it or one of its lines, or its date; a ledger, a stock item or a group by
/// name.
/// </summary>
public class SearchService
{
    /// <summary>
    /// The cap applies to each query separately, so one search can return up to four times this
    /// many hits.
    /// </summary>
    private const int MaxHits = 200;
    /// <summary>
    /// Parsing is exact, so "5-3-2024", "5/3/24" and "2024-03-05" match, but "5 Mar 2024" does not.
    /// </summary>
    private static readonly string[] DateFormats = { "d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "yyyy-MM-dd", "d-M-yy", "d/M/yy" };

    private readonly IDbContextFactory<BrineZoDbContext> _factory;

    public SearchService(IDbContextFactory<BrineZoDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Vouchers of the allowed document types come first, newest first, then the masters by name.
    /// </summary>
    public async Task<List<SearchHit>> SearchAsync(string term, IReadOnlyCollection<string> allowedDocTypes, CancellationToken ct = default)
    {
        term = term.Trim();
        var hits = new List<SearchHit>();
        // An empty or all-blank term returns before any database work.
        if (term.Length == 0) return hits;

        var like = "%" + term + "%";
        // A numeric term such as "1,250.50" also becomes the amount 1250.50, while still being
        // matched as text.
        decimal? amount = decimal.TryParse(term, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : null;
        DateOnly? date = DateOnly.TryParseExact(term, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        await using var db = await _factory.CreateDbContextAsync(ct);

        // Line amounts are resolved first into document Ids, and the main query then tests
        // membership in that list. When the term is not a number, the list is empty.
        var lineDocs = amount is { } amt
            ? await db.DocumentLines.AsNoTracking().Where(l => l.Amount == amt).Select(l => l.DocumentId).Distinct().ToListAsync(ct)
            : new List<long>();
        var docs = await db.Documents.AsNoTracking()
            .Where(x => allowedDocTypes.Contains(x.DocTypeCode)
                        && (EF.Functions.Like(x.DocNo, like)
                            || (x.Party != null && EF.Functions.Like(x.Party.Name, like))
                            || (x.VehicleNo != null && EF.Functions.Like(x.VehicleNo, like))
                            || (x.PoNo != null && EF.Functions.Like(x.PoNo, like))
                            || (x.PiNo != null && EF.Functions.Like(x.PiNo, like))
                            || (x.GrNo != null && EF.Functions.Like(x.GrNo, like))
                            || (x.EwayBillNo != null && EF.Functions.Like(x.EwayBillNo, like))
                            || (x.Narration != null && EF.Functions.Like(x.Narration, like))
                            || (amount != null && x.GrandTotal == amount)
                            || (date != null && x.DocDate == date)
                            || lineDocs.Contains(x.Id)))
            .OrderByDescending(x => x.DocDate).ThenByDescending(x => x.Id)
            .Take(MaxHits)
            .Select(x => new { x.Id, x.DocTypeCode, x.DocDate, x.DocNo, Party = x.Party != null ? x.Party.Name : null,
                               x.VehicleNo, x.PoNo, x.PiNo, x.GrNo, x.EwayBillNo, x.Narration, x.GrandTotal, x.Status })
            .ToListAsync(ct);

        // This re-checks each loaded voucher in memory, case-insensitively, to name the field that
        // matched. Text fields are tried in a fixed order, then the amount and the date; anything
        // left is labelled "Line amount" with the term as its text.
        bool Has(string? s) => s != null && s.Contains(term, StringComparison.OrdinalIgnoreCase);
        foreach (var x in docs)
        {
            var (field, text) =
                Has(x.DocNo) ? ("No.", x.DocNo)
                : Has(x.Party) ? ("Party", x.Party!)
                : Has(x.VehicleNo) ? ("Vehicle", x.VehicleNo!)
                : Has(x.PoNo) ? ("Order No.", x.PoNo!)
                : Has(x.PiNo) ? ("PI No.", x.PiNo!)
                : Has(x.GrNo) ? ("GR No.", x.GrNo!)
                : Has(x.EwayBillNo) ? ("E-way Bill", x.EwayBillNo!)
                : Has(x.Narration) ? ("Narration", x.Narration!)
                : amount == x.GrandTotal ? ("Amount", x.GrandTotal.ToString("N2"))
                : date == x.DocDate ? ("Date", x.DocDate.ToString("dd-MM-yyyy"))
                : ("Line amount", term);
            // Cancelled vouchers stay in the results and are flagged "Cancelled".
            hits.Add(new SearchHit(SearchKind.Voucher, DocTypes.ShortNameOf(x.DocTypeCode), x.Id, x.DocTypeCode,
                x.DocDate, x.DocNo, x.Party ?? "", field, text, x.GrandTotal,
                x.Status == DocumentStatus.Cancelled ? "Cancelled" : ""));
        }

        // Master names are matched through their NameNorm columns against BrineZoDbContext.Norm of
        // the term, not against the raw name.
        var norm = "%" + BrineZoDbContext.Norm(term) + "%";
        // Ledgers include inactive accounts, flagged "Inactive", while stock items are limited to
        // active ones.
        foreach (var acc in await db.Accounts.AsNoTracking()
                     .Where(x => EF.Functions.Like(x.NameNorm, norm)).OrderBy(x => x.Name).Take(MaxHits).ToListAsync(ct))
            hits.Add(new SearchHit(SearchKind.Ledger, "Ledger", acc.Id, "", null, "", acc.Name, "Name", acc.Name, 0m,
                acc.IsActive ? "" : "Inactive"));
        foreach (var item in await db.Items.AsNoTracking()
                     .Where(x => x.IsActive && EF.Functions.Like(x.NameNorm, norm)).OrderBy(x => x.Name).Take(MaxHits).ToListAsync(ct))
            hits.Add(new SearchHit(SearchKind.StockItem, "Stock Item", item.Id, "", null, "", item.Name, "Name", item.Name, 0m));
        foreach (var g in await db.AccountGroups.AsNoTracking()
                     .Where(x => EF.Functions.Like(x.NameNorm, norm)).OrderBy(x => x.Name).Take(MaxHits).ToListAsync(ct))
            hits.Add(new SearchHit(SearchKind.Group, "Group", g.Id, "", null, "", g.Name, "Name", g.Name, 0m));
        return hits;
    }
}
