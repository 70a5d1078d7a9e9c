using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Data;

namespace BrineZo.Ui.ViewModels;

/// <summary>A row in the interest calculator: a balance transaction or an interest line. Display strings + an interest-row flag.</summary>
public class BankInterestRowVm
{
    public string Date { get; init; } = "";
    public string Remarks { get; init; } = "";
    public string Credit { get; init; } = "";
    public string Debit { get; init; } = "";
    public string Balance { get; init; } = "";
    /// <summary>
    /// Marks interest lines so they can be shown apart from the balance transactions.
    /// </summary>
    public bool IsInterestRow { get; init; }
    /// <summary>
    /// Days and Interest are display strings, left empty on rows that carry no interest figure.
    /// </summary>
    public string Days { get; init; } = "";
    public string Interest { get; init; } = "";
}
