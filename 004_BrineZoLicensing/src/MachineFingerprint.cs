using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Licensing;

/// <summary>
/// This computer's identity in three parts: the machine id (Mg), the system volume's serial (Vol)
/// and the main network card's address (Mac). A part the operating system does not offer stays
/// empty. Two matching parts out of three are enough, so one changed part (a new network card, a
/// reformatted disk) does not lose the licence.
/// </summary>
public sealed class MachineFingerprint
{
    public string Mg  { get; set; } = "";
    public string Vol { get; set; } = "";
    public string Mac { get; set; } = "";

    /// <summary>How many of the three parts could be read.</summary>
    public int ReadableCount => new[] { Mg, Vol, Mac }.Count(p => !string.IsNullOrWhiteSpace(p));

    /// <summary>The stored and sent form, e.g. <c>mg=…|vol=…|mac=…</c>; <see cref="Parse"/> reads it back.</summary>
    public string Canonical => $"mg={Clean(Mg)}|vol={Clean(Vol)}|mac={Clean(Mac)}";

    /// <summary>Eight Crockford-32 characters from a digest of <see cref="Canonical"/>, shown as XXXX-XXXX.</summary>
    public string ShortCode
    {
        get
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Canonical));
            var chars = hash.Take(8).Select(b => SecretKeys.Alphabet[b % 32]).ToArray();
            return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
        }
    }

    /// <summary>Reads a canonical string; unknown or missing parts are left empty, never throws.</summary>
    public static MachineFingerprint Parse(string? canonical)
    {
        var fp = new MachineFingerprint();
        foreach (var piece in (canonical ?? "").Split('|'))
        {
            int eq = piece.IndexOf('=');
            if (eq <= 0) continue;
            var value = piece[(eq + 1)..].Trim();
            switch (piece[..eq].Trim().ToLowerInvariant())
            {
                case "mg": fp.Mg = value; break;
                case "vol": fp.Vol = value; break;
                case "mac": fp.Mac = value; break;
            }
        }
        return fp;
    }

    /// <summary>True when at least two of the three parts are readable on both sides and equal.</summary>
    public bool MatchesTwoOfThree(MachineFingerprint other)
    {
        static bool Same(string a, string b) =>
            !string.IsNullOrWhiteSpace(a) && string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);
        int same = (Same(Mg, other.Mg) ? 1 : 0) + (Same(Vol, other.Vol) ? 1 : 0) + (Same(Mac, other.Mac) ? 1 : 0);
        return same >= 2;
    }

    /// <summary>Reads this computer's three parts from what the operating system offers.</summary>
    public static MachineFingerprint Current() => new()
    {
        Mg = Try(ReadMachineId),
        Vol = Try(ReadVolumeSerial),
        Mac = Try(ReadMainMac),
    };

    // The separator and the '=' cannot appear inside a part.
    private static string Clean(string s) => (s ?? "").Trim().Replace("|", "").Replace("\n", "");

    private static string Try(Func<string> read)
    {
        try { return Clean(read()); } catch { return ""; }
    }

    private static string ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                                     Microsoft.Win32.RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            if (File.Exists(file)) return File.ReadAllText(file).Trim();
        return "";
    }

    private static string ReadVolumeSerial()
    {
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            return GetVolumeInformationW(root, null, 0, out uint serial, out _, out _, null, 0)
                ? serial.ToString("X8") : "";
        }
        // Linux: the UUID of the file system mounted at "/", found through its device numbers.
        if (!File.Exists("/proc/self/mountinfo")) return "";
        var rootLine = File.ReadLines("/proc/self/mountinfo").Select(l => l.Split(' '))
                           .FirstOrDefault(f => f.Length > 4 && f[4] == "/");
        if (rootLine is null) return "";
        var deviceName = Path.GetFileName(new FileInfo("/sys/dev/block/" + rootLine[2]).LinkTarget ?? "");
        if (deviceName.Length == 0 || !Directory.Exists("/dev/disk/by-uuid")) return "";
        foreach (var link in Directory.GetFiles("/dev/disk/by-uuid"))
            if (Path.GetFileName(new FileInfo(link).LinkTarget ?? "") == deviceName)
                return Path.GetFileName(link);
        return "";
    }

    private static string ReadMainMac()
    {
        // Wired before wireless, then by name, so the same card is picked each time.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => (n, mac: n.GetPhysicalAddress().GetAddressBytes()))
            .Where(x => x.mac.Length == 6 && x.mac.Any(b => b != 0))
            .OrderBy(x => x.n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0
                        : x.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2)
            .ThenBy(x => x.n.Name, StringComparer.Ordinal)
            .FirstOrDefault();
        return nic.mac is null ? "" : Convert.ToHexString(nic.mac);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPathName, StringBuilder? volumeName, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemName, int fileSystemNameSize);
}
