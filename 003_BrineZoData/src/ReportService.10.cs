using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using static BrineZo.Data.NumberingService;
using static BrineZo.Data.ReportPeriod;

namespace BrineZo.Data;

public partial class ReportService
{
    /// <summary>
    /// Positional parameters define the record's equality and printed form; the settable
    /// redeclarations below let a row's interest date and amounts be adjusted after creation.
    /// </summary>
    private sealed record Row(DateOnly Date, DateOnly DueDate, DateOnly IntDate, string Remark,
        decimal Credit, decimal Debit, bool IsOpening, long DocId = 0, string DocType = "")
    {
        /// <summary>
        /// Redeclaring a positional property with a setter keeps the constructor parameter as its
        /// initial value while making it mutable.
        /// </summary>
        public DateOnly IntDate { get; set; } = IntDate;
        public decimal Credit { get; set; } = Credit;
        public decimal Debit { get; set; } = Debit;
    }

    public partial record TdsDetailRow
    {
        /// <summary>
        /// Seven-part deconstruction lets callers unpack a row as (docNo, date, amount, v1..v4) in
        /// one tuple pattern.
        /// </summary>
        public void Deconstruct(out string DocNo, out DateOnly Date, out decimal Amount,
            out decimal V1, out decimal V2, out decimal V3, out decimal V4)
        {
            DocNo = this.DocNo;
            Date = this.Date;
            Amount = this.Amount;
            V1 = this.V1;
            V2 = this.V2;
            V3 = this.V3;
            V4 = this.V4;
        }
    }

    public record TdsDetailResult(
        decimal Rate,
        IReadOnlyList<string> Heads,
        IReadOnlyList<TdsDetailRow> Rows,
        decimal TotalAmount,
        IReadOnlyList<decimal> HeadTotals,
        IReadOnlyList<decimal> HeadTds,
        decimal TotalHead,
        decimal TdsAmount);

    /// <summary>
    /// Mutable holder for an entry during the deduction calculation; Amount can change while Orig
    /// keeps the starting value.
    /// </summary>
    private sealed class KEnt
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
