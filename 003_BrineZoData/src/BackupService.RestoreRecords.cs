/*
 * Holds restore results: where a restored year's database lives, and a backup check whose pass
 * flag and message come from its manifest and problem list.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace BrineZo.Data;

public sealed record RestoredYear(int StartYear, string Folder, string DbPath);

public sealed record RestoreCheck(BackupManifest? Manifest, IReadOnlyList<string> Problems)
{
    public bool Ok => Manifest != null && Problems.Count == 0;
    /// <summary>
    /// A null manifest takes precedence over any problems; a manifest with problems gives the
    /// warning with their count.
    /// </summary>
    public string Verdict => Manifest == null ? "This file is not a Manditally backup."
        : Ok ? $"Checked: {Manifest.Files.Count} file(s), all intact."
        : $"{Problems.Count} problem(s) found - do NOT restore from this file.";
}
