/*
 * Declares two private working types for ReportService: a row record whose interest date and
 * amounts can be changed after creation, and a mutable entry class of plain fields.
 */
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

public partial class ReportService
{
    private sealed record Row(DateOnly Date, DateOnly DueDate, DateOnly IntDate, string Remark,
        decimal Credit, decimal Debit, bool IsOpening, long DocId = 0, string DocType = "")
    {
        /// <summary>
        /// These settable properties take their starting values from the constructor arguments, so
        /// later code can adjust them while the other members stay init-only.
        /// </summary>
        public DateOnly IntDate { get; set; } = IntDate;
        public decimal Credit { get; set; } = Credit;
        public decimal Debit { get; set; } = Debit;
    }

    /// <summary>
    /// Fields start at their defaults, except No, which starts empty rather than null.
    /// </summary>
    private sealed class KatmaEntry
    {
        public DateOnly Date;
        public decimal Orig;
        public decimal Amount;
        public string No = "";
        public bool IsInvoice;
        public bool IsOpening;
        public bool Credit;
        public bool Headered;
    }
}
