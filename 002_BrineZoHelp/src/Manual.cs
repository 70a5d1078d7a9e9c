namespace BrineZo.Help;

/// <summary>The whole manual.</summary>
public sealed record Manual(
    Book       Book,
    List<Chapter>  Chapters,
    string         ScreensDir,   // full path to the screens folder
    List<Problem>  Problems)
{
    /// <summary>
    /// An empty manual that says what is wrong with it in one line. Used when
    /// there is no book at all — a missing or unreadable book.json —
    /// so the app can still open and show the message instead of dying.
    /// </summary>
    public static Manual Empty(string message) => new(new Book(), new List<Chapter>(),
        "", new List<Problem> { new("", 0, message) });

    /// <summary>True when nothing loaded.</summary>
    public bool IsEmpty      => Chapters.Count == 0;
    /// <summary>
    /// Counts pictures across every loaded chapter; chapters that failed to load are not in the
    /// list and add nothing.
    /// </summary>
    public int  Figures      => Chapters.Sum(c => c.Blocks.OfType<Img>().Count());
}
