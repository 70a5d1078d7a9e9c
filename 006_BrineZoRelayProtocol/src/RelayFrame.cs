using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineZo.RelayProtocol;

/// <summary>
/// One message on the relay channel, serialized as a single JSON text frame over a WebSocket —
/// WebSocket already frames messages, so no length prefix is needed.
///
/// <para>
/// The channel is <b>multiplexed</b>: one long-lived connection carries every request in flight,
/// each tagged with an <see cref="Id"/>.
/// </para>
/// </summary>
/// <param name="Kind">One of the <c>Kind*</c> constants.</param>
/// <param name="Id">Correlates a response with its request; on hello it carries the site id.</param>
/// <param name="Method">Request method (relay → PC).</param>
/// <param name="Path">The request path without the relay's per-site prefix, query string intact.</param>
/// <param name="Headers">Allowlisted headers only; the serial is not among them.</param>
/// <param name="Body">Base64 body, carried on both kinds: the inbound request body on a request,
/// the response body on a response.</param>
/// <param name="Status">Response status (PC → relay).</param>
/// <param name="Error">Set instead of a status when the request could not be served.</param>
public sealed record RelayFrame(
    string Kind,
    string? Id = null,
    string? Method = null,
    string? Path = null,
    Dictionary<string, string>? Headers = null,
    string? Body = null,
    int? Status = null,
    string? Error = null)
{
    public const string KindHello = "hello";     // relay → PC, carries the site id
    public const string KindRequest = "req";     // relay → PC
    public const string KindResponse = "res";    // PC → relay
    public const string KindPing = "ping";
    public const string KindPong = "pong";

    /// <summary>
    /// Property names go out in camelCase and are read case-insensitively. Null members are
    /// omitted, so a ping serializes to just its kind.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A null or empty Body gives an empty array. Invalid base64 throws FormatException.
    /// </summary>
    public byte[] BodyBytes() => string.IsNullOrEmpty(Body) ? [] : Convert.FromBase64String(Body);

    /// <summary>
    /// Empty or null bodies encode as null, so WhenWritingNull drops the field from the JSON.
    /// </summary>
    public static string? Encode(byte[]? body) => body is { Length: > 0 } ? Convert.ToBase64String(body) : null;

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static RelayFrame? FromJson(string text)
    {
        // Any parse failure returns null so the receive loop can skip the frame. JSON "null" also
        // comes back as null.
        try { return JsonSerializer.Deserialize<RelayFrame>(text, Json); }
        catch { return null; }
    }
}
