/*
 * Gives dashboard tiles a random hover colour and sends clicks on them to view-model commands.
 * Each tile is a Border with a string Tag. On mouse enter a fill and border pair is picked at
 * random from a fixed table, never the same pair twice in a row. On mouse leave both properties
 * are cleared again. A mouse down maps the Tag to one of six open commands on DashboardViewModel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Ui.ViewModels;

namespace BrineZo.Ui.Views;

public partial class DashboardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Nine frozen fill and border brush pairs. Because the array is static and the brushes are
    /// frozen, every instance reuses the same brushes on any tile.
    /// </summary>
    private static readonly (SolidColorBrush Fill, SolidColorBrush Line)[] HoverColours = new(SolidColorBrush, SolidColorBrush)[9]
    {
        Pair("#FFF4E0", "#F59E0B"),
        Pair("#E3F0FF", "#2563EB"),
        Pair("#FDE7E7", "#DC2626"),
        Pair("#E4F7EA", "#16A34A"),
        Pair("#F0E8FD", "#7C3AED"),
        Pair("#DEF5F2", "#0D9488"),
        Pair("#FFECF5", "#DB2777"),
        Pair("#E8F4D9", "#65A30D"),
        Pair("#E6EEFB", "#4F46E5")
    };

    /// <summary>
    /// Index of the last pair used, or -1 before the first hover, so the first pick can land on any
    /// index.
    /// </summary>
    private int lastHoverColour = -1;

    public DashboardView()
    {
        this.InitializeComponent();
    }

    private static (SolidColorBrush Fill, SolidColorBrush Line) Pair(string fill, string line)
    {
        return (Frozen(fill), Frozen(line));
    }

    private static SolidColorBrush Frozen(string hex)
    {
        SolidColorBrush solidColorBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, which is what allows the static table to share it.
        solidColorBrush.Freeze();
        return solidColorBrush;
    }

    private void Tile_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        System.Windows.Controls.Border border = sender as System.Windows.Controls.Border;
        if (border == null || !(border.Tag is string))
        {
            return;
        }
        // Redraws until the index differs from the last one, so after index 3 a roll of 3 is
        // rejected. The length check keeps a single-entry table from looping forever.
        int index;
        do
        {
            index = Random.Shared.Next(HoverColours.Length);
        }
        while (index == lastHoverColour && HoverColours.Length > 1);
        lastHoverColour = index;
        (SolidColorBrush fill, SolidColorBrush line) = HoverColours[index];
        border.Background = fill;
        border.BorderBrush = line;
    }

    private void Tile_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        System.Windows.Controls.Border border = sender as System.Windows.Controls.Border;
        if (border != null)
        {
            // ClearValue removes the local value rather than assigning a new brush, so whatever
            // the style or template sets takes effect again.
            border.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
            border.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
        }
    }

    private void Tile_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DashboardViewModel dashboardViewModel = base.DataContext as DashboardViewModel;
        if (dashboardViewModel != null)
        {
            System.Windows.FrameworkElement frameworkElement = sender as System.Windows.FrameworkElement;
            if (frameworkElement != null && frameworkElement.Tag is string text)
            {
                // An unrecognised tag matches no case and does nothing.
                switch (text)
                {
                    case "sales":
                        dashboardViewModel.OpenSalesMonthWiseCommand.Execute(null);
                        break;
                    case "purchase":
                        dashboardViewModel.OpenPurchaseMonthWiseCommand.Execute(null);
                        break;
                    case "creditors":
                        dashboardViewModel.OpenTopCreditorsCommand.Execute(null);
                        break;
                    case "debtors":
                        dashboardViewModel.OpenTopDebtorsCommand.Execute(null);
                        break;
                    case "commodities":
                        dashboardViewModel.OpenTopCommoditiesCommand.Execute(null);
                        break;
                    case "cashbank":
                        dashboardViewModel.OpenCashBankCommand.Execute(null);
                        break;
                }
            }
        }
    }
}
