/*
 * Holds one fiscal year's code, date span and active flag, referenced by a document's
 * FiscalYearId.
 */
namespace BrineZo.Domain.Entities;

public class FiscalYear
{
    public long Id { get; set; }
    public string Code { get; set; } = "";   // "25-26"
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public bool IsActive { get; set; }
}
