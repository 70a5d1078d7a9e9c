/*
 * Defines the base chart of account groups as a fixed table. Each row gives a group's name, its
 * accounting nature, its parent's name (null for a top-level group) and a sort order.
 * EnsureAccountGroups walks the rows in order, reuses or adds each group, and returns them all
 * keyed by these names.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

/// <summary>Seed/chart of accounts + master-data bootstrap.</summary>
public static partial class SeedData
{
        /// <summary>
        /// A child row must stay below its parent's row, because EnsureAccountGroups finds the
        /// parent through map[parent] and would throw KeyNotFoundException otherwise. Order numbers
        /// siblings: top-level rows run 1 to 15, and each parent's children restart at 1.
        /// EnsureSeeded looks groups up by these exact names (for example "Cash &amp; Bank" and
        /// "Stock-in-Hand"), so renaming a row breaks those lookups.
        /// </summary>
        private static readonly (string Name, AccountNature Nature, string? Parent, int Order)[] Chart =
        [
            ("Capital",                 AccountNature.Equity, null, 1),
            ("Reserves & Surplus",      AccountNature.Equity, "Capital", 1),
            ("Loans (Liability)",       AccountNature.Liability, null, 2),
            ("Bank OD A/c",             AccountNature.Liability, "Loans (Liability)", 1),
            ("Secured Loans",           AccountNature.Liability, "Loans (Liability)", 2),
            ("Unsecured Loans",         AccountNature.Liability, "Loans (Liability)", 3),
            ("Current Liabilities",     AccountNature.Liability, null, 3),
            ("Duties & Taxes",          AccountNature.Liability, "Current Liabilities", 1),
            ("Provisions",              AccountNature.Liability, "Current Liabilities", 2),
            ("Sundry Creditors",        AccountNature.Liability, "Current Liabilities", 3),
            ("Fixed Assets",            AccountNature.Asset, null, 4),
            ("Investments",             AccountNature.Asset, null, 5),
            ("Current Assets",          AccountNature.Asset, null, 6),
            ("Cash & Bank",             AccountNature.Asset, "Current Assets", 1),
            ("Deposits (Asset)",        AccountNature.Asset, "Current Assets", 2),
            ("Loans & Advances (Asset)",AccountNature.Asset, "Current Assets", 3),
            ("Stock-in-Hand",           AccountNature.Asset, "Current Assets", 4),
            ("Sundry Debtors",          AccountNature.Asset, "Current Assets", 5),
            ("Branch / Divisions",      AccountNature.Asset, null, 7),
            ("Misc. Expenses (Asset)",  AccountNature.Asset, null, 8),
            ("Suspense",                AccountNature.Asset, null, 9),
            ("Sales Accounts",          AccountNature.Income, null, 10),
            ("Purchase Accounts",       AccountNature.Expense, null, 11),
            ("Direct Expenses",         AccountNature.Expense, null, 12),
            ("Indirect Expenses",       AccountNature.Expense, null, 13),
            ("Direct Incomes",          AccountNature.Income, null, 14),
            ("Indirect Incomes",        AccountNature.Income, null, 15),
        ];
}
