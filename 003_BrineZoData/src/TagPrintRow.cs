using BrineZo.Domain;

using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

/// <summary>
/// One tag-print row: a stock item on a voucher with its bags, quantity and rate.
/// </summary>
public record TagPrintRow(
    DateOnly Date,
    string DocNo,
    string FormINo,
    long? PartyId,
    string? Party,
    long ItemId,
    string Commodity,
    decimal Bags,
    decimal Qty,
    decimal Rate);
