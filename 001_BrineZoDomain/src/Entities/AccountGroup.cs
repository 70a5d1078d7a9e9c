namespace BrineZo.Domain.Entities;

/// <summary>
/// A node of the chart of accounts. Level, Path and RootName are not stored: GroupTree fills them
/// in memory.
/// </summary>
public class AccountGroup
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string NameNorm { get; set; } = "";
    public AccountNature Nature { get; set; }
    public long? ParentId { get; set; }
    public AccountGroup? Parent { get; set; }
    public bool IsSystem { get; set; }
    public int SortOrder { get; set; }

    /// <summary>Depth in the tree; 0 for a root.</summary>
    public int Level { get; set; }
    /// <summary>Names from the root down, joined by " : ".</summary>
    public string Path { get; set; } = "";
    public string RootName { get; set; } = "";

    /// <summary>The name indented by its level, as the tree lists show it.</summary>
    public string TreeName => new string(' ', Level * 4) + Name;
}
