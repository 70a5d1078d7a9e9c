/*
 * Builds a dashboard summary, a Dr-Cr note register and an inward-outward register from the
 * booking database. Each method opens its own DbContext from the factory and reads without
 * tracking. In viewpoint mode, only final entries count. The dashboard gathers recent bookings,
 * the latest EOQ date, per-store purchase nets from stock ledgers, declaration flags from encode
 * settings, a firm purchase total and adjustment-note totals into one DashboardData. The registers
 * set up a ReportResult's title and columns, then add one row per entry or per date-serial group,
 * each tagged with the entry id and an encode status.
 */
using System.Globalization;
using System.Text.Json;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.BalanceTreeRegisters.cs.
public partial class ReportService
{
    // ---------- Dashboard (Tally BARGAIN LEDGER parity — EntityProc5.txt) ----------
    public async Task<DashboardData> DashboardAsync(DateOnly from, DateOnly to)
    {
        // The context lives until the method returns, and the local NetPurchase function captures
        // it. Every query, including the final Paisa lookup inside the constructor call, must run
        // before then.
        await using var db = await factory.CreateDbContextAsync();
        // The mode is read once as text, and every viewpoint check below goes through
        // IsViewpointMode on this string.
        string modeS = (await ConfigService.GetModeAsync(db)).ToString();         // "ENCODE"|"VIEWPOINT" (legacy "BARGAIN" accepted)

        // 1. Bookings — own stored Encode/Final state, filtered by Mode (as the Diary grid).
        var book = db.RecordingEntries.AsNoTracking().Where(e => e.EntryDate >= from && e.EntryDate <= to);
        // In viewpoint mode, the bookings list keeps only entries whose own state is FinalEntry.
        if (IsViewpointMode(modeS)) book = book.Where(e => e.EncodeState == EncodeState.FinalEntry);
        // Takes the ten newest bookings, by date and then by id descending.
        var bookings = await book.OrderByDescending(e => e.EntryDate).ThenByDescending(e => e.Id)
            .Take(10).Select(e => new DashboardBooking(e.Id, e.EntryDate, e.Remarks)).ToListAsync();

        // 2. Store figures — raw posted storage facts.
        var stockMax = await db.EOQs.AsNoTracking().Where(q => q.Date <= to)
            .OrderByDescending(q => q.Date).ThenByDescending(q => q.FinYearNo)
            .Select(q => q.Date).FirstOrDefaultAsync();
        // Sums BargainQty over bargains with EBargainOn set, across all dates rather than only the
        // period. When there are no rows, the nullable sum gives null, which becomes 0.
        decimal encVal = await db.BargainEntries.AsNoTracking().Where(b => b.EBargainOn != null)
            .SumAsync(b => (decimal?)b.BargainQty) ?? 0;
        // Reads today's encode figure from preferences and converts it to decimal. When the key is
        // missing, the result is null and localCash falls back to 0.
        decimal? encToday = await db.AppPreferences.Where(p => p.Key == EncodeService.KeyToday)
            .Select(p => (decimal?)Convert.ToDecimal(p.Value)).FirstOrDefaultAsync();
        decimal localCash = encToday ?? 0m;

        // Purchase(+) net for a store + direction; viewpoint keeps pre-encode bookings
        // on trading, so only final entries net into Purchase there.
        async Task<decimal> NetPurchase(short store, bool hEqualsStore)
        {
            bool viewpoint = IsViewpointMode(modeS);
            // The same-store branch nets receipts against payments. Receipts are positive
            // MarketQty, and payments are negative MarketQty summed with the sign flipped.
            // Example: receipts 100 and 30 with one payment of -40 give 130 - 40 = 90.
            if (hEqualsStore)   // D-store: receipts on (store,store) with +MarketQty, payments ±MarketQty
            {
                var inQ = db.StockLedgers.AsNoTracking().Where(x => x.Date <= to && !x.Entry.Deleted &&
                             x.StoreCode == store && x.HoldingStoreCode == store && x.MarketQty > 0);
                var outQ = db.StockLedgers.AsNoTracking().Where(x => x.Date <= to && !x.Entry.Deleted &&
                             x.StoreCode == store && x.HoldingStoreCode == store && x.MarketQty < 0);
                // In viewpoint mode, both sides are limited to final entries, so pre-encode
                // bookings stay out of the net.
                if (viewpoint) { inQ = inQ.Where(x => x.Entry.EncodeState == EncodeState.FinalEntry);
                                 outQ = outQ.Where(x => x.Entry.EncodeState == EncodeState.FinalEntry); }
                return (await inQ.SumAsync(x => (decimal?)x.MarketQty) ?? 0)
                     - (await outQ.SumAsync(x => (decimal?)-x.MarketQty) ?? 0);
            }
            // The cross-store branch takes rows whose holding store differs from the store. It
            // keeps rows with positive MarketQty, plus inter-market-transfer-holding goods rows
            // whatever their sign.
            var q = db.StockLedgers.AsNoTracking().Where(x => x.Date <= to && !x.Entry.Deleted &&
                    x.StoreCode == store && x.HoldingStoreCode != store &&
                    (x.MarketQty > 0 || (x.EncodeOperation == EncodeOperationType.InterMarketTransferHolding && x.Operation == PurchaseSaleOperation.Goods)));
            // Viewpoint mode also narrows these rows through ApplyBargainStrict after the
            // final-entry filter.
            if (viewpoint) { q = q.Where(x => x.Entry.EncodeState == EncodeState.FinalEntry); q = ApplyBargainStrict(q); }
            // Each row adds MarketQty when that is positive, otherwise its HoldingQty. This is how
            // the transfer-holding rows contribute.
            return await q.SumAsync(x => (decimal?)(x.MarketQty > 0 ? x.MarketQty : x.HoldingQty)) ?? 0;
        }
        // mB uses the cross-store branch on StoreB. mC uses it on StoreC, and mD uses the
        // same-store branch on StoreC.
        decimal mB = await NetPurchase(BrineZoDbContext.StoreB, false);
        decimal mC = await NetPurchase(BrineZoDbContext.StoreC, false);
        decimal mD = await NetPurchase(BrineZoDbContext.StoreC, true);

        // Declaration flags (EntityProc5.txt ValidDD/ValidCBD/ValidBD).
        int dD = (await db.EncodeSettings.AsNoTracking().Where(e => e.SettingsKey == EncodeService.GoodsKey).Select(e => (int?)e.EncodeNo).FirstOrDefaultAsync() ?? 0) + 1;
        // Each declaration threshold is the stored EncodeNo plus one, so a missing setting gives a
        // threshold of 1.
        int dC = (await db.EncodeSettings.AsNoTracking().Where(e => e.SettingsKey == EncodeService.GrainsKey).Select(e => (int?)e.EncodeNo).FirstOrDefaultAsync() ?? 0) + 1;
        int dB = (await db.EncodeSettings.AsNoTracking().Where(e => e.SettingsKey == EncodeService.WheatKey).Select(e => (int?)e.EncodeNo).FirstOrDefaultAsync() ?? 0) + 1;
        // bd holds when mB reaches dB or mD reaches dD. dd holds when mD reaches dB or mC reaches
        // dB + dC. Example: with dB = 3, dC = 5 and mD below 3, dd needs mC of at least 8.
        bool bd  = mB >= dB || mD >= dD,                        dd  = mD >= dB || mC >= dB + dC;
        // cbd needs storageAmount to have something declared and to apply in the current mode.
        bool cbd = storageAmount.AnyDeclared && AppliesIn(storageAmount.Applicable, modeS);

        // 3. Purchase from M/s (Tally: clickable only if M/s declared in scope).
        int firmCode = await ConfigService.GetFirmCodeAsync(db);
        // Keeps entries in the period that have at least one item whose account group id equals
        // the firm code.
        var pur = db.Entries.AsNoTracking().Where(x => x.EntryDate >= from && x.EntryDate <= to
                    && x.Items.Any(i => i.Account.GroupId == firmCode));
        // In viewpoint mode, purchases keep only final entries and then pass through
        // ApplyPurchaseStrict.
        if (IsViewpointMode(modeS)) { pur = pur.Where(x => x.EncodeState == EncodeState.FinalEntry); pur = ApplyPurchaseStrict(pur); }
        // Adds only the debit items of the firm group across the matched entries, then rounds to
        // two places. No rows gives 0.
        decimal purchaseTotal = MoneyMath.Round2(await pur.SelectMany(x => x.Items).Where(i => i.Debit && i.Account.GroupId == firmCode).SumAsync(i => (decimal?)i.Amount) ?? 0);

        // 4. Adjustment Note register totals (encode reading, delegated).
        var ant = await AdjNoteTotalsAsync(db, from, to, modeS);

        // StockState shows a fixed message when no EOQ row exists on or before `to`. When the
        // latest EOQ date equals `to`, it shows the title-cased date text; otherwise it shows that
        // latest date. The stock figures and the cash-day difference round half away from zero.
        // PurchaseEnabled needs both a positive firm code and a positive total.
        return new DashboardData(bookings,
            StockState: stockMax == null ? "FILE IS NOT EXISTING"
                      : stockMax == to ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Date(to).ToLowerInvariant())
                      : Date(stockMax.Value),
            EoqDate: stockMax ?? (DateOnly?)null,
            Stocks: new DashboardStocks(Math.Round(mB, 2, MidpointRounding.AwayFromZero), Math.Round(mC, 2, MidpointRounding.AwayFromZero), Math.Round(mD, 2, MidpointRounding.AwayFromZero)),
            FertilizerBroilerMode: modeS,
            CashBankDay: new DashboardCashDay(localCash, encVal,
                Math.Round(encVal - localCash, 2, MidpointRounding.AwayFromZero)),
            BalanceDeclared: bd || dd || cbd, ValidBD: bd, ValidDD: dd, ValidCBD: cbd,
            Paisa: (await db.EncodeSettings.AsNoTracking().Where(e => e.SettingsKey == EncodeService.AmountsKey).Select(e => e.SettingsValue).FirstOrDefaultAsync()) == "PAISE",
            PurchaseFrom: Date(from),
            PurchaseEnabled: firmCode > 0 && purchaseTotal > 0m,
            MsPurchaseTotal: purchaseTotal,
            Rate: storageAmount.Amount,
            AdjNote: ant);
    }

    // ---------- Dr-Cr & Inward-Outward registers (EntityProc7/9 encode-column listers) ----------
    public async Task<ReportResult> DrCrNoteRegisterAsync(DateOnly from, DateOnly to, int side = 0, bool detailed = false)
    {
        // Loads Record entries in the range that touch a ControlGst or ControlDuty account. Items,
        // accounts, stock ledgers and Column24 are included, because the row building reads all of
        // them in memory.
        await using var db = await factory.CreateDbContextAsync();
        var q = db.Entries.AsNoTracking().Include(e => e.Items).ThenInclude(i => i.Account)
            .Include(e => e.StockLedgers).ThenInclude(s => s.Column24).Where(e => e.EntryType == EntryType.Record
            && e.EntryDate >= from && e.EntryDate <= to
            && e.Items.Any(i => i.Account.Nature == AccountNature.ControlGst || i.Account.Nature == AccountNature.ControlDuty));
        // Side 1 keeps entries with a Staff debit item. Any other nonzero side keeps entries with
        // a Staff credit item.
        if (side != 0) q = q.Where(e => e.Items.Any(i => i.Account.Nature == AccountNature.Staff
            && (side == 1 ? i.Debit : i.Credit)));

        // The title follows the side: 1 gives the Dr register, 2 gives the Cr register, and
        // anything else gives the combined title.
        var rr = new ReportResult
        {
            Title = side == 1 ? "Dr Note Register" : side == 2 ? "Cr Note Register" : "Dr-Cr Note Register",
            SubTitle = Date(from) + " – " + Date(to),
            Columns =
            [
                new("date","Date"), new("no","No.",false,false,0.5), new("party","Counterparty"),
                new("type","Type",false,false,0.6), new("purpose","Purpose"),
                new("amount","Amount",true), new("from","From"), new("to","To"), new("balance","Bal.")
            ]
        };
        // Entries sharing a date and serial number form one row group, and groups come out in
        // date-then-serial order.
        foreach (var g in (await q.OrderBy(x => x.EntryDate).ThenBy(x => x.SerialNo).ToListAsync()).GroupBy(x => new { x.EntryDate, x.SerialNo }))
        {
            // The highest-id entry in the group supplies the stock ledger, the detail items and
            // the row's entry id. The staff and party lookups below read items from the whole
            // group.
            var e = g.OrderByDescending(x => x.Id).First();
            // Only the first stock ledger is used. With none, the status, note type, purpose and
            // From/To letters stay empty.
            var sl = e.StockLedgers.FirstOrDefault();     // encode Column4 + column24.Column6
            var stau = sl == null ? null
                : EncodeStatus([sl.Column4], null, sl.Column24?.Column17);

            // Staff-driven From/To survives clearing (header items, EL semantics) — fallback for reversed Dr-Cr.
            long staffCode = g.SelectMany(x => x.Items).Where(i => i.Account.Nature == AccountNature.Staff)
                              .Select(i => i.AccountId).FirstOrDefault();
            // Without a stock ledger, From counts as staff whenever the group has a staff item.
            // With one, it counts as staff only when Column5 equals the staff account id, which is
            // 0 if there is none.
            bool fromIsStaff = sl == null ? staffCode > 0 : sl.Column5 == staffCode;
            // Store code of the first staff account in the group, or 0 when there is none.
            int evFrom = g.SelectMany(x => x.Items).Where(i => i.Account.Nature == AccountNature.Staff).Select(i => (int)i.Account.StoreCode).FirstOrDefault();
            // Head items are the group's items whose account id falls in 2001–3999, kept in the
            // order they are found.
            var headItems = g.SelectMany(x => x.Items).Where(i => i.AccountId >= 2001 && i.AccountId <= 3999)
                             .Select(i => (i.Account.StoreCode, i.Debit)).ToList();
            // Maps store codes 2, 3 and 4 to B, C and D; any other code maps to A.
            static char LetterA(short sc) => sc switch { 2 => 'B', 3 => 'C', 4 => 'D', _ => 'A' };
            // The first head item gives the From text and the second gives the To text. Example:
            // store 3 on the debit side gives "CDr".
            string headFrom = headItems.Count > 0 ? $"{LetterA(headItems[0].StoreCode)}{(headItems[0].Debit ? "Dr" : "Cr")}" : null;
            string headTo   = headItems.Count > 1 ? $"{LetterA(headItems[1].StoreCode)}{(headItems[1].Debit ? "Dr" : "Cr")}" : null;

            // Party items are those whose account nature is a goods party, cash balance, debtor,
            // creditor or a combined Dr/Cr.
            var p = g.SelectMany(x => x.Items).Where(i => i.Account.Nature is AccountNature.GoodsParty or AccountNature.CashBalance or AccountNature.Debtor or AccountNature.Creditor or AccountNature.CombinedDr or AccountNature.CombinedCr).ToList();
            var d = p.FirstOrDefault(i => i.Debit); var c = p.FirstOrDefault(i => !i.Debit);
            // The row amount is the sum of the debit-side party items.
            decimal amt = p.Where(i => i.Debit).Sum(i => i.Amount);
            // A letter is produced only when a stock ledger exists, and the letter goes to From or
            // To by fromIsStaff. A missing staff store gives 'A'. Otherwise the head text is used,
            // and then "-".
            string fromA = sl != null && fromIsStaff ? (evFrom > 0 ? LetterA((short)evFrom) : 'A').ToString() : null;
            string toA   = sl != null && !fromIsStaff ? (evFrom > 0 ? LetterA((short)evFrom) : 'A').ToString() : null;
            // The counterparty is the credit-side party when there is one, otherwise the
            // debit-side party.
            string cpName = c?.Account.Name ?? d!.Account.Name;
            rr.Add(Date(g.Key.EntryDate), g.Key.SerialNo, cpName,
                NoteTypeText(sl?.Column24?.Column13), sl?.CommentY ?? "",
                Amt(amt), fromA ?? headFrom ?? "-", toA ?? headTo ?? "-", "", [e.Id], stau);
            
            // Detailed mode adds one row per item of the latest entry other than the two
            // counterparty accounts. Debits come first, and credit amounts are shown negative.
            if (detailed)
            {
                // When one of c or d is null, the other's account id stands in for it, so both
                // exclusions still compare against a real account.
                var members = e.Items.Where(x => x.AccountId != (c != null ? c.AccountId : d!.AccountId) && x.AccountId != (d != null ? d.AccountId : c!.AccountId)).OrderByDescending(x => x.Debit);
                foreach (var ei in members)
                {
                    rr.Add("", "", ei.Account.Name, "", "", ei.Debit ? Amt(ei.Amount) : Amt(-ei.Amount), "", "", "", [e.Id]);
                }
            }
        }
        return rr;
    }

    /// <summary>
    /// Trims and upper-cases the sub-type, then maps the four known words to title case. Example: "
    /// shortage " gives "Shortage". Null or blank gives "". Any other value comes back upper-cased,
    /// so "misc" gives "MISC".
    /// </summary>
    private static string NoteTypeText(string? sub) => (sub ?? "").Trim().ToUpperInvariant() switch
    {
        "RETURN" => "Return", "SHORTAGE" => "Shortage", "GAIN" => "Gain", "GENERAL" => "General", "" => "", var t => t
    };

    public async Task<ReportResult> InwardOutwardRegisterAsync(DateOnly from, DateOnly to, int side = 0, bool detailed = false)
    {
        await using var db = await factory.CreateDbContextAsync();
        // Store-entry sub-books: Column6 = "I"/"O" (EntityProc7.txt:15356-15435).
        // No Bargain-Recording arm here — a bargain booked under the transporter is a sale/receipt by deduction.
        string ch = side switch { 1 => "O", 2 => "I", _ => "" };
        // Only "Store-entry" recording entries in the date range are listed.
        var q = db.RecordingEntries.AsNoTracking().Where(e => e.OperationType == "Store-entry" && e.EntryDate >= from && e.EntryDate <= to);
        if (ch == "I") q = q.Where(e => e.Column6 == "I");
        if (ch == "O") q = q.Where(e => e.Column6 == "O");
        var rr = new ReportResult
        {
            Title = ch == "O" ? "Outward Register" : ch == "I" ? "Inward Register" : "Inward-Outward Register",
            SubTitle = Date(from) + " – " + Date(to),
            Columns =
            [
                new("date","Date"), new("no","No.",false,false,0.5), new("particular","A/c Goods Party"),
                new("transporter","Transporter"), new("remarks","Remarks"), new("ctrl","Ctrl."), new("weight","Weight/Chq.",true),
                new("dr","Dr"), new("cr","Cr"), new("balance","Bal.")
            ]
        };
        // Rows are ordered by date, serial and id. Weight is the entry's Qty, and the amount is
        // goods value plus transport charges plus other heads. The status comes from Column4 and
        // Column11.
        foreach (var e in (await q.OrderBy(x => x.EntryDate).ThenBy(x => x.SerialNo).ThenBy(x => x.Id).ToListAsync()))
            rr.Add(Date(e.EntryDate), e.SerialNo, e.Particulars, Cap(e.TransporterAccName), e.Remarks,
                e.Column6, Amt(e.Qty), Amt(e.GoodsValue + e.TransportCharges + e.OtherHeads), "", [e.Id],
                EncodeStatus([e.Column4], null, e.Column11));
        return rr;
    }
}
