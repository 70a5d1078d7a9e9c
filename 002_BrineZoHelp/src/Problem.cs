/*
 * One build diagnostic, which prints as File(Line): Message.
 */
namespace BrineZo.Help;

public sealed record Problem(string File, int Line, string Message)
{
    public override string ToString() => $"{File}({Line}): {Message}";
}
