namespace BrineZo.Ui.ViewModels;

/// <summary>Small, shared row shape for the dashboard's ledger breakdown lists (treasury, VAT splits).
/// One shape keeps those lists homogeneous; a list simply stops using the fields it doesn't need
/// (e.g. a plain VAT list leaves <see cref="Share"/> at 0, which clears its proportion bar).</summary>
public record LedgerLine(string Name, string Balance, decimal Value = 0m, double Share = 0d)
{
    /// <summary>
    /// Zero counts as non-negative, so only strictly negative amounts get flagged; Balance is
    /// preformatted text and never affects this.
    /// </summary>
    public bool IsNegative => Value < 0;

    /// <summary>Up to 3 letters of the nature, for the row's monogram circle (TVA -> "TVA").</summary>
    public string Short => Name.Length <= 3 ? Name : Name[..3];
}
