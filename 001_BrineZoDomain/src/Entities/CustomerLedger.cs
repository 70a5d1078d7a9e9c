using System.ComponentModel.DataAnnotations;

namespace BrineZo.Domain.Entities;

/// <summary>
/// Well-known synthetic party for cash sales.
/// </summary>
public static class CashParty
{
    /// <summary>Name of the cash party.</summary>
    public const string Name = "Cash";
}

/// <summary>How a cheque is oriented.</summary>
public enum ChequeOrientation
{
    /// <summary>Cheque held so it is wider than it is tall.</summary>
    Landscape,

    /// <summary>Cheque held so it is taller than it is wide.</summary>
    Portrait,
}

/// <summary>Well-known system group names.</summary>
#pragma warning disable CA1707
public static class GroupNames
{
    /// <summary>
    /// These display names are matched as exact strings, including the punctuation in "Loans
    /// (Liability)" and "Misc. Expenses (Asset)", so any edit must be made in every place that
    /// looks a group up by name.
    /// </summary>
    public const string Capital = "Capital";
    public const string LoansLiability = "Loans (Liability)";
    public const string CurrentLiabilities = "Current Liabilities";
    public const string FixedAssets = "Fixed Assets";
    public const string Investments = "Investments";
    public const string CurrentAssets = "Current Assets";
    /// <summary>
    /// The spaces around the slash are part of the name.
    /// </summary>
    public const string BranchDivisions = "Branch / Divisions";
    public const string MiscExpenses = "Misc. Expenses (Asset)";
    public const string Suspense = "Suspense";
    public const string SalesAccounts = "Sales Accounts";
    public const string PurchaseAccounts = "Purchase Accounts";
    public const string DirectExpenses = "Direct Expenses";
    public const string IndirectExpenses = "Indirect Expenses";
    public const string DirectIncomes = "Direct Incomes";
    public const string IndirectIncomes = "Indirect Incomes";

    /// <summary>Reserves &amp; Surplus group.</summary>
    public const string ReservesSurplus = "Reserves & Surplus";

    /// <summary>Bank overdraft group.</summary>
    public const string BankOd = "Bank OD A/c";

    /// <summary>Secured borrowings group.</summary>
    public const string SecuredLoans = "Secured Loans";

    /// <summary>Unsecured borrowings group.</summary>
    public const string UnsecuredLoans = "Unsecured Loans";

    /// <summary>Duties &amp; Taxes group.</summary>
    public const string DutiesTaxes = "Duties & Taxes";

    /// <summary>Provisions group.</summary>
    public const string Provisions = "Provisions";
    /// <summary>
    /// Party ledgers are normally grouped under Sundry Creditors for suppliers and Sundry Debtors
    /// for customers.
    /// </summary>
    public const string SundryCreditors = "Sundry Creditors";
    /// <summary>
    /// This group name uses an ampersand, not the word "and".
    /// </summary>
    public const string CashBank = "Cash & Bank";

    /// <summary>Deposits group.</summary>
    public const string Deposits = "Deposits (Asset)";

    /// <summary>Loans &amp; Advances group.</summary>
    public const string LoansAdvances = "Loans & Advances (Asset)";

    /// <summary>Stock-in-hand group.</summary>
    public const string StockInHand = "Stock-in-Hand";

    /// <summary>
    /// This value is case-sensitive and must stay exactly as written to keep matching the stored
    /// group.
    /// </summary>
    public const string SundryDebtors = "Sundry Debtors";
}
#pragma warning restore CA1707
