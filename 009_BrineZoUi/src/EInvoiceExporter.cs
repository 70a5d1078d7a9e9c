using System.IO;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Entities;
using BrineZo.Reports;

namespace BrineZo.Ui;

/// <summary>
/// Exports the e-Invoice JSON for a document the user is viewing, as a file the user
/// uploads to the IRP.
/// </summary>
public static class EInvoiceExporter
{
    /// <summary>Seller GSTIN/party details from Settings.</summary>
    public static async Task<EInvoiceSeller> LoadSellerAsync()
    {
        var m = AppServices.Masters;
        // The GSTIN is trimmed and uppercased so a lowercase entry in Settings still passes
        // validation and matches the JSON.
        var gstin    = ((await m.GetSettingAsync("company.gstin")) ?? "").Trim().ToUpperInvariant();
        var name     = await m.GetSettingAsync("company.name");
        var addr     = await m.GetSettingAsync("company.address");
        var city     = await m.GetSettingAsync("company.city");
        var pin      = await m.GetSettingAsync("company.pincode");
        var stateCode= ((await m.GetSettingAsync("company.state_code")) ?? "").Trim();
        var phone    = await m.GetSettingAsync("company.phone");
        var email    = await m.GetSettingAsync("company.email");
        // Missing settings become empty strings, so the validator sees blanks rather than nulls.
        return new EInvoiceSeller(gstin, name ?? "", addr ?? "", city ?? "", pin ?? "", stateCode, phone ?? "", email ?? "");
    }

    /// <summary>
    /// Builds and writes the e-Invoice JSON for <paramref name="doc"/>.
    /// Returns the written path plus any validation findings (empty = ready to upload).
    /// </summary>
    public static (string Path, IReadOnlyList<string> Problems) Export(Document doc, EInvoiceSeller seller)
    {
        // Validation findings do not stop the export; the file is written either way and the
        // caller shows the problems.
        var problems = EInvoiceJsonBuilder.Validate(doc, seller);
        var json = EInvoiceJsonBuilder.Build(doc, seller);
        var file = ExportPaths.File("EINV_" + Sanitize(doc.DocNo) + ".json", "Einvoice");
        // UTF-8 without a byte-order mark, so the file starts with the opening brace.
        File.WriteAllText(file, json, new System.Text.UTF8Encoding(false));
        return (file, problems);
    }

    private static string Sanitize(string name)
    {
        // Invalid file-name characters become '-', so "INV/12" gives "EINV_INV-12.json". A blank
        // number falls back to "document".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        return string.IsNullOrWhiteSpace(name) ? "document" : name;
    }
}
