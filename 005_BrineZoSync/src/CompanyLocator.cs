/*
 * Maps a company number to its per-year database path by reading that company's company.json under
 * a data root. ResolveDataRoot picks the root. LoadAll scans every subfolder, while Find and Years
 * read the one folder named by the number. ReadInfo parses the metadata for all three. ToCompany
 * picks the requested or current financial year, falling back to a derived folder and
 * April-to-March period when the year is not listed.
 */
using System.Text.Json;

namespace BrineZo.Sync;

/// <summary>
/// Locates MT-DATA companies by company *number*. Walks <c>{root}/{number}/{fyyyyyy}/manditally.db</c>
/// (root = the manditally-client <c>mt-datapath.txt</c>, else <c>MT-DATA</c> beside the app), reading each
/// company's display name + financial years from the <c>company.json</c> the MandiTally client writes.
/// </summary>
public sealed class CompanyLocator
{
    private const string DbFile = "manditally.db";

    public CompanyLocator(string dataRoot) => DataRoot = dataRoot;

    public string DataRoot { get; }

    /// <summary>Resolves the MT-DATA root: explicit argument → mt-datapath.txt → app-folder default.</summary>
    public static string ResolveDataRoot(string? configured)
    {
        // A non-blank argument wins outright; it is only trimmed, not checked for existence.
        if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
        var mtPath = Path.Combine(AppContext.BaseDirectory, "mt-datapath.txt");
        if (File.Exists(mtPath))
        {
            var p = File.ReadAllText(mtPath).Trim();
            // An empty or whitespace-only file falls through to the app-folder default.
            if (p.Length > 0) return p;
        }
        return Path.Combine(AppContext.BaseDirectory, "MT-DATA");
    }

    public List<Company> LoadAll()
    {
        var list = new List<Company>();
        // A missing root yields an empty list rather than an exception.
        if (!Directory.Exists(DataRoot)) return list;
        foreach (var dir in Directory.GetDirectories(DataRoot))
        {
            var info = ReadInfo(Path.Combine(dir, "company.json"));
            // Folders whose metadata is absent, unreadable or has a blank number are skipped
            // silently.
            if (info == null || string.IsNullOrWhiteSpace(info.Number)) continue;
            var c = ToCompany(DataRoot, info);
            if (c != null) list.Add(c);
        }
        // Ordinal text ordering ignoring case, so "10" sorts before "9".
        return list.OrderBy(c => c.Number, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Company? Find(string number, int? fyStartYear = null)
    {
        // The number is used directly as the folder name; null comes back when the file is absent
        // or unparsable.
        var info = ReadInfo(Path.Combine(DataRoot, number, "company.json"));
        return info == null ? null : ToCompany(DataRoot, info, fyStartYear);
    }

    public List<FyRow> Years(string number)
    {
        var info = ReadInfo(Path.Combine(DataRoot, number, "company.json"));
        if (info?.FinancialYears == null) return new List<FyRow>();
        // Newest year first: StartYear 2024 gives label "2024-2025" and default period "01-04-2024
        // to 31-03-2025".
        return info.FinancialYears.OrderByDescending(f => f.StartYear)
            .Select(f => new FyRow(f.StartYear, $"{f.StartYear}-{f.StartYear + 1}",
                f.Period ?? $"01-04-{f.StartYear} to 31-03-{f.StartYear + 1}")).ToList();
    }

    private static Company? ToCompany(string root, CompanyInfo info, int? fyStartYear = null)
    {
        // An explicit year overrides the company's current one and need not appear in
        // FinancialYears.
        var startYear = fyStartYear ?? info.CurrentFyStartYear;
        var fy = info.FinancialYears?.FirstOrDefault(f => f.StartYear == startYear);
        // Unlisted years get both years concatenated as the folder name, e.g. 2024 gives
        // "20242025".
        var folder = fy?.Folder ?? $"{startYear}{startYear + 1}";
        var period = fy?.Period ?? $"01-04-{startYear} to 31-03-{startYear + 1}";
        var dbPath = Path.Combine(root, info.Number!, folder, DbFile);
        return new Company(info.Number!, info.Name, startYear, period, dbPath);
    }

    private static CompanyInfo? ReadInfo(string path)
    {
        // Any read or parse error returns null, so callers treat corrupt metadata like missing
        // metadata.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<CompanyInfo>(File.ReadAllText(path), JsonOpts) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Case-insensitive matching lets JSON keys in any letter case bind to the record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed record FyInfo(int StartYear, string Folder, string Period);
    private sealed record CompanyInfo(string Name, string Number, int CurrentFyStartYear, List<FyInfo> FinancialYears);
    public sealed record Company(string Number, string Name, int StartYear, string Period, string DbPath);
    public sealed record FyRow(int StartYear, string Label, string Period);
}
