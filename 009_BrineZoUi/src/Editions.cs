namespace BrineZo.Ui;

/// <summary>
/// Feature-edition gating. The rank order alone decides: Basic &lt; Standard &lt; Premium.
/// </summary>
public enum Edition { Basic, Standard, Premium }

/// <summary>
/// Comparisons rely on the enum's declaration order; reordering Edition changes every gate.
/// </summary>
public static class Editions
{
    /// <summary>The edition of the current run.</summary>
    public static Edition Current { get; set; } = Edition.Premium;

    /// <summary>Map the signed tier name to an edition.</summary>
    public static Edition FromTier(string? tier) => (tier ?? "").Trim().ToUpperInvariant() switch
    {
        "BASIC"            => Edition.Basic,
        "STANDARD" or "STD" => Edition.Standard,
        "PREMIUM" or "PREM" or "FULL" => Edition.Premium,
        _                  => Edition.Premium,
    };

    /// <summary>Minimum edition required for a feature (menu tag or entry key). Unlisted = BASIC, i.e. free.</summary>
    private static readonly Dictionary<string, Edition> Min = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MOBILE_SYNC"]   = Edition.Standard,
        ["MOBILE_ONLINE"] = Edition.Standard,
        ["SALE_BILL"]      = Edition.Standard,
        ["SALE_MULTITAX"]  = Edition.Standard,
        ["SALE_BILL_GST"]  = Edition.Standard,
        ["PURCHASE_BILL_GST"] = Edition.Standard,
        ["PURCHASE_BILL"]  = Edition.Standard,
        ["PURCHASE_MULTITAX"] = Edition.Standard,

        ["DEBIT_NOTE"]     = Edition.Standard,
        ["CREDIT_NOTE"]    = Edition.Standard,
        ["TRANSFER_CHALLAN"] = Edition.Standard,
        ["FORM_I_CR"]      = Edition.Standard,
        ["DELIVERY_CHALLAN"] = Edition.Standard,
        ["BARDANA_VOUCHER"] = Edition.Standard,

        ["partybalmulti"]  = Edition.Standard,
        ["duebal"]         = Edition.Standard,
        ["bardanabal"]     = Edition.Standard,
        ["saleformi"]      = Edition.Standard,
        ["purchasereport"] = Edition.Standard,
        ["tagprint"]       = Edition.Standard,
        ["freight"]        = Edition.Standard,
        ["dispatch"]       = Edition.Standard,
        ["drcrnote"]       = Edition.Standard,
        ["challanreg"]     = Edition.Standard,
        ["formm"]          = Edition.Standard,
        ["forma"]          = Edition.Standard,
        ["formmj"]         = Edition.Standard,
        ["formaj"]         = Edition.Standard,
        ["forml1"]         = Edition.Standard,
        ["forme"]          = Edition.Standard,

        ["gstr1"]          = Edition.Standard,
        ["gstr1tally"]     = Edition.Standard,
        ["gstr2"]          = Edition.Standard,
        ["gstr2tally"]     = Edition.Standard,
        ["gstr2brecon"]    = Edition.Standard,
        ["hsn"]            = Edition.Standard,
        ["tds"]            = Edition.Standard,
        ["tdssale"]        = Edition.Standard,
        ["tcs"]            = Edition.Standard,
        ["depreciation"]   = Edition.Standard,
        ["interest"]       = Edition.Standard,
        ["interestdr"]     = Edition.Standard,
        ["grouptrial"]     = Edition.Standard,
        ["bankreconcile"]  = Edition.Standard,
        ["tdsconfig"]      = Edition.Standard,
        ["duedaysconfig"]  = Edition.Standard,

        ["COLOR_THEME"]    = Edition.Standard,
        ["CHEQUE_PRINT"]   = Edition.Standard,
        ["EMAIL_REPORTS"]  = Edition.Standard,

        ["RECEIVE_TRANSFER"]= Edition.Premium,
        ["INWARD"]         = Edition.Premium,
        ["OUTWARD"]        = Edition.Premium,
        ["STOCK_JOURNAL"]  = Edition.Premium,
        ["inout"]          = Edition.Premium,
    };

    /// <summary>Minimum edition required for a gated surface; unlisted = BASIC (i.e. free).</summary>
    public static Edition MinFor(string key) =>
        !string.IsNullOrEmpty(key) && Min.TryGetValue(key, out var e) ? e : Edition.Basic;

    /// <summary>True when the current run's edition rank covers the minimum required.
    /// The single source of truth - visibility and clicking must always agree.</summary>
    public static bool Allowed(string key) => Current >= MinFor(key);

    /// <summary>The user-facing "upgrade needed" sentence for a gated feature.</summary>
    public static string UpgradeMessage(string key)
    {
        // For an unlisted key this names Basic as the required edition.
        var min = MinFor(key);
        return $"This feature is available in the {min} edition.\n" +
               $"Your current edition: {Current}.\n\n" +
               "Please upgrade to use it.";
    }
}
