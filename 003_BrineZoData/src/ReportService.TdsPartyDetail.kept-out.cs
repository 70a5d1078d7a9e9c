using System.Linq.Expressions;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Data;

// Kept out of the build (see README): moved unchanged from ReportService.TdsPartyDetail.cs.
public partial class ReportService
{
    /// <summary>
    /// One row of the TDS detail report: document no, date, document value
    /// and up to four per-component amounts (<see cref="TdsDetailResult.Components"/>
    /// names the columns in order).
    /// </summary>
    public sealed record TdsDetailRow(
        string DocNo, DateOnly Date,
        decimal Amount,
        decimal V1, decimal V2, decimal V3, decimal V4);
}
