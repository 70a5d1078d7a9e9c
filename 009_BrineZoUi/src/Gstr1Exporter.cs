using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BrineZo.Ui;

/// <summary>
/// Writes the GSTR-1 return as an NIC GSTR1 offline-upload JSON file and an
/// audit Excel sheet – the source for GST Suvidha Provider Card, GSP
/// (ClearTax / Zoho) or govt filing portal upload.
/// </summary>
public static class Gstr1Exporter
{
    /// <summary>
    /// Both returns share one settings lookup; inward chooses the GSTR-2 build, and only the
    /// builder changes.
    /// </summary>
    private static async Task<BrineZo.Data.Gstr1Return> BuildAsync(DateOnly from, DateOnly to, bool inward)
    {
        var gstin = await AppServices.Masters.GetSettingAsync("company.gstin");
        var state = await AppServices.Masters.GetSettingAsync("company.state_code");
        return inward
            ? await AppServices.Reports.Gstr2BuildAsync(from, to, gstin, state)
            : await AppServices.Reports.Gstr1BuildAsync(from, to, gstin, state);
    }

    /// <summary>
    /// GSTR-1 and GSTR-2 files land in separate sub-folders of the export folder.
    /// </summary>
    private static string Folder(bool inward) => ExportPaths.Dir(inward ? "GSTR2" : "GSTR1");

    public static async Task<string> ExportJsonAsync(DateOnly from, DateOnly to, bool inward = false)
    {
        var ret = await BuildAsync(from, to, inward);
        var kind = inward ? "GSTR2" : "GSTR1";
        // The timestamp to the second keeps repeated exports of the same period from overwriting
        // each other; two within one second would.
        var path = Path.Combine(Folder(inward), $"{kind}_{ret.Fp}_{DateTime.Now:yyyyMMdd-HHmmss}.json");
        // UTF-8 without a byte-order mark; a leading BOM would be part of the file text.
        File.WriteAllText(path, BrineZo.Data.Gstr1Json.Build(ret), new UTF8Encoding(false));
        return path;
    }

    public static async Task<string> ExportExcelAsync(DateOnly from, DateOnly to, bool inward = false)
    {
        var ret = await BuildAsync(from, to, inward);
        var kind = inward ? "GSTR2" : "GSTR1";
        var path = Path.Combine(Folder(inward), $"{kind}_{ret.Fp}_{DateTime.Now:yyyyMMdd-HHmmss}.xlsx");
        BrineZo.Data.Gstr1Excel.Save(ret, path);
        return path;
    }
}
