using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrineZo.Ui;

/// <summary>
/// Kind and Id must be non-empty to survive a reload; Name may contain "|".
/// </summary>
public sealed record FavItem(string Kind, string Id, string Name);   // Kind: "C","R","A","P","E","I","S","J" (shared with Export); Id: e.g., "01","C001"; Name: Description

/// <summary>
/// User-chosen favourites shown as tiles on the Billing page.
/// Persisted to mt-favourites.txt beside the EXE, one per line:  Kind|Id|Name
/// ("|" never appears in DB/program ids, so plain Split works – no JSON dependency needed).
/// Loading is tolerant: missing or malformed lines are skipped rather than throwing.
/// </summary>
public static class FavouritesService
{
    /// <summary>
    /// Beside the EXE, so favourites are per installation and shared across companies; a read-only
    /// install folder makes Save fail silently.
    /// </summary>
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "mt-favourites.txt");

    /// <summary>
    /// All saved favourites in file order.
    /// Never throws – a missing file is just an empty list (first run, or reinstall).
    /// </summary>
    public static List<FavItem> Load()
    {
        var list = new List<FavItem>();
        try
        {
            if (!File.Exists(FilePath)) return list;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                // A name containing "|" splits into extra parts; they are joined back below.
                var p = line.Split('|');
                // Blank and short lines are skipped rather than failing the whole list.
                if (p.Length < 3 || p[0].Length == 0 || p[1].Length == 0) continue;
                list.Add(new FavItem(p[0], p[1], string.Join("|", p.Skip(2))));   // keep "|" inside a name intact
            }
        }
        catch { }
        return list;
    }

    /// <summary>Rewrite the whole file from <paramref name="items"/> – silent on failure so a locked file never blocks the program.</summary>
    public static void Save(IEnumerable<FavItem> items)
    {
        // An Id containing "|" would shift the fields on reload; Kind and Name are written as
        // given.
        try { File.WriteAllLines(FilePath, items.Select(i => $"{i.Kind}|{i.Id}|{i.Name}")); }
        catch { }
    }
}
