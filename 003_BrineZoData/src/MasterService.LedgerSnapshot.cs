using BrineZo.Domain;
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class MasterService
{
    /// <summary>The old ERP Ledger screen's income panel: the last <paramref name="rowCount"/> effective dated rows plus a 'who holds the money
    /// right now' block. The running balance counts every dated row; the tail is just what the screen shows. The caller passes
    /// the in-progress row's DocumentId during post so it does not enter its own analysis; <paramref name="excludeDocumentId"/> null keeps the old
    /// full-ledger behaviour for everything else. One short-lived query, no chain, no service state.</summary>
    public async Task<LedgerSnapshot> GetLedgerSnapshotAsync(long accountId, DateOnly date, long? excludeDocumentId, int rowCount = 15)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Ordering by date then entry id fixes the running order within a day. A non-null
        // excludeDocumentId drops that document's entries from both the balance and the tranche
        // walk.
        var rows = await db.LedgerEntries
            .AsNoTracking()
            .Where(e => e.AccountId == accountId && e.EntryDate <= date && (excludeDocumentId == null || e.DocumentId != excludeDocumentId))
            .Join(db.Documents.AsNoTracking(),
                  e => e.DocumentId,
                  d => d.Id,
                  (e, d) => new { e.EntryDate, e.Debit, e.Credit, e.Id, d.DocNo, d.DocTypeCode })
            .OrderBy(x => x.EntryDate).ThenBy(x => x.Id)
            .ToListAsync();

        var all = new List<LedgerSnapshotRow>(rows.Count);
        decimal run = 0m;
        foreach (var r in rows)
        {
            // Rounding at every step keeps each RunningAfter at two decimals, so the last shown
            // row equals the returned balance.
            run = BrineZo.Domain.Engines.MoneyMath.Round2(run + r.Debit - r.Credit);
            all.Add(new LedgerSnapshotRow(r.EntryDate, r.DocNo, BrineZo.Domain.DocTypes.ShortNameOf(r.DocTypeCode), r.Debit, r.Credit, run));
        }

        // Oldest unsettled tranche: walk the whole history and settle the open amounts FIFO.
        DateOnly? oldest = null;
        string oldestDoc = "";
        decimal oldestOut = 0m;
        // Only a nonzero balance can have an unsettled tranche; a zero run leaves oldest null,
        // oldestDoc empty and oldestOut zero.
        if (run != 0m)
        {
            // The sign of the final balance decides which side's entries open tranches. Positive
            // run means debits open them and credits settle them; negative run swaps the roles.
            var creditSide = run > 0m;                      // a positive run: Debits are yours, Credits are the other side's money
            var tranches = new List<(DateOnly Date, string DocNo, decimal Outstanding)>();
            foreach (var r in all)
            {
                var yours = creditSide ? r.Debit : r.Credit;     // your money entering the arrangement: stands open as its own tranche
                var others = creditSide ? r.Credit : r.Debit;    // the other side's money entering: settles it FIFO
                if (yours > 0m) tranches.Add((r.Date, r.DocNo, yours));
                // Entries of the other side settle open tranches oldest first. Any excess beyond
                // all open tranches is dropped rather than carried forward.
                while (others > 0m && tranches.Count > 0)
                {
                    var front = tranches[0];
                    // Worked example: tranches 100 then 50 and a settling amount of 120 remove the
                    // 100 and leave the second at 30.
                    if (front.Outstanding > others) { tranches[0] = front with { Outstanding = front.Outstanding - others }; others = 0m; }
                    else { others -= front.Outstanding; tranches.RemoveAt(0); }
                }
            }
            // After the walk the head of the list is the oldest amount still open, with its date
            // and document number.
            if (tranches.Count > 0) { oldest = tranches[0].Date; oldestDoc = tranches[0].DocNo; oldestOut = tranches[0].Outstanding; }
        }

        // The running balance and the tranche walk cover every dated row; only the returned row
        // list is cut to the last rowCount rows. Fewer rows than rowCount returns them all.
        var shown = all.Count <= rowCount ? all : all.GetRange(all.Count - rowCount, rowCount);
        return new LedgerSnapshot(run, shown, all.Count, oldest, oldestDoc, oldestOut);
    }

    /// <summary>Distinct AddressType codes used on the documents of one party (bill-to / ship-to).</summary>
    public async Task<HashSet<string>> ExistingPartyAddressTypesAsync(long partyId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var rows = await db.PartyDetails.AsNoTracking()
            .Join(db.Documents.AsNoTracking().Where(d => d.PartyId == partyId), pd => pd.DocumentId, d => d.Id, (pd, d) => new { pd.BillToAddressType, pd.ShipToAddressType })
            .ToListAsync();
        // Codes compare case-insensitively and are trimmed, so " Home" and "home" give one entry.
        // Blank codes are skipped.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            if (!string.IsNullOrWhiteSpace(r.BillToAddressType)) set.Add(r.BillToAddressType.Trim());
            if (!string.IsNullOrWhiteSpace(r.ShipToAddressType)) set.Add(r.ShipToAddressType.Trim());
        }
        return set;
    }
}
