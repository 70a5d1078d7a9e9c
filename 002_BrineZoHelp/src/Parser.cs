/*
 * Parse walks one chapter file line by line and turns headings and '@' blocks into Chapter blocks
 * in file order. It adds every problem it finds to the caller's list and keeps going rather than
 * stopping at the first one. A '#' line either sets the chapter title or adds a section, and each
 * heading gets an id built from the chapter index and a running counter. An '@' line takes the
 * following non-blank lines as its body, and the loop then resumes after them. The chapter is
 * returned even when errors were recorded, so callers must check the problem list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrineZo.Help;

/// <summary>
/// Reads one chapter file. Format is deliberately tiny:
/// '#' chapter title, '##'/'###' sections, then blocks keyed by a leading '@' keyword.
/// Nothing else is allowed - free text outside a block is a build error, so a
/// paragraph can't be begun without also writing its Hindi version.
/// </summary>
public static class Parser
{
    public static Chapter Parse(string path, int chapterIndex, string screensDir, List<Problem> problems)
    {
        var file = Path.GetFileName(path);
        // Callers pass the zero-based index from lines, and this adds one, so reports count lines
        // from 1.
        void Error(int line, string msg) => problems.Add(new(file, line + 1, msg));

        Bi ParseBilingual(int line, string s, string what)
        {
            var bi = Bi.Parse(s);
            // Missing Hindi is reported only when English text exists, the source has no "::" at
            // all, and the text is not a bare screen or key name such as F8.
            if (!bi.HasHindi && bi.En.Length > 0 && !s.Contains("::")
                && !LooksLanguageNeutral(bi.En))
                Error(line, $"{what} has no Hindi part (missing ' :: '): {Trunc(bi.En)}");
            if (bi.En.Length == 0)
                Error(line, $"{what} has empty English text");
            return bi;
        }

        var lines = File.ReadAllLines(path);
        var chap = new Chapter { File = file };
        // Counts every heading, including the '#' title, so the title of chapter 2 gets id "c2-s1"
        // and the next heading gets "c2-s2".
        int sec = 0;
        // Tracks the latest heading so that @edition can attach to it.
        Heading? current = null;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            if (line.Length == 0 || line.TrimStart().StartsWith("//"))
                continue;

            if (line.StartsWith('#'))
            {
                int lvl = 0;
                while (lvl < line.Length && line[lvl] == '#') lvl++;
                // Clamping after the count means the extra hashes stay in the text: "####Foo"
                // becomes a level-3 heading reading "#Foo".
                if (lvl > 3) { Error(i, "heading deeper than ###"); lvl = 3; }
                var text = ParseBilingual(i, line[lvl..].Trim(), "heading");
                var h = new Heading(i + 1, lvl, text, $"c{chapterIndex}-s{++sec}");
                if (lvl == 1)
                {
                    // A second title is reported but still replaces the first one.
                    if (chap.Title.En.Length > 0) Error(i, "second '#' chapter title in the file");
                    chap.Title = text;
                }
                else if (chap.Title.En.Length == 0)
                {
                    Error(i, "section before the '#' chapter title");
                }
                chap.Blocks.Add(h);
                current = h;
                continue;
            }

            if (!line.StartsWith('@'))
            {
                // Each stray line is reported separately, because the loop advances only one line
                // here.
                Error(i, "text outside a block (every paragraph needs '@p' above it): " + Trunc(line));
                continue;
            }

            // gather the body: following non-blank lines (indented ones included)
            var sp = line.IndexOf(' ');
            var keyword = (sp < 0 ? line : line[..sp]).ToLowerInvariant();
            var rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
            var body = new List<(int line, string text)>();
            int j = i + 1;
            // The body ends at the first blank line; '//' lines inside it are dropped but do not
            // end the block.
            while (j < lines.Length && lines[j].Trim().Length > 0)
            {
                if (!lines[j].TrimStart().StartsWith("//"))   // '//' lines are author comments
                    body.Add((j, lines[j].TrimEnd()));
                j++;
            }

            switch (keyword)
            {
                case "@p":
                    if (body.Count == 2)
                    {
                        chap.Blocks.Add(new Para(i + 1, new(body[0].text.Trim(), body[1].text.Trim())));
                    }
                    else if (body.Count == 1)
                    {
                        Error(body[0].line, "@p has only one line - the Hindi line is missing");
                        chap.Blocks.Add(new Para(i + 1, new(body[0].text.Trim(), "")));
                    }
                    else
                    {
                        Error(i, $"@p must have exactly two lines (English, Hindi); found {body.Count}");
                        // Lines are paired as English then Hindi; with 5 lines, two paragraphs are
                        // kept and the fifth line is dropped, and with zero lines no paragraph is
                        // added.
                        for (int k = 0; k + 1 < body.Count; k += 2)
                            chap.Blocks.Add(new Para(i + 1, new(body[k].text.Trim(), body[k + 1].text.Trim())));
                    }
                    break;

                case "@img":
                    var parts = rest.Split("::", StringSplitOptions.TrimEntries);   // caption may contain ':'
                    var img = parts[0];
                    if (parts.Length < 3)
                        Error(i, "@img needs 'file :: English caption :: Hindi caption'");
                    // If there are only two parts, the English caption is reused for the Hindi
                    // side: "a.png :: Save" gives ("Save", "Save").
                    var cap = new Bi(parts.Length > 1 ? parts[1] : "",
                                     parts.Length > 2 ? parts[2] : parts.Length > 1 ? parts[1] : "");
                    // The image path is resolved against screensDir, not against the chapter's own
                    // folder.
                    if (!System.IO.File.Exists(System.IO.Path.Combine(screensDir, img)))
                        Error(i, "screenshot not found: " + img);
                    // Body lines are still consumed and skipped, even though they are reported.
                    if (body.Count > 0)
                        Error(body[0].line, "@img takes no body lines");
                    chap.Blocks.Add(new Img(i + 1, img, cap));
                    break;

                case "@steps":
                case "@bullets":
                    var items = new List<Bi>();
                    foreach (var (l, t) in body)
                    {
                        var s2 = t.TrimStart();
                        // A line without "- " gets one added, so that the [2..] slice keeps the
                        // whole text.
                        if (!s2.StartsWith("- ")) { Error(l, "list line must start with '- '"); s2 = "- " + s2; }
                        items.Add(ParseBilingual(l, s2[2..], "list item"));
                    }
                    if (items.Count == 0) Error(i, keyword + " has no items");
                    // The ordered flag is true only for @steps.
                    chap.Blocks.Add(new ListBlock(i + 1, keyword == "@steps", items));
                    break;

                case "@tip": case "@note": case "@warn":
                    // Each body line becomes a separate paragraph of the callout.
                    var paras = body.Select(b => ParseBilingual(b.line, b.text.Trim(), keyword)).ToList();
                    if (paras.Count == 0) Error(i, keyword + " has no text");
                    chap.Blocks.Add(new Callout(i + 1, keyword[1..], paras));
                    break;

                case "@table":
                    var rows = new List<List<Bi>>();
                    foreach (var (l, t) in body)
                    {
                        var ct = t.Trim();
                        if (!ct.StartsWith('|')) { Error(l, "table row must start with '|'"); continue; }
                        // Outer pipes are stripped before splitting, so "|a|b|" gives two cells;
                        // cells go through Bi.Parse directly, with no missing-Hindi check.
                        var cells = ct.Trim('|').Split('|').Select(c => Bi.Parse(c)).ToList();
                        rows.Add(cells);
                    }
                    if (rows.Count < 2) Error(i, "@table needs a header row and at least one data row");
                    // The first row sets the expected column count for every other row.
                    int cols = rows.Count > 0 ? rows[0].Count : 0;
                    for (int k = 0; k < rows.Count; k++)
                        if (rows[k].Count != cols)
                            Error(body[k].line, $"table row has {rows[k].Count} cells, header has {cols}");
                    chap.Blocks.Add(new TableBlock(i + 1, rows));
                    break;

                case "@edition":
                    var ed = rest.Trim();
                    if (ed != "Standard" && ed != "Premium")
                        Error(i, "@edition must be Standard or Premium, not '" + ed + "'");
                    // The last block must be the current heading, so only blank or '//' lines may
                    // come between them.
                    if (current is null || chap.Blocks[^1] != current)
                        Error(i, "@edition must come right after a heading");
                    else current.Edition = ed!;
                    if (body.Count > 0) Error(body[0].line, "@edition takes no body lines");
                    break;

                default:
                    Error(i, "unknown block '" + keyword + "'");
                    break;
            }
            // The loop's i++ then lands on line j, the blank line that ended the body, so body
            // lines are never read again as blocks.
            i = j - 1;
        }

        if (chap.Title.En.Length == 0) Error(0, "no '#' chapter title");
        return chap;
    }

    // A short, all-uppercase/number token is a screen or control NAME (SALEINVOICE, F8) - no
    // Hindi gloss needed. "SALE INVOICE" (with a space) is a label and still needs one.
    private static bool LooksLanguageNeutral(string s)
    {
        // "`SALEINVOICE`" passes (11 characters, uppercase only), while "Save" fails on lowercase
        // and "SALE INVOICE" fails on the space; digits and punctuation are allowed.
        var t = s.Trim().Trim('`');
        if (t.Length > 12 || t.Contains(' ')) return false;
        return t.All(c => !char.IsLetter(c) || c is >= 'A' and <= 'Z');
    }

    /// <summary>
    /// Long text is cut to 57 characters plus "...", so the result never exceeds 60 characters.
    /// </summary>
    private static string Trunc(string s) => s.Length <= 60 ? s : s[..57] + "...";
}
