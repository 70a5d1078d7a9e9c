using BrineZo.Domain.Entities;

namespace BrineZo.Ui.ViewModels;

/// <summary>A ledger is a cash ledger when it was created as one (Kind CASH)
/// or carries the CASH system tag.</summary>
internal static class LedgerKinds
{
    /// <summary>
    /// Either field alone is enough, so a ledger tagged CASH counts even when its Kind differs.
    /// </summary>
    internal static bool IsCash(this Account a) => a.Kind == "CASH" || a.SystemTag == "CASH";
}
