using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.Ui.Controls;

/// <summary>One row of the value list. The panel binds this, never bare strings.</summary>
public partial class ColumnFilterValue : ObservableObject
{
    public string Value { get; init; } = "";

    public string Display => Value.Length == 0 ? "(blank)" : Value;

    public FontStyle Face => Value.Length == 0 ? FontStyles.Italic : FontStyles.Normal;

    [ObservableProperty] private bool isChecked = true;
}

/// <summary>
/// The Excel-style column dropdown: sort order, search box,
/// "(Select All)" and a value list — one control put under every spreadsheet column.
///
/// It is a <see cref="Popup"/> whose child is itself: <c>StaysOpen="False"</c>, so it
/// dismisses on any click outside it, and Esc closes it too. The caller supplies the
/// values of the column, so the panel never reads the database.
/// </summary>
public sealed partial class ColumnFilterPopup : UserControl
{
    // --- state of the one panel that is currently open -----------------------
    private Popup? host;
    private readonly List<ColumnFilterValue> all = [];
    private Action<IReadOnlyList<string>?>? apply;
    private Action<bool>? sort;

    private ColumnFilterPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the panel under <paramref name="target"/>.
    /// </summary>
    /// <param name="values">The distinct values of the column, already ordered for display.</param>
    /// <param name="chosen">The kept ones, or null for "no filter".</param>
    /// <param name="apply">Receives the kept values — null when that means "no filter".</param>
    /// <param name="sort">True for A → Z, false for Z → A; null hides that section.</param>
    public static void Open(UIElement target, string title, IReadOnlyList<string> values,
                            IReadOnlyCollection<string>? chosen,
                            Action<IReadOnlyList<string>?> apply, Action<bool>? sort)
    {
        var panel = new ColumnFilterPopup { apply = apply, sort = sort };
        panel.TitleText.Text = title;
        panel.SortRow.Visibility = sort is null ? Visibility.Collapsed : Visibility.Visible;

        foreach (string value in values)
            panel.all.Add(new ColumnFilterValue { Value = value, IsChecked = chosen is null || chosen.Contains(value) });

        // Paints the full list with an empty query so "(Select All)" reflects the initial checks.
        panel.Paint("");

        var popup = new Popup
        {
            PlacementTarget = target,
            Placement       = PlacementMode.Bottom,
            StaysOpen       = false,           // clicking outside closes it
            AllowsTransparency = true,         // the rounded corners show the page behind
            Child           = panel
        };
        panel.host = popup;
        // Focus is deferred until the popup has opened, since the search box cannot take focus
        // before it is shown.
        popup.Opened += (_, _) => panel.Dispatcher.BeginInvoke(new Action(() => panel.SearchBox.Focus()));
        popup.IsOpen = true;
    }

    /// <summary>Shows the values matching the search box, in list order, and sets "(Select All)" from them.</summary>
    private void Paint(string q)
    {
        // An empty query shows the full list itself; otherwise a filtered copy. Matching uses
        // Display, so "(blank)" finds the empty value, case-insensitively in the current culture.
        var shown = q.Length == 0 ? all : all.Where(v => v.Display.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        ValueList.ItemsSource = shown;

        // Tri-state: true when every shown row is checked, null when only some are, false when
        // none are or nothing matches the search.
        SelectAll.IsChecked = shown.Count == 0 ? false
            : shown.All(v => v.IsChecked) ? true : shown.Any(v => v.IsChecked) ? null : false;
    }

    // --------------------------------------------------------------- handlers

    private List<ColumnFilterValue> Shown => [.. ValueList.ItemsSource.Cast<ColumnFilterValue>()];

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Paint(SearchBox.Text);
    }

    /// <summary>
    /// Only the rows visible under the current search are toggled; hidden rows keep their state.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        bool on = SelectAll.IsChecked == true;
        foreach (ColumnFilterValue v in Shown)
            v.IsChecked = on;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Accept();

    private void Accept()
    {
        // Reads from all rows, not just the shown ones, so a search narrows the view without
        // dropping hidden selections.
        List<string> kept = [.. all.Where(v => v.IsChecked).Select(v => v.Value)];
        if (kept.Count == 0)
        {
            // Excel refuses an empty selection too — an empty grid is never what was meant.
            SystemSounds.Beep.Play();
            return;
        }
        // The popup is closed before the callbacks run, so a callback that opens a new panel is
        // not affected by this one.
        Close();
        // Keeping every value is reported as null, the same "no filter" that Clear Filter sends.
        apply?.Invoke(kept.Count == all.Count ? null : kept);   // everything kept = no filter
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Close();
        apply?.Invoke(null);
    }

    private void SortAsc_Click(object sender, RoutedEventArgs e) { Close(); sort?.Invoke(true); }
    private void SortDesc_Click(object sender, RoutedEventArgs e) { Close(); sort?.Invoke(false); }

    /// <summary>Esc closes, Enter accepts — keyboard parity with the dialog behind.</summary>
    private void Panel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Accept(); e.Handled = true; }
        else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    private void Close()
    {
        if (host is not null) host.IsOpen = false;
    }
}
