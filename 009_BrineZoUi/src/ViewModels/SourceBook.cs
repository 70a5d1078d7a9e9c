namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One source book: a single period/year database file.
/// </summary>
public sealed record SourceBook(string? Number, string? Name, int StartYear, string Period, string DbPath)
{
    /// <summary>
    /// Falls back to Number when Name is blank; if both are null the result is null.
    /// </summary>
    public string CompanyName => !string.IsNullOrWhiteSpace(Name) ? Name! : Number!;
    /// <summary>
    /// Period is included so several yearly books of one company stay distinguishable in a picker.
    /// </summary>
    public string Display => $"{CompanyName}  ·  {Number}  ·  {Period}";
}
