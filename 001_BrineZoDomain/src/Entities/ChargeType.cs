namespace BrineZo.Domain.Entities;

/// <summary>
/// A charge head (MARKET_FEE, HRDF, LABOUR, COMMISSION…): its default rate and basis, and the
/// ledgers it posts to — the expense ledger when the firm pays it, the income ledger when the
/// firm collects it.
/// </summary>
public class ChargeType
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public ChargeCalcBasis CalcBasis { get; set; }
    public decimal DefaultRate { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public long ExpenseAccountId { get; set; }
    public Account? ExpenseAccount { get; set; }
    public long IncomeAccountId { get; set; }
    public Account? IncomeAccount { get; set; }
}
