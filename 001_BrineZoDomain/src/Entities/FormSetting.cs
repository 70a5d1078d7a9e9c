namespace BrineZo.Domain.Entities;

/// <summary>Per-form (Sale/Purchase/…) defaults, keyed by 2-letter doc
/// type code — a row's absence means "no override, use the app default".</summary>
public class FormSetting
{
    public long Id { get; set; }
    public string DocTypeCode { get; set; } = "";
    /// <summary>
    /// Days from the document date to DueDate.
    /// </summary>
    public int DueDays { get; set; }
}
