// Stand-in for the QuestPDF library (not served here), written from this program's calls: the
// fonts. PDFsharp asks a resolver for each family and style. The families the layouts name
// (Segoe UI, Arial, Times New Roman, the user's report font) are looked up among the installed
// font files: Windows' own fonts on Windows, and on Linux Liberation (metric-compatible with
// Arial, Times New Roman and Courier New) or else DejaVu. A style with no file of its own is
// simulated from the regular face.
using PdfSharp.Fonts;

namespace QuestPDF.Elements
{
    internal sealed class FontResolver : IFontResolver
    {
        private static readonly object Gate = new();
        private static bool _registered;
        private readonly Dictionary<string, string> _files = IndexFiles();
        private readonly Dictionary<string, byte[]> _bytes = [];

        internal static void EnsureRegistered()
        {
            if (_registered) return;
            lock (Gate)
            {
                if (_registered) return;
                GlobalFontSettings.FontResolver ??= new FontResolver();
                _registered = true;
            }
        }

        private static Dictionary<string, string> IndexFiles()
        {
            var folders = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
                "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")
            };
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders.Where(f => f.Length > 0 && Directory.Exists(f)))
                foreach (var file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
                    if (file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                        files.TryAdd(Path.GetFileNameWithoutExtension(file), file);
            return files;
        }

        /// <summary>File name stems to try for a family, best first.</summary>
        private static IEnumerable<string> Stems(string family)
        {
            var stem = family.Replace(" ", "").ToLowerInvariant();
            string[] sans = ["segoeui", "arial", "liberationsans", "dejavusans"];
            return stem switch
            {
                "timesnewroman" or "times" or "serif" => ["times", "timesnewroman", "liberationserif", "dejavuserif"],
                "couriernew" or "courier" or "monospace" => ["cour", "liberationmono", "dejavusansmono"],
                "arial" => ["arial", "liberationsans", "dejavusans"],
                _ => [stem, .. sans]
            };
        }

        private static string[] Suffixes(bool bold, bool italic) => (bold, italic) switch
        {
            (false, false) => ["", "-regular"],
            (true, false) => ["-bold", "bd", "b"],
            (false, true) => ["-italic", "-oblique", "i"],
            _ => ["-bolditalic", "-boldoblique", "bi", "z"]
        };

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            foreach (var stem in Stems(familyName))
            {
                var styled = Suffixes(bold, italic).Select(s => stem + s).FirstOrDefault(_files.ContainsKey);
                if (styled != null) return new FontResolverInfo(_files[styled]);
                var regular = Suffixes(false, false).Select(s => stem + s).FirstOrDefault(_files.ContainsKey);
                if (regular != null) return new FontResolverInfo(_files[regular], bold, italic);
            }
            return null;
        }

        public byte[]? GetFont(string faceName)
        {
            lock (_bytes)
            {
                if (!_bytes.TryGetValue(faceName, out var data)) _bytes[faceName] = data = File.ReadAllBytes(faceName);
                return data;
            }
        }
    }
}
