namespace BrineZo.Ui.ViewModels;

/// <summary>A preview line: account with its debit and credit display amounts.</summary>
public sealed record AcctPreviewRow(string Account, string Debit, string Credit);
