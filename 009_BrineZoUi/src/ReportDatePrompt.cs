using System;
using BrineZo.Ui.Views;

namespace BrineZo.Ui;

public static class ReportDatePrompt
{
    // "Show the report as on / up to:" — defaults to the current FY end.
    public static DateTime? Ask()
    {
        var dlg = new DateInputDialog("Report Date",
            "Show the report as on / up to:",
            AppServices.FyEndDt) { Owner = System.Windows.Application.Current.MainWindow };
        // Cancelling or closing the dialog returns null, so callers treat null as "no report"
        // rather than a date.
        return dlg.ShowDialog() == true ? dlg.SelectedDate : null;
    }

    // Range prompt, defaulting to the current FY.
    public static (DateTime From, DateTime To)? AskRange(bool allowAnyYear = false)
    {
        // Owner = MainWindow so the dialog sizes to / centres over the app.
        var dlg = new DateRangeDialog(AppServices.FyStartDt, AppServices.FyEndDt,
            allowAnyYear) { Owner = System.Windows.Application.Current.MainWindow };
        // Null unless the user confirmed and both ends are set; a confirmed dialog with either
        // date missing also yields null.
        if (dlg.ShowDialog() == true && dlg.FromDate is { } f && dlg.ToDate is { } t)
            return (f, t);
        return null;
    }
}
