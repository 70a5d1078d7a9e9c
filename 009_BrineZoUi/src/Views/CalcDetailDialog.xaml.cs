using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

/// The read-only working a total came from, row by row, with an option to
/// print the listing along with the bill.
public partial class CalcDetailDialog : Window
{
    /// <summary>
    /// Kept to build the Copy text; the grid shows the same list.
    /// </summary>
    private readonly IReadOnlyList<CalcDetailRow> rows;

    public CalcDetailDialog(IReadOnlyList<CalcDetailRow> rows, string heading, bool printWithBill)
    {
        InitializeComponent();
        this.rows = rows;
        HeadingText.Text = heading;
        Grid.ItemsSource = rows;
        // The check box starts from the caller's setting; the caller reads the result back through
        // PrintWithBill.
        PrintBox.IsChecked = printWithBill;
    }

    /// True when the listing should be printed with the bill.
    public bool PrintWithBill => PrintBox.IsChecked == true;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Close_Executed(object sender, ExecutedRoutedEventArgs e) => Close();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        sb.AppendLine(HeadingText.Text).AppendLine();
        foreach (var r in rows)
        {
            // Banner rows print as a heading with no columns; other rows are padded to 30, 46 and
            // 14 characters so columns line up in plain text.
            sb.AppendLine(r.IsBanner ? $"-- {r.Particulars} --"
                : $"{r.Particulars,-30} {r.Working,-46} {r.Amount,14}");
        }
        // Setting the clipboard can throw, for example when another program holds it open, so the
        // error is shown rather than left to escape the handler.
        try
        {
            System.Windows.Clipboard.SetText(sb.ToString());
            MessageBox.Show("Copied.", "Manditally", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
