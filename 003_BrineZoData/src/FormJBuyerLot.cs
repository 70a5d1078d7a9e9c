/*
 * Groups one buyer's pending dheris and derives totals on each read: bag count, quantity rounded
 * to three places, amount rounded to two, and comma-joined distinct item names and Form-J numbers.
 */
using BrineZo.Domain.Engines;

namespace BrineZo.Data;

/// <summary>Pending dheris of one buyer: the unit the bulk wizard invoices and
/// the preview shows.</summary>
public class FormJBuyerLot
{
    public long BuyerPartyId { get; set; }
    public string BuyerName { get; set; } = "";
    public List<PendingDheri> Dheris { get; set; } = new();

    public int DheriCount => Dheris.Count;
    public decimal Units => Dheris.Sum(d => d.Bags);
    public decimal Qty => MoneyMath.Round3(Dheris.Sum(d => d.Qty));
    public decimal Amount => MoneyMath.Round2(Dheris.Sum(d => d.Amount));
    /// <summary>
    /// Item names that differ only by case are listed once.
    /// </summary>
    public string Commodities => string.Join(", ", Dheris.Select(d => d.ItemName)
        .Distinct(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Empty Form-J numbers are skipped; duplicates must match exactly to merge.
    /// </summary>
    public string FormJNos => string.Join(", ", Dheris.Select(d => d.FormJNo)
        .Where(n => n.Length > 0).Distinct());
}
