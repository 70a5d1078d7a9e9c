namespace BrineZo.Domain.Entities;

/// <summary>
/// Bank cheque layouts: one standard layout applied to a list of bank presets, each of which
/// can then be adjusted in the library form.
/// </summary>
public static class ChequeLibrary
{
    /// <summary>The bundled generic cheque format.</summary>
    public const string StandardName = "CTS-2010 Standard (any bank)";

    /// <summary>
    /// The standard name heads this list, so Presets also yields a standard-layout entry, with
    /// IsDefault false.
    /// </summary>
    private static readonly string[] Names =
    [
        StandardName,
        "State Bank of India", "Punjab National Bank", "Bank of Baroda", "Canara Bank",
        "Union Bank of India", "Bank of India", "Indian Bank", "Central Bank of India",
        "Indian Overseas Bank", "UCO Bank", "Bank of Maharashtra", "Punjab & Sind Bank",
        "HDFC Bank", "ICICI Bank", "Axis Bank", "Kotak Mahindra Bank", "Yes Bank",
        "IndusInd Bank", "IDBI Bank", "Federal Bank", "South Indian Bank",
        "Karur Vysya Bank", "City Union Bank", "RBL Bank", "Bandhan Bank",
        "IDFC First Bank", "Jammu & Kashmir Bank", "Karnataka Bank", "Dhanlaxmi Bank",
        "AU Small Finance Bank", "Equitas Small Finance Bank",
    ];

    /// <summary>
    /// Every name gets the same numbers. A fresh object per call lets each preset be adjusted
    /// without touching the others.
    /// </summary>
    private static ChequeProfile Base(string name) => new()
    {
        BankName = name,
        IsDefault = false,
        WidthMm = 203, HeightMm = 93, FontName = "Consolas", FontSize = 11,
        DateXMm = 149, DateYMm = 6, DateBoxGapMm = 5,
        PayeeXMm = 24, PayeeYMm = 20, PayeeWidthMm = 140,
        AmountWordsXMm = 40, AmountWordsYMm = 28, AmountWordsWidthMm = 150, AmountWordsLineGapMm = 6,
        AmountFigXMm = 165, AmountFigYMm = 34,
        AcPayeeDefault = true, AcPayeeXMm = 8, AcPayeeYMm = 4,
    };

    /// <summary>
    /// Builds a new list of new profiles on every call, and none of them is marked default.
    /// </summary>
    public static List<ChequeProfile> Presets() => Names.Select(Base).ToList();

    /// <summary>The bundled generic layout, flagged as the default profile.</summary>
    public static ChequeProfile Standard()
    {
        var profile = Base(StandardName);
        // Unlike the copies from Presets, this one is flagged as the default.
        profile.IsDefault = true;
        return profile;
    }

    /// <summary>Copies the bank name and layout numbers (not Id, IsDefault, Orientation or OffsetXMm/OffsetYMm)
    /// from one profile onto another.</summary>
    public static void ApplyLayout(ChequeProfile src, ChequeProfile dst)
    {
        // BankName is copied too, so applying a layout renames the destination profile.
        dst.BankName = src.BankName;
        dst.WidthMm = src.WidthMm; dst.HeightMm = src.HeightMm;
        dst.FontName = src.FontName; dst.FontSize = src.FontSize;
        dst.DateXMm = src.DateXMm; dst.DateYMm = src.DateYMm; dst.DateBoxGapMm = src.DateBoxGapMm;
        dst.PayeeXMm = src.PayeeXMm; dst.PayeeYMm = src.PayeeYMm; dst.PayeeWidthMm = src.PayeeWidthMm;
        dst.AmountFigXMm = src.AmountFigXMm; dst.AmountFigYMm = src.AmountFigYMm;
        dst.AmountWordsXMm = src.AmountWordsXMm; dst.AmountWordsYMm = src.AmountWordsYMm;
        dst.AmountWordsWidthMm = src.AmountWordsWidthMm; dst.AmountWordsLineGapMm = src.AmountWordsLineGapMm;
        dst.AcPayeeDefault = src.AcPayeeDefault; dst.AcPayeeXMm = src.AcPayeeXMm; dst.AcPayeeYMm = src.AcPayeeYMm;
    }
}
