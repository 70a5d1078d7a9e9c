using BrineZo.Domain;
using BrineZo.Domain.Entities;

using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Builds <see cref="ReportResult"/> grids from the existing database tables
/// (ledger_entries, stock_moves, accounts, documents).
/// </summary>
public partial class ReportService(IDbContextFactory<BrineZoDbContext> factory)
{
  // Optional series scope. Null = whole company. When set, reports only consider
  // documents in these series.
  private IReadOnlyCollection<string>? seriesFilter;

  /// <summary>Returns a copy of this service scoped to the given document series; null/empty clears the scope.</summary>
  public ReportService WithSeries(IReadOnlyCollection<string>? seriesCodes)
    => seriesCodes is { Count: > 0 } ? new ReportService(factory) { seriesFilter = seriesCodes } : this;

  private IQueryable<Document> Docs(BrineZoDbContext db)
    => seriesFilter == null ? db.Documents : db.Documents.Where(d => seriesFilter.Contains(d.SeriesCode));

  /// <summary>
  /// The series scope on ledger lines is applied through their document's SeriesCode, because a
  /// line has no series of its own.
  /// </summary>
  private IQueryable<LedgerEntry> Entries(BrineZoDbContext db)
    => seriesFilter == null ? db.LedgerEntries
      : db.LedgerEntries.Where(e => db.Documents.Any(d => d.Id == e.DocumentId && seriesFilter.Contains(d.SeriesCode)));

  private IQueryable<StockMove> Moves(BrineZoDbContext db)
    => seriesFilter == null ? db.StockMoves
      : db.StockMoves.Where(m => db.Documents.Any(d => d.Id == m.DocumentId && seriesFilter.Contains(d.SeriesCode)));

  // ---------------------------------------------------------------- helpers

  private static string JoinParticulars(string particulars, string remark)
  {
    // Null or whitespace-only parts count as empty, so no dangling " - " separator is produced.
    particulars = particulars?.Trim() ?? "";
    remark = remark?.Trim() ?? "";
    if (remark.Length == 0) return particulars;
    if (particulars.Length == 0) return remark;
    return particulars + " - " + remark;
  }

  /// <summary>Formats a money value the way Drabedex prints it (#,##0.00); blank when zero.</summary>
  private static string Money(decimal v) => v == 0 ? "" : v.ToString("N2");

  /// <summary>Always shows two decimals (Drabedex prints 0.00 rather than blank).</summary>
  private static string MoneyZ(decimal v) => v.ToString("N2");

  /// <summary>Formats a quantity (#,##0.###); blank when zero.</summary>
  private static string Qty(decimal v) => v == 0 ? "" : v.ToString("0.###");

  /// <summary>
  /// Fixed dd/MM/yyyy layout, so the date band does not follow the machine's culture.
  /// </summary>
  private static string Date(DateOnly d) => d.ToString("dd/MM/yyyy");

  // ---------------------------------------------------------------- reports

  /// <summary>Day Book - every posted voucher's debit and credit lines.</summary>
  public async Task<ReportResult> DayBookAsync(DateOnly from, DateOnly to)
  {
    await using var db = await factory.CreateDbContextAsync();
    var docs = await Docs(db).AsNoTracking()
      .Where(d => d.Status == DocumentStatus.Posted)
      .ToDictionaryAsync(d => d.Id, d => new { d.DocNo, d.DocTypeCode });

    // Opening Balances is excluded - it has no vouchers and appears only in
    // Trial Balance / the individual ledger.
    var suspenseId = await db.Accounts.AsNoTracking()
      .Where(a => a.SystemTag == "OPENING_BALANCES")
      .Select(a => (long?)a.Id)
      .FirstOrDefaultAsync();

    // If no account carries the OPENING_BALANCES tag, suspenseId is null and this comparison
    // excludes no line.
    var lines = await Entries(db).AsNoTracking()
      .Include(e => e.Account)
      .Where(e => e.EntryDate >= from && e.EntryDate <= to
          && e.AccountId != suspenseId)
      .OrderBy(e => e.EntryDate).ThenBy(e => e.DocumentId).ThenBy(e => e.EntryNo)
      .ToListAsync();

    // Entries are filtered by series but not by status, so lines from unposted documents arrive
    // here; dropping any line whose document is not in the posted dictionary is what keeps the Day
    // Book to posted vouchers only.
    lines = lines.Where(e => docs.ContainsKey(e.DocumentId)).ToList();
    return TwoSidedLedger("Day Book", Date(from) + " to " + Date(to),
      lines.Select(e => (e, docs[e.DocumentId].DocNo, e.Account.Name, docs[e.DocumentId].DocTypeCode)).ToList());
  }

  /// <summary>Renders Drabedex's Day Book layout: date header row, then Cr/Dr side-by-side with Particulars rows, with a Total band under each side that hides Particulars.</summary>
  private static ReportResult TwoSidedLedger(string title, string subTitle, List<(LedgerEntry e, string docNo, string partyName, string docTypeCode)> entries)
  {
    var result = new ReportResult
    {
      Title = title,
      SubTitle = subTitle,
      Landscape = false,
      Columns =
      [
        new ReportColumn("cr_particulars", "Particulars", false, false, 1.8, 0, 0, false, true),
        new ReportColumn("cr_remarks", "Remarks", false, false, 1.0, 0, 0, false, false),
        new ReportColumn("cr_amount", "Amount (Cr.)", true, false, 1.2, 0, 0, false, false),
        new ReportColumn("date", "", false, false, 0.4, 0, 0, false, false),
        new ReportColumn("dr_particulars", "Particulars", false, false, 1.8, 0, 0, false, true),
        new ReportColumn("dr_remarks", "Remarks", false, false, 1.0, 0, 0, false, false),
        new ReportColumn("dr_amount", "Amount (Dr.)", true, false, 1.2, 0, 0, false, false)
      ]
    };

    // GroupBy keeps the order in which keys first appear, and the input is already sorted by date,
    // so date bands come out in date order without a second sort.
    foreach (var day in entries.GroupBy(x => x.e.EntryDate))
    {
      // A line with neither Credit nor Debit above zero falls on neither side, so it appears in no
      // row and adds nothing to the totals.
      var credits = day.Where(x => x.e.Credit > 0).ToList();
      var debits = day.Where(x => x.e.Debit > 0).ToList();

      // Date band row.
      result.Rows.Add(new Dictionary<string, string>
      {
        ["__banner"] = Date(day.Key),
        ["cr_particulars"] = Date(day.Key)
      });

      // Credits and debits are paired by position, not by voucher, so a row can hold a credit from
      // one document and a debit from another; the shorter side leaves its cells blank. Three
      // credits and one debit give three rows.
      var maxRows = Math.Max(credits.Count, debits.Count);
      for (int i = 0; i < maxRows; i++)
      {
        var row = new Dictionary<string, string>();
        // The credit side writes __docid/__doctype and the debit side __docid2/__doctype2, so a
        // row carrying both sides keeps a separate document link for each.
        if (i < credits.Count) { row["cr_particulars"] = credits[i].partyName; row["cr_remarks"] = credits[i].docNo; row["cr_amount"] = MoneyZ(credits[i].e.Credit); row["__docid"] = credits[i].e.DocumentId.ToString(); row["__doctype"] = credits[i].docTypeCode; }
        if (i < debits.Count) { row["dr_particulars"] = debits[i].partyName; row["dr_remarks"] = debits[i].docNo; row["dr_amount"] = MoneyZ(debits[i].e.Debit); row["__docid2"] = debits[i].e.DocumentId.ToString(); row["__doctype2"] = debits[i].docTypeCode; }
        result.Rows.Add(row);
      }

      // Per-date Total row under each side, suppressing Particulars.
      result.Rows.Add(new Dictionary<string, string>
      {
        ["cr_remarks"] = "Total ------->",
        ["cr_amount"] = MoneyZ(credits.Sum(x => x.e.Credit)),
        ["dr_remarks"] = "Total ------->",
        ["dr_amount"] = MoneyZ(debits.Sum(x => x.e.Debit)),
        ["__bold"] = "1"
      });
    }

    return result;
  }
}
