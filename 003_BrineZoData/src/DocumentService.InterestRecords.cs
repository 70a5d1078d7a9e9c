namespace BrineZo.Data;

public partial class DocumentService
{
    /// <summary>Interest line for a bank/cash interest-credit entry.</summary>
    public readonly partial record struct InterestTransferLine;

    /// <summary>Interest/TDS entries already posted for the chosen parties.</summary>
    public readonly record struct InterestAlreadyPosted(
        (long, string)? Interest,
        (long, string)? Tds,
        bool OnlyThisLedger,
        int OtherLedgers);
}
