/*
 * Rebuilds TDS tax rows, ledger entries and stock moves for every non-cancelled document whose
 * type applies TDS or supports expense TDS. A first short-lived context reads the settings, the
 * charge types and the ordered document ids. Each document is then reloaded in its own context and
 * transaction. Documents are walked in party, date and id order, so the per-seller running base in
 * tdsBase grows in date order before each document's expense TDS is worked out against it.
 * Unchanged documents are skipped; changed ones have their postings rebuilt through PostingEngine,
 * then are saved and committed.
 */
using System.Globalization;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>Recalculate TDS rows and postings for every TDS-eligible document
    /// using the current settings. Persists changed documents with their ledger and
    /// stock rows. Returns the count updated.</summary>
    public async Task<int> RecalculateAllAsync()
    {
        Dictionary<long, ChargeType> chargeTypes;
        Dictionary<string, string> settings;
        List<long> ids;
        await using (var db = await _factory.CreateDbContextAsync())
        {
            settings = await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
            chargeTypes = await db.ChargeTypes.AsNoTracking().ToDictionaryAsync(c => c.Id);
            var tdsDocCodes = DocTypes.All.Values.Where(c => c.TdsApplies || c.SupportsExpenseTds).Select(c => c.Code).ToHashSet();
            // This order matters: expense TDS for a document depends on the base built up by that
            // seller's earlier documents.
            ids = await db.Documents
                .Where(d => tdsDocCodes.Contains(d.DocTypeCode) && d.Status != DocumentStatus.Cancelled)
                .OrderBy(d => d.PartyId).ThenBy(d => d.DocDate).ThenBy(d => d.Id)
                .Select(d => d.Id).ToListAsync();
        }
        // Running TDS base per seller, rebuilt from scratch on every recalculation.
        var tdsBase = new Dictionary<long, TdsBase>();
        var config = TdsConfig.FromSettings(settings);
        // A missing or unparseable rate becomes 0, which turns off 194Q lines further down.
        var purchaseRate = decimal.TryParse(settings.GetValueOrDefault("tds.rate.purchase_194q", "0"),
                                            NumberStyles.Any, CultureInfo.InvariantCulture, out var pr) ? pr : 0m;
        var count = 0;
        foreach (var id in ids)
        {
            // Fresh context and transaction per document, so the change tracker
            // doesn't accumulate the whole batch and a failing document is rolled
            // back on its own.
            await using var dbx = await _factory.CreateDbContextAsync();
            await using var tx = await dbx.Database.BeginTransactionAsync();
            var doc = await LoadFullAsync(dbx, id);
            var docType = DocTypes.Get(doc.DocTypeCode);

            var tdsLines = new List<Domain.Engines.TdsLine>();
            // A 194Q line is only produced for a document that already carries a TDS row with
            // section 194Q.
            var in194Q = doc.Taxes.Any(t => t.TaxType == TaxType.Tds && t.Section == "194Q");
            // Example: goods total 10000 at a rate of 0.1 gives a taxable value of 10000 and TDS
            // of 10.00.
            if (docType.TdsApplies && in194Q && purchaseRate > 0 && doc.GoodsTotal > 0)
                tdsLines.Add(new Domain.Engines.TdsLine("194Q", doc.GoodsTotal, purchaseRate,
                    MoneyMath.Round2(doc.GoodsTotal * purchaseRate / 100m)));
            if (docType.SupportsExpenseTds)
            {
                // Expense TDS off the charges and commission, against the seller's running base.
                var expenses = doc.Charges
                    .Select(c => (chargeTypes.TryGetValue(c.ChargeTypeId, out var ct) ? ct.Code : "", c.Amount))
                    .ToList();
                if (doc.CommissionAmount != 0) { expenses.Add(("COMMISSION", doc.CommissionAmount)); }
                // Documents with no party all share key 0, so they build one common base.
                var sellerId = doc.PartyId ?? 0;
                var baseSoFar = tdsBase.GetValueOrDefault(sellerId, TdsBase.Zero);
                tdsLines.AddRange(config.ComputeExpenseTds(expenses, baseSoFar));
                // The base grows before the skip check below, so later documents see the right
                // base even when this one is left unchanged.
                tdsBase[sellerId] = baseSoFar.Add(config.SplitBase(expenses));
            }

            var tdsTotal = MoneyMath.Round2(tdsLines.Sum(t => t.Amount));

            // Remove existing manual TDS tax rows; we will regenerate them
            var existingTdsTaxes = doc.Taxes.Where(t => t.TaxType == TaxType.Tds).ToList();
            // A non-cash document with TDS but no WITHHOLDING debit entry is rewritten even when
            // its tax rows already match.
            var postingsMissing = tdsTotal > 0 && !docType.IsCashDoc
                && !doc.LedgerEntries.Any(e => e.SourceTag.StartsWith("WITHHOLDING") && e.Debit > 0);
            // The document is skipped only when the total, the rows and the postings all match.
            // Its transaction is disposed without a commit.
            if (tdsTotal == doc.TdsAmount && SameTdsRows(existingTdsTaxes, tdsLines) && !postingsMissing)
                continue;

            foreach (var t in existingTdsTaxes) doc.Taxes.Remove(t);

            var resolver = new DbAccountResolver(dbx);
            // The payable account is resolved only when there is a line to post. Otherwise it is
            // 0.
            var tdsAccId = tdsLines.Count > 0 ? resolver.Resolve("TDS_PAYABLE") : 0L;

            foreach (var line in tdsLines)
            {
                doc.Taxes.Add(new DocumentTax
                {
                    TaxType = TaxType.Tds,
                    Rate = line.Rate,
                    TaxableValue = line.TaxableValue,
                    Amount = line.Amount,
                    AccountId = tdsAccId,
                    Section = line.Section
                });
            }

            doc.TdsAmount = tdsTotal;
            doc.UpdatedAt = DateTime.UtcNow;

            // Regenerate Ledger Entries & Stock Moves
            long? sellerAccountId = doc.PartyId is { } pid
                ? await dbx.Parties.AsNoTracking().Where(p => p.Id == pid).Select(p => (long?)p.AccountId).SingleAsync()
                : null;

            // Clear existing entries so BuildPostings can add new ones cleanly
            doc.LedgerEntries.Clear();
            // Both collections are emptied before new postings are added, so old and new entries
            // are never mixed.
            doc.StockMoves.Clear();

            var (newLedgerEntries, newStockMoves) = PostingEngine.BuildPostings(
                docType, doc, sellerAccountId, resolver);

            // Entries on a party's own account are tagged with that party
            var untagged = newLedgerEntries.Where(e => !e.PartyId.HasValue)
                .Select(e => e.AccountId).Distinct().ToList();
            if (untagged.Count > 0)
            {
                var partyByAccount = await dbx.Parties.AsNoTracking()
                    .Where(p => untagged.Contains(p.AccountId))
                    .ToDictionaryAsync(p => p.AccountId, p => p.Id);
                foreach (var e in newLedgerEntries.Where(e => !e.PartyId.HasValue)
                    .Where(e => partyByAccount.ContainsKey(e.AccountId)))
                {
                    e.PartyId = partyByAccount[e.AccountId];
                }
            }
            doc.LedgerEntries.AddRange(newLedgerEntries);
            doc.StockMoves.AddRange(newStockMoves);

            await dbx.SaveChangesAsync();
            // The count grows only after a commit, so it counts documents actually rewritten.
            await tx.CommitAsync();
            count++;
        }
        return count;
    }
}
