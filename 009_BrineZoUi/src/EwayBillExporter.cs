using System.IO;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Reports;

namespace BrineZo.Ui;

/// <summary>
/// Exports the e-Way Bill JSON for a document the user is viewing, as a file the user uploads.
/// </summary>
public static class EwayBillExporter
{
    /// <summary>
    /// Invoice value below which a warning notes that an e-Way Bill may not be required.
    /// </summary>
    public const decimal Threshold = 50_000m;

    /// <summary>Seller GSTIN/address/state from Settings.</summary>
    public static async Task<EwayCompany> LoadCompanyAsync()
    {
        var m = AppServices.Masters;
        var gstin    = ((await m.GetSettingAsync("company.gstin")) ?? "").Trim().ToUpperInvariant();
        var name     = await m.GetSettingAsync("company.name");
        var addr     = await m.GetSettingAsync("company.address");
        var city     = await m.GetSettingAsync("company.city");
        var district = await m.GetSettingAsync("company.district");
        // A missing or non-numeric state code parses to 0 rather than failing; the validator then
        // has to catch it.
        int.TryParse(((await m.GetSettingAsync("company.state_code")) ?? "").Trim(), out var state);
        return new EwayCompany(gstin, name ?? "", addr ?? "", district ?? "", city ?? "", state);
    }

    /// <summary>
    /// Builds and writes the e-Way JSON for <paramref name="doc"/> + <paramref name="t"/>.
    /// Returns the written path plus validation findings (empty = ready to upload).
    /// </summary>
    public static (string Path, IReadOnlyList<string> Problems) Export(
        Document doc, EwayCompany from, EwayTransport t)
    {
        var problems = new List<string>(EwayBillJsonBuilder.Validate(doc, from, t));
        // The value is compared before rounding, so 49,999.50 warns and shows "50,000" in the
        // message.
        if (doc.GrandTotal < Threshold)
            problems.Add($"Invoice value {doc.GrandTotal:N0} is below ₹{Threshold:N0} - an e-Way Bill may not be required.");

        var json = EwayBillJsonBuilder.Build(doc, from, t);
        var file = ExportPaths.File("EWB_" + Sanitize(doc.DocNo) + ".json", "EwayBill");
        File.WriteAllText(file, json, new System.Text.UTF8Encoding(false));
        return (file, problems);
    }

    private static string Sanitize(string name)
    {
        // Same rule as the e-Invoice export: invalid characters become '-', and a blank number
        // falls back to "document".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        return string.IsNullOrWhiteSpace(name) ? "document" : name;
    }
}
