/*
 * Shows one commodity's name in the title and heading, its summary text and a grid of its movement
 * rows. All of these are set once in the constructor, and Close just closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using BrineZo.Data;

namespace BrineZo.Ui.Views;

/// <summary>
/// Shows one commodity's summary and its movements.
/// </summary>
public partial class CommodityDetailWindow : Window
{
    public CommodityDetailWindow(string commodity, string summary,
        IReadOnlyList<CommodityMoveRow> moves)
    {
        InitializeComponent();
        Title = "Detail - " + commodity;
        Heading.Content = commodity;
        SummaryText.Text = summary;
        MovesGrid.ItemsSource = moves;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
