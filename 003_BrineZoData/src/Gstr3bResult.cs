using System.IO.Compression;
using System.Text.Json;

namespace BrineZo.Data;

/// <summary>The result of one GSTR-3B build.</summary>
public record Gstr3bResult(
    int TotalVouchers, int IncludedVouchers, int NotRelevantVouchers,
    decimal OutTaxable, decimal OutIgst, decimal OutCgst, decimal OutSgst,
    decimal ItcIgst, decimal ItcCgst, decimal ItcSgst);
