namespace BrineZo.Data;

/// <summary>Which parts of the master data are carried over at year end.</summary>
public sealed class YearEndOptions
{
    /// <summary>
    /// Every part defaults to true, so a new instance carries everything over unless switched off.
    /// </summary>
    public bool Ledgers { get; set; } = true;
    public bool Items { get; set; } = true;
    public bool Settings { get; set; } = true;
    public bool OpeningBalances { get; set; } = true;
    public bool OpeningStock { get; set; } = true;
}
