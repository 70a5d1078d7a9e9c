namespace BrineZo.Domain.Entities;

/// <summary>
/// One bank's cheque layout.
/// Positions are stored in <b>millimetres from the cheque's top-left corner</b>.
/// </summary>
public class ChequeProfile
{
    public long Id { get; set; }
    /// <summary>
    /// ChequeLibrary.ApplyLayout overwrites this name along with the layout numbers.
    /// </summary>
    public string BankName { get; set; } = "";
    public bool IsDefault { get; set; }

    // A whole-cheque nudge added to every field's own position at print time. Default 0.
    public decimal OffsetXMm { get; set; }
    public decimal OffsetYMm { get; set; }

    public ChequeOrientation Orientation { get; set; } = ChequeOrientation.Portrait;

    /// <summary>
    /// These defaults differ from ChequeLibrary's presets, for example DateXMm 150 against 149 and
    /// AmountWordsXMm 28 against 40. A bare new ChequeProfile() therefore does not print like a
    /// preset.
    /// </summary>
    public decimal WidthMm { get; set; } = 203m;
    public decimal HeightMm { get; set; } = 93m;

    public string FontName { get; set; } = "Consolas";
    public decimal FontSize { get; set; } = 11m;

    public decimal DateXMm { get; set; } = 150m;
    public decimal DateYMm { get; set; } = 6m;
    public decimal DateBoxGapMm { get; set; } = 5.2m;

    public decimal PayeeXMm { get; set; } = 25m;
    public decimal PayeeYMm { get; set; } = 20m;
    public decimal PayeeWidthMm { get; set; } = 140m;

    public decimal AmountWordsXMm { get; set; } = 28m;
    public decimal AmountWordsYMm { get; set; } = 31m;
    public decimal AmountWordsWidthMm { get; set; } = 150m;
    public decimal AmountWordsLineGapMm { get; set; } = 6m;

    public decimal AmountFigXMm { get; set; } = 158m;
    public decimal AmountFigYMm { get; set; } = 38m;

    public bool AcPayeeDefault { get; set; } = true;
    public decimal AcPayeeXMm { get; set; } = 6m;
    public decimal AcPayeeYMm { get; set; } = 3m;
}
