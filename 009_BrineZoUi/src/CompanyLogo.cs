using System.IO;
using System.Windows;

namespace BrineZo.Ui;

/// <summary>
/// The company logo as stored in the database (Setting key "company.logo") is a base64
/// string of the image bytes. Helpers to read a picked image file, check its size and
/// convert between bytes and the stored base64 text.
/// </summary>
public static class CompanyLogo
{
    /// <summary>
    /// The filter string pairs a label with a semicolon-separated pattern list, separated by bars;
    /// adding a format means adding both halves.
    /// </summary>
    public const string FileFilter =
        "Image files|*.png;*.jpg;*.jpeg;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg|Bitmap|*.bmp";

    /// <summary>Keep uploads small. A logo at one inch doesn't need more.</summary>
    public const int MaxBytes = 1_000_000;

    /// <summary>
    /// Below 1 MB this shows whole KB, floored but never under 1, so 300 bytes reads "1 KB" and
    /// 1,000,000 reads "976 KB". From 1,048,576 up it shows MB to two places.
    /// </summary>
    public static string Describe(int bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : $"{bytes / 1024.0 / 1024.0:0.##} MB";

    /// <summary>The picked image as raw bytes - the unit that gets base64-encoded and stored.</summary>
    public static byte[]? Read(string path, out string error)
    {
        error = "";
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) { error = "That file no longer exists."; return null; }
            // The size check runs before any bytes are read, so an oversized file is never loaded
            // into memory.
            if (info.Length > MaxBytes)
            {
                // The length is clamped to int.MaxValue before the cast so a file over 2 GB cannot
                // wrap to a negative size in the message.
                error = $"That image is {Describe((int)Math.Min(int.MaxValue, info.Length))}. " +
                        $"Please use one under {Describe(MaxBytes)} - a logo prints at one inch, so a " +
                        "small file is all it needs, and the image is stored inside the company data.";
                return null;
            }
            var bytes = File.ReadAllBytes(path);
            // An empty file counts as no logo rather than as an empty image.
            return bytes.Length > 0 ? bytes : null;
        }
        catch (Exception ex)
        {
            error = "That image could not be read: " + ex.Message;
            return null;
        }
    }

    /// <summary>Base64 for the Setting value. Empty string when there's no logo.</summary>
    public static string Encode(byte[]? bytes) =>
        bytes is { Length: > 0 } ? Convert.ToBase64String(bytes) : "";

    /// <summary>
    /// Decodes the stored base64 back into the raw image bytes. Null when the value is empty
    /// or is not valid base64.
    /// </summary>
    public static byte[]? Decode(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            // Empty decoded bytes give null, the same as an empty setting, so callers have a
            // single "no logo" case.
            return bytes.Length > 0 ? bytes : null;
        }
        catch { return null; }
    }
}
