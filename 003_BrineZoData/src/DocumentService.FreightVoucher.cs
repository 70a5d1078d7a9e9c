using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>Removes the stock lines of debit/credit notes whose sub type is SHORTAGE or GAIN; returns how many were removed.</summary>
    public async Task<int> DeleteStockMovesByLinkedBillAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        var rows = await db.StockMoves
            .Where(m => db.Documents.Any(d => d.Id == m.DocumentId &&
                (d.DocTypeCode == "DEBIT_NOTE" || d.DocTypeCode == "CREDIT_NOTE") &&
                (d.SubType == "SHORTAGE" || d.SubType == "GAIN")))
            .ToListAsync();
        // Skips SaveChanges when nothing matched.
        if (rows.Count == 0) return 0;
        db.StockMoves.RemoveRange(rows);
        await db.SaveChangesAsync();
        return rows.Count;
    }

    /// <summary>Auto Freight Voucher: first deletes prior auto-generated freight vouchers for the bill, so re-saving a bill doesn't double-post. Then, when the setting "opt.transfer_freight_to_party" = "1" and the bill's party account is known, posts a Journal Dr party / Cr freight account for the bilty's total freight and a Payment against the freight account for its advance. No-op if nothing would post.</summary>
    public async Task CreateFreightVoucherIfEnabledAsync(long billDocumentId, Bilty bilty)
    {
        bool enabled;
        string docNo;
        DateOnly docDate;
        long partyAccountId;
        // Values are copied out and this context is closed before the calls below, which save
        // separately.
        await using (var db = await _factory.CreateDbContextAsync())
        {
            enabled = await db.Settings.Where(x => x.Key == "opt.transfer_freight_to_party")
                .Select(x => x.Value).FirstOrDefaultAsync() == "1";
            var bill = await db.Documents.AsNoTracking().Where(x => x.Id == billDocumentId).Select(x => new { x.DocNo, x.DocDate, x.PartyId }).SingleOrDefaultAsync();
            // An unknown bill returns here, before anything is deleted.
            if (bill == null) return;
            docNo = bill.DocNo;
            docDate = bill.DocDate;
            // A party with no account, or a party row that is missing, yields 0 and skips posting.
            partyAccountId = bill.PartyId is long pid
                ? await db.Parties.AsNoTracking().Where(p => p.Id == pid).Select(p => p.AccountId).SingleOrDefaultAsync()
                : 0L;
        }
        // Runs before the option and party checks, so re-saving a bill after turning the option
        // off or clearing its party still removes earlier vouchers.
        await DeleteBiltyFreightVouchersAsync(docNo);
        if (!enabled || partyAccountId == 0 || string.IsNullOrWhiteSpace(docNo)) return;
        var attr = RoundMoney(bilty.TotalFreight);
        var paid = RoundMoney(bilty.AdvancePaid);
        // The journal and the payment post independently; a zero or negative amount posts nothing
        // for that part.
        if (attr <= 0m && paid <= 0m) return;
        // Empty parts are dropped, e.g. bill "B7" with only a truck number gives "Bill B7, Vehicle
        // …".
        var loc = string.Join(", ", new[] { string.IsNullOrWhiteSpace(docNo) ? "" : $"Bill {docNo}", string.IsNullOrWhiteSpace(bilty.TruckNo) ? "" : $"Vehicle {bilty.TruckNo}", string.IsNullOrWhiteSpace(bilty.TransporterName) ? "" : $"Transporter {bilty.TransporterName}", string.IsNullOrWhiteSpace(bilty.DriverName) ? "" : $"Driver {bilty.DriverName}" }.Where(s => s.Length > 0));
        // The freight account is only ensured once something will post.
        var freightAccountId = await EnsureFreightAccountAsync();
        if (attr > 0m)
        {
            await SaveNewAsync(new DocumentInput
            {
                DocTypeCode = "JOURNAL", DocDate = docDate, LinkedDocNo = docNo, Narration = loc,
                JournalLines = new List<JournalLineDto>
                {
                    new() { AccountId = partyAccountId, Debit = attr, Credit = 0 },
                    new() { AccountId = freightAccountId, Debit = 0, Credit = attr },
                },
            });
        }
        if (paid > 0m)
        {
            await SaveNewAsync(new DocumentInput
            {
                DocTypeCode = "PAYMENT", DocDate = docDate, LinkedDocNo = docNo, Narration = loc, CashAccountId = null,
                VoucherLines = new List<VoucherLineDto> { new() { AccountId = freightAccountId, Amount = paid } },
            });
        }
    }

    /// <summary>A bilty amount as typed ("1,250.50"), rounded to paise; blank or not a number is 0.</summary>
    private static decimal RoundMoney(string? text) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? MoneyMath.Round2(v) : 0m;
}
