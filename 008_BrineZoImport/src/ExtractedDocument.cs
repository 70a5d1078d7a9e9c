namespace BrineZo.Import;

/// <summary>A word with its box in PDF coordinates (Top and Bottom grow upward, from the page's
/// foot). A class, so a word is one object that callers compare by reference.</summary>
public sealed class TextWord(string text, double left, double right, double top, double bottom)
{
    public string Text { get; } = text;
    public double Left { get; } = left;
    public double Right { get; } = right;
    public double Top { get; } = top;
    public double Bottom { get; } = bottom;
}

/// <summary>One page: its text in reading order and its positioned words (none for an OCR'd
/// image).</summary>
public sealed record ExtractedPage(int Number, string Text, IReadOnlyList<TextWord> Words);

/// <summary>The text of a PDF or an image, page by page.</summary>
public sealed class ExtractedDocument
{
    public IReadOnlyList<ExtractedPage> Pages { get; init; } = Array.Empty<ExtractedPage>();
    public bool UsedOcr { get; init; }
    public string FullText => string.Join("\n", Pages.Select(p => p.Text));
    /// <summary>True when no page gave any text: a scanned PDF with no text layer.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(FullText);
}

/// <summary>The PDF is encrypted: no password was given (<see cref="WrongPassword"/> false) or the
/// one given did not open it (true).</summary>
public sealed class StatementPasswordRequiredException(bool wrongPassword)
    : Exception(wrongPassword ? "The password did not open this file." : "This file is protected by a password.")
{
    public bool WrongPassword { get; } = wrongPassword;
}
