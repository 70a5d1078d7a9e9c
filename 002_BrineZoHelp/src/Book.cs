/*
 * Holds book-wide settings: titles, subtitles, publisher, a screenshots folder name defaulting to
 * "screens", and an ordered list of chapter entries.
 */
using System.Collections.Generic;

namespace BrineZo.Help;

public sealed class Book
{
    public string Title { get; set; } = "";
    public string TitleHi { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string SubtitleHi { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Screens { get; set; } = "screens";
    public List<string> Chapters { get; set; } = [];
}
