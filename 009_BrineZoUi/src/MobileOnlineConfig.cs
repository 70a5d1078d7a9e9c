using System.IO;
using System.Text.Json;

namespace BrineZo.Ui;

/// <summary>
/// Settings of the internet relay connection used by Mobile Sync (the Mobile Online dialog).
/// Saved as mobile-online.json beside SmtpConfig's smtp.json.
/// </summary>
public sealed class MobileOnlineConfig
{
    public bool Enabled { get; set; }
    /// <summary>The relay server's host name as the user typed it; no address is built in.</summary>
    public string RelayHost { get; set; } = "";
    public string PcName { get; set; } = Environment.MachineName;
    /// <summary>"whileOpen" keeps sync running while the program is open; "idle5" stops it after five idle minutes.</summary>
    public string KeepRunning { get; set; } = "idle5";
    public bool AutoStart { get; set; }
    public bool AllowRemotePair { get; set; }

    /// <summary>The host alone: scheme, path, port and spaces taken off, lower case.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RelayHostClean
    {
        get
        {
            var h = (RelayHost ?? "").Trim();
            var scheme = h.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) h = h[(scheme + 3)..];
            var cut = h.IndexOfAny(['/', '?', '#', ':']);
            if (cut >= 0) h = h[..cut];
            return h.Trim().ToLowerInvariant();
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool KeepWhileOpenSelected => KeepRunning == "whileOpen";

    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorridex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "mobile-online.json");
        }
    }

    /// <summary>A missing or unreadable file yields the defaults (option off).</summary>
    public static MobileOnlineConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<MobileOnlineConfig>(File.ReadAllText(FilePath)) ?? new MobileOnlineConfig();
        }
        catch { }
        return new MobileOnlineConfig();
    }

    public void Save()
        => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
