/*
 * Adds a seven-value deconstruction to TdsDetailRow and defines TdsDetailResult, which pairs the
 * rate and head names with the rows, their amount total and the per-head totals and TDS.
 */
using BrineZo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.WorkingRows.cs.
public partial class ReportService
{
    public partial record TdsDetailRow
    {
        /// <summary>
        /// Copies the properties out in declaration order, so a row can be unpacked as (no, date,
        /// amount, v1, v2, v3, v4).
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
}
