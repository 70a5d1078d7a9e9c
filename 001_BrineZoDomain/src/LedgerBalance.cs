namespace BrineZo.Domain;

/// <summary>
/// Formats a signed running balance for display: the absolute amount, with " Dr" when it's a debit
/// balance [net > 0], " Cr" when it's a credit balance [net < 0], and bare "0.00" when it's exactly zero.
/// </summary>
public static class LedgerBalance
{
    /// <summary>
    /// Example: -1234.5 gives "1,234.50 Cr"; 0.004 is non-zero, so it shows "0.00 Dr".
    /// </summary>
    public static string Text(decimal balance)
        => balance == 0 ? "0.00" : $"{Math.Abs(balance):N2} {(balance > 0 ? "Dr" : "Cr")}";
}
