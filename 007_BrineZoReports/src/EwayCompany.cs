/*
 * Immutable record of a company's GSTIN, trade name, address, place and state code.
 */
namespace BrineZo.Reports;

public sealed record EwayCompany(
    string Gstin,
    string TradeName,
    string Addr1,
    string Addr2,
    string Place,
    int StateCode);
