namespace BrineZo.Domain.Entities;

/// <summary>One dheri mark recorded against a source line on a specific day.</summary>
public class DheriMark
{
    public long Id { get; set; }
    public long SourceLineId { get; set; }
    public DateOnly MarkedOn { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Local wall-clock time, set when the object is constructed, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
