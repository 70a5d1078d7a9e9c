/*
 * Posts an ActivationRequest as JSON to one of four server endpoints (/begin, /activate,
 * /surrender, /status) under a base URL fixed at construction, and turns each reply into a result
 * record instead of letting network errors escape. All calls share one static HttpClient. Each
 * method parses the reply into a private record that mirrors the server body, substitutes a
 * default message when the server's is blank, and maps cancellation to the timeout text and any
 * other exception to the unreachable text. AppBuild, alongside, derives the version string and
 * build time from the entry assembly.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace BrineZo.Licensing;

/// <summary>Talks to the licence server.</summary>
public sealed class ActivationClient
{
    /// <summary>
    /// One client shared by every instance and call; its 20-second timeout surfaces as a
    /// TaskCanceledException, which each method catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public const string DefaultUrl = "https://license.lorridex.com";

    /// <summary>
    /// Returned for any TaskCanceledException, so a cancelled caller token reports the same timeout
    /// text as a real timeout.
    /// </summary>
    private const string Timeout = "The activation server did not respond in time. Please try again, or use Offline activation.";
    private const string Unreachable = "Could not reach the activation server. Check your internet connection, or use Offline activation.";

    /// <summary>Mirrors the server's /begin response body.</summary>
    private sealed record BeginResponse(bool ok, string? message, string? emailHint);

    /// <summary>Mirrors the server's /activate and /surrender response body.</summary>
    private sealed record ActivateResponse(
        bool ok,
        string? message,
        string? activationCode,
        bool needsScratchKey,
        bool needsUnlockKey,
        bool needsSurrenderConfirm = false);

    public string BaseUrl { get; }

    public ActivationClient(string? baseUrl = null)
    {
        // Trailing slashes are trimmed so appending "/begin" and the other paths gives a single
        // slash, e.g. a base ending in "/" still yields ".../begin".
        BaseUrl = (baseUrl ?? ResolveUrl()).TrimEnd('/');
    }

    /// <summary>Ask the server to send an unlock key.</summary>
    public async Task<BeginServerResult> BeginAsync(ActivationRequest req, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(BaseUrl + "/begin", req, ct);
            // The HTTP status code is not checked: any body that parses as BeginResponse is used,
            // and a body that is not JSON throws into the generic catch and reports Unreachable.
            var b = await resp.Content.ReadFromJsonAsync<BeginResponse>(cancellationToken: ct);
            // Null here means the body was the JSON literal null.
            if (b is null)
                return new BeginServerResult(false, "The activation server returned an unexpected response.", null);
            // A blank server message becomes "Unlock key sent." or the refusal text, depending on
            // ok; emailHint is passed through unchanged.
            return new BeginServerResult(b.ok,
                string.IsNullOrWhiteSpace(b.message) ? (b.ok ? "Unlock key sent." : "The server refused the request.") : b.message,
                b.emailHint);
        }
        catch (TaskCanceledException) { return new BeginServerResult(false, Timeout, null); }
        catch (Exception) { return new BeginServerResult(false, Unreachable, null); }
    }

    /// <summary>Submit an unlock key (and, when the server asks, a scratch key) and receive an activation code. The server may also ask for a surrender confirmation through needsSurrenderConfirm.</summary>
    public async Task<ActivationServerResult> ActivateAsync(ActivationRequest req, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(BaseUrl + "/activate", req, ct);
            var b = await resp.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken: ct);
            if (b is null)
                return new ActivationServerResult(false, null, "The activation server returned an unexpected response.", false, false, false);
            // The three needs flags are passed through so the caller can see which extra input the
            // server asked for.
            return new ActivationServerResult(b.ok, b.activationCode,
                string.IsNullOrWhiteSpace(b.message) ? (b.ok ? "Activated." : "Activation was refused by the server.") : b.message,
                b.needsScratchKey, b.needsUnlockKey, b.needsSurrenderConfirm);
        }
        catch (TaskCanceledException) { return new ActivationServerResult(false, null, Timeout, false, false, false); }
        catch (Exception) { return new ActivationServerResult(false, null, Unreachable, false, false, false); }
    }

    public async Task<ActivationServerResult> SurrenderAsync(ActivationRequest req, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(BaseUrl + "/surrender", req, ct);
            var b = await resp.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken: ct);
            if (b is null)
                return new ActivationServerResult(false, null, "The activation server returned an unexpected response.", false, false, false);
            // Surrender reuses the activate reply shape but drops the activation code and the
            // scratch and surrender flags, keeping only needsUnlockKey.
            return new ActivationServerResult(b.ok, null,
                string.IsNullOrWhiteSpace(b.message) ? (b.ok ? "Surrendered." : "The server refused the request.") : b.message,
                false, b.needsUnlockKey, false);
        }
        catch (TaskCanceledException) { return new ActivationServerResult(false, null, Timeout, false, false, false); }
        catch (Exception) { return new ActivationServerResult(false, null, Unreachable, false, false, false); }
    }

    // "deactivate" = surrender (frees the activation).
    public Task<ActivationServerResult> DeactivateAsync(ActivationRequest req, CancellationToken ct = default) =>
        SurrenderAsync(req, ct);

    public async Task<StatusServerResult> StatusAsync(ActivationRequest req, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(BaseUrl + "/status", req, ct);
            // The body is read as a string because it may be parsed twice: first as status info,
            // then as an error reply.
            var body = await resp.Content.ReadAsStringAsync(ct);
            var info = LicenseStatusInfo.FromJson(body);
            // A reply without a signature counts as failure even if it parsed as status info.
            if (info is null || string.IsNullOrEmpty(info.Sig))
            {
                try
                {
                    // The server's own message is shown when present; a body that fails to parse
                    // gives the generic text.
                    var b = JsonSerializer.Deserialize<ActivateResponse>(body, JsonOpts);
                    return new StatusServerResult(false, null, b?.message ?? "The server returned an unexpected response.");
                }
                catch { return new StatusServerResult(false, null, "The server returned an unexpected response."); }
            }
            return new StatusServerResult(true, info, "OK");
        }
        catch (TaskCanceledException) { return new StatusServerResult(false, null, Timeout); }
        catch (Exception) { return new StatusServerResult(false, null, Unreachable); }
    }

    /// <summary>
    /// Used only by the fallback parse in StatusAsync, so keys match the lower-case record
    /// properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Resolution order: an override file (license-server.txt) in the licence store's directory, else the built-in default. Deliberately no environment variable and no setting in the app.</summary>
    public static string ResolveUrl()
    {
        try
        {
            // The override file's trimmed text is used as the base URL as it stands, without
            // checking its form.
            var file = Path.Combine(LicenseStore.DefaultDirectory, "license-server.txt");
            if (File.Exists(file))
            {
                var fromFile = File.ReadAllText(file).Trim();
                if (!string.IsNullOrWhiteSpace(fromFile)) return fromFile;
            }
        }
        catch { }
        // Reached when the file is missing, blank, or reading it throws.
        return DefaultUrl;
    }
}

/// <summary>
/// Version and build time for display, taken from the entry assembly.
/// </summary>
public static class AppBuild
{
    /// <summary>The released version, read from the entry assembly.</summary>
    public static string Version { get; } = Read();

    /// <summary>
    /// Version is computed once, when the type is first used, so Display never changes during a
    /// run.
    /// </summary>
    public static string Display => "Manditally " + Version;

    /// <summary>The entry assembly's last write time, or null when it cannot be read.</summary>
    public static DateTime? BuiltOn
    {
        get
        {
            try
            {
                var path = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                // Location can be empty, for example in single-file apps, which gives null; the
                // time is local.
                return string.IsNullOrEmpty(path) ? null : File.GetLastWriteTime(path);
            }
            catch { return null; }
        }
    }

    /// <summary>Prefer the informational version (without any "+" suffix) unless it is the 1.0.0 default, then the assembly version when its major is above 1, else "2.x".</summary>
    private static string Read()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly()
                ?? System.Reflection.Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Drops any "+" metadata, e.g. "2.3.1+abc" becomes "2.3.1".
                var trimmed = info.Split('+')[0].Trim();
                // "1.0.0" is treated as an unset default and skipped.
                if (trimmed.Length > 0 && trimmed != "1.0.0") return trimmed;
            }
            var v = assembly.GetName().Version;
            if (v is not null && v.Major > 1) return $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch { }
        return "2.x";
    }
}
