using System.Collections.ObjectModel;
using System.IO;
using BrineZo.Help;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One row of the manual's contents: a chapter or one of its headings, with
/// the text the search matches against.
/// </summary>
public sealed class ManualEntry
{
    /// <summary>The chapter the section lives in; opening it opens that chapter.</summary>
    public required Chapter Chapter { get; init; }

    /// <summary>
    /// The heading block the link opens on; null on a chapter's own row,
    /// which opens the chapter's first page.
    /// </summary>
    public Heading? Heading { get; init; }

    /// <summary>The heading's level (1 is a chapter); rows are indented by it.</summary>
    public int Level { get; init; }

    /// <summary>The heading's edition; null on a chapter's own row or when the heading has none.</summary>
    public string? Edition => Heading?.Edition;

    /// <summary>True when the section is edition-specific.</summary>
    public bool HasEdition => Edition is not null;

    /// <summary>True for a chapter's own row.</summary>
    public bool IsChapter => Level == 1;

    /// <summary>The section's text in both books, as parsed.</summary>
    public Bi Text { get; init; } = new("", "");

    /// <summary>Lower-cased text the search matches against; both languages, every block under it.</summary>
    public string Haystack { get; init; } = "";

    /// <summary>The row as shown: its title, level-indented; rebuilt when the language changes.</summary>
    public string Display { get; set; } = "";
}

/// <summary>
/// The user manual, read from a <c>help</c> folder beside the program: the
/// chapter list, a search over it, and the language the text is shown in.
/// </summary>
public partial class ManualViewModel : ObservableObject
{
    /// <summary>The languages the manual can be read in.</summary>
    public enum Lang
    {
        Both = 0,
        English = 1,
        Hindi = 2,
    }

    private MainViewModel Main { get; }

    /// <summary>The chapter list.</summary>
    public ObservableCollection<ManualEntry> Contents { get; } = new();

    [ObservableProperty]
    private ManualEntry? selectedEntry;

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private string status = "";

    /// <summary>English language selected.</summary>
    [ObservableProperty]
    private bool isEnglish;

    /// <summary>Hindi language selected.</summary>
    [ObservableProperty]
    private bool isHindi;

    /// <summary>Both languages selected.</summary>
    [ObservableProperty]
    private bool isBoth = true;

    /// <summary>Raised when the window should show this section's page.</summary>
    public event Action<Chapter?, Heading?>? Render;

    /// <inheritdoc />
    public ManualViewModel(MainViewModel main)
    {
        Main = main;
    }

    /// <summary>The language the text is read in.</summary>
    public Lang Language => IsHindi ? Lang.Hindi : (IsEnglish ? Lang.English : Lang.Both);

    /// <summary>The folder of the loaded manual's screenshots.</summary>
    public string ScreensDir => manual.ScreensDir;

    /// <summary>
    /// The folder that holds the book: a <c>help</c> folder beside the program.
    /// </summary>
    public static string HelpDir => Path.Combine(AppContext.BaseDirectory, "help");

    /// <summary>
    /// A new language rebuilds every row's text and the list; the current
    /// section stays on screen.
    /// </summary>
    private void LanguageChanged()
    {
        // Setting the selection or the language flags inside Load raises these callbacks. The
        // loading flag skips them so the list is built once, by Load itself.
        if (loading) return;
        foreach (var e in allEntries) e.Display = Indent(e);
        BuildContents();
        Render?.Invoke(SelectedEntry?.Chapter, SelectedEntry?.Heading);
    }

    /// <summary>Reads the book: the parts and the chapter list.</summary>
    public void Load()
    {
        loading = true;
        try
        {
            manual = BookLoader.Load(HelpDir);
            allEntries = manual.Chapters.SelectMany(Entries).ToList();
            foreach (var e in allEntries) e.Display = Indent(e);
            BuildContents();
            SelectedEntry = Contents.FirstOrDefault();
            Status = manual.IsEmpty
                ? $"The manual was not found in {HelpDir}"
                : $"{manual.Chapters.Count} chapters · {manual.Figures} screenshots";
        }
        finally { loading = false; }
        // This runs after the finally block, so the loading flag is already cleared. The page is
        // rendered once, for whatever row Load selected.
        Render?.Invoke(SelectedEntry?.Chapter, SelectedEntry?.Heading);
        Main.StatusText = manual.IsEmpty ? "User manual not found." : "User manual.";
    }

    /// <summary>A chapter's links: its own first page, then every numbered heading in it.</summary>
    private static IEnumerable<ManualEntry> Entries(Chapter chapter)
    {
        // The chapter row searches every block in the chapter, so a search match on any section
        // also matches its chapter row.
        yield return new ManualEntry { Chapter = chapter, Heading = null, Level = 1, Text = chapter.Title, Haystack = Hay(chapter.Blocks) };
        for (var i = 0; i < chapter.Blocks.Count; i++)
        {
            // Level-1 headings are skipped because the chapter's own row already stands for them.
            if (chapter.Blocks[i] is not Heading h || h.Level == 1) continue;
            var under = new List<Block>();
            // A section's body runs until the next heading at its own level or higher. A level-2
            // section therefore also takes in its level-3 subsections, so a word in a subsection
            // matches the parent too.
            for (var j = i + 1; j < chapter.Blocks.Count && !(chapter.Blocks[j] is Heading n && n.Level <= h.Level); j++)
                under.Add(chapter.Blocks[j]);
            yield return new ManualEntry
            {
                Chapter = chapter,
                Heading = h,
                Level = h.Level,
                Text = h.Text,
                Haystack = (h.Text.En + " " + h.Text.Hi + " " + Hay(under)).ToLowerInvariant(),
            };
        }
    }

    /// <summary>Lower-cased text of blocks, both languages, for the chapter search.</summary>
    private static string Hay(IEnumerable<Block> blocks)
    {
        var parts = new List<string>();
        foreach (var b in blocks)
        {
            switch (b)
            {
                case Heading h: Add(h.Text); break;
                case Para p: Add(p.Text); break;
                case Img im: Add(im.Caption); break;
                case ListBlock l:
                    foreach (var it in l.Items) Add(it);
                    break;
                case Callout c:
                    foreach (var it in c.Paragraphs) Add(it);
                    break;
                case TableBlock t:
                    foreach (var row in t.Rows) foreach (var cell in row) Add(cell);
                    break;
            }
        }
        return string.Join(" ", parts).ToLowerInvariant();

        // Both languages are always added, so the search finds a section whatever language is
        // being read.
        void Add(Bi b) { parts.Add(b.En); parts.Add(b.Hi); }
    }

    /// <summary>
    /// Chapter entries sit flush left; a section's name is indented under it.
    /// </summary>
    private string Indent(ManualEntry e)
    {
        // Only the Hindi choice passes true here; English and Both pass the same value.
        var title = e.Text.In(Language == Lang.Hindi);
        // Each level below a chapter adds three spaces. A level-3 heading gets 6 spaces, and level
        // 1 or lower gets none.
        return new string(' ', Math.Max(0, e.Level - 1) * 3) + title;
    }

    /// <summary>The chapters whose own or any heading's text mentions the search words.</summary>
    private void BuildContents()
    {
        var keep = SearchText.Trim().ToLowerInvariant();
        // An empty or all-blank search shows every row. Otherwise matching is ordinal on two
        // lower-cased strings, which makes it a case-insensitive substring test.
        var shown = keep.Length == 0 ? allEntries : allEntries.Where(e => e.Haystack.Contains(keep, StringComparison.Ordinal)).ToList();
        var openChapters = shown.Select(e => e.Chapter).ToHashSet();
        var selected = SelectedEntry;

        Contents.Clear();
        foreach (var e in allEntries)
        {
            if (keep.Length == 0) Contents.Add(e);
            else if (e.IsChapter ? openChapters.Contains(e.Chapter) : shown.Contains(e)) Contents.Add(e);
        }
        if (keep.Length > 0)
            Status = $"{Contents.Count(e => !e.IsChapter)} section(s) mention \"{SearchText.Trim()}\"";
        else if (!manual.IsEmpty)
            Status = $"{manual.Chapters.Count} chapters · {manual.Figures} screenshots";

        // The old selection is kept if it is still listed. During a search, the first matching
        // section is preferred over a chapter row. With an empty search and no surviving
        // selection, the selection is left as it was.
        if (selected is not null && Contents.Contains(selected)) SelectedEntry = selected;
        else if (Contents.Count > 0 && keep.Length > 0) SelectedEntry = Contents.FirstOrDefault(e => !e.IsChapter) ?? Contents[0];
    }

    /// <summary>An open screen's title; the window opens on that section.</summary>
    public void GoTo(string screenName)
    {
        if (string.IsNullOrWhiteSpace(screenName)) return;
        var want = screenName.Trim().ToLowerInvariant();
        // A section whose English title contains the screen name is preferred. Failing that, the
        // code takes one whose title is contained in the screen name; for example, a screen titled
        // "Sales invoices list" can land on a section titled "Sales invoices".
        var hit = allEntries.FirstOrDefault(e => !e.IsChapter && e.Text.En.ToLowerInvariant().Contains(want))
            ?? allEntries.FirstOrDefault(e => !e.IsChapter && want.Contains(e.Text.En.ToLowerInvariant()));
        if (hit is null) return;
        // Clearing the search rebuilds the full list, so the hit is listed before it is looked up
        // below.
        SearchText = "";
        // If the hit is somehow not listed, the selection becomes null and the page is left
        // unchanged.
        SelectedEntry = Contents.FirstOrDefault(e => ReferenceEquals(e, hit));
    }

    [RelayCommand]
    private void Close() => Main.GoBack();

    private List<ManualEntry> allEntries = new();
    private Manual manual = Manual.Empty("not loaded");
    private bool loading;

    /// <summary>A new selection shows its section.</summary>
    partial void OnSelectedEntryChanged(ManualEntry? value)
    {
        // A null selection, for example while the list is cleared, does not blank the page.
        if (loading || value is null) return;
        Render?.Invoke(value.Chapter, value.Heading);
    }

    /// <summary>The book is fixed; the chapter search filters what is on screen.</summary>
    partial void OnSearchTextChanged(string value) { if (!loading) BuildContents(); }

    /// <summary>A new language redraws the list.</summary>
    partial void OnIsEnglishChanged(bool value) => LanguageChanged();

    /// <summary>A new language redraws the list.</summary>
    partial void OnIsHindiChanged(bool value) => LanguageChanged();

    /// <summary>A new language redraws the list.</summary>
    partial void OnIsBothChanged(bool value) => LanguageChanged();
}
