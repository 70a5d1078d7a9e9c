namespace BrineZo.Help;
/// <summary>
/// A piece of text that exists in two languages.
///
/// The source writes it on one line, English, then <c>::</c>, then Hindi: <c>Press Alt::ऑल्ट दबाएँ</c>.
/// In Hindi mode the Hindi is shown; when there is no Hindi for a line the English is shown.
/// </summary>
public sealed record Bi(string En, string Hi)
{
    /// <summary>
    /// Splits one source line. No <c>::</c> means the text is the same in both languages.
    /// The split happens once, so a Hindi string can contain <c>::</c> without breaking.
    /// </summary>
    public static Bi Parse(string s)
    {
        // Only the first "::" splits, so "A::B::C" gives English "A" and Hindi "B::C".
        int at = s.IndexOf("::", StringComparison.Ordinal);
        // Without a separator both sides hold the same text, so HasHindi is false for such lines.
        return at < 0
            ? new Bi(s.Trim(), s.Trim())
            : new Bi(s[..at].Trim(), s[(at + 2)..].Trim());
    }

    /// <summary>True when the two languages differ.</summary>
    public bool HasHindi => !string.Equals(En, Hi, StringComparison.Ordinal);

    /// <summary>The text for the chosen language; where there is no Hindi, the English.</summary>
    public string In(bool hindi) => hindi ? (Hi.Length > 0 ? Hi : En) : (En.Length > 0 ? En : Hi);
}

/// <summary>
/// One block of a chapter, in book order.
/// </summary>
public abstract record Block(int Line);

/// <summary>A heading.</summary>
public sealed record Heading(int Line, int Level, Bi Text, string Id) : Block(Line)
{
    /// <summary>
    /// Settable on an otherwise immutable record, so it can be filled in after the heading is
    /// built.
    /// </summary>
    public string? Edition { get; set; }
}

/// <summary>An ordinary paragraph.</summary>
public sealed record Para(int Line, Bi Text) : Block(Line);

/// <summary>A picture placed in prose.</summary>
public sealed record Img(int Line, string File, Bi Caption) : Block(Line);

/// <summary>A list, bulleted or numbered.</summary>
public sealed record ListBlock(int Line, bool Numbered, List<Bi> Items) : Block(Line);
