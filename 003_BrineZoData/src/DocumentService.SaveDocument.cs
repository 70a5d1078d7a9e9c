/*
 * Fills a document entity from user input and attaches its ledger and stock postings. It loads the
 * chosen party and the settings table, copies and trims header fields, and works out the supply
 * type and due date. It then builds voucher lines, journal lines or item totals according to the
 * document kind, and asks PostingEngine for ledger and stock entries. Ledger lines without a party
 * are matched to the party that owns their account. For journals the grand total comes from the
 * built ledger, so it is set last.
 */
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    public static async Task SaveDocumentAsync(BrineZoDbContext db, DocTypeConfig cfg, Document doc, DocumentInput input)
    {
        // SingleAsync throws unless exactly one party has this id.
        Party? party = input.PartyId is { } pid
            ? await db.Parties.Include(p => p.Account).SingleAsync(p => p.Id == pid)
            : null;

        // A party is required only for non-cash goods documents that have a party side, and
        // SelfStock waives even that.
        if (!input.SelfStock && cfg.PartySide != PartySide.None && cfg.Kind == DocKind.Goods && !cfg.IsCashDoc && party == null)
            throw new InvalidOperationException("Select a party.");

        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
        // These indexers throw KeyNotFoundException when the key is absent, and Enum.Parse throws
        // if the stored value is not a RoundingMode name.
        var ourState = settings["company.state_code"];
        var rounding = Enum.Parse<RoundingMode>(settings["rounding.mode"]);

        var fs = await db.FormSettings.AsNoTracking().SingleOrDefaultAsync(f => f.DocTypeCode == cfg.Code);
        // Order of precedence: the party's positive default, then the global billing.due_days when
        // the type has no form settings, then the form's positive DueDays. Example: party 0 and
        // form DueDays 0 give null, so no due date is computed.
        int? dueDays = party?.DefaultDueDays > 0 ? party.DefaultDueDays
                     : (fs == null ? int.Parse(settings["billing.due_days"])
                                   : (fs.DueDays > 0 ? fs.DueDays : null));
        // With no party the supply is treated as intra-state.
        var supply = party == null ? SupplyType.Intra : TaxEngine.DetermineSupplyType(ourState, party.StateCode);

        doc.SubType = input.SubType;
        doc.DocDate = input.DocDate;
        doc.PartyId = party?.Id;
        doc.PartyAccountId = input.PartyAccountId;
        doc.CashAccountId = input.CashAccountId;
        doc.CashPaid = input.CashPaid;
        doc.GoodsAccountId = input.GoodsAccountId;
        doc.SupplyType = supply;
        doc.PlaceOfSupplyState = party?.StateCode ?? ourState;
        var everyMonth30 = settings.GetValueOrDefault("opt.due_month_basis") == "30";
        // An explicit due date always wins. Otherwise one is computed only for non-cash goods
        // documents with a party side and a due-day count.
        doc.DueDate = input.DueDate ?? (cfg.Kind == DocKind.Goods && cfg.PartySide != PartySide.None && !cfg.IsCashDoc && dueDays is { } dd
            ? DueDateMath.Due(input.DocDate, dd, everyMonth30) : null);
        doc.PiNo = Clean(input.PiNo);
        doc.PoNo = Clean(input.PoNo);
        doc.DocTime = Clean(input.DocTime);
        doc.EwayBillNo = Clean(input.EwayBillNo);
        doc.Irn = Clean(input.Irn);
        doc.AgainstRef = Clean(input.AgainstRef);
        doc.LinkedDocNo = Clean(input.LinkedDocNo);
        doc.VehicleNo = Clean(input.VehicleNo);
        doc.AgentName = Clean(input.AgentName);
        doc.PackingMaterialTransfer = input.PackingMaterialTransfer;
        doc.PackingMaterialItemId = input.PackingMaterialItemId;
        doc.GrNo = Clean(input.GrNo);
        doc.GrDate = input.GrDate;
        doc.DeliverAt = Clean(input.DeliverAt);
        doc.Form38No = Clean(input.Form38No);
        doc.Narration = Clean(input.Narration);
        doc.UpdatedAt = DateTime.UtcNow;
        ApplyPartyDetail(doc, input);

        var resolver = new DbAccountResolver(db);

        switch (cfg.Kind)
        {
            case DocKind.SimpleVoucher:
                // CASH_BOOK has its own builder. Other vouchers use their lines when there are
                // any, or else just the rounded amount as the total.
                if (cfg.Code == "CASH_BOOK")
                    BuildCashBookLines(doc, input, resolver);
                else if (input.VoucherLines.Count > 0)
                    BuildVoucherLines(cfg, doc, input, resolver);
                else
                    doc.GrandTotal = MoneyMath.Round2(input.Amount);
                break;
            case DocKind.Journal:
                // Zero rows are dropped before numbering, so inputs (5,0), (0,0), (0,5) get LineNo
                // 1 and 2.
                int l = 0;
                foreach (var jl in input.JournalLines.Where(l => l.Debit != 0 || l.Credit != 0))
                    doc.JournalLines.Add(new JournalLine
                    {
                        LineNo = ++l, AccountId = jl.AccountId,
                        Debit = MoneyMath.Round2(jl.Debit), Credit = MoneyMath.Round2(jl.Credit),
                        Remark = Clean(jl.Remark), Source = jl.Source,
                    });
                break;
            // This matches Goods and every kind whose enum value is above it.
            case >= DocKind.Goods:
                await BuildTotalsAsync(cfg, input, db, settings, supply, rounding, doc, resolver);
                break;
        }

        var (ledger, stock) = PostingEngine.BuildPostings(cfg, doc, party?.AccountId, resolver);
        // Tag party-side lines back to a party.
        var untagged = ledger.Where(e => e.PartyId == null).Select(e => e.AccountId).Distinct().ToList();
        if (untagged.Count > 0)
        {
            // A single query covers all untagged accounts. ToDictionaryAsync throws if two parties
            // share one account.
            var byAccount = await db.Parties.AsNoTracking()
                .Where(p => untagged.Contains(p.AccountId))
                .ToDictionaryAsync(p => p.AccountId, p => p.Id);
            foreach (var e in ledger.Where(e => e.PartyId == null))
                if (byAccount.TryGetValue(e.AccountId, out var partyId)) e.PartyId = partyId;
        }
        doc.LedgerEntries.AddRange(ledger);
        doc.StockMoves.AddRange(stock);

        // The journal total is the sum of the posted debits.
        if (cfg.Kind == DocKind.Journal)
            doc.GrandTotal = MoneyMath.Round2(ledger.Sum(e => e.Debit));
    }
}
