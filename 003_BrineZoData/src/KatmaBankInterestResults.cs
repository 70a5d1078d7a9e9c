/*
 * Immutable result records that pair computed ledger rows with their totals and final principal,
 * interest and balance amounts, most amounts carrying a side string.
 */
using System;
using System.Collections.Generic;

namespace BrineZo.Data
{
    /// <summary>
    /// Keeps separate credit and debit interest totals, unlike the bank-interest result's single
    /// total.
    /// </summary>
    public record KatmaResult(List<KatmaRow> Rows, decimal TotalCredit, decimal TotalDebit, decimal TotalInterestCr,
        decimal TotalInterestDr, decimal Principal, string PrincipalSide, decimal InterestAmount, string InterestSide,
        decimal Balance, string BalanceSide);

    public record BankInterestRow(DateOnly Date, string Remarks, decimal Credit, decimal Debit, decimal Balance,
        int Days, decimal Interest, bool IsInterestRow);

    /// <summary>
    /// InterestAmount has no side string here, unlike principal and balance.
    /// </summary>
    public record BankInterestResult(List<BankInterestRow> Rows, decimal TotalCredit, decimal TotalDebit, decimal TotalInterest,
        decimal Principal, string PrincipalSide, decimal InterestAmount, decimal Balance, string BalanceSide);
}
