using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

/// <summary>One group in the hierarchical tree, with the formatted columns the screen shows.</summary>
public class AccountGroupRowVm
{
    /// <summary>
    /// Must be set on creation; most columns read straight through to it and would throw while it
    /// is null.
    /// </summary>
    public AccountGroup Group { get; init; } = default!;
    public long Id => Group.Id;
    public string Name => Group.TreeName;
    public string Under { get; init; } = "";
    public string Nature => Group.Nature.ToString();
    public string Path => Group.Path;
    public string Ledgers { get; init; } = "";
    /// <summary>
    /// System groups show as "Built-in", everything else as "User".
    /// </summary>
    public string Kind => Group.IsSystem ? "Built-in" : "User";

    // Bold the top level so the root groups read as the major headings of the tree.
    public bool IsBold => Group.Level == 0;
}
