/*
 * Builds the ReportService's registers, tax summaries, stock statements, party-due lists and levy
 * registers from the database. Each report method opens its own context from factory and reads
 * rows without tracking. It then writes a fixed-width text body into a StringBuilder and fills a
 * parallel list of string cells and footer cells for the grid of a ReportResult or
 * DueBalanceResult. AccountNetsAsync and ClosingStockValueAsync instead use a context passed in by
 * their caller, which must stay open until they finish. The last three methods return empty
 * results without touching the database.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.RegistersDueDates.cs.
public partial class ReportService
{
    /// <summary>
    /// Lists active documents whose type code is in types and whose date lies between from and to,
    /// both inclusive, with a subtotal per type and a grand total. Rows come back ordered by date,
    /// type and number. GroupBy keeps the order in which keys first appear, so a type's block comes
    /// out where its earliest document falls, not alphabetically. For example, if types is {A, B}
    /// and the first B is dated before the first A, the B block prints first.
    /// </summary>
    private async Task<ReportResult> RegisterAsync(string title, string[] types, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Party is included because every text line and grid row reads the party name and GSTIN.
        var rows = await db.Documents.AsNoTracking()
            .Include(d => d.Party)
            .Where(d => d.Status == DocStatus.Active && types.Contains(d.DocTypeCode)
                && d.DocDate >= from && d.DocDate <= to)
            .OrderBy(d => d.DocDate).ThenBy(d => d.DocTypeCode).ThenBy(d => d.DocNo).ToListAsync();
        var sb = new StringBuilder();
        sb.AppendLine($"{"Date",-12}{"Form",-12}{"No.",10}   {"Party",-24}{"GSTIN",-17}{"Taxable",13}{"Tax",13}{"Value",15}");
        sb.AppendLine(new string('-', 104));
        foreach (var g in rows.GroupBy(d => d.DocTypeCode))
        {
            // The form definition is looked up once per group for the text body; the grid rows
            // below look it up again for each document.
            var def = DocTypes.Get(g.Key);
            foreach (var d in g)
                sb.AppendLine($"{d.DocDate:dd-MM-yyyy}  {def.FormName,-12}{d.DocNo,10}   {Cap(d.Party.Name, 24),-24}{(string.IsNullOrWhiteSpace(d.Party.Gstin) ? "-" : d.Party.Gstin),-17}{d.TaxableAmount,13:N2}{d.TaxAmount,13:N2}{d.GrandTotal,15:N2}");
            sb.AppendLine($"{"",63}{new string('-', 43)}");
            // The subtotal label is padded to 63 characters, and the three sums of this group
            // alone follow it.
            sb.AppendLine($"{$"Total {def.FormName}", -63}{g.Sum(d => d.TaxableAmount),13:N2}{g.Sum(d => d.TaxAmount),13:N2}{g.Sum(d => d.GrandTotal),15:N2}");
            sb.AppendLine();
        }
        sb.AppendLine(new string('=', 104));
        // The grand total covers every loaded row across all groups; an empty period prints "(0
        // documents)" with zero sums.
        sb.AppendLine($"Grand Total ({rows.Count} documents) {rows.Sum(d => d.TaxableAmount),17:N2}{rows.Sum(d => d.TaxAmount),13:N2}{rows.Sum(d => d.GrandTotal),15:N2}");
        // The totals are recomputed for the grid footer, which has four cells: a document count
        // and three formatted sums.
        int n = rows.Count; decimal tv = rows.Sum(d => d.TaxableAmount), tx = rows.Sum(d => d.TaxAmount), gv = rows.Sum(d => d.GrandTotal);
        // Each grid row has eight cells, matching the eight headers, and money goes through Fmt2
        // rather than the N2 text format.
        return new ReportResult(title, $"Period: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", sb.ToString(),
            new[] { "Date", "Form", "No.", "Party", "GSTIN", "Taxable", "Tax", "Value" },
            rows.Select(d => new[] { d.DocDate.ToString("dd-MM-yyyy"), DocTypes.Get(d.DocTypeCode).FormName, d.DocNo.ToString(),
                d.Party.Name, string.IsNullOrWhiteSpace(d.Party.Gstin) ? "-" : d.Party.Gstin!,
                Fmt2(d.TaxableAmount), Fmt2(d.TaxAmount), Fmt2(d.GrandTotal) }).ToList(),
            new[] { $"{n} documents", Fmt2(tv), Fmt2(tx), Fmt2(gv) },
            new[] { "", "", "", "", "", "TOTAL", "Taxable", "Tax", "Value" });
    }

    // ---- GST Summary (GSTR-1-lite: sales by rate; GSTR-2-lite: purchases by rate) ----
    public async Task<ReportResult> GstSummaryAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Only six fixed type codes are read, three for sales and three for purchases, and only
        // their code and two amounts are fetched.
        var docs = await db.Documents.AsNoTracking()
            .Where(d => d.Status == DocStatus.Active && d.DocDate >= from && d.DocDate <= to
                     && (d.DocTypeCode == "SALE_BILL" || d.DocTypeCode == "SALE_BILL_GST"
                         || d.DocTypeCode == "FORM_I_DR" || d.DocTypeCode == "PURCHASE_BILL"
                         || d.DocTypeCode == "PURCHASE_BILL_GST" || d.DocTypeCode == "FORM_I_CR"))
            .Select(d => new { d.DocTypeCode, d.TaxableAmount, d.TaxAmount })
            .ToListAsync();
        var sb = new StringBuilder();
        sb.AppendLine($"{"Page",-6}{"Document",-32}{"Taxable",15}{"Tax",15}");
        sb.AppendLine(new string('-', 68));
        // page is shared by Line and SecSheet, and both bump it with Interlocked.Increment. Each
        // printed summary line and each finished section takes the next number. For example, with
        // two sales types present, the lines print pages 2 and 3 and the sales sheet is captioned
        // with page 4.
        int page = 1;
        var sheets = new List<SheetBlock>();
        // gstSheet is created on the first call to Line. It stays null when no document matches,
        // and that decides whether the net liability footer row is added at the end.
        SheetBlock? gstSheet = null;
        // SecSheet adds one SheetBlock per section, captioned with the section heading and with
        // "Page", DrabedexSession.ListSep and the next counter value.
        void SecSheet(string caption, string[] widths, string[] headers, string[][] rs)
            => sheets.Add(new SheetBlock(caption,
                $"Page{DrabedexSession.ListSep} {Interlocked.Increment(ref page)}", null,
                DrabedexSession.List.Join, widths, headers, rs,
                Array.Empty<bool>(), Array.Empty<string>(), Array.Empty<string[]>()));
        // The four grid columns end in an empty one, so every row built below also carries a
        // trailing "".
        string[] gCols = { "Document", "Taxable", "Tax", "" };
        void Line(string label, decimal t, decimal x)
        {
            // The counter prints right-aligned in five characters under the "Page" header, ahead
            // of the label.
            sb.AppendLine($"{Interlocked.Increment(ref page),5}{label,-32}{t,15:N2}{x,15:N2}");
            gstSheet ??= new SheetBlock("GST Summary", "Page 1", null, DrabedexSession.List.Join,
                ColWidthsFor(gCols), gCols, new List<string[]>(),
                Array.Empty<bool>(), Array.Empty<string>(), Array.Empty<string[]>());
            gstSheet.Rows.Add(new[] { label, Fmt2(t), Fmt2(x), "" });
        }
        // tt and tx are running totals over both sections. Section adds to them the same way for
        // sales and purchases, and the net liability line prints them unchanged.
        decimal tt = 0, tx = 0;
        void Section(string heading, IEnumerable<string> codes)
        {
            sb.AppendLine($"   {heading.ToUpperInvariant()}");
            var rows = new List<string[]>();
            foreach (var code in codes)
            {
                // Documents are filtered per code in memory. A code with no documents adds no line
                // and no row, but its section still prints its heading and gets a sheet, possibly
                // with no rows.
                var g = docs.Where(d => d.DocTypeCode == code).ToList();
                if (g.Count == 0) continue;
                var def = DocTypes.Get(code);
                // The label repeats both sums inside its text, in addition to the taxable and tax
                // columns that follow it.
                Line($"   {def.FormName}  ({g.Sum(d => d.TaxableAmount):N2} + {g.Sum(d => d.TaxAmount):N2})",
                     g.Sum(d => d.TaxableAmount), g.Sum(d => d.TaxAmount));
                rows.Add(new[] { def.FormName, Fmt2(g.Sum(d => d.TaxableAmount)), Fmt2(g.Sum(d => d.TaxAmount)), "" });
                tt += g.Sum(d => d.TaxableAmount); tx += g.Sum(d => d.TaxAmount);
            }
            sb.AppendLine();
            SecSheet(heading.ToUpperInvariant(), ColWidthsFor(gCols), gCols, rows.ToArray());
        }
        // Sales are written before purchases; this order fixes both the page numbers and the
        // sequence of sheets.
        Section("Output GST (by sales)", new[] { "SALE_BILL", "SALE_BILL_GST", "FORM_I_DR" });
        Section("Input GST (by purchases)", new[] { "PURCHASE_BILL", "PURCHASE_BILL_GST", "FORM_I_CR" });
        sb.AppendLine(new string('=', 68));
        sb.AppendLine($"{"Net liability",38}{tt,15:N2}{tx,15:N2}");
        // The report's own grid has headers but an empty row list; the per-section data reach the
        // caller through Sheets.
        ReportResult r = new("GST Summary", $"Period: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", sb.ToString(),
            new[] { "Document", "Taxable", "Tax", "" }, new List<string[]>());
        r.Sheets = sheets;
        if (gstSheet is not null) r.FooterRows.Add(new[] { "NET LIABILITY", Fmt2(tt), Fmt2(tx), "" });
        return r;
    }

    // ---- HSN-wise Summary ----
    public async Task<ReportResult> HsnSummaryAsync(DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Only lines with an item and an active parent document dated in range are read. The HSN
        // falls back from the line to the item, then to "(none)", so lines without any HSN form
        // one group together.
        var lines = await db.DocumentLines.AsNoTracking()
            .Where(l => l.Item != null && l.Document.Status == DocStatus.Active
                && l.Document.DocDate >= from && l.Document.DocDate <= to)
            .Select(l => new {
                Hsn = l.Hsn ?? l.Item!.Hsn ?? "(none)",
                l.TaxableAmount, l.Cgst, l.Sgst, l.Igst, l.Quantity })
            .ToListAsync();
        var sb = new StringBuilder();
        sb.AppendLine($"{"HSN",-14}{"Qty",12}{"Taxable",15}{"Tax",15}");
        sb.AppendLine(new string('-', 56));
        var rows = new List<string[]>();
        decimal tq = 0, tt = 0, tx = 0;
        // Groups are sorted by HSN text, so "(none)" sorts along with the real codes.
        foreach (var g in lines.GroupBy(l => l.Hsn).OrderBy(g => g.Key))
        {
            // Tax for a group is CGST, SGST and IGST added together across its lines.
            decimal q = g.Sum(l => l.Quantity), t = g.Sum(l => l.TaxableAmount), x = g.Sum(l => l.Cgst + l.Sgst + l.Igst);
            // Quantity prints with three decimals in the text, while the grid cell for it goes
            // through Fmt2.
            sb.AppendLine($"{g.Key,-14}{q,12:N3}{t,15:N2}{x,15:N2}");
            rows.Add(new[] { g.Key, Fmt2(q), Fmt2(t), Fmt2(x) });
            tq += q; tt += t; tx += x;
        }
        // With no qualifying lines, the text shows a marker instead of the totals rule, while the
        // footer still shows "0 HSN(s)" and zero sums.
        if (rows.Count == 0) { sb.AppendLine("  (no item lines)"); }
        else
        {
            sb.AppendLine(new string('=', 56));
            sb.AppendLine($"{"TOTAL",-14}{tq,12:N3}{tt,15:N2}{tx,15:N2}");
        }
        ReportResult r = new("HSN-wise Summary", $"Period: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", sb.ToString(),
            new[] { "HSN", "Qty", "Taxable", "Tax" }, rows,
            new[] { $"{rows.Count} HSN(s)", Fmt2(tq), Fmt2(tt), Fmt2(tx) },
            new[] { "", "TOTAL", "Qty", "Taxable", "Tax" });
        return r;
    }

    // ---- Stock Detail ----
    public async Task<ReportResult> StockDetailAsync(long itemId, DateOnly from, DateOnly to)
    {
        await using var db = await factory.CreateDbContextAsync();
        // A missing item id returns a report with only the text "Item not found": no period, no
        // headers and no rows.
        Item? it = await db.Items.FindAsync(itemId);
        if (it is null) return new ReportResult("Stock Detail", "", "Item not found");
        // Every move up to to is loaded, including those before from, so the running balance
        // already holds the opening quantity when listing starts. Sorting by Id after date keeps
        // same-day moves in a fixed order.
        var moves = await db.StockMoves.AsNoTracking()
            .Where(m => m.ItemId == itemId && m.MoveDate <= to)
            .OrderBy(m => m.MoveDate).ThenBy(m => m.Id).ToListAsync();
        var sb = new StringBuilder();
        sb.AppendLine($"Commodity: {it.Name}");
        sb.AppendLine($"{"Date",-12}{"Move",-20}{"Ownership",-12}{"In",12}{"Out",12}{"Balance",12}{"Rate",10}{"Amount",13}");
        sb.AppendLine(new string('-', 103));
        var rows = new List<string[]>();
        decimal bal = 0;
        foreach (var m in moves)
        {
            // IsIn decides the sign. An inward move adds its quantity and every other kind
            // subtracts it.
            decimal q = IsIn(m.Kind) ? m.Quantity : -m.Quantity;
            bal += q;
            // Moves before from change the balance but are not listed. For example, +100 before
            // the period and -30 inside it make the first printed balance 70.
            if (m.MoveDate < from) continue;
            sb.AppendLine($"{m.MoveDate:dd-MM-yyyy}  {m.Kind,-20}{m.Ownership,-12}{(IsIn(m.Kind) ? m.Quantity : 0),12:N3}{(IsIn(m.Kind) ? 0 : m.Quantity),12:N3}{bal,12:N3}{m.Rate,10:N2}{m.Amount,13:N2}");
            rows.Add(new[] { m.MoveDate.ToString("dd-MM-yyyy"), m.Kind.ToString(), FmtOwnership(m.Ownership), Fmt2(IsIn(m.Kind) ? m.Quantity : 0), Fmt2(IsIn(m.Kind) ? 0 : m.Quantity), Fmt2(bal), Fmt2(m.Rate), Fmt2(m.Amount) });
        }
        // When nothing moved inside the period, the text shows "(no movement)" and no closing
        // line. The footer still carries the balance built from earlier moves.
        if (rows.Count == 0) { sb.AppendLine("  (no movement)"); }
        else
        {
            sb.AppendLine(new string('=', 103));
            sb.AppendLine($"{"Closing balance",62}{bal,12:N3}");
        }
        ReportResult r = new("Stock Detail", $"Period: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", sb.ToString(),
            new[] { "Date", "Move", "Ownership", "In", "Out", "Balance", "Rate", "Amount" }, rows,
            new[] { $"{rows.Count} moves", Fmt2(bal) }, new[] { "", "", "", "", "", "Balance", "Rate", "Amount" });
        return r;
    }

    // ---- Due Bill / Balance Confirmation ----
    public async Task<ReportResult> DueBalanceAsync(DateOnly asOn)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Only documents whose party is linked to an account are read, which lets the grouping
        // below dereference AccountId without a null check.
        var docs = await db.Documents.AsNoTracking()
            .Include(d => d.Party).ThenInclude(p => p.Account)
            .Where(d => d.Status == DocStatus.Active && d.DocDate <= asOn
                     && (d.Party != null && d.Party.AccountId != null))
            .ToListAsync();
        var byAcc = docs.GroupBy(d => d.Party!.AccountId!.Value);
        var sb = new StringBuilder();
        sb.AppendLine($"{"Account",-30}{"Balance",15}");
        sb.AppendLine(new string('-', 45));
        var rows = new List<string[]>();
        decimal total = 0;
        // Accounts are listed in order of the account name reached through each group's first
        // document.
        foreach (var g in byAcc.OrderBy(g => g.First().Party!.Account!.Name))
        {
            // Receipt, contra and payment documents count as zero; every other active document
            // adds its full GrandTotal. For example, a sale of 1000 and a receipt of 400 give
            // 1000.
            decimal bal = g.Sum(d => d.DocTypeCode == "RECEIPT" || d.DocTypeCode == "CONTRA" || d.DocTypeCode == "PAYMENT" ? 0 : d.GrandTotal);
            sb.AppendLine($"{Cap(g.First().Party!.Account!.Name, 30),-30}{bal,15:N2}");
            rows.Add(new[] { g.First().Party!.Account!.Name, Fmt2(bal) });
            total += bal;
        }
        if (rows.Count == 0) { sb.AppendLine("  (no dues)"); }
        else
        {
            sb.AppendLine(new string('=', 45));
            // The total line adds the fixed text "(Schedule 19)" after the amount.
            sb.AppendLine($"{"Iese Jama Total",-30}{total,15:N2} (Schedule 19)");
        }
        ReportResult r = new("Due Bill / Balance Confirmation", $"As on: {asOn:dd-MM-yyyy}", sb.ToString(),
            new[] { "Account", "Balance" }, rows,
            new[] { $"{rows.Count} accounts", Fmt2(total) });
        return r;
    }

    /// <summary>
    /// Lists the outstanding balance per party account: bills up to the due rule, minus payment and
    /// contra vouchers, with Dr or Cr chosen from the account nets and filtered by showDebit and
    /// showCredit.
    /// </summary>
    public async Task<DueBalanceResult> DueDateBalanceAsync(
        DateOnly date, bool balanceUptoDate, bool sundryCreditors, bool sundryDebtors,
        bool showDebit, bool showCredit, DateOnly? paymentUptoDate = null)
    {
        // The context is disposed in the finally block rather than by a using statement. It has to
        // stay open through the AccountNetsAsync call below, which reuses it.
        BrineZoDbContext db = await factory.CreateDbContextAsync();
        try
        {
            // balanceUptoDate chooses between a date limit and the BillForDue code list; the list
            // branch has no date limit. Whatever the sundry flags say, only creditor parties whose
            // account nature is Liability are read.
            IQueryable<Document> billsQ = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(
                db.Documents).Include(d => d.Party).Where(d =>
                    d.Status == DocStatus.Active &&
                    (balanceUptoDate ? d.DocDate <= date : BillForDue.Contains(d.DocTypeCode)) &&
                    (int?)d.Party!.Account!.Nature == (int?)AccountNature.Liability &&
                    (int?)d.Party.PartyType == (int?)PartyType.Creditor);
            var bills = System.Linq.Enumerable.ToList(billsQ);

            // The opening amount is found by exact account name. If no such account exists,
            // FirstOrDefault gives 0 and no opening bill is added.
            decimal opAmt = db.Accounts.Where(a => a.Name == "Opening Balance (Old Outstanding)")
                .Select(a => a.OpeningBalance).FirstOrDefault();
            var opAcc = db.Accounts.Where(a => a.Name == "Opening Balance (Old Outstanding)")
                .Select(a => a.Id).FirstOrDefault();
            // Only a positive opening amount becomes a bill.
            if (opAmt > 0)
            {
                var label = db.Accounts.Where(a => a.Id == opAcc).Select(a => a.Name).FirstOrDefault()
                    ?? "Opening Balance (Old Outstanding)";
                // The in-memory document is never saved. It joins the grouping below as one more
                // bill worth the opening amount, labelled with the account's name.
                bills.Add(new Document {
                    DocNo = 0, Status = DocStatus.Active, DocTypeCode = "PURCHASE_BILL",
                        DocDate = new DateOnly(Math.Min(2026, date.Year), Math.Min(3, date.Month), Math.Min(31, date.Day)),
                        GrandTotal = opAmt, Party = new Party { Account = new Account { Id = opAcc, Name = label } } });
            }

            // Payment vouchers count against their credit account and contra vouchers against
            // their debit account. That account must be a Liability sundry creditor when
            // sundryCreditors is set, and an Asset sundry debtor otherwise. paymentUptoDate, if
            // given, caps the voucher date.
            IQueryable<Voucher> payQ = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(
                db.Vouchers).Include(v => v.CreditAccount).Include(v => v.DebitAccount).Where(v =>
                    v.Status == VoucherStatus.Active && (v.VoucherType == VoucherType.Payment || v.VoucherType == VoucherType.Contra) &&
                    (paymentUptoDate == null || v.VoucherDate <= paymentUptoDate) &&
                    (sundryCreditors
                        ? System.Linq.Queryable.Any(
                            db.Accounts,
                            a => a.Id == (v.VoucherType == VoucherType.Contra ? v.DebitAccountId : v.CreditAccountId) &&
                                 (int?)a.Nature == (int?)AccountNature.Liability && (int?)a.AccountType == (int?)AccountType.SundryCreditors)
                        : System.Linq.Queryable.Any(
                            db.Accounts,
                            a => a.Id == (v.VoucherType == VoucherType.Contra ? v.DebitAccountId : v.CreditAccountId) &&
                                 (int?)a.Nature == (int?)AccountNature.Asset && (int?)a.AccountType == (int?)AccountType.SundryDebtors)));
            var pays = System.Linq.Enumerable.ToList(payQ);

            // Nets are taken as at paymentUptoDate, or as at date when none is given; they are
            // used only to choose the Dr or Cr side.
            var nets = (await AccountNetsAsync(db, paymentUptoDate ?? date)).ToDictionary(a => a.Id, a => a.Net);

            var sb = new StringBuilder();
            sb.AppendLine($"{"Due As On",-12}   {"Name of the Party",-28}{"Date",-12}{"Amount",13}{"Credit/Debit",14}");
            sb.AppendLine(new string('-', 82));
            var rows = new List<string[]>();
            decimal totalDue = 0, totalPay = 0, totalCr = 0, totalDb = 0;
            // Every active voucher's account pair and date is loaded once, then filtered per party
            // in memory.
            var debtMeta = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Vouchers)
                .Where(v => v.Status == VoucherStatus.Active)
                .Select(v => new { v.DebitAccountId, v.CreditAccountId, v.VoucherDate }).ToList();
            // Both branches group the bills by party account id.
            foreach (var party in sundryCreditors ? bills.GroupBy(b => b.Party!.AccountId!.Value)
                                                   : bills.GroupBy(b => b.Party!.AccountId!.Value))
            {
                // When balanceUptoDate is set, only bills dated on or before date are summed;
                // otherwise every loaded bill counts.
                decimal limit = balanceUptoDate ? party.Where(b => b.DocDate <= date).Sum(b => b.GrandTotal) : party.Sum(b => b.GrandTotal);
                // For creditors, a voucher counts if the party is its credit account; otherwise it
                // counts if the party is its debit account.
                decimal paid = pays.Where(v => sundryCreditors ? v.CreditAccountId == party.Key : v.DebitAccountId == party.Key)
                    .Sum(v => v.Amount);
                // The balance is clamped at zero, so an overpaid party is dropped. For example,
                // bills of 5000 and payments of 6000 give 0 and the party is skipped.
                decimal bal = Math.Max(0, limit - paid);
                if (bal == 0) continue;
                // An account missing from nets leaves nv at 0, which always counts as debit.
                nets.TryGetValue(party.Key, out var nv);
                // A row is debit when the net is zero, when the net is positive and sundryDebtors
                // is set, or when the net is not positive and sundryCreditors is clear. For
                // example, with creditors set, debtors clear and a net of -200, the row is Cr.
                bool isDebit = (nv > 0 && sundryDebtors) || (!(nv > 0) && !sundryCreditors) || nv == 0;
                if (isDebit && !showDebit) continue;
                if (!isDebit && !showCredit) continue;
                // The shown date starts as the party's latest bill date.
                DateTime maxDate = party.Max(b => b.DocDate.ToDateTime(TimeOnly.MinValue));
                if (sundryCreditors)
                {
                    // For creditors, the latest voucher date on each side is compared.
                    // GetValueOrDefault turns "none" into DateOnly.MinValue, so the date changes
                    // only when a debit-side voucher is later than every credit-side one.
                    var related = debtMeta.Where(v => v.DebitAccountId == party.Key || v.CreditAccountId == party.Key).ToList();
                    var dt = related.Where(v => v.DebitAccountId == party.Key).Select(v => v.VoucherDate as DateOnly?)
                        .Max().GetValueOrDefault();
                    var cr = related.Where(v => v.CreditAccountId == party.Key).Select(v => v.VoucherDate as DateOnly?)
                        .Max().GetValueOrDefault();
                    if (dt > cr) maxDate = dt.ToDateTime(TimeOnly.MinValue);
                }
                var dispDate = DateOnly.FromDateTime(maxDate).ToString("dd-MM-yyyy");
                string nm = Cap(party.First().Party!.Account!.Name, 28);
                rows.Add(new[] { dispDate, nm, Fmt2(bal), isDebit ? "Dr" : "Cr" });
                if (isDebit) totalDb += bal; else totalCr += bal;
                // totalDue and totalPay both add the same balance, so they always end equal.
                totalDue += bal; totalPay += bal;
            }
            // Per-party lines go only into rows; the text body holds the header and then either
            // the empty marker or the totals.
            if (rows.Count == 0) { sb.AppendLine("  (no balances)"); }
            else
            {
                sb.AppendLine(new string('-', 82));
                sb.AppendLine($"{"",-41}{totalDue,13:N2} Total");
                // The Creditors and Debtors labels, and their DR and CR suffixes, swap places with
                // sundryCreditors.
                sb.AppendLine($"{"Under sundry " + (sundryCreditors ? "Creditors" : "Debtors"),-41}{totalCr,13:N2}{(sundryCreditors ? "DR" : "CR")}");
                sb.AppendLine($"{"Under sundry " + (sundryCreditors ? "Debtors" : "Creditors"),-41}{totalDb,13:N2}{(sundryCreditors ? "CR" : "DR")}");
                sb.AppendLine($"{"Total balance (net of payments)",56}{totalPay,13:N2}");
            }
            string asOn = $"As on: {date:dd-MM-yyyy}"
                + (paymentUptoDate == null ? "" : $"   Payments up to: {paymentUptoDate:dd-MM-yyyy}");
            string cap = sundryCreditors ? "Due to Sundry Creditors" : "Due to Sundry Debtors";
            // The last two arguments pass the same side markers that the text totals use.
            return new DueBalanceResult(cap, asOn, sb.ToString(),
                new[] { "Due As On", "Name of the Party", "Date", "Amount", "Credit/Debit" }, rows,
                new[] { $"{rows.Count} parties", Fmt2(totalPay), "", $"{totalCr:N2}", $"{totalDb:N2}" },
                new[] { "", $"{Fmt2(totalPay)}", "", "", "" },
                sundryCreditors ? "DR" : "CR", sundryCreditors ? "CR" : "DR");
        }
        finally { if (db != null) db.Dispose(); }
    }

    // ---- Balance Sheet / Trial Balance / Stock Positions / Stock Valuation ----
    private async Task<List<AcctNet>> AccountNetsAsync(BrineZoDbContext db, DateOnly asOn)
    {
        // Every account is loaded, and each net starts at that account's opening balance.
        var accs = await db.Accounts.AsNoTracking().ToListAsync();
        var map = accs.ToDictionary(a => a.Id);
        var nets = accs.ToDictionary(a => a.Id, a => a.OpeningBalance);
        var vs = await db.Vouchers.AsNoTracking().Where(v => v.Status == VoucherStatus.Active && v.VoucherDate <= asOn).ToListAsync();
        foreach (var v in vs)
        {
            // A credit subtracts the voucher amount and a debit adds it. A voucher naming an
            // account id that was not loaded is skipped on that side. For example, opening 0, a
            // debit of 500 and a credit of 200 give 300.
            if (map.TryGetValue(v.CreditAccountId, out _)) { nets[v.CreditAccountId] -= v.Amount; }
            if (map.TryGetValue(v.DebitAccountId, out _)) { nets[v.DebitAccountId] += v.Amount; }
        }
        // For PartialReturnIf vouchers, the amount is taken off again from a ReturnOutward debit
        // account or a ReturnInward credit account. A debit of 100 to ReturnOutward therefore nets
        // to 0.
        foreach (var v in vs.Where(v => v.PartialReturnIf))
        {
            if (map.TryGetValue(v.DebitAccountId, out var dn) && dn.AccountType == AccountType.ReturnOutward)
                nets[v.DebitAccountId] -= v.Amount;
            if (map.TryGetValue(v.CreditAccountId, out var cn) && cn.AccountType == AccountType.ReturnInward)
                nets[v.CreditAccountId] -= v.Amount;
        }
        // The query of active documents dated up to asOn is passed through PartyBillDocuments
        // before the projection.
        var active = PartyBillDocuments(db.Documents.AsNoTracking()
                                            .Where(d => d.Status == DocStatus.Active && d.DocDate <= asOn));
        var docs = await active.Select(d => new { d.DocTypeCode, d.TaxableAmount, d.TaxAmount, d.DocDate, PartyAccountId = (long?)d.Party!.AccountId }).ToListAsync();
        foreach (var d in docs)
        {
            var cfg = DocTypes.Get(d.DocTypeCode);
            // The type is resolved before this check, so DocTypes.Get runs even for documents
            // without a party account, which then post nothing.
            if (d.PartyAccountId == null) continue;
            bool outward = DocTypes.LeavesParty(cfg.Side);
            // A document whose side leaves the party adds taxable plus tax to the party's net; any
            // other subtracts it. For example, 1000 plus 50 outward gives +1050.
            nets[d.PartyAccountId.Value] += (outward ? d.TaxableAmount + d.TaxAmount : -(d.TaxableAmount + d.TaxAmount));
            // Memo types post only to the party and skip all charge ledgers.
            if (d.DocTypeCode != "PURCHASE_MEMO" && d.DocTypeCode != "SALE_MEMO")
            {
                var bc = DocTypes.DefaultBillChargeCode(d.DocTypeCode);
                if (bc != null)
                {
                    // Charges are queried once per document for each charge code; a charge without
                    // a ledger account posts nothing.
                    var ch = db.Charges.AsNoTracking().FirstOrDefault(c => c.Code == bc);
                    if (ch?.LedgerAccountId != null) nets[ch.LedgerAccountId.Value] += outward ? d.TaxableAmount : -d.TaxableAmount;
                }
                var mf = db.Charges.AsNoTracking().FirstOrDefault(c => c.Code == "MARKET_FEE");
                if (mf?.LedgerAccountId != null) nets[mf.LedgerAccountId.Value] += outward ? -d.TaxableAmount * d.TaxAmount / 100m : d.TaxableAmount * d.TaxAmount / 100m;
                var hr = db.Charges.AsNoTracking().FirstOrDefault(c => c.Code == "HRDF");
                if (hr?.LedgerAccountId != null) nets[hr.LedgerAccountId.Value] += outward ? -d.TaxableAmount * d.TaxAmount / 100m : d.TaxableAmount * d.TaxAmount / 100m;
            }
        }
        // The parent name comes from the loaded accounts. A null ParentId is looked up as 0, and a
        // missing parent gives "".
        return accs.Select(a => new AcctNet(a.Id, a.Name, nets[a.Id], a.Nature, map.GetValueOrDefault(a.ParentId ?? 0)?.Name ?? "")).ToList();
    }
    private async Task<ReportResult> LevyIFormAsync(string title, string feeHeader, bool isHrdf,
        DateOnly from, DateOnly to, long? partyId, long? itemId, bool includeFormJSelf = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Only lines whose ledger code matches the chosen fee are treated as levy legs below.
        var feeCode = isHrdf ? "HRDF" : "MARKET_FEE";
        // The control rate is read once and used for every "ctrl" leg.
        decimal ctrlRate = LedgerPolicy.LevyCtrl(isHrdf, db);
        // CONSOLIDATED documents are read only when createsIFormForJDoc is set; the other three
        // types are read always.
        IQueryable<Document> dq = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(
            db.Documents).Include(d => d.Party).Include(d => d.Lines).ThenInclude(l => l.Item)
            .Where(d => d.Status == DocStatus.Active && d.DocDate >= from && d.DocDate <= to &&
                (d.DocTypeCode == "FORM_J" || d.DocTypeCode == "PURCHASE_BILL" || d.DocTypeCode == "RECEIVE_TRANSFER" ||
                 (createsIFormForJDoc && d.DocTypeCode == "CONSOLIDATED")))
            .OrderBy(d => d.DocDate).ThenBy(d => d.DocTypeCode).ThenBy(d => d.DocNo);
        if (partyId != null) dq = dq.Where(d => d.PartyId == partyId);
        var docs = System.Linq.Enumerable.ToList(dq);

        // With an item filter, documents of the four types, CONSOLIDATED included, that have a fee
        // line for that item and were not already loaded are added, then everything is re-sorted
        // by date, type and number.
        if (itemId != null)
        {
            var exclude = System.Linq.Enumerable.ToList(
                Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Documents)
                    .Include(d => d.Lines).ThenInclude(l => l.Item)
                    .Where(d => d.Status == DocStatus.Active && d.DocDate >= from && d.DocDate <= to &&
                        (d.DocTypeCode == "FORM_J" || d.DocTypeCode == "PURCHASE_BILL" ||
                         d.DocTypeCode == "RECEIVE_TRANSFER" || d.DocTypeCode == "CONSOLIDATED") &&
                        d.Lines.Any(l => l.LedgerCode == feeCode && l.ItemId == itemId)))
                .Where(d => !docs.Any(x => x.Id == d.Id)).ToList();
            docs = docs.Concat(exclude).OrderBy(d => d.DocDate).ThenBy(d => d.DocTypeCode).ThenBy(d => d.DocNo).ToList();
        }

        var sb = new StringBuilder();
        sb.AppendLine($"{"Date",-12}{"Reference",-16}{"Party",-22}{"Commodity",-18}{"Sale Amt",14}{"Rate%",7}{feeHeader,12}{"Net",15}   {"A/c",-5}");
        sb.AppendLine(new string('-', 110));
        decimal tAmt = 0, tFee = 0, tNet = 0; int n = 0;
        var rows = new List<string[]>();
        foreach (var d in docs)
        {
            bool consol = d.DocTypeCode == "CONSOLIDATED";
            bool isFormJ = d.DocTypeCode == "FORM_J";
            bool isReceive = d.DocTypeCode == "RECEIVE_TRANSFER";
            var legs = d.Lines.Where(l => l.LedgerCode == feeCode);
            // The item filter narrows the fee legs of every type except Form J, whose legs are all
            // kept.
            if (itemId != null && !isFormJ) legs = legs.Where(l => l.ItemId == itemId);
            // The commodity shown is the first line with an item, or "" when none has one.
            string itemName = (from l in d.Lines where l.Item != null select l.Item!.Name).FirstOrDefault() ?? "";
            foreach (var l in legs)
            {
                // A consolidated document's amount is the taxable total of its non-fee lines; any
                // other leg uses its own taxable amount.
                decimal amt = consol ? d.Lines.Where(x => x.LedgerCode != feeCode).Sum(x => x.TaxableAmount) : l.TaxableAmount;
                // A "ctrl" leg recomputes the fee from the control rate, rounded to two places;
                // any other leg takes its taxable amount as the fee. For example, 10000 at 1.5
                // gives 150.00 and a net of 9850.00.
                decimal fee = l.Details == "ctrl"
                    ? BrineZo.Domain.Engines.MoneyMath.Round2(amt * ctrlRate / 100m)
                    : l.TaxableAmount;
                decimal net = amt - fee;
                tAmt += amt; tFee += fee; tNet += net; n++;
                // Only Form J rows get an account marker, "A/c*" for control legs and "c/d" for
                // the rest.
                string acc = isFormJ ? (l.Details == "ctrl" ? "A/c*" : "c/d") : "";
                sb.AppendLine($"{d.DocDate:dd-MM-yyyy}  {d.BillNumber,-16}{Cap(d.Party.Name, 22),-22}{itemName,-18}{amt,14:N2}{l.RatePercent,7:N2}{fee,12:N2}{net,15:N2}   {acc,-5}");
                rows.Add(new[] { d.DocDate.ToString("dd-MM-yyyy"), d.BillNumber!, d.Party.Name, itemName, Fmt2(amt), Fmt2(l.RatePercent), Fmt2(fee), Fmt2(net), acc });
            }
            // After its legs, a Form J prints a rule and one row per "toggle_diff" line. These
            // rows add to tFee but not to n, tAmt or tNet.
            if (isFormJ)
            {
                sb.AppendLine(new string('-', 110));
                foreach (var dl in d.Lines.Where(l => l.Details == "toggle_diff"))
                {
                    sb.AppendLine($"{d.DocDate:dd-MM-yyyy}  {d.BillNumber,-16}{Cap(d.Party.Name, 22),-22}{itemName,-18}{(decimal)0,14:N2}{(decimal)0,7:N2}{dl.DebitAmount,12:N2}{(decimal)0,15:N2}");
                    rows.Add(new[] { d.DocDate.ToString("dd-MM-yyyy"), d.BillNumber!, d.Party.Name, itemName, Fmt2(0m), Fmt2(0m), Fmt2(dl.DebitAmount), Fmt2(0m), "" });
                    tFee += dl.DebitAmount;
                }
            }
        }
        // n counts fee legs only, so a period with just toggle rows still shows "(no levy
        // entries)".
        if (n == 0) { sb.AppendLine("  (no levy entries)"); }
        else
        {
            sb.AppendLine(new string('=', 110));
            sb.AppendLine($"{n} bill(s)".PadRight(52) + $"{tAmt,14:N2}{"",7}{tFee,12:N2}{tNet,15:N2}");
        }
        // The footer rate is total fee over total amount, times 100, or 0 when the amount is zero.
        // For example, 150 over 10000 gives 1.50.
        var foot = new[] { $"{n}", Fmt2(tAmt), Fmt2(tAmt == 0 ? 0 : tFee / tAmt * 100), Fmt2(tFee), Fmt2(tNet), "" };

        return new ReportResult(title, $"Period: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", sb.ToString(),
            new[] { "Date", "Reference", "Party", "Commodity", "Sale Amt", "Rate%", feeHeader, "Net", "" },
            rows, foot, new[] { "", "TOTAL", "", "", "", "", "", "", "", "" });
    }

    private async Task<ReportResult> LevyRegisterAsync(string title, string chargeCode, DateOnly from, DateOnly to,
        string? onlyDocType = null, bool jListStyle = false, long? partyId = null, long? itemId = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Without onlyDocType, documents carrying a default charge of chargeCode are read; with
        // it, every document of that type is read, charged or not.
        var q = db.Documents.AsNoTracking().Include(d => d.Party)
            .Include(d => d.DefaultCharges).Include(d => d.Lines).ThenInclude(l => l.Item)
            .Where(d => d.Status == DocStatus.Active && d.DocDate >= from && d.DocDate <= to &&
                        (onlyDocType == null ? d.DefaultCharges.Any(c => c.ChargeCode == chargeCode) : d.DocTypeCode == onlyDocType));
        if (partyId != null) q = q.Where(d => d.PartyId == partyId);
        var docs = await q.OrderBy(d => d.DocDate).ThenBy(d => d.DocTypeCode).ThenBy(d => d.DocNo).ToListAsync();
        // The first query already holds every document of onlyDocType, so this adds only charged
        // ones that the party filter dropped. With onlyDocType null, the predicate is false and
        // nothing is added.
        if (itemId != null)
        {
            var ids = docs.Select(x => x.Id).ToList();
            var exclude = await db.Documents.AsNoTracking().Include(d => d.Party)
                .Include(d => d.DefaultCharges).Include(d => d.Lines).ThenInclude(l => l.Item)
                .Where(d => d.Status == DocStatus.Active && d.DocDate >= from && d.DocDate <= to &&
                        (onlyDocType == null ? false : d.DocTypeCode == onlyDocType))
                .Where(d => d.DefaultCharges.Any(c => c.ChargeCode == chargeCode))
                .Where(d => !ids.Contains(d.Id))
                .OrderBy(d => d.DocDate).ThenBy(d => d.DocTypeCode).ThenBy(d => d.DocNo).ToListAsync();
            docs = docs.Concat(exclude).OrderBy(d => d.DocDate).ThenBy(d => d.DocTypeCode).ThenBy(d => d.DocNo).ToList();
        }
        
        var sb = new StringBuilder();
        sb.AppendLine($"{"Date",-11}{"Form",-10}{"No.",-10}{"Reference No.",-15}Party/Account{new string(' ', 19)}{"Amount",14}{"Charge",12}   {"Rate",-12}{"A/c",-5}");
        sb.AppendLine(new string('-', 112));
        var rows = new List<string[]>();
        decimal tAmt = 0, tCh = 0; int n = 0;
        foreach (var d in docs)
        {
            // Each document must carry at least one charge with chargeCode, or First throws; the
            // largest such charge is the one reported.
            var cd = d.DefaultCharges.Where(c => c.ChargeCode == chargeCode).OrderByDescending(c => c.Amount).First();
            // Distinct item names are joined after the party name; a document without items shows
            // the party name alone.
            var items = d.Lines.Where(l => l.ItemId != null).Select(l => l.Item!.Name).Distinct().ToArray();
            string commodity = items.Length > 0 ? string.Join(", ", items) : "";
            string partyName = $"{d.Party.Name} {commodity}".Trim();
            // Party and commodity are capped together at 38 characters, and "c/d" prints only in
            // J-list style.
            sb.AppendLine($"{d.DocDate:dd-MM-yyyy}  {DocTypes.Get(d.DocTypeCode).FormName,-10}{d.DocNo,-10}{d.BillNumber,-15}{Cap(partyName, 38),-38}{d.GrandTotal,14:N2}{cd.Amount,12:N2}   {cd.RatePercent,-12:N2}{(jListStyle ? "c/d" : ""),-5}");
            string partyCms = $"{d.Party.Name} {commodity}".Trim();
            rows.Add(new[] { d.DocDate.ToString("dd-MM-yyyy"), DocTypes.Get(d.DocTypeCode).FormName, d.DocNo.ToString(), d.BillNumber!, partyCms, Fmt2(d.GrandTotal), Fmt2(cd.Amount), Fmt2(cd.RatePercent), jListStyle ? "c/d" : "" });
            tAmt += d.GrandTotal; tCh += cd.Amount; n++;
        }
        if (n == 0) { sb.AppendLine("  (no charged documents)"); }
        else
        {
            sb.AppendLine(new string('=', 112));
            sb.AppendLine($"{n} documents".PadRight(92) + $"{tAmt,14:N2}{tCh,12:N2}");
        }
        // The footer rate is total charge over total amount, times 100, or 0 when the amount is
        // zero.
        var foot = new[] { $"{n}", Fmt2(tAmt), Fmt2(tCh), Fmt2(tAmt == 0 ? 0 : tCh / tAmt * 100), "" };
        
        return new ReportResult(title, $"Period: {from:dd-MM-yyyy} to {to:dd-MM-yyyy}", sb.ToString(),
            new[] { "Date", "Form", "No.", "Reference No.", "Party", "Amount", "Charge", "Rate", "" },
            rows, foot, new[] { "", "TOTAL", "", "", "", "", "", "", "" });
    }
    private async Task<decimal> ClosingStockValueAsync(BrineZoDbContext db, DateOnly asOn, bool openingOnly = false)
    {
        // Only commodity-owned opening moves dated up to asOn form the opening value.
        var openings = await db.StockMoves.AsNoTracking()
            .Where(m => m.MoveDate <= asOn && m.IsOpening && m.Ownership == StockOwnership.Commodity).ToListAsync();
        decimal openingTotal = openings.Sum(m => m.Amount);
        // With openingOnly set, the non-opening moves are never queried.
        if (openingOnly) return MoneyMath.Round2(openingTotal);
        decimal open = MoneyMath.Round2(openingTotal);
        // Non-opening moves are summed in the database, inward amounts added and all others
        // subtracted. For example, an opening of 5000, an inward 2000 and an outward 1500 give
        // 5500.00.
        decimal mv = MoneyMath.Round2(await db.StockMoves.AsNoTracking()
            .Where(m => m.MoveDate <= asOn && m.Ownership == StockOwnership.Commodity && !m.IsOpening)
            .SumAsync(m => m.Direction == StockDirection.In ? m.Amount : -m.Amount));
        return MoneyMath.Round2(open + mv);
    }

    public async Task<ReportResult> ClosingStockValuationAsync(DateOnly asOn, string? method = null)
    {
        await using var db = await factory.CreateDbContextAsync();
        // The value is the opening plus the net of moves as at asOn; the method argument is not
        // used.
        decimal v = await ClosingStockValueAsync(db, asOn);
        // The result has one header and a single row holding the formatted value.
        return new ReportResult("Stock Statement", $"As on: {asOn:dd-MM-yyyy}",
            $"Closing Stock: {v:N2}", new[] { "Closing Stock" }, new() { new[] { Fmt2(v) } });
    }
    /// <summary>
    /// Returns an empty list without querying.
    /// </summary>
    public async Task<List<CommodityBalanceRow>> CommodityBalanceAsync(DateOnly from, DateOnly to, long? itemId) { await Task.CompletedTask; return new(); }
    /// <summary>
    /// Returns an empty list without querying.
    /// </summary>
    public async Task<List<CommodityMoveRow>> CommodityBalanceDetailAsync(long itemId, DateOnly from, DateOnly to) { await Task.CompletedTask; return new(); }
    /// <summary>
    /// Returns a result built from two empty collections without querying.
    /// </summary>
    public async Task<StockDetailResult> StockDetailAsync(long itemId, DateOnly from, DateOnly to, string mode) { await Task.CompletedTask; return new(new(), new()); }
}
