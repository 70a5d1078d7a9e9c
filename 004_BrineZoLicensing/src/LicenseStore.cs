using System.Text.Json;

namespace BrineZo.Licensing;

/// <summary>
/// Keeps the installed licence and its state (<see cref="StoreData"/>) in the per-user local
/// application-data folder, in the two files <see cref="LicenseKeys"/> names: the licence file and
/// a validity file recording which computer wrote it, for whom, and the highest time seen. Data
/// written on another computer, or edited so that the two files disagree, loads as null;
/// <see cref="Problem"/> says why.
/// </summary>
public sealed class LicenseStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>What the validity file holds.</summary>
    private sealed record Validity(string Fingerprint, string Licensee, DateTime LastSeenUtc);

    private readonly Func<MachineFingerprint> _machine;

    /// <param name="directory">The folder holding the files.</param>
    /// <param name="machine">Where this computer's identity comes from; the computer itself when null.</param>
    public LicenseStore(string directory, Func<MachineFingerprint>? machine = null)
    {
        Directory = directory;
        _machine = machine ?? MachineFingerprint.Current;
    }

    /// <summary>The per-user folder: local application data, then the product folder.</summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LicenseKeys.ProductFolder);

    public static LicenseStore Default() => new(DefaultDirectory);

    public string Directory { get; }

    /// <summary>Why the last <see cref="Load"/> gave null; None after a successful load.</summary>
    public StoreProblem Problem { get; private set; }

    private string LicPath => Path.Combine(Directory, LicenseKeys.StoreFileName);
    private string ValPath => Path.Combine(Directory, LicenseKeys.ValidityFileName);
    private string LegacyPath => Path.Combine(Directory, LicenseKeys.LegacyStoreFileName);

    /// <summary>True when any licence file is there, readable or not.</summary>
    public bool Exists => File.Exists(LicPath) || File.Exists(ValPath) || File.Exists(LegacyPath);

    /// <summary>The stored data, or null when there is none, it is unreadable, or it belongs to another computer.</summary>
    public StoreData? Load()
    {
        Problem = StoreProblem.None;
        bool lic = File.Exists(LicPath), val = File.Exists(ValPath);
        if (!lic && !val) return LoadLegacy();
        if (lic != val) return Refuse(StoreProblem.HalfMissing);

        StoreData? data;
        Validity? v;
        try
        {
            data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(LicPath), JsonOpts);
            v = JsonSerializer.Deserialize<Validity>(File.ReadAllText(ValPath), JsonOpts);
            if (data?.License is null || v is null) return Refuse(StoreProblem.Unreadable);

            if (!string.Equals(Licensee(data.License), v.Licensee, StringComparison.OrdinalIgnoreCase)
                || !MachineFingerprint.Parse(v.Fingerprint).MatchesTwoOfThree(_machine()))
                return Refuse(StoreProblem.Mismatched);
        }
        // Nulls and missing fields throw here as bad JSON does, and refuse the same way.
        catch { return Refuse(StoreProblem.Unreadable); }
        // The validity file only moves forward with the licence file, so a licence file behind it
        // is an older copy put back.
        if (data.LastSeenUtc < v.LastSeenUtc) return Refuse(StoreProblem.RolledBack);
        return data;
    }

    /// <summary>Writes both files, bound to this computer.</summary>
    public void Save(StoreData data)
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(LicPath, JsonSerializer.Serialize(data, JsonOpts));
        var v = new Validity(_machine().Canonical, Licensee(data.License), data.LastSeenUtc);
        File.WriteAllText(ValPath, JsonSerializer.Serialize(v, JsonOpts));
        // The older single file is superseded once the pair is written.
        if (File.Exists(LegacyPath)) File.Delete(LegacyPath);
    }

    public void Delete()
    {
        foreach (var path in new[] { LicPath, ValPath, LegacyPath })
            if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>An older build kept one plain file; it counts only for the computer its licence names.</summary>
    private StoreData? LoadLegacy()
    {
        if (!File.Exists(LegacyPath)) return Refuse(StoreProblem.NotActivated);
        StoreData? data;
        try { data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(LegacyPath), JsonOpts); }
        catch { return Refuse(StoreProblem.Unreadable); }
        if (data?.License is null) return Refuse(StoreProblem.Unreadable);
        if (!MachineFingerprint.Parse(data.License.Fingerprint).MatchesTwoOfThree(_machine()))
            return Refuse(StoreProblem.Mismatched);
        return data;
    }

    private StoreData? Refuse(StoreProblem problem)
    {
        Problem = problem;
        return null;
    }

    private static string Licensee(License l) => l.DisplaySerial + "|" + l.Email.Trim();
}
