/*
 * Block the parser builds for @tip, @note and @warn; Kind is the keyword without '@'.
 */
using System.Collections.Generic;

namespace BrineZo.Help;

public sealed record Callout(int Line, string Kind// "tip" | "note" | "warn"
, List<Bi> Paragraphs) : Block(Line);
