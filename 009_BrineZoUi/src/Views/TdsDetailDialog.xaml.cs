using System.Collections;
using System.Windows;

namespace BrineZo.Ui.Views;

/// <summary>One party's TDS entries for the period, as the statement fetched them.</summary>
public partial class TdsDetailDialog : Window
{
    public TdsDetailDialog(string party, bool saleMode, DateTime from, DateTime to, IEnumerable detail)
    {
        InitializeComponent();
        Title = (saleMode ? "TDS on Sales - " : "TDS Detail - ") + party;
        HeadingText.Text = $"{party}   {from:dd-MM-yyyy} to {to:dd-MM-yyyy}";
        DetailGrid.ItemsSource = detail;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
