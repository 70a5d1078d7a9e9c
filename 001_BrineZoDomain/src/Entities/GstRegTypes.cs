namespace BrineZo.Domain.Entities;

public static class GstRegTypes
{
    /// <summary>
    /// Stored text values; renaming one breaks rows already saved.
    /// </summary>
    public const string Regular = "Regular";
    public const string Unregistered = "Un-Registered";
    public static readonly IReadOnlyList<string> All = [Regular, Unregistered];

    /// <summary>True only for a registered (GST-charging) party. Empty GstRegType and a short
    /// GSTIN count as registered, matching pre-v48 behaviour.</summary>
    public static bool IsRegistered(string gstRegType, string gstin) =>
        !string.IsNullOrWhiteSpace(gstRegType) ? gstRegType == Regular : (gstin ?? "").Trim().Length >= 15;
}
