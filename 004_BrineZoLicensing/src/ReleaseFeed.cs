using System.Text.Json;

namespace BrineZo.Licensing;

/// <summary>One published release — what the update feed says is current.</summary>
/// <param name="Version">e.g. <c>2.4.2</c>, with no leading “v”.</param>
/// <param name="Url">Where the installer lives.</param>
/// <param name="Released">Release date as the manifest writes it, e.g. <c>2026-06-10</c>.</param>
/// <param name="SizeMb">Installer size in MB.</param>
/// <param name="NotesHi">What's new, Hindi, one line per entry.</param>
public sealed record ReleaseInfo(string Version, string Url, string Released, int SizeMb, IReadOnlyList<string> NotesHi);

/// <summary>
/// Reading the small JSON release manifest:
///
///   { "version": "2.4.2",
///     "url":     "…",
///     "released": "2026-06-10",
///     "sizeMb":  29,
///     "notesHi": [ "…", "…" ] }
/// </summary>
public static class ReleaseFeed
{
    /// <summary>Parse the manifest JSON; null when it is not a release manifest at all.</summary>
    public static ReleaseInfo? Parse(string json)
    {
        // JsonDocument.Parse throws JsonException on malformed text, which is caught below and
        // turned into null, so callers never see a parse error.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An array or a bare value at the root is not a manifest, even if it is valid JSON.
            if (root.ValueKind != JsonValueKind.Object) return null;

            var version = Text(root, "version");
            // Version is the only required field. Url and released may be missing and come back as
            // "".
            if (string.IsNullOrWhiteSpace(version)) return null;

            var notes = new List<string>();
            // Non-string and empty entries are skipped rather than failing the whole manifest.
            if (root.TryGetProperty("notesHi", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var item in list.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String
                        && item.GetString() is { Length: > 0 } note) notes.Add(note);

            // A missing size, a fractional size or one beyond int range all become 0, not an
            // error.
            var size = root.TryGetProperty("sizeMb", out var s)
                       && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var mb) ? mb : 0;

            return new ReleaseInfo(version.Trim(),
                                   Text(root, "url"),
                                   Text(root, "released"),
                                   size,
                                   notes);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>True when <paramref name="candidate"/> is a newer version than <paramref name="installed"/>.</summary>
    public static bool IsNewer(string candidate, string installed)
    {
        var a = Components(candidate);
        var b = Components(installed);
        // A missing trailing part counts as 0, so "2.4" equals "2.4.0". "2.10" is newer than "2.9"
        // because parts compare as numbers, not text.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            // The first differing part decides. Equal versions fall through to false.
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>A string property of <paramref name="e"/>, or "" when it is missing or not a string.</summary>
    internal static string Text(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return "";
        return value.GetString() ?? "";
    }

    /// <summary>"2.4.16 " → [2, 4, 16]; anything after a part's leading digits is ignored, a part that doesn't start with a number counts as 0.</summary>
    internal static int[] Components(string v)
        => (v ?? "").Trim().Split('.')
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
}
