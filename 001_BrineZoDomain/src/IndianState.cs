namespace BrineZo.Domain;

/// <summary>An Indian state, as used in GSTIN state codes and statutory reports.</summary>
public record IndianState(string Code, string Name)
{
    /// <summary>
    /// Example: "07 - Delhi".
    /// </summary>
    public string Display => $"{Code} - {Name}";
}

/// <summary>The GST state/UT codes. Static reference data.</summary>
public static class IndianStates
{
    /// <summary>
    /// Codes are zero-padded strings, compared exactly after ByCode trims its argument: "07" finds
    /// Delhi, "7" finds nothing. There are no entries for 25, 28 or 99.
    /// </summary>
    public static readonly IReadOnlyList<IndianState> All =
    [
        new("01", "Jammu & Kashmir"), new("02", "Himachal Pradesh"), new("03", "Punjab"), new("04", "Chandigarh"),
        new("05", "Uttarakhand"), new("06", "Haryana"), new("07", "Delhi"), new("08", "Rajasthan"),
        new("09", "Uttar Pradesh"), new("10", "Bihar"), new("11", "Sikkim"), new("12", "Arunachal Pradesh"),
        new("13", "Nagaland"), new("14", "Manipur"), new("15", "Mizoram"), new("16", "Tripura"),
        new("17", "Meghalaya"), new("18", "Assam"), new("19", "West Bengal"), new("20", "Jharkhand"),
        new("21", "Odisha"), new("22", "Chhattisgarh"), new("23", "Madhya Pradesh"), new("24", "Gujarat"),
        new("26", "Dadra & Nagar Haveli and Daman & Diu"), new("27", "Maharashtra"), new("29", "Karnataka"),
        new("30", "Goa"), new("31", "Lakshadweep"), new("32", "Kerala"), new("33", "Tamil Nadu"), new("34", "Puducherry"),
        new("35", "Andaman & Nicobar Islands"), new("36", "Telangana"), new("37", "Andhra Pradesh"),
        new("38", "Ladakh"), new("97", "Other Territory"),
    ];

    /// <summary>
    /// Looks up a state by its 2-digit code (surrounding whitespace ignored).
    /// Returns null when the code is null or matches no state.
    /// </summary>
    public static IndianState? ByCode(string? code) => code is null ? null : All.FirstOrDefault(s => s.Code == code.Trim());
}
