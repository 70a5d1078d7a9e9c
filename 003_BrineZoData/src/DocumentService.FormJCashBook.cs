using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>Rebuilds the cash-book row that carries a Form-J's cash payment.
    /// <para>Always removes this form's own row first (source
    /// FORMJ_CASH:{docId}) and adds it back only when the form exists, is
    /// completed, has cash paid, is dated on <paramref name="date"/> and
    /// <paramref name="removeOnly"/> is false. Re-runs are idempotent; a cash
    /// book left without lines is deleted.</para></summary>
    public async Task RegenerateFormJCashBookAsync(long formJDocId, DateOnly date, bool removeOnly = false)
    {
        // Every line of this form's payment carries this source tag, so filtering on it drops only
        // this form's row and leaves other lines in the day's book untouched.
        string tag = $"FORMJ_CASH:{formJDocId}";
        DateOnly formDate = default;
        decimal cashPaid = 0m;
        string docNo = "";
        bool completed = false;
        long cashAccountId = 0;
        bool found;
        // The form is read in its own short-lived context, and the values are copied out before
        // the cash book is loaded and saved through separate calls.
        await using (var db = await _factory.CreateDbContextAsync())
        {
            var form = await db.Documents.AsNoTracking()
                .Where(x => x.Id == formJDocId)
                .Select(x => new { x.DocDate, x.CashPaid, x.DocNo, x.Status, x.PartyId })
                .SingleOrDefaultAsync();
            found = form is not null;
            if (form is not null)
            {
                formDate = form.DocDate;
                cashPaid = form.CashPaid;
                docNo = form.DocNo;
                completed = form.Status == DocumentStatus.Posted;
                // A form with no party, or a party without an account, leaves the id at 0, and the
                // guard below then skips the cash line.
                cashAccountId = form.PartyId is { } pid
                    ? await db.Parties.AsNoTracking()
                        .Where(p => p.Id == pid).Select(p => p.AccountId).SingleOrDefaultAsync()
                    : 0;
            }
        }

        // The cash book is looked up by the date passed in, not by the form's date, so a caller
        // moving a form can clear the old day with this date.
        Document? existing = await GetCashBookForDateAsync(date);
        var cashDto = new DocumentInput
        {
            DocTypeCode = "CASH_BOOK",
            DocDate = date,
            CashAccountId = existing?.CashAccountId
        };
        if (existing != null)
        {
            // Lines are rebuilt in their saved order, with the sign turned into a flag: a debit
            // becomes a payment, and anything else is a receipt for the credit amount. The cash
            // legs are left out, as saving the book posts them again for each line.
            foreach (JournalLine l in existing.JournalLines.Where(l => l.Source != tag && l.AccountId != existing.CashAccountId)
                         .OrderBy(l => l.LineNo))
                cashDto.VoucherLines.Add(new VoucherLineDto
                {
                    AccountId = l.AccountId,
                    Amount = l.Debit > 0m ? l.Debit : l.Credit,
                    IsPayment = l.Debit > 0m,
                    Remark = l.Remark,
                    Source = l.Source
                });
        }
        // Every condition must hold. A form that is cancelled, has no cash, is missing or is dated
        // on another day only loses its line.
        if (!removeOnly && found && completed && cashPaid > 0m && cashAccountId != 0 && formDate == date)
            cashDto.VoucherLines.Add(new VoucherLineDto
            {
                AccountId = cashAccountId,
                Amount = MoneyMath.Round2(cashPaid),
                IsPayment = true,
                Remark = $"Cash paid - Form-J {docNo}",
                Source = tag
            });
        // A book left empty is deleted rather than saved, so no empty cash book stays for the
        // date.
        if (cashDto.VoucherLines.Count == 0)
            await DeleteCashBookForDateAsync(date);
        else
            await SaveCashBookAsync(cashDto);
    }
}
