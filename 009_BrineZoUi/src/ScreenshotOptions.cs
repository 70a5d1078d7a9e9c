/*
 * Turns command-line arguments into screenshot settings, matching flags case-insensitively and
 * taking each flag's value from the following argument; without an output folder it returns null.
 */
using System;
using System.IO;

namespace BrineZo.Ui;

// Command-line options for screenshot mode:
// `--screenshots <folder> [--company <no or name>] [--size WxH]`.
public sealed record ScreenshotOptions(string OutDir,
                                        string? CompanyNumber,
                                        int Width,
                                        int Height)
{
    public static ScreenshotOptions? Parse(string[] args)
    {
        string? outDir = null, company = null;
        int w = 1600, h = 1000;
        for (int i = 0; i < args.Length; i++)
        {
            // Next advances the shared loop index so a value is not read again as a flag; a flag
            // given as the last argument gets null.
            string? Next() => i + 1 < args.Length ? args[++i] : null;

            var arg = args[i];
            if (arg.Equals("--screenshots", StringComparison.OrdinalIgnoreCase))
                outDir = Next();
            else if (arg.Equals("--company", StringComparison.OrdinalIgnoreCase))
                company = Next();
            else if (arg.Equals("--size", StringComparison.OrdinalIgnoreCase))
            {
                var size = Next();
                if (size != null)
                {
                    var p = size.Split('x', 'X');
                    // For example "1280x720" is accepted, while "800x600" fails the 900 minimum
                    // and the 1600x1000 defaults stay.
                    if (p.Length == 2 && int.TryParse(p[0], out var pw)
                        && int.TryParse(p[1], out var ph)
                        && pw >= 900 && ph >= 600) { w = pw; h = ph; }
                }
            }
        }
        // A relative folder is resolved against the current directory.
        return string.IsNullOrWhiteSpace(outDir) ? null
            : new ScreenshotOptions(Path.GetFullPath(outDir!), company, w, h);
    }
}
