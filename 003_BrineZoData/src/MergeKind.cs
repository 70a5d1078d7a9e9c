namespace BrineZo.Data;

/// <summary>The two kinds of master that <see cref="MergeService"/> can fold into one another.</summary>
public enum MergeKind { Ledger, Commodity }
