using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ClosedXML.Excel;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace BrineZo.Data;

/// <summary>
/// One interest row per ledger entry; Days counts from DueDate (or Date when no due date) to
/// IntDate, and interest lands on the Cr or Dr side.
/// </summary>
public record InterestRow(
    DateOnly Date,
    DateOnly DueDate,   // due date — if no due date, same as date
    string Remarks,
    decimal Credit,
    decimal Debit,
    DateOnly IntDate,
    int Days,
    decimal InterestCr,
    decimal InterestDr,
    long DocId = 0,      // EF doc id — used to exclude paid bills from bakaya
    string DocType = ""); // "B"=Baki, "C"=Chukta

/// <summary>
/// Raw ledger entry used as input for the interest and dues calculations.
/// </summary>
public readonly record struct InterestEntry(
    decimal Debit, decimal Credit, DateOnly EntryDate,
    bool IsOpening, long GroupId, int EntryNo,
    DateOnly? DueDate, string DocNo, string DocTypeCode, long DocId);

/// <summary>
/// Per-account interest summary for a group; BalanceIsCredit gives the side of Balance.
/// </summary>
public record GroupInterestRow(
    long AccountId, string Name,
    decimal Credit, decimal Debit, decimal Balance, bool BalanceIsCredit,
    decimal InterestCr, decimal InterestDr,
    bool HasOpening = false);
