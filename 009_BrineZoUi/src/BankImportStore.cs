using System.IO;
using System.Text.RegularExpressions;

namespace BrineZo.Ui;

/// <summary>
/// Two things the statement importer remembers between runs, kept as plain files in the same
/// folder as the books database - not inside it - so re-importing the same statement, which is
/// routine, does not rewrite every row, and where each narration was posted is remembered.
///
/// Deliberately not Preferences: entries read "signature|accountId" - nothing a user should be
/// editing by hand, no schema to evolve. A missing or unreadable file simply means nothing has
/// been remembered yet.
/// </summary>
public static class BankImportStore
{
    private static string Dir
    {
        get
        {
            // A database path with no directory part falls back to the application folder.
            var dir = Path.GetDirectoryName(AppServices.DbPath);
            return string.IsNullOrEmpty(dir) ? AppContext.BaseDirectory : dir;
        }
    }

    private static string MapFile => Path.Combine(Dir, "mt-bankmap.txt");
    private static string ImportedFile => Path.Combine(Dir, "mt-bankimported.txt");

    /// <summary>
    /// The STABLE part of a narration, for remembering where it posted: its first three words,
    /// upper-cased, with digits and punctuation dropped - a UPI reference is a different number
    /// on every transfer. Used as the learned-mapping key, never as a match filter.
    /// </summary>
    public static string Signature(string narration)
    {
        // Any character other than A-Z and space becomes a space, so "UPI/PAYTM-9876 RAM" gives
        // "UPI PAYTM RAM".
        var words = Regex.Replace(narration.ToUpperInvariant(), "[^A-Z ]", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than three words gives a shorter signature; a narration with no letters gives "",
        // which SaveMapEntry refuses to store.
        return string.Join(" ", words.Take(3));
    }

    /// <summary>
    /// The key a statement line is remembered by once imported: date • amount • the narration's
    /// signature.
    ///
    /// The whole narration would never match twice: a UPI reference is a different number on
    /// every transfer, so the same line downloaded again would come back as new. The signature
    /// keeps only the stable words.
    /// </summary>
    public static string RowKey(DateOnly? date, decimal amount, string narration) =>
        $"{date:yyyyMMdd}|{amount:0.00}|{Signature(narration)}";

    /// <summary>signature → account id, loaded as-is.</summary>
    public static Dictionary<string, long> LoadMap()
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(MapFile)) return map;
            foreach (var line in File.ReadAllLines(MapFile))
            {
                var p = line.Split('|');   // signature | accountId
                // The id is taken from the last field and the rest is rejoined, so a signature
                // containing '|' still reads back whole. A later duplicate line wins.
                if (p.Length >= 2 && long.TryParse(p[^1], out var id) && p[0].Length > 0)
                    map[string.Join("|", p[..^1])] = id;
            }
        }
        catch { /* unreadable → start fresh */ }
        return map;
    }

    public static void SaveMapEntry(string signature, long accountId)
    {
        if (string.IsNullOrWhiteSpace(signature)) return;
        var map = LoadMap();
        map[signature] = accountId;
        // The whole file is rewritten from the reloaded map, so an entry written between the load
        // and this write is lost.
        try { File.WriteAllLines(MapFile, map.Select(kv => $"{kv.Key}|{kv.Value}")); }
        catch { /* best-effort memory */ }
    }

    /// <summary>
    /// Moves every remembered mapping that points at <paramref name="sourceAccountId"/> onto
    /// <paramref name="targetAccountId"/> instead. Called when ledgers are merged: once the
    /// source ledger is deleted its id goes away while mappings still point at it - so the next
    /// import would be offered a ledger that no longer exists. Returns how many mappings were moved.
    /// </summary>
    public static int Repoint(long sourceAccountId, long targetAccountId)
    {
        try
        {
            var map = LoadMap();
            var hit = map.Where(kv => kv.Value == sourceAccountId).Select(kv => kv.Key).ToList();
            if (hit.Count == 0) return 0;
            // Every hit is rewritten, not just the first, and the file is saved once after all of
            // them.
            foreach (var k in hit) map[k] = targetAccountId;
            File.WriteAllLines(MapFile, map.Select(kv => $"{kv.Key}|{kv.Value}"));
            return hit.Count;
        }
        catch { return 0; }
    }

    /// <summary>Best-effort suggestion with no bank involved: an exact signature hit, else the first
    /// remembered signature that starts with the same first word, else null.</summary>
    public static long? Suggest(string narration, Dictionary<string, long> map)
    {
        var sig = Signature(narration);
        if (sig.Length == 0) return null;
        if (map.TryGetValue(sig, out var exact)) return exact;
        // Falls back on the first word only; Dictionary order is not defined, so with several
        // matches which one wins can differ.
        var person = sig.Split(' ')[0];
        foreach (var kv in map)
            if (kv.Key.StartsWith(person, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    public static HashSet<string> LoadImported()
    {
        try
        {
            // Keys compare case-sensitively here, unlike the mapping file.
            return File.Exists(ImportedFile)
                ? new HashSet<string>(File.ReadAllLines(ImportedFile))
                : new HashSet<string>();
        }
        catch { return new HashSet<string>(); }
    }

    public static void AddImported(IEnumerable<string> keys)
    {
        try
        {
            var set = LoadImported();
            foreach (var k in keys) set.Add(k);
            // The whole set is written back each time, and HashSet drops duplicate keys.
            File.WriteAllLines(ImportedFile, set);
        }
        catch { /* best-effort memory */ }
    }
}
