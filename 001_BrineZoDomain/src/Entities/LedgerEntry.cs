namespace BrineZo.Domain.Entities;

// Applies to any Account (ILedgerAccount). PartyId stores the row's OWN
// counterparty — the seller's Party.Id on a purchase JournalLine, null
// everywhere else — which is what per-party Sundry-Creditors filtering keys on.
public class LedgerEntry
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    /// <summary>
    /// Order within the document; side-effect rows are found by SourceTag instead because these
    /// numbers can shift.
    /// </summary>
    public int EntryNo { get; set; }
    // Stable per-entry identity for the side-effect UNDO flow (ReversePostedCharges):
    // records which side-effect effect of the source document produced this row
    // (e.g. "mf:bill", "charge:3", "floorstock:MutiGodown") so it can be located and
    // reversed on the NEXT save even when an interleaved ordinary entry shifts the
    // document's own EntryNo numbering. Empty for the document's own ledger rows.
    public string SourceTag { get; set; } = "";

    public long AccountId { get; set; }
    public Account? Account { get; set; }
    public long? PartyId { get; set; }

    public DateOnly EntryDate { get; set; }

    // A single nonzero Debit or Credit per row — never both.
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }

    /// <summary>
    /// Opening-balance rows belong to no real transaction date range.
    /// </summary>
    public bool IsOpening { get; set; }
}
