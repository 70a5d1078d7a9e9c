/*
 * Turns activation requests and licenses into pasteable text tokens and back: each token is a
 * prefix followed by unpadded Base64Url text. Current requests carry ten newline-joined fields,
 * legacy requests carry camelCase JSON, and licenses carry License JSON. Decoding is forgiving:
 * text before the prefix is dropped, whitespace-split pieces are rejoined, and the longest join
 * that parses wins. Failures give null rather than throwing. The records at the end carry server
 * replies, with flags for extra input the server still needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrineZo.Licensing
{
    // ============================================================================
    // 1. MODELS
    // ============================================================================

    public sealed class ActivationRequest
    {
        public string Email { get; set; } = "";
        public string Serial { get; set; } = "";
        public string ScratchKey { get; set; } = "";
        public string UnlockKey { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string SrNo { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public string ShortCode { get; set; } = "";
        /// <summary>
        /// Product, ShortCode and ConfirmSurrender are not among the ten encoded fields, so a
        /// request decoded from the newline format keeps this default product.
        /// </summary>
        public string Product { get; set; } = "Manditally 2.0";

        /// <summary>
        /// Serial key, or SrNo when Serial is empty.
        /// </summary>
        public string AnySerial =>
            string.IsNullOrWhiteSpace(Serial) ? (SrNo ?? "").Trim() : Serial.Trim();
        public bool ConfirmSurrender { get; set; }
    }

    // ============================================================================
    // 2. CODEC (Base64Url Encoding/Decoding)
    // ============================================================================

    public static class ActivationCodec
    {
        const string ReqPrefix = "BGREQ2:";    // '\n'-joined fields
        const string ReqPrefixV1 = "BGREQ1:";  // legacy JSON payload (Base64Url JSON)
        const string ActPrefix = "BGACT1:";    // license response
        const char Sep = '\n';

        static readonly JsonSerializerOptions Opts =
            new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        /// <summary>BGREQ2 payload: 10 fields joined by \n.</summary>
        public static string EncodeRequest(ActivationRequest r)
        {
            // The fingerprint is split into its Mg, Vol and Mac parts, which fill the last three
            // of the ten slots.
            var f = MachineFingerprint.Parse(r.Fingerprint);
            var fields = new[]
            {
                SerialKey.Normalize(r.Serial), r.Email.Trim(), SecretKeys.Normalize(r.ScratchKey),
                SecretKeys.Normalize(r.UnlockKey), r.AppVersion.Trim(), r.SrNo.Trim(), r.LicenseKey.Trim(),
                f.Mg, f.Vol, f.Mac
            };
            // Replace embedded newlines in fields before using \n as separator.
            var safe = string.Join(Sep, fields.Select(f => f.Replace('\n', ' ')));
            return ReqPrefix + B64UrlEncode(safe);
        }
        internal static string EncodeRequestV1(ActivationRequest r) =>
            ReqPrefixV1 + B64UrlEncode(JsonSerializer.Serialize(r, Opts));

        public static ActivationRequest DecodeRequest(string text)
        {
            // The legacy prefix is searched for anywhere in the text, ignoring case; when found,
            // only JSON parsing is tried, and there is no fallback to the newline format.
            if ((text ?? "").Contains(ReqPrefixV1, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var chunk in Candidates(text, ReqPrefixV1))
                    try
                    {
                        var legacy = JsonSerializer.Deserialize<ActivationRequest>(B64UrlDecode(chunk), Opts);
                        if (legacy != null) return legacy;
                    }
                    catch { }
                return null;
            }
            foreach (var chunk in Candidates(text, ReqPrefix))
                try
                {
                    var p = B64UrlDecode(chunk).Split(Sep);   // chunk is '\n'-joined fields
                    // A chunk with fewer than ten fields is skipped so the next, shorter candidate
                    // is tried; any fields past the tenth are ignored.
                    if (p.Length < 10) continue;
                    var fp = new MachineFingerprint { Mg = p[7], Vol = p[8], Mac = p[9] };
                    // Fingerprint and ShortCode are filled only when ReadableCount is above zero;
                    // otherwise both stay empty.
                    bool fpOk = fp.ReadableCount > 0;
                    return new ActivationRequest
                    {
                        Serial = p[0], Email = p[1],
                        ScratchKey = p[2].Length > 0 ? SecretKeys.FormatScratch(p[2]) : "",
                        UnlockKey = p[3], AppVersion = p[4], SrNo = p[5], LicenseKey = p[6],
                        Fingerprint = fpOk ? fp.Canonical : "",
                        ShortCode = fpOk ? fp.ShortCode : ""
                    };
                }
                catch { }
            return null;
        }

        public static string EncodeLicense(License lic) => ActPrefix + B64UrlEncode(lic.ToJson());
        public static License DecodeLicense(string text)
        {
            foreach (var chunk in Candidates(text, ActPrefix))
                try { var l = License.FromJson(B64UrlDecode(chunk)); if (l != null) return l; } catch { }
            return null;
        }

        /// <summary>
        /// Example: "x BGREQ2:abc def\nghi" loses everything up to the prefix, splits on whitespace
        /// into abc, def and ghi, then yields "abcdefghi", "abcdef" and "abc". This rejoins tokens
        /// wrapped across lines and drops trailing text. If the prefix is absent, the whole trimmed
        /// text is used.
        /// </summary>
        static IEnumerable<string> Candidates(string text, string prefix)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;
            var s = text.Trim();
            int i = s.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) s = s[(i + prefix.Length)..];
            // A null separator array makes Split break on any whitespace.
            var pieces = s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            for (int n = pieces.Length; n >= 1; n--) yield return string.Concat(pieces.Take(n));
        }

        static string B64UrlEncode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static string B64UrlDecode(string s)
        {
            var t = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: "QQ" becomes "QQ==". A remainder of 1 is left
            // unpadded, so FromBase64String throws, and the callers' catch blocks move on to the
            // next candidate.
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Encoding.UTF8.GetString(Convert.FromBase64String(t));
        }
    }

    // ============================================================================
    // 3. SERVER RESULTS
    // ============================================================================

    public sealed record BeginServerResult(bool Ok, string Message, string EmailHint);
    /// <summary>
    /// The Needs flags default to false and say which further input the server wants before
    /// activation can finish: a scratch key, an unlock key, or a surrender confirmation.
    /// </summary>
    public sealed record ActivationServerResult(
        bool Ok, string ActivationCode, string Message,
        bool NeedsScratchKey = false, bool NeedsUnlockKey = false, bool NeedsSurrenderConfirm = false);

    public sealed record StatusServerResult(
        bool Ok, LicenseStatusInfo Status, string Message);
}
