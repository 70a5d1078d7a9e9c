using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Data;

/// <summary>
/// The tamper stamp written into each company's company.json, one copy for the program's
/// CompanyCatalog and for the migration program that creates companies too.
/// </summary>
public static class CompanyStamp
{
    /// <summary>Fixed salt for the stamp. Its only job is to catch company.json being
    /// hand-edited.</summary>
    const string StampSecret = "BrineZo.company.v1|STAMP_SALT_PLACEHOLDER";

    public static string ComputeStamp(string name, string number, int currentFyStartYear,
        IEnumerable<(int StartYear, string Folder, string Period)> financialYears)
    {
        // The years are sorted before hashing, so their order in the list does not change the
        // stamp. LastOpenedAt, CreatedAt and Id are left out, so opening a company never disturbs
        // the stamp.
        var fields = new[]
        {
            "N=" + name, "No=" + number, "Cur=" + currentFyStartYear,
            "FY=" + string.Join(",", financialYears.OrderBy(f => f.StartYear)
                                      .Select(f => $"{f.StartYear}:{f.Folder}:{f.Period}"))
        };
        var raw = StampSecret + "|" + string.Join(";", fields);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
