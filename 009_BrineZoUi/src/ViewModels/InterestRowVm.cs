using BrineZo.Data;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One rendered dealing in the Bill-wise Interest breakdown.
/// </summary>
public class InterestRowVm
{
    /// <summary>
    /// A total row carries the sums rather than a single dealing, and leaves DocId and Source at
    /// their defaults.
    /// </summary>
    public bool IsTotal { get; init; }

    public string Date { get; init; } = "";

    public string DueDate { get; init; } = "";

    public string Remarks { get; init; } = "";

    /// <summary>
    /// The amounts and dates are held as text already formatted for display, and are empty where a
    /// column does not apply.
    /// </summary>
    public string Credit { get; init; } = "";

    public string Debit { get; init; } = "";

    public string IntDate { get; init; } = "";

    public string Days { get; init; } = "";

    public string InterestCr { get; init; } = "";

    public string InterestDr { get; init; } = "";

    /// <summary>
    /// The voucher's type name, such as "Sales", "Journal" or "Receipt".
    /// </summary>
    public string DocType { get; init; } = "";

    /// <summary>
    /// The voucher the row belongs to.
    /// </summary>
    public long DocId { get; init; }

    /// <summary>
    /// The row this one was rendered from.
    /// </summary>
    public InterestRow? Source { get; init; }
}
