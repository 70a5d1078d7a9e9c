using BrineZo.Domain.Entities;

namespace BrineZo.Domain.Engines;

/// <summary>
/// Fixed correlation mapping: turns an engine-produced, totals-balanced Document into its ledger entries
/// (which MUST balance) and stock moves. The module decides the voucher TIER; the engine decides the postings.
/// </summary>
public static class PostingEngine
{
    private sealed class Builder
    {
        private readonly Document doc;
        private int entryNo;
        public Builder(Document doc) { this.doc = doc; }
        public List<LedgerEntry> Ledger { get; } = new();
        public List<StockMove> Stock { get; } = new();
        public decimal DebitSum => Ledger.Sum(e => e.Debit);
        public decimal CreditSum => Ledger.Sum(e => e.Credit);

        public void Add(long accountId, decimal debit, decimal credit, string sourceTag,
                        long? partyId = null, bool isOpening = false)
        {
            // Zero legs are dropped silently, so callers may pass amounts that can be zero without
            // filtering them first.
            if (debit == 0m && credit == 0m) return;
            // A negative amount is never flipped to the other side; callers must choose debit or
            // credit themselves.
            if (debit < 0m || credit < 0m) throw new InvalidOperationException("Ledger amounts cannot be negative.");
            Ledger.Add(new LedgerEntry
            {
                EntryNo = ++entryNo, AccountId = accountId, PartyId = partyId, EntryDate = doc.DocDate,
                Debit = debit, Credit = credit, SourceTag = sourceTag, IsOpening = isOpening
            });
        }

        /// <summary>Rounding-tolerance safety: absorb a sub-rupee mismatch into ROUND_OFF.</summary>
        public void AbsorbRoundOff(ISystemAccountResolver accounts)
        {
            // Rounding the difference first keeps sub-paisa noise from the sums from posting a
            // round-off line; e.g. 100.004 vs 100.00 gives 0.00 and nothing is added.
            decimal diff = MoneyMath.Round2(DebitSum - CreditSum);
            if (diff == 0m) return;
            if (Math.Abs(diff) > 1.00m)
                throw new InvalidOperationException($"Posting imbalance of {diff:0.00} exceeds round-off tolerance - engine bug or corrupt input.");
            // A positive diff means debits exceed credits, so ROUND_OFF is credited; e.g. debits
            // 1000.40 and credits 1000.00 post a 0.40 credit. Differences above 1.00 in either
            // direction throw instead.
            Add(accounts.Resolve("ROUND_OFF"), diff < 0m ? -diff : 0m, diff > 0m ? diff : 0m,
                "ROUND_OFF");
        }

        public void AssertBalanced()
        {
            // Both sums are rounded before comparing, so only a difference visible at two decimals
            // counts as an imbalance.
            if (MoneyMath.Round2(DebitSum) != MoneyMath.Round2(CreditSum))
                throw new InvalidOperationException("Posting does not balance - refusing to save.");
        }
    }

    public static (List<LedgerEntry> Ledger, List<StockMove> Stock) BuildPostings(
        DocTypeConfig cfg, Document doc, long? partyAccountId, ISystemAccountResolver accounts)
    {
        var b = new Builder(doc);
        switch (cfg.Kind)
        {
            case DocKind.SimpleVoucher:
                BuildSimpleVoucher(cfg, doc, partyAccountId, accounts, b);
                break;
            case DocKind.Journal:
                BuildJournal(cfg, doc, accounts, b);
                break;
            case DocKind.Goods:
                BuildGoods(cfg, doc, partyAccountId, accounts, b);
                break;
            case DocKind.StockOnly:
                BuildStockMoves(cfg, doc, b, cfg.Stock ?? StockDirection.Out);
                break;
            case DocKind.Milling:
                BuildMilling(doc, accounts, b);
                break;
            case DocKind.Bardana:
                break;                                // no ledger, no stock moves
        }

        // This runs for every kind, so a milling or contra build whose legs do not net to zero is
        // refused here even though those paths never absorb round-off.
        b.AssertBalanced();
        return (b.Ledger, b.Stock);
    }

    private static void BuildSimpleVoucher(DocTypeConfig cfg, Document doc, long? partyAccountId,
        ISystemAccountResolver accounts, Builder b)
    {
        // When explicit lines are present they replace the GrandTotal path entirely, and the party
        // and side settings are not consulted.
        if (doc.JournalLines.Count > 0)
        {
            foreach (var line in doc.JournalLines.OrderBy(l => l.LineNo))
                b.Add(line.AccountId, line.Debit, line.Credit,
                    line.AccountId == doc.CashAccountId ? "CASH" : "PARTY");
            return;
        }

        decimal amount = doc.GrandTotal;
        if (amount <= 0m) throw new InvalidOperationException("Voucher amount must be greater than zero.");
        long cash = doc.CashAccountId ?? accounts.Resolve("CASH");
        // An explicitly passed party account takes precedence over the one stored on the document.
        long partyAcc = partyAccountId ?? doc.PartyAccountId
                        ?? throw new InvalidOperationException("Select the party or account for this voucher.");

        if (cfg.PartySide == PartySide.Credit)               // cash in, party credited
        {
            b.Add(cash, amount, 0m, "CASH");
            b.Add(partyAcc, 0m, amount, "PARTY", doc.PartyId);
        }
        else if (cfg.PartySide == PartySide.Debit)           // party settled, cash paid
        {
            b.Add(partyAcc, amount, 0m, "PARTY", doc.PartyId);
            b.Add(cash, 0m, amount, "CASH");
        }
        else                                                  // expense / income
        {
            // Unlike the party branches, no PartyId is recorded here, so the leg carries no party
            // link.
            b.Add(partyAcc, amount, 0m, "PARTY");
            b.Add(cash, 0m, amount, "CASH");
        }
    }

    private static void BuildJournal(DocTypeConfig cfg, Document doc, ISystemAccountResolver accounts, Builder b)
    {
        if (doc.JournalLines.Count == 0) throw new InvalidOperationException("A journal must have at least one line.");
        foreach (var line in doc.JournalLines.OrderBy(l => l.LineNo))
        {
            // A line with both sides at zero passes this check and is then skipped by Add.
            if (line.Debit < 0m || line.Credit < 0m || (line.Debit > 0m && line.Credit > 0m))
                throw new InvalidOperationException("Each journal line must be either debit or credit, not both.");
            b.Add(line.AccountId, line.Debit, line.Credit, "JOURNAL", null, cfg.IsOpening);
        }

        if (!cfg.IsOpening)
        {
            decimal diff = MoneyMath.Round2(b.DebitSum - b.CreditSum);
            if (diff != 0m)
                throw new InvalidOperationException($"Journal does not balance (difference {diff:0.00}).");
        }
        else
        {
            // An opening journal rarely balances - the difference goes to OPENING_BALANCES.
            decimal diff = MoneyMath.Round2(b.DebitSum - b.CreditSum);
            if (diff != 0m)
                b.Add(accounts.Resolve("OPENING_BALANCES"),
                    diff < 0m ? -diff : 0m, diff > 0m ? diff : 0m, "OPENING", null, true);
        }
    }

    // ========== Goods / Financial / AP-AR ==========

    private static void BuildGoods(DocTypeConfig cfg, Document doc, long? partyAccountId,
        ISystemAccountResolver accounts, Builder b)
    {
        if (doc.Lines.Count == 0) throw new InvalidOperationException($"A {cfg.Name} must have at least one line.");

        // This branch returns before round-off absorption and stock moves, so the charge total
        // alone must balance the goods credit.
        if (cfg.Code == "FORM_I_DR" && doc.PartyId == null)
        {
            // Form-I DR without a party: each charge is debited and their total credited to the goods account.
            decimal total = 0m;
            foreach (var c in doc.Charges.Where(c => c.Amount != 0m))
            {
                b.Add(c.AccountId, c.Amount, 0m, $"CHARGE:{c.ChargeTypeId}");
                // The running total is rounded at each step so the goods credit matches the
                // two-decimal charge debits.
                total = MoneyMath.Round2(total + c.Amount);
            }
            if (total != 0m) b.Add(doc.GoodsAccountId ?? accounts.Resolve("SALES"), 0m, total, "GOODS");
            return;
        }
        if (cfg.PartySide == PartySide.None && cfg.GoodsTag == null)
        {
            // Contra doc. An OPENING contra debits OPENING_STOCK with the stock value against OPENING_BALANCES.
            if (cfg.IsOpening)
            {
                decimal stockValue = MoneyMath.Round2(doc.Lines.Sum(l => l.Amount));
                if (stockValue != 0m)
                {
                    b.Add(accounts.Resolve("OPENING_STOCK"), stockValue, 0m, "OPENING", null, true);
                    b.Add(accounts.Resolve("OPENING_BALANCES"), 0m, stockValue, "OPENING", null, true);
                }
            }
            if (cfg.Stock is { } contraMove) BuildStockMoves(cfg, doc, b, contraMove);
            return;
        }

        // 1) Goods tagged account: debited when the party is credited, credited when the party is debited.
        bool ownSide = cfg.PartySide == PartySide.Credit;          // credited party side (own side)
        // A SHORTAGE or GAIN sub-type redirects goods to the stock-loss or stock-gain account and
        // also suppresses stock moves at step 6.
        var goodsTag = doc.SubType switch { "SHORTAGE" => "STOCK_SHORTAGE",
                                            "GAIN" => "STOCK_GAIN", _ => cfg.GoodsTag };
        if (goodsTag != null && doc.GoodsTotal != 0m)
            b.Add(doc.GoodsAccountId ?? accounts.Resolve(goodsTag),
                ownSide ? doc.GoodsTotal : 0m, ownSide ? 0m : doc.GoodsTotal, "GOODS", null, cfg.IsOpening);

        // 2) Charges: debit for own-party docs (purchase cost), credit for sales; reversed when charges reduce the party.
        bool chargeDebit = cfg.ChargesReduceParty ? !ownSide : ownSide;
        foreach (var c in cfg.AllowsCharges ? doc.Charges.Where(c => c.Amount != 0m) : Enumerable.Empty<DocumentCharge>())
            b.Add(c.AccountId, chargeDebit ? c.Amount : 0m, chargeDebit ? 0m : c.Amount, $"CHARGE:{c.ChargeTypeId}");

        // 2b) Agency commission earned/paid.
        if (doc.CommissionAmount != 0m)
            b.Add(accounts.Resolve(ownSide ? "COMMISSION_EXPENSE" : "COMMISSION_INCOME"),
                ownSide ? doc.CommissionAmount : 0m, ownSide ? 0m : doc.CommissionAmount, "CHARGE:COMMISSION");

        // 3) Taxes.
        foreach (var t in cfg.AllowsTax ? doc.Taxes.Where(t => t.TaxType is TaxType.Cgst or TaxType.Sgst or TaxType.Igst) : Enumerable.Empty<DocumentTax>())
            b.Add(t.AccountId, ownSide ? t.Amount : 0m, ownSide ? 0m : t.Amount, $"TAX:{t.TaxType}");

        // 4) The party (or the cash account, for a cash doc).
        if (cfg.PartySide != PartySide.None)
        {
            bool partyIsDebit = (cfg.PartySide == PartySide.Debit);
            long partyAcc = cfg.IsCashDoc
                ? (doc.CashAccountId ?? accounts.Resolve("CASH"))
                : (partyAccountId ?? doc.PartyAccountId ?? throw new InvalidOperationException("Select a party."));
            decimal payable = doc.GrandTotal;

            // 4a) TDS deducted at source (194Q): credited in place of cash - a liability to the department.
            if (doc.TdsAmount > 0m && cfg.PartySide == PartySide.Credit)
            {
                if (!cfg.IsCashDoc)
                    b.Add(partyAcc, doc.TdsAmount, 0m, "WITHHOLDING:TDS", doc.PartyId);
                else
                    payable = MoneyMath.Round2(payable - doc.TdsAmount);
                b.Add(accounts.Resolve("TDS_PAYABLE"), 0m, doc.TdsAmount, "WITHHOLDING:TDS");
            }

            // 4b) TCS collected at source (206C(1H)) on the seller's own sale: credited to TCS payable.
            if (doc.TcsAmount > 0m && partyIsDebit)
                b.Add(accounts.Resolve("TCS_PAYABLE"),
                    ownSide ? doc.TcsAmount : 0m, ownSide ? 0m : doc.TcsAmount, "WITHHOLDING:TCS");

            // Only one of the two amounts is non-zero, since PartySide here is Debit or Credit.
            b.Add(partyAcc,
                partyIsDebit ? payable : 0m,
                cfg.PartySide == PartySide.Credit ? payable : 0m,
                cfg.IsCashDoc ? "CASH" : "PARTY",
                cfg.IsCashDoc ? null : doc.PartyId);
        }

        // 5) Absorb any sub-rupee rounding mismatch.
        b.AbsorbRoundOff(accounts);

        // 6) Stock moves (the authoritative stockbook).
        if (cfg.Stock is { } dir && doc.SubType is not ("SHORTAGE" or "GAIN"))
            BuildStockMoves(cfg, doc, b, dir);
    }

    // Milling: raw-material lines move IN, finished lines move OUT; a stock journal (same kind) is the
    // other way round: consumed lines move OUT, produced lines IN. Non-zero charges are debited
    // to their accounts and their total credited to cash.
    private static void BuildMilling(Document doc, ISystemAccountResolver accounts, Builder b)
    {
        if (doc.Lines.Count == 0) throw new InvalidOperationException("Milling needs at least one raw-material line.");
        // Both raw and finished lines are required, so a document of only inputs or only outputs
        // is refused before any move is written.
        if (!doc.Lines.Any(l => !l.IsOutput) || !doc.Lines.Any(l => l.IsOutput))
            throw new InvalidOperationException("Milling needs at least one raw (consumed) and one finished (produced) line.");

        foreach (var line in doc.Lines)
            b.Stock.Add(new StockMove
            {
                ItemId = line.ItemId, MoveDate = doc.DocDate, Direction = line.IsOutput != (doc.DocTypeCode == DocTypes.StockJournal) ? StockDirection.Out : StockDirection.In,
                Qty = line.Qty, Bags = line.Bags, Rate = line.Rate, Amount = line.Amount, CounterpartyId = doc.PartyId
            });

        // Charges (wages, fuel, overhead): one credit leg to cash for their total.
        if (doc.Charges.Count > 0)
        {
            foreach (var c in doc.Charges.Where(c => c.Amount != 0m))
                b.Add(c.AccountId, c.Amount, 0m, $"CHARGE:{c.ChargeTypeId}");
            // Zero-amount charges add nothing to the sum, so this total equals the debits posted
            // above.
            decimal total = MoneyMath.Round2(doc.Charges.Sum(c => c.Amount));
            if (total != 0m)
                b.Add(doc.CashAccountId ?? accounts.Resolve("CASH"), 0m, total, "CASH");
        }
    }

    private static void BuildStockMoves(DocTypeConfig cfg, Document doc, Builder b, StockDirection direction)
    {
        foreach (var line in doc.Lines)
            b.Stock.Add(new StockMove
            {
                ItemId = line.ItemId, MoveDate = doc.DocDate, Direction = direction, Ownership = cfg.Ownership,
                Qty = line.Qty, Bags = line.Bags, Rate = line.Rate, Amount = line.Amount,
                CounterpartyId = doc.PartyId,
                IsOpening = cfg.IsOpening,
                BatchNo = line.BatchNo, ExpiryDate = line.ExpiryDate
            });
    }
}
