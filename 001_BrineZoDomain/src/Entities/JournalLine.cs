namespace BrineZo.Domain.Entities;

/// <summary>One hand-entered (or generated) debit or credit line of a voucher or journal.</summary>
public class JournalLine
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public int LineNo { get; set; }
    public long AccountId { get; set; }
    public Account? Account { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Remark { get; set; }
    /// <summary>The tag of the code that generated the line ("TDS_SALE", "FORMJ_CASH:{id}",
    /// "PL_TRANSFER"); null for a line the user typed.</summary>
    public string? Source { get; set; }
}
