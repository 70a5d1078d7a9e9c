/*
 * Table block: Rows holds the parsed cells row by row, with the header row first.
 */
using System.Collections.Generic;

namespace BrineZo.Help;

public sealed record TableBlock(int Line, List<List<Bi>> Rows) : Block(Line);
