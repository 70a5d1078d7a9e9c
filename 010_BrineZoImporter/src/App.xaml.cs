using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrineZo.Importer;

public partial class App : System.Windows.Application
{
    // The program's own data folder (mt-datapath.txt, else MT-DATA beside the program), as the
    // program's CompanyCatalog finds it; a dataRoot argument still wins.
    private static string DefaultDataRoot => BrineZo.Sync.CompanyLocator.ResolveDataRoot(null);

    // Needed because the app is a WPF (GUI) program, so Windows gives it no console window
    // when you actually run it - output would just vanish. AttachConsole(-1) borrows the
    // console window that launched it (e.g. this PowerShell), so "ZenviNia check <path>"
    // prints straight into your terminal. Harmless and a no-op when double-clicked.
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    private void OnStartup(object sender, System.Windows.StartupEventArgs e)
    {
        if (e.Args.Length > 0)
        {
            AttachConsole(-1);
            RunCli(e.Args);
            // There are background Jet/OLEDB and data-protection threads still running after the
            // work is done, so a plain return would never end the process (and the console would
            // sit there apparently "frozen"). Flush, then end hard.
            System.Console.Out.Flush();
            System.Environment.Exit(0);
        }
        else
        {
            new MainWindow().Show();
        }
    }

    /// Finds a sample .mdb under a legacy company folder so the headless commands
    /// can be pointed at the company folder rather than an arbitrary .mdb inside it.
    /// Prefers a company-level file, then the earliest year folder present, then the first
    /// year of the first company found, then the flat companyDb.mdb. Returns null if
    /// nothing is found.
    private static string? FindSampleMdb(string folder)
    {
        string company = Path.Combine(folder, "MandiTally.mdb");
        if (File.Exists(company)) return company;

        // Folders named like "2019-2020" are fixed-width, so ordinal order is year order and the
        // first match is the earliest year that actually holds a file.
        string? year = Directory.GetDirectories(folder)
            .Where(d => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(d), @"^\d{4}-\d{4}$"))
            .OrderBy(d => d, StringComparer.Ordinal)
            .Select(d => Path.Combine(d, "MandiTally.mdb"))
            .FirstOrDefault(File.Exists);
        if (year != null) return year;

        var c = Migrator.ListCompanies(folder).FirstOrDefault();
        // Takes the first year that ListCompanies reports for the first company it finds.
        if (c != null) return Path.Combine(c.Folder, c.Years[0], "MandiTally.mdb");

        string flat = Path.Combine(folder, "companyDb.mdb");
        return File.Exists(flat) ? flat : null;
    }

    /// Headless mode so the migration can be driven (and verified) without the GUI.
    ///   dotnet ZenviNia.dll check   <legacy-folder|file.mdb>             (read diagnostics)
    ///   dotnet ZenviNia.dll list    <legacyRoot>
    ///   dotnet ZenviNia.dll migrate <companyDir> <FY> [dataRoot]   # one year, opening balances
    ///   dotnet ZenviNia.dll full    <companyDir> <FY> [dataRoot]   # one year, journals
    ///   dotnet ZenviNia.dll typed   <companyDir> <FY> [dataRoot]   # one year, typed docs
    ///   dotnet ZenviNia.dll company <companyDir> [mode] [dataRoot] # ALL years -> one company
    ///   (`check` may equally be given a .mdb path instead of a folder; a folder is resolved to
    ///    a sample .mdb inside it.)
    static void RunCli(string[] args)
    {
        // When MIGRATOR_LOG is set, every line also goes to that file. The console is the wrong
        // place to look: the process exits hard, and on some machines the AttachConsole'd window
        // ends up hidden behind this one - either way a migration on a PC we can't physically see
        // leaves nothing. A log file is the only channel we can actually read back.
        string? logFile = System.Environment.GetEnvironmentVariable("MIGRATOR_LOG");
        // Every report line goes through here, so it reaches both the console and MIGRATOR_LOG
        // when that is set.
        void Report(string line)
        {
            // Tally is indented under the report line it explains; the ~ is noise.
            if (line.StartsWith("~ ", StringComparison.Ordinal)) line = "   " + line[2..];
            System.Console.WriteLine(line);
            if (!string.IsNullOrWhiteSpace(logFile))
            {
                // A bad or locked log path is ignored, so logging can never abort a run.
                try { File.AppendAllText(logFile, line + System.Environment.NewLine); } catch { }
            }
        }
        try
        {
            // Modes are matched case-insensitively, and each needs its minimum argument count;
            // anything short falls through to the usage text.
            string mode = args[0].ToLowerInvariant();
            if (mode == "list" && args.Length >= 2)
            {
                // list writes to the console directly, not through Report, so its output never reaches
                // MIGRATOR_LOG.
                System.Console.WriteLine($"Companies under {args[1]}:\n");
                foreach (var c in Migrator.ListCompanies(args[1]))
                    System.Console.WriteLine($"  {Path.GetFileName(c.Folder),-10} {c.Name,-32} years: {string.Join(", ", c.Years)}");
            }
            else if (mode == "check" && args.Length >= 2)
            {
                // Diagnostics for "this PC can't read the old data" reports. Given a folder it
                // resolves a sample .mdb inside it first.
                string target = args[1];
                if (Directory.Exists(target))
                {
                    // An empty string stands for "nothing found", giving one early exit.
                    target = FindSampleMdb(target) ?? "";
                    if (target == "") { Report($"No Mandi Tally 9.0 data found under {args[1]}"); return; }
                }
                Report($"Checking: {target}");
                Report($"This process is {(Environment.Is64BitProcess ? "64" : "32")}-bit.\n");
                foreach (var (provider, result) in LegacyDb.Diagnose(target))
                    Report($"  {provider,-26} {result}");
                var (working, failure) = LegacyDb.Probe(target);
                Report(working != null
                    ? $"\nThis computer CAN read the old data. The migration will use {working}."
                    : $"\n{failure}");
            }
            else if ((mode == "migrate" || mode == "full" || mode == "typed") && args.Length >= 3)
            {
                // The CLI word "migrate" maps to Migrator's "opening" mode; "full" and "typed"
                // pass through unchanged.
                string migrateMode = mode == "migrate" ? "opening" : mode;
                string dataRoot = args.Length >= 4 ? args[3] : DefaultDataRoot;
                // Blocks on the async migration; the RESULT line is written only if it completes
                // without throwing.
                var r = Migrator.MigrateAsync(args[1], args[2], dataRoot, migrateMode, Report, null).GetAwaiter().GetResult();
                Report($"RESULT {r.Number} reconciles={r.Reconciles} docs={r.DocsPosted} accMiss={r.AccMiss}");
            }
            else if (mode == "company" && args.Length >= 2)
            {
                string companyDir = args[1];
                // With no mode given, every year is migrated as typed documents.
                string migrateMode = args.Length >= 3 ? args[2] : "typed";
                string dataRoot = args.Length >= 4 ? args[3] : DefaultDataRoot;
                // Same year rule as FindSampleMdb: only "NNNN-NNNN" folders containing the .mdb,
                // ascending, so years migrate oldest first.
                var years = System.IO.Directory.GetDirectories(companyDir).Select(System.IO.Path.GetFileName)
                    .Where(n => n != null && System.Text.RegularExpressions.Regex.IsMatch(n, @"^\d{4}-\d{4}$") && System.IO.File.Exists(System.IO.Path.Combine(companyDir, n, "MandiTally.mdb")))
                    .OrderBy(y => y!).Select(y => y!).ToList();
                // This message is console-only and is not written to MIGRATOR_LOG.
                if (years.Count == 0) { System.Console.WriteLine("No year folders with MandiTally.mdb under " + companyDir); return; }
                Migrator.MigrateCompanyAsync(companyDir, years, dataRoot, migrateMode, Report, null).GetAwaiter().GetResult();
            }
            else
                Report("Usage:\n  ZenviNia check   <legacyRoot|file.mdb>              (can this PC read the old data?)\n  ZenviNia list    <legacyRoot>\n  ZenviNia migrate <companyDir> <FY> [dataRoot]   (one year, opening balances)\n  ZenviNia full    <companyDir> <FY> [dataRoot]   (one year, journals)\n  ZenviNia typed   <companyDir> <FY> [dataRoot]   (one year, typed docs)\n  ZenviNia company <companyDir> [mode] [dataRoot] (ALL years -> one company, year sub-folders)\n\n(Run with no arguments to open the graphical migrator.)");
        }
        catch (Exception ex)
        {
            // Errors are reported, not rethrown, so OnStartup still flushes and exits with code 0
            // after a failure.
            Report("ERROR: " + ex.Message);
            Report(ex.StackTrace ?? "");
        }
    }
}
