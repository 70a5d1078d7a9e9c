namespace BrineZo.Import;

/// <summary>One dated row of a bank statement: money out (Withdrawal) or in (Deposit), the running
/// balance when the statement prints one, and the row as read.</summary>
public sealed class BankTxn
{
    public DateOnly? Date { get; set; }
    public string Narration { get; set; } = "";
    public decimal? Withdrawal { get; set; }
    public decimal? Deposit { get; set; }
    public decimal? Balance { get; set; }
    public string RawLine { get; set; } = "";
}
