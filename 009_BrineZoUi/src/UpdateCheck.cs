using System.IO;
using System.Net.Http;
using BrineZo.Licensing;

namespace BrineZo.Ui;

/// <summary>
/// Asks the release feed (<see cref="ReleaseFeed"/>) whether a newer version than the running one
/// exists. The code names no feed address: the manifest's URL is read from update-feed.txt in the
/// program's folder. With none configured no check is made and
/// <see cref="Checked"/> stays false.
/// </summary>
public static class UpdateCheck
{
    /// <summary>True once a check has been made (whether or not it reached the feed).</summary>
    public static bool Checked { get; private set; }

    /// <summary>The release the feed names as current; null before a check or when it failed.</summary>
    public static ReleaseInfo? Latest { get; private set; }

    /// <summary>True when <see cref="Latest"/> is newer than the running build.</summary>
    public static bool IsNewAvailable => Latest is not null && ReleaseFeed.IsNewer(Latest.Version, AppBuild.Version);

    /// <summary>Check the feed; returns the newer release, or null when up to date, unreachable or not configured.</summary>
    public static async Task<ReleaseInfo?> CheckAsync()
    {
        var url = FeedUrl();
        if (url is null) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            Latest = ReleaseFeed.Parse(await http.GetStringAsync(url));
        }
        catch { Latest = null; }
        Checked = true;
        return IsNewAvailable ? Latest : null;
    }

    private static string? FeedUrl()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "update-feed.txt");
            var text = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            return text.Length > 0 ? text : null;
        }
        catch { return null; }
    }
}
