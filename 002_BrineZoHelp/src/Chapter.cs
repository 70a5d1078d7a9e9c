/*
 * One parsed chapter: its source file name, its title, and its blocks in file order.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrineZo.Help;

public sealed class Chapter
{
    public string File { get; init; } = "";
    public Bi Title { get; set; } = new("", "");
    public List<Block> Blocks { get; } = [];
    /// <summary>
    /// Filters Blocks on each enumeration, so headings added later still appear, in file order.
    /// </summary>
    public IEnumerable<Heading> Headings => Blocks.OfType<Heading>();
}
