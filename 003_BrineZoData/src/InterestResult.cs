/*
 * Immutable value bundle for one interest calculation: its rows, credit and debit totals, and
 * principal, interest and balance, each paired with a side string.
 */
using BrineZo.Domain;

namespace BrineZo.Data;

public record InterestResult(
    List<InterestRow> Rows,
    decimal TotalCredit, decimal TotalDebit,
    decimal TotalInterestCr, decimal TotalInterestDr,
    decimal Principal, string PrincipalSide,
    decimal InterestAmount, string InterestSide,
    decimal Balance, string BalanceSide
);
