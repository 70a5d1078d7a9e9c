using System.Collections.Generic;

namespace BrineZo.Data;

/// <summary>A named balance, e.g. a ledger or party, with its debit/credit side.</summary>
public record NamedBalance(string Name, decimal Amount, bool Debit = true);

/// <summary>Figures shown on the dashboard for one period.</summary>
public record DashboardData(
    string Period,
    List<MonthPoint> SalesTrend,
    List<MonthPoint> PurchaseTrend,
    decimal CashInflow,
    decimal CashOutflow,
    decimal CashNetFlow,
    decimal GrossProfit,
    decimal NetProfit,
    decimal SalesAccounts,
    decimal PurchaseAccounts,
    decimal CurrentAssets,
    decimal CurrentLiabilities,
    decimal Receivables,
    decimal OverdueReceivables,
    decimal Payables,
    decimal OverduePayables,
    decimal CashInHand,
    decimal BankAccounts,
    List<NamedBalance> BankLedgers,
    List<NamedBalance> TopDebtors,
    List<NamedBalance> TopCreditors,
    List<NamedBalance> TopSaleQty,
    List<NamedBalance> TopPurchaseQty,
    decimal ClosingStockValue,
    decimal OutwardsValue,
    decimal InwardsValue,
    decimal InventoryTurnover,
    decimal DebtEquityRatio,
    decimal ReceivableDays,
    decimal ReturnOnInvestment);
