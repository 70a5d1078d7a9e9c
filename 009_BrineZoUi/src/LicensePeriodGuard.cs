using BrineZo.Licensing;
using System;

namespace BrineZo.Ui;

/// <summary>
/// Keeps accounting past the licence end date out of the program: opening books from a date past
/// the licence's recorded expiry is refused.  A date ON the expiry date still opens.
/// </summary>
public static class LicensePeriodGuard
{
    /// <summary><see langword="true"/> when <paramref name="startDate"/> lies past the granted validity (refused); false when it is open.</summary>
    public static bool IsBeyondLicence(DateTime startDate, out string message)
    {
        // Set up front because an out parameter must be assigned on every path, including the
        // catch.
        message = "";
        try
        {
            var check = new LicenseService().Check();
            // With no recorded expiry nothing is refused.
            if (check.Expiry is not { } valid) return false;            // no expiry recorded – nothing to hold against
            var date = DateOnly.FromDateTime(startDate);
            // Compared as dates, so the expiry day itself still opens; example: expiry 31-Mar, a
            // 31-Mar start opens, a 1-Apr start is refused.
            if (date <= valid) return false;
            message = $"Your subscription runs to {valid:dd-MMM-yyyy}, so books cannot be opened from " +
                      $"{date:dd-MMM-yyyy}.\n\nPlease renew your subscription to work in this period.";
            return true;
        }
        catch { return false; }      // the guard must never block opening – any failure falls through to the licence checks
    }
}
