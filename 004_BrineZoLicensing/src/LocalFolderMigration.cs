namespace BrineZo.Licensing;

/// <summary>
/// Moves what an older build kept under the older folder name into <see cref="LicenseStore"/>'s
/// folder, once: a file already in the new folder is left as it is, and the old folder goes when
/// it is empty. Runs at start, before any licence check, and never throws.
/// </summary>
public static class LocalFolderMigration
{
    public static void Run()
    {
        try
        {
            var from = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    LicenseKeys.LegacyProductFolder);
            if (!Directory.Exists(from)) return;
            var to = LicenseStore.DefaultDirectory;
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                if (File.Exists(target)) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(file, target);
                }
                catch { /* this file stays where it is */ }
            }
            if (!Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(from, recursive: true);
        }
        catch { /* best-effort: a failed move leaves the old folder in place */ }
    }
}
