/*
 * Immutable inputs for document calculation: document tax rates and commission settings.
 */
namespace BrineZo.Domain.Engines;

public record DocGstRates(decimal CgstRate, decimal SgstRate, decimal IgstRate);

public record CommissionInput(decimal Rate, bool OnExpenses);
