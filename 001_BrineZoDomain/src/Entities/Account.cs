namespace BrineZo.Domain.Entities;

public class Account
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameNorm { get; set; } = "";
    public string? SystemTag { get; set; }
    /// <summary>
    /// One of the three literal values listed; other code compares these strings exactly.
    /// </summary>
    public string Kind { get; set; } = "GENERAL"; // GENERAL | PARTY | TAX
    public bool IsActive { get; set; } = true;

    /// <summary>Primary, user-facing grouping — the two-panel chart-of-accounts tree and the
    /// "(New)" quick-create panel both key off this.</summary>
    public long? AccountGroupId { get; set; }
    public AccountGroup? AccountGroup { get; set; }

    // GST/item snapshot fields (merged from former B3_ACCOUNTS columns)
    public string? HsnCode { get; set; }
    /// <summary>
    /// Percentage, for example 18 for 18%.
    /// </summary>
    public decimal GstRate { get; set; }
}
