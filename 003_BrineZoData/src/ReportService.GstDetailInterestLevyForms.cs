/*
 * Builds GST, interest and levy reports from the books each time they are asked for. The GSTR-1
 * summary turns each return section into a row and keeps signed running totals, and the section
 * drill-down rebuilds the same GSTR-1 or GSTR-2 return and shows one section as a grid through
 * SectionGrid. Interest loads ledger entries through ComputeInterestAsync and passes them to the
 * static ComputeInterest, which groups them into rows and prices each row by days and rate. The
 * GSTR-2B reconciliation matches posted purchases against portal invoices by key, and the GSTR-3B
 * and levy-form methods total tax rows and slab charges. Each async method opens its own context
 * from factory and disposes it before returning.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// Computed reports — recomputed from the data each time rather than stored, so a report can never
/// drift out of sync with the transactions that feed it.
/// </summary>
public partial class ReportService
{
    /// <summary>Section-wise summary of a GSTR-1 return.</summary>
    private static ReportResult GstrSummaryResult(Gstr1Return g, string title)
    {
        // Running totals of the net liability; Line adds to them while it adds each section row.
        var r = new ReportResult { Title = title };
        var tTaxable = 0m;
        var tIg = 0m;
        var tCg = 0m;
        var tSg = 0m;
        var tCount = 0;

        // Adds one section row, then adds its values times signMult to the totals. Sales use 1,
        // notes use -1 so they reduce the net, and HSN and document rows use 0 so they appear
        // without being counted twice. The Invoice Value cell is always taxable plus the three
        // taxes, and the tag lets the UI drill into GstrSectionDetailAsync.
        void Line(
            string section,
            int count,
            decimal taxable,
            decimal ig,
            decimal cg,
            decimal sg,
            decimal invoice,
            decimal signMult,
            string tag
        )
        {
            r.Rows.Add(
                new()
                {
                    ["section"] = section,
                    ["count"] = count.ToString(),
                    ["taxable"] = MoneyZ(taxable),
                    ["igst"] = MoneyZ(ig),
                    ["cgst"] = MoneyZ(cg),
                    ["sgst"] = MoneyZ(sg),
                    ["tax"] = MoneyZ(ig + cg + sg),
                    ["invoice"] = MoneyZ(taxable + ig + cg + sg),
                    [ReportResult.Sign] = MoneyZ(signMult),
                    [ReportResult.TaxTag] = tag,
                }
            );
            // Count is added without the sign, so note, HSN and document counts all add to the
            // total count.
            tCount += count;
            // With B2B taxable 1000 at sign 1 and CDNR taxable 200 at sign -1, tTaxable ends at
            // 800.
            tTaxable += taxable * signMult;
            tIg += ig * signMult;
            tCg += cg * signMult;
            tSg += sg * signMult;
        }

        // A blank or whitespace GSTIN is shown as "-".
        r.SubTitle = $"{Date(g.From)} to {Date(g.To)}   GSTIN: {(string.IsNullOrWhiteSpace(g.Gstin) ? "-" : g.Gstin)}";
        r.Columns =
        [
            new("section", "Section", Width: 2.4),
            new("count", "Count", IsQty: true, Width: 0.8),
            new("taxable", "Taxable Value", IsAmount: true, Width: 1.2),
            new("igst", "IGST", IsAmount: true),
            new("cgst", "CGST", IsAmount: true),
            new("sgst", "SGST/UTGST", IsAmount: true),
            new("tax", "Total Tax", IsAmount: true),
            new("invoice", "Invoice Value", IsAmount: true, Width: 1.2),
        ];

        Line(
            "4  B2B (Registered)",
            g.B2b.Count,
            g.B2b.Sum(x => x.Taxable),
            g.B2b.Sum(x => x.Igst),
            g.B2b.Sum(x => x.Cgst),
            g.B2b.Sum(x => x.Sgst),
            g.B2b.Sum(x => x.InvVal),
            1,
            "B2B"
        );
        Line(
            "5  B2C Large (inter-state > ₹1 lakh)",
            g.B2cl.Count,
            g.B2cl.Sum(x => x.Taxable),
            g.B2cl.Sum(x => x.Igst),
            g.B2cl.Sum(x => x.Cgst),
            g.B2cl.Sum(x => x.Sgst),
            g.B2cl.Sum(x => x.InvVal),
            1,
            "B2CL"
        );
        // B2C Small rows are summed from their parts, taxable plus IGST, CGST and SGST, rather
        // than from an invoice-value field.
        Line(
            "7  B2C Small (consolidated)",
            g.B2cs.Count,
            g.B2cs.Sum(x => x.Taxable),
            g.B2cs.Sum(x => x.Igst),
            g.B2cs.Sum(x => x.Cgst),
            g.B2cs.Sum(x => x.Sgst),
            g.B2cs.Sum(x => x.Taxable + x.Igst + x.Cgst + x.Sgst),
            1,
            "B2CS"
        );
        // Registered and unregistered credit/debit notes both go in with sign -1, so they are
        // subtracted from the net.
        Line(
            "9B  Credit/Debit Notes (Registered)",
            g.Cdnr.Count,
            g.Cdnr.Sum(x => x.Taxable),
            g.Cdnr.Sum(x => x.Igst),
            g.Cdnr.Sum(x => x.Cgst),
            g.Cdnr.Sum(x => x.Sgst),
            g.Cdnr.Sum(x => x.InvVal),
            -1,
            "CDNR"
        );
        Line(
            "9B  Credit/Debit Notes (Unregistered)",
            g.Cdnur.Count,
            g.Cdnur.Sum(x => x.Taxable),
            g.Cdnur.Sum(x => x.Igst),
            g.Cdnur.Sum(x => x.Cgst),
            g.Cdnur.Sum(x => x.Sgst),
            g.Cdnur.Sum(x => x.InvVal),
            -1,
            "CDNUR"
        );
        // When there are nil-type supplies, each non-zero category gets its own row with a count
        // of 1. Otherwise one zero row appears with an empty tag, which the drill-down switch does
        // not match, so drilling into it gives an empty report.
        if (g.Nil.Any)
        {
            if (g.Nil.NilRated != 0)
                Line("8A  Nil-Rated", 1, g.Nil.NilRated, 0, 0, 0, g.Nil.NilRated, 1, "NILRATED");
            if (g.Nil.Exempt != 0)
                Line("8B  Exempt", 1, g.Nil.Exempt, 0, 0, 0, g.Nil.Exempt, 1, "EXEMPT");
            if (g.Nil.NonGst != 0)
                Line("8C  Non-GST", 1, g.Nil.NonGst, 0, 0, 0, g.Nil.NonGst, 1, "NONGST");
        }
        else
            Line("8  Nil / Exempt / Non-GST", 0, 0, 0, 0, 0, 0, 1, "");
        // Form-J rows appear only when there are any. They are counted by distinct document
        // number, because several rows can share one document. They carry no tax.
        if (g.FormJSelf.Count > 0)
            Line(
                "Form-J (Self) - own auction purchases",
                g.FormJSelf.Select(f => f.DocNo).Distinct().Count(),
                g.FormJSelf.Sum(f => f.Amount),
                0,
                0,
                0,
                g.FormJSelf.Sum(f => f.Amount),
                1,
                "FORMJ"
            );
        // HSN totals restate the same supplies, so sign 0 keeps them out of the net liability.
        Line(
            "12  HSN Summary",
            g.Hsn.Count,
            g.Hsn.Sum(x => x.Taxable),
            g.Hsn.Sum(x => x.Igst),
            g.Hsn.Sum(x => x.Cgst),
            g.Hsn.Sum(x => x.Sgst),
            g.Hsn.Sum(x => x.Total),
            0,
            "HSN"
        );
        // The count is the sum of net issued documents, and no amounts are added.
        Line("13  Document Summary", g.Docs.Sum(x => x.Net), 0, 0, 0, 0, 0, 0, "DOCS");

        // The totals row shows only the signed sums: sales minus notes, with the nil and Form-J
        // rows added at sign 1.
        r.Totals["section"] = "Net Liability (sales − notes)";
        r.Totals["count"] = tCount.ToString();
        r.Totals["taxable"] = MoneyZ(tTaxable);
        r.Totals["igst"] = MoneyZ(tIg);
        r.Totals["cgst"] = MoneyZ(tCg);
        r.Totals["sgst"] = MoneyZ(tSg);
        r.Totals["tax"] = MoneyZ(tIg + tCg + tSg);
        r.Totals["invoice"] = MoneyZ(tTaxable + tIg + tCg + tSg);
        return r;
    }

    /// <summary>
    /// Loads every entry of the account up to `to`, with no lower bound and opening entries
    /// included, so ComputeInterest can work out the opening balance from the entries dated before
    /// `from`.
    /// </summary>
    public async Task<InterestResult> InterestConditionAsync(
        long accountId,
        DateOnly from,
        DateOnly to,
        DateOnly onDate,
        decimal rateCr,
        decimal rateDr,
        decimal openingRate,
        bool basis360,
        int daysBasis365,
        bool addLastDay,
        bool applyCondition = true
    )
    {
        await using var c = await factory.CreateDbContextAsync();
        var entries = await ComputeInterestAsync(c, e => e.AccountId == accountId, to, null, true);
        return ComputeInterest(entries, from, to, onDate, rateCr, rateDr, openingRate, basis360, daysBasis365, addLastDay, applyCondition);
    }

    public async Task<List<InterestEntry>> InterestEntriesByNameAsync(string ledgerName, DateOnly? from, DateOnly to, bool includeOpeningEntries)
    {
        await using var c = await factory.CreateDbContextAsync();
        // The name is matched without regard to case, and a null name becomes empty. The first
        // matching account is used, and an unknown name gives an empty list.
        var name = (ledgerName ?? "").ToLower();
        var found = await c.Accounts.AsNoTracking()
            .Where(a => a.Name.ToLower() == name)
            .Select(a => (long?)a.Id)
            .FirstOrDefaultAsync();
        if (found is null)
            return [];
        var accountId = found.Value;
        return await ComputeInterestAsync(c, e => e.AccountId == accountId, to, from, includeOpeningEntries);
    }

    /// <summary>
    /// Zero is reported as Cr.
    /// </summary>
    private static string Side(decimal amount) => amount >= 0 ? "Cr." : "Dr.";

    public static InterestResult ComputeInterest(
        List<InterestEntry> entries,
        DateOnly from,
        DateOnly to,
        DateOnly onDate,
        decimal rateCr,
        decimal rateDr,
        decimal openingRate,
        bool basis360,
        int daysBasis365,
        bool addLastDay,
        bool applyCondition
    )
    {
        // The opening balance is credits minus debits of all entries before `from`. A positive
        // value is a credit and a negative value is a debit.
        var before = entries.Where(x => x.EntryDate < from).ToList();
        var opening = MoneyMath.Round2(before.Sum(x => x.Credit) - before.Sum(x => x.Debit));

        var rows = new List<Row>();
        // The opening row uses `from` as its date, due date and interest date, so interest on it
        // runs from the start of the period.
        if (opening != 0)
            rows.Add(new Row(from, from, from, "Opening Balance", opening > 0 ? opening : 0, opening < 0 ? -opening : 0, true, 0, ""));

        // Entries of the same group collapse into one row, except document types that IsCashOrJournalBook
        // picks, which keep one row per entry number. Groups are ordered by earliest date, then
        // group, then entry, so the output order is stable.
        var groups = entries
            .Where(x => x.EntryDate >= from && x.EntryDate <= to)
            .GroupBy(x => (Group: x.GroupId, Entry: IsCashOrJournalBook(x.DocTypeCode) ? x.EntryNo : 0))
            .OrderBy(g => g.Min(x => x.EntryDate))
            .ThenBy(g => g.Key.Group)
            .ThenBy(g => g.Key.Entry);
        foreach (var g in groups)
        {
            // Each group becomes one row dated at its earliest entry, holding the net of credits
            // minus debits. Groups that net to zero are dropped.
            var date = g.Min(x => x.EntryDate);
            var amount = MoneyMath.Round2(g.Sum(x => x.Credit) - g.Sum(x => x.Debit));
            if (amount == 0)
                continue;
            var first = g.First();
            var isOpening = g.Any(x => x.IsOpening);
            // Interest runs from the first entry's due date when it has one, otherwise from the
            // group's earliest date.
            var intDate = first.DueDate ?? date;
            var remark = isOpening ? "Opening Balance" : string.IsNullOrEmpty(first.DocNo) ? "-" : first.DocNo;
            rows.Add(
                new Row(
                    date,
                    first.DueDate ?? date,
                    intDate,
                    remark,
                    amount > 0 ? amount : 0,
                    amount < 0 ? -amount : 0,
                    isOpening,
                    first.DocId,
                    first.DocTypeCode ?? ""
                )
            );
        }

        // When the condition applies, the rows and their net balance go to SplitOutstanding before
        // any interest is worked out.
        if (applyCondition)
            SplitOutstanding(rows, MoneyMath.Round2(rows.Sum(x => x.Credit) - rows.Sum(x => x.Debit)));

        // The year length is 360 on the 360-day basis, otherwise daysBasis365 if it is positive,
        // else 365.
        decimal yearDays = basis360 ? 360 : daysBasis365 > 0 ? daysBasis365 : 365;
        var lines = new List<InterestRow>();
        var totalCr = 0m;
        var totalDr = 0m;
        var interestCr = 0m;
        var interestDr = 0m;
        foreach (var row in rows)
        {
            // Days run from the interest date to onDate, either by Days360 or by actual calendar
            // days.
            var span = basis360 ? Days360(row.IntDate, onDate) : onDate.DayNumber - row.IntDate.DayNumber;
            // A negative span is kept as it is, so it gives negative interest. Otherwise one day
            // is added when the condition is off or addLastDay is set. Example: interest date 1
            // Jan and onDate 31 Jan give a span of 30 and 31 days.
            var days = span < 0 ? span : span + (!applyCondition || addLastDay ? 1 : 0);
            // Opening rows use openingRate, credit rows use rateCr and debit rows use rateDr.
            var rate = row.IsOpening ? openingRate : row.Credit > 0 ? rateCr : rateDr;
            // Example: a credit of 10000 over 31 days on a 365-day year at 12% gives
            // 10000×31/365×12/100 = 101.9178, which rounds to 101.92.
            var interest = MoneyMath.Round2((row.Credit > 0 ? row.Credit : row.Debit) * days / yearDays * rate / 100);
            var crInterest = row.Credit > 0 ? interest : 0m;
            var drInterest = row.Debit > 0 ? interest : 0m;
            totalCr += row.Credit;
            totalDr += row.Debit;
            interestCr += crInterest;
            interestDr += drInterest;
            lines.Add(
                new InterestRow(row.Date, row.DueDate, row.Remark, row.Credit, row.Debit, row.IntDate, days, crInterest, drInterest, row.DocId, row.DocType)
            );
        }

        // Balance, net interest and closing are each returned as an absolute amount with a Cr./Dr.
        // side taken from their sign.
        var balance = MoneyMath.Round2(totalCr - totalDr);
        var interestNet = MoneyMath.Round2(interestCr - interestDr);
        var closing = MoneyMath.Round2(balance + interestNet);
        return new InterestResult(
            lines,
            MoneyMath.Round2(totalCr),
            MoneyMath.Round2(totalDr),
            MoneyMath.Round2(interestCr),
            MoneyMath.Round2(interestDr),
            Math.Abs(balance),
            Side(balance),
            Math.Abs(interestNet),
            Side(interestNet),
            Math.Abs(closing),
            Side(closing)
        );
    }

    public async Task<List<string>> GetAccountGroupNamesAsync()
    {
        // Returns the names in the order GroupTree.Arrange gives the groups.
        await using var c = await factory.CreateDbContextAsync();
        var groups = await c.AccountGroups.AsNoTracking().ToListAsync();
        return GroupTree.Arrange(groups).Select(g => g.Name).ToList();
    }

    // ---------------------------------------------------------------- GST detail

    /// <summary>The company's GSTIN and state code from the settings.</summary>
    private async Task<(string Gstin, string StateCode)> CompanyGstAsync()
    {
        await using var db = await factory.CreateDbContextAsync();
        // Reads only the two GST setting keys. A key that is missing comes back as an empty
        // string.
        var s = await db.Settings.AsNoTracking().Where(x => x.Key == SettingKeys.CompanyGstin || x.Key == SettingKeys.CompanyStateCode)
            .ToDictionaryAsync(x => x.Key, x => x.Value);
        return (s.GetValueOrDefault(SettingKeys.CompanyGstin, ""), s.GetValueOrDefault(SettingKeys.CompanyStateCode, ""));
    }

    /// <summary>HSN-wise summary: table 12 of the GSTR-1 working sheets, so it always agrees with the return.</summary>
    public async Task<ReportResult> HsnSummaryAsync(DateOnly from, DateOnly to)
    {
        // Builds the whole GSTR-1 from the company settings and shows only its table 12, so the
        // figures match the return.
        var (gstin, state) = await CompanyGstAsync();
        var g = await Gstr1BuildAsync(from, to, gstin, state);
        return HsnGrid("HSN-wise Summary", $"{Date(from)} to {Date(to)}", g);
    }

    /// <summary>
    /// Quantity and rate are formatted to strings here, so SectionGrid treats them as text. The
    /// decimal cells become money columns and are totalled.
    /// </summary>
    private static ReportResult HsnGrid(string title, string subTitle, Gstr1Return g) =>
        SectionGrid(title, subTitle, ["HSN", "Description", "UQC", "Qty", "Rate %", "Taxable", "IGST", "CGST", "SGST", "Total"],
            g.Hsn.Select(x => new object[] { x.Hsn, x.Description, x.Uqc, x.Qty.ToString("0.###"), x.Rate.ToString("0.##"), x.Taxable, x.Igst, x.Cgst, x.Sgst, x.Total }));

    /// <summary>Section drill-down of the GSTR-1 / GSTR-2 summary: the rows of the table whose tag
    /// (<see cref="ReportResult.TaxTag"/>) the clicked summary row carries.</summary>
    public async Task<ReportResult> GstrSectionDetailAsync(DateOnly from, DateOnly to, string companyGstin, string companyStateCode,
        bool inward, string section)
    {
        // GSTR-2 is built for inward returns and GSTR-1 for outward returns. Both use the same
        // section tags.
        var g = inward ? await Gstr2BuildAsync(from, to, companyGstin, companyStateCode)
                       : await Gstr1BuildAsync(from, to, companyGstin, companyStateCode);
        var period = $"{Date(from)} to {Date(to)}";
        string[] inv = ["GSTIN", "Party", "Invoice No", "Date", "POS", "Note", "Rate %", "Taxable", "IGST", "CGST", "SGST", "Invoice Value"];
        static object[] Inv(Gstr1Invoice x) => [x.Ctin, x.PartyName, x.InvNo, Date(x.InvDate), x.Pos, x.NoteType, x.Rate.ToString("0.##"), x.Taxable, x.Igst, x.Cgst, x.Sgst, x.InvVal];
        static object[] Nil(string k, Gstr1NilRow n) => [k, n.NilRated, n.Exempt, n.NonGst, n.Total];
        // Selects the grid by the tag of the clicked row. All three nil tags show the same
        // four-category grid. An unknown tag, including the empty tag, gives a report with only a
        // title and subtitle.
        return section switch
        {
            "B2B" => SectionGrid("B2B Invoices (Registered)", period, inv, g.B2b.Select(Inv)),
            "B2CL" => SectionGrid("B2C Large (inter-state)", period, inv, g.B2cl.Select(Inv)),
            "CDNR" => SectionGrid("Credit/Debit Notes (Registered)", period, inv, g.Cdnr.Select(Inv)),
            "CDNUR" => SectionGrid("Credit/Debit Notes (Unregistered)", period, inv, g.Cdnur.Select(Inv)),
            "B2CS" => SectionGrid("B2C Small", period, ["Type", "POS", "Rate %", "Taxable", "IGST", "CGST", "SGST"],
                g.B2cs.Select(x => new object[] { x.Inter ? "Inter-State" : "Intra-State", x.Pos, x.Rate.ToString("0.##"), x.Taxable, x.Igst, x.Cgst, x.Sgst })),
            "NILRATED" or "EXEMPT" or "NONGST" => SectionGrid("Nil-Rated, Exempt and Non-GST Supplies", period,
                ["Category", "Nil-Rated", "Exempt", "Non-GST", "Total"],
                [Nil("Inter-State to Registered", g.Nil.InterReg), Nil("Inter-State to Unregistered", g.Nil.InterUnreg),
                 Nil("Intra-State to Registered", g.Nil.IntraReg), Nil("Intra-State to Unregistered", g.Nil.IntraUnreg)]),
            "FORMJ" => SectionGrid("Form-J (Self)", period, ["Doc No", "Date", "Farmer", "Commodity", "Qty", "Amount"],
                g.FormJSelf.Select(x => new object[] { x.DocNo, x.Date, x.Farmer, x.Commodity, x.Qty.ToString("0.###"), x.Amount })),
            "HSN" => HsnGrid("HSN Summary", period, g),
            "DOCS" => SectionGrid("Documents Issued", period, ["Nature of Document", "Document", "From", "To", "Total", "Cancelled", "Net Issued"],
                g.Docs.Select(x => new object[] { x.Group, x.Nature, x.From, x.To, x.Total.ToString(), x.Cancelled.ToString(), x.Net.ToString() })),
            _ => new ReportResult { Title = section, SubTitle = period },
        };
    }

    /// <summary>A plain grid: text cells as given, money cells formatted and totalled.</summary>
    private static ReportResult SectionGrid(string title, string subTitle, string[] headers, IEnumerable<object[]> rows)
    {
        // Whether a column is money is decided from the type of its cell in the first row. With no
        // rows, no column is money and only the row count is totalled.
        var list = rows.ToList();
        var money = Enumerable.Range(0, headers.Length).Select(c => list.Count > 0 && list[0][c] is decimal).ToArray();
        var r = new ReportResult { Title = title, SubTitle = subTitle };
        for (var c = 0; c < headers.Length; c++) r.Columns.Add(new("c" + c, headers[c], IsAmount: money[c]));
        foreach (var x in list)
            r.Rows.Add(Enumerable.Range(0, headers.Length).ToDictionary(c => "c" + c, c => x[c] is decimal d ? MoneyZ(d) : x[c]?.ToString() ?? ""));
        for (var c = 0; c < headers.Length; c++)
            if (money[c]) r.Totals["c" + c] = MoneyZ(list.Sum(x => (decimal)x[c]));
        // TryAdd puts the row count in the first column only when that column has no money total.
        if (headers.Length > 0) r.Totals.TryAdd("c0", list.Count + " row(s)");
        return r;
    }

    /// <summary>GSTR-2B reconciliation: each posted purchase from a registered supplier is looked
    /// up in the portal's GSTR-2B by supplier GSTIN and bill number (the supplier's number, PiNo,
    /// else the document number). Matched when the values agree within a rupee, else Mismatch;
    /// bills the 2B lacks and 2B documents the books lack are listed too.</summary>
    public async Task<ReportResult> Gstr2bReconAsync(DateOnly from, DateOnly to, IReadOnlyList<Gstr2bInvoice> portal)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Only posted purchase documents in the range whose party has a non-empty GSTIN are read.
        // They are ordered by date, then id, so when two books share a key the earlier one takes
        // the portal invoice.
        var books = await Docs(db).AsNoTracking().Include(d => d.Party).Include(d => d.Taxes)
            .Where(d => Gstr2PurchaseTypes.Contains(d.DocTypeCode) && d.Status == DocumentStatus.Posted
                        && d.DocDate >= from && d.DocDate <= to && d.Party != null && d.Party.Gstin != null && d.Party.Gstin != "")
            .OrderBy(d => d.DocDate).ThenBy(d => d.Id).ToListAsync();
        // Both sides are keyed by trimmed upper-case GSTIN and the bill number with spaces
        // removed, in upper case. So "27abc " with "INV 12" gives "27ABC|INV12".
        static string Key(string gstin, string no) => gstin.Trim().ToUpperInvariant() + "|" + no.Replace(" ", "").ToUpperInvariant();
        // This is a working copy of the portal invoices. Each one that matches is removed, so it
        // matches only one book bill, and whatever is left is listed as not booked.
        var open = portal.ToList();

        var r = new ReportResult
        {
            Title = $"GSTR-2B Reconciliation - {Date(from)} to {Date(to)}",
            Columns =
            [
                new("matched", "Status", Width: 1.4), new("date", "Book Date", Width: 0.9), new("bill", "Book Bill No"),
                new("supplier", "Supplier", Width: 1.5), new("gstin", "GSTIN", Width: 1.3), new("amt", "Book Amount", IsAmount: true),
                new("voucher", "Voucher", Width: 0.9), new("podate", "Portal Date", Width: 0.9), new("podoc", "Portal Doc No"),
                new("portalsup", "Portal Supplier", Width: 1.5), new("portalamt", "Portal Amount", IsAmount: true),
            ],
        };
        var counts = new Dictionary<string, int> { ["Matched"] = 0, ["Mismatch"] = 0, ["Booked, not in 2B"] = 0, ["In 2B, not booked"] = 0 };
        void Portal(Dictionary<string, string> row, Gstr2bInvoice i)
        {
            row["podate"] = Date(i.DocDate); row["podoc"] = i.DocNo; row["portalsup"] = i.ContributorName;
            // Taxable plus total tax, to stand beside the book's value with its tax.
            row["portalamt"] = MoneyZ(i.Taxable + i.TotalTax);
        }
        foreach (var d in books)
        {
            // The supplier's number is used when AnyNoZ gives a non-empty PiNo, otherwise the
            // document number.
            var no = AnyNoZ(d.PiNo) is { Length: > 0 } pi ? pi : d.DocNo;
            // The book amount is the GST taxable value plus the document's IGST, CGST and SGST
            // rows. This lines up with the portal's taxable plus total tax.
            var amount = GstTaxableValue(d) + d.Taxes.Where(t => t.TaxType is TaxType.Igst or TaxType.Cgst or TaxType.Sgst).Sum(t => t.Amount);
            // The "__docid" and "__doctype" keys carry the document id and type code in the row,
            // apart from its shown columns.
            var row = new Dictionary<string, string>
            {
                ["date"] = Date(d.DocDate), ["bill"] = no, ["supplier"] = d.Party!.Name, ["gstin"] = d.Party.Gstin!,
                ["amt"] = MoneyZ(amount), ["voucher"] = DocTypes.ShortNameOf(d.DocTypeCode) + " " + d.DocNo,
                ["__docid"] = d.Id.ToString(), ["__doctype"] = d.DocTypeCode,
            };
            // Takes the first remaining portal invoice with the same key.
            var p = open.FirstOrDefault(i => Key(i.Gstin, i.DocNo) == Key(d.Party.Gstin!, no));
            string status;
            if (p is null) status = "Booked, not in 2B";
            else
            {
                open.Remove(p);
                Portal(row, p);
                // Drift is the portal date minus the book date in days. Amounts within one rupee
                // count as Matched. Book 11800 against portal 11800.50 posted two days later shows
                // "Matched (date drift +2d)".
                var drift = p.DocDate.DayNumber - d.DocDate.DayNumber;
                status = Math.Abs(p.Taxable + p.TotalTax - amount) <= 1m ? "Matched" : "Mismatch";
                if (status == "Matched" && drift != 0) row["matched"] = $"Matched (date drift {drift:+#;-#;0}d)";
            }
            // Each row adds to exactly one of the four status counts.
            counts[status]++;
            // TryAdd keeps a drift label already set and otherwise writes the plain status.
            row.TryAdd("matched", status);
            r.Rows.Add(row);
        }
        // Portal invoices still left had no book bill with their key.
        foreach (var i in open)
        {
            var row = new Dictionary<string, string> { ["matched"] = "In 2B, not booked", ["supplier"] = i.ContributorName, ["gstin"] = i.Gstin };
            Portal(row, i);
            counts["In 2B, not booked"]++;
            r.Rows.Add(row);
        }
        // Each status count goes into the footer and into one line of the status column's total.
        foreach (var (k, n) in counts) r.FooterLines.Add((k, n.ToString()));
        r.Totals["matched"] = string.Join("   ", counts.Select(c => $"{c.Key} {c.Value}"));
        // The portal total uses the signed taxable and tax of every portal invoice, matched or
        // not. The row cells show the unsigned taxable plus tax.
        r.Totals["portalamt"] = MoneyZ(portal.Sum(i => i.SignedTaxable + i.SignedTax));
        return r;
    }

    /// <summary>GSTR-3B from the books: outward tax (3.1) and input tax credit (4A) from the GST
    /// rows of the posted documents in the range, returns (credit / debit notes) counting against
    /// them; documents without GST are counted as not relevant.</summary>
    public async Task<Gstr3bResult> Gstr3bDetailAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Every posted document in the range is loaded, so those without GST can still be counted.
        var docs = await Docs(db).AsNoTracking().Include(d => d.Taxes)
            .Where(d => d.Status == DocumentStatus.Posted && d.DocDate >= from && d.DocDate <= to).ToListAsync();
        // Pairs each IGST, CGST or SGST row with its document's sign from ReturnSign, and the sign
        // multiplies every sum below.
        var gst = docs.SelectMany(d => d.Taxes.Where(t => t.TaxType is TaxType.Igst or TaxType.Cgst or TaxType.Sgst)
            .Select(t => (t, Sign: ReturnSign(d)))).ToList();
        // A taxable value stands on both the CGST and the SGST row, so it is taken from every row but SGST.
        decimal Sum(bool input, TaxType? type) => MoneyMath.Round2(gst.Where(x => x.t.IsInput == input && (type == null ? x.t.TaxType != TaxType.Sgst : x.t.TaxType == type))
            .Sum(x => x.Sign * (type == null ? x.t.TaxableValue : x.t.Amount)));
        // A document counts as included when it has at least one GST row, and the rest are counted
        // as not relevant.
        var included = docs.Count(d => d.Taxes.Any(t => t.TaxType is TaxType.Igst or TaxType.Cgst or TaxType.Sgst));
        return new Gstr3bResult(docs.Count, included, docs.Count - included,
            Sum(false, null), Sum(false, TaxType.Igst), Sum(false, TaxType.Cgst), Sum(false, TaxType.Sgst),
            Sum(true, TaxType.Igst), Sum(true, TaxType.Cgst), Sum(true, TaxType.Sgst));
    }

    // ---------------------------------------------------------------- levy forms

    /// <summary>Levy payments found in the books: debits to the charge's expense or income ledger
    /// (market fee / HRDF) in payment, cash and journal vouchers over the period.</summary>
    public async Task<List<MarketFeePayment>> GetLevyPaymentsAsync(string chargeCode, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // The ledgers are the expense and income accounts of every charge type with this code.
        var levies = (await db.ChargeTypes.AsNoTracking().Where(c => c.Code == chargeCode).ToListAsync())
            .SelectMany(c => new[] { c.ExpenseAccountId, c.IncomeAccountId }).ToList();
        // The voucher types are the non-opening document types of kind SimpleVoucher or Journal.
        var vouchers = DocTypes.All.Values.Where(c => c.Kind is DocKind.SimpleVoucher or DocKind.Journal && !c.IsOpening).Select(c => c.Code).ToList();
        // Only debit, non-opening entries to those ledgers in the range are kept, and only when
        // they belong to a posted document of a voucher type. They are ordered by date, then
        // document id.
        var rows = await Entries(db).AsNoTracking()
            .Where(e => levies.Contains(e.AccountId) && e.Debit > 0 && !e.IsOpening && e.EntryDate >= from && e.EntryDate <= to)
            .Join(db.Documents.Where(d => d.Status == DocumentStatus.Posted && vouchers.Contains(d.DocTypeCode)),
                e => e.DocumentId, d => d.Id, (e, d) => new { e.EntryDate, d.DocNo, Account = e.Account!.Name, e.Debit, d.Narration, d.Id })
            .OrderBy(x => x.EntryDate).ThenBy(x => x.Id).ToListAsync();
        // A missing narration becomes an empty string.
        return rows.Select(x => new MarketFeePayment(x.EntryDate, x.DocNo, x.Account, x.Debit, x.Narration ?? "", x.Id)).ToList();
    }

    /// <summary>Form L1: the market-fee declaration over the purchases of the period.</summary>
    public Task<ReportResult> FormL1Async(DateOnly from, DateOnly to, long? purchaserPartyId = null) => LevyFormAsync("L1", from, to, purchaserPartyId);

    /// <summary>Form E: the HRDF declaration over the purchases of the period.</summary>
    public Task<ReportResult> FormEAsync(DateOnly from, DateOnly to, long? purchaserPartyId = null) => LevyFormAsync("E", from, to, purchaserPartyId);

    /// <summary>One row per goods line of the posted purchases (notes left out), optionally of one
    /// party: commodity, transport, quantity, seller and bill, buyer, and the line's market fee
    /// (L1) or HRDF (E) at its slab; the row keys are the ones the statutory print reads.</summary>
    private async Task<ReportResult> LevyFormAsync(string form, DateOnly from, DateOnly to, long? partyId)
    {
        bool isE = form == "E";
        await using var db = await factory.CreateDbContextAsync();
        // The company name is the buyer shown for a line without a buyer party. It is empty when
        // the setting is missing.
        var company = (await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == SettingKeys.CompanyName))?.Value ?? "";
        // Reads the goods lines of posted purchases in the range, leaving out debit and credit
        // notes and keeping only one party when partyId is given. They are ordered by document
        // date, document id and line number.
        var lines = await db.DocumentLines.AsNoTracking().Include(l => l.Item).Include(l => l.BuyerParty)
            .Join(Docs(db).Include(d => d.Party), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.Status == DocumentStatus.Posted && Gstr2PurchaseTypes.Contains(x.d.DocTypeCode)
                        && x.d.DocTypeCode != DocTypes.DebitNote && x.d.DocTypeCode != DocTypes.CreditNote
                        && x.d.DocDate >= from && x.d.DocDate <= to && (partyId == null || x.d.PartyId == partyId))
            .OrderBy(x => x.d.DocDate).ThenBy(x => x.d.Id).ThenBy(x => x.l.LineNo).ToListAsync();

        var r = new ReportResult
        {
            Title = isE ? "Form E (HRDF)" : "Form L1 (Market Fee)", SubTitle = $"{Date(from)} to {Date(to)}", StatutoryForm = form,
            Columns =
            [
                new("docdate", "Date", Width: 0.9), new("billno", "Bill No", Width: 0.9), new("seller", "Seller", Width: 1.8),
                new("place", "Place", Width: 1.1), new("item", "Commodity", Width: 1.5), new("vehicle", "Vehicle No"),
                new("grno", "GR No", Width: 0.8), new("grdate", "GR Date", Width: 0.9), new("bags", "Bags", IsQty: true, Width: 0.7),
                new("qtl", "Qtl.", IsQty: true, Width: 0.9), new("buyer", "Buyer", Width: 1.5), new("fees", isE ? "HRDF" : "Market Fee", IsAmount: true),
            ],
        };
        decimal fees = 0;
        foreach (var x in lines)
        {
            var l = x.l;
            // Form E uses the line's HRDF slab fields and Form L1 its market-fee slab fields.
            // ChargeAmount works out the fee from the slab and the line's rate, amount and
            // quantity.
            var fee = isE ? ChargeAmount(l.HrdfSlabOn, l.HrdfSlabPct, l.HrdfSlabUpto, l.HrdfSlabPerQtl, l.Rate, l.Amount, l.Qty)
                          : ChargeAmount(l.MarketFeeSlabOn, l.MarketFeeSlabPct, l.MarketFeeSlabUpto, l.MarketFeeSlabPerQtl, l.Rate, l.Amount, l.Qty);
            fees += fee;
            r.Rows.Add(new()
            {
                ["docdate"] = Date(x.d.DocDate), ["billno"] = AnyNoZ(x.d.PiNo) is { Length: > 0 } pi ? pi : x.d.DocNo,
                ["seller"] = x.d.Party?.Name ?? "", ["place"] = x.d.Party?.City ?? "", ["item"] = l.Item?.Name ?? "",
                ["vehicle"] = x.d.VehicleNo ?? "", ["grno"] = x.d.GrNo ?? "", ["grdate"] = x.d.GrDate is { } gr ? Date(gr) : "",
                ["bags"] = Qty(l.Bags), ["qtl"] = Qty(l.Qty), ["buyer"] = l.BuyerParty?.Name ?? company, ["fees"] = Money(fee),
                ["__docid"] = x.d.Id.ToString(), ["__doctype"] = x.d.DocTypeCode,
            });
        }
        // The line count is shown under the bill number column.
        r.Totals["billno"] = lines.Count + " line(s)";
        r.Totals["bags"] = Qty(lines.Sum(x => x.l.Bags));
        // The statutory print reads the quantity total under "qty".
        r.Totals["qtl"] = r.Totals["qty"] = Qty(lines.Sum(x => x.l.Qty));
        // The fee total is the sum of the unrounded per-line fees worked out above.
        r.Totals["fees"] = MoneyZ(fees);
        return r;
    }
}
