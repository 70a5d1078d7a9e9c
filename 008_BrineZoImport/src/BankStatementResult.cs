/*
 * Carries a list of bank transactions together with OCR, side and header-quality indicators and a
 * free-text note.
 */
namespace BrineZo.Import;

public sealed class BankStatementResult
{
    public List<BankTxn> Transactions { get; } = new();
    public bool UsedOcr { get; set; }
    public bool SidesKnown { get; set; }
    public int HeaderQuality { get; set; }
    public string Note { get; set; } = "";
}
