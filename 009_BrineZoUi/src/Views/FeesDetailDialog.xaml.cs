using BrineZo.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineZo.Ui.Views;

public partial class FeesDetailDialog : Window
{
    public partial class PickRow : ObservableObject
    {
        /// <summary>
        /// Row wrapper for the picker grid; Pick is observable so row clicks update the tick
        /// column.
        /// </summary>
        public MarketFeePayment Payment { get; init; } = null!;
        public bool AlreadyUsed { get; init; }
        public string UsedText => AlreadyUsed ? "Already used" : "";

        [ObservableProperty] private bool pick;
    }

    /// <summary>The shortlisted payments; empty when cancelled.</summary>
    public List<MarketFeePayment> Selected { get; private set; } = [];

    private readonly ObservableCollection<PickRow> rows;

    public FeesDetailDialog(List<MarketFeePayment> payments,
                            IReadOnlyCollection<long>? alreadyUsed = null, string? title = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(title)) Title = title;
        // Reuses the caller's set when it already is one, avoiding a copy; null means no receipt
        // has been used.
        var used = alreadyUsed as ISet<long> ?? (alreadyUsed ?? []).ToHashSet();
        rows = new ObservableCollection<PickRow>(
            from p in payments
            select new PickRow
            {
                Payment     = p,
                AlreadyUsed = used.Contains(p.DocId),
                Pick        = used.Contains(p.DocId) // a receipt already used is shortlisted by default
            });
        Grid.ItemsSource = rows;
        // Clicking anywhere on a row toggles its Pick (clicking a different row moves the toggle).
        Grid.PreviewMouseLeftButtonUp += Grid_RowClick;
    }

    /// <summary>
    /// Walks up from the clicked element to its DataGridRow; clicks on headers or empty grid space
    /// find none and toggle nothing.
    /// </summary>
    private void Grid_RowClick(object sender, MouseButtonEventArgs e)
    {
        // The whole row acts as the toggle control — no cell edit mode (which keeps the
        // cell lit after moving on) and no separate tick box to hunt for.
        var dep = e.OriginalSource as DependencyObject;
        while (dep is not null && dep is not DataGridRow) dep = VisualTreeHelper.GetParent(dep);
        if (dep is DataGridRow { Item: PickRow r })
            r.Pick = !r.Pick;
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        // Commits any in-progress cell edit first so a tick changed by editing is counted.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Selection follows grid order; with nothing ticked the list is empty but the dialog still
        // returns true.
        Selected = [.. rows.Where(r => r.Pick).Select(r => r.Payment)];
        DialogResult = true;
    }
}
