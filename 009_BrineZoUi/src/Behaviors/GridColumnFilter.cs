using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Ui.Controls;

namespace BrineZo.Ui.Behaviors;

/// <summary>
/// Header filter funnels for DataGrids, driven by an <see cref="IColumnFilterSource"/>.
///
///  * <see cref="CommandProperty"/> — the header button's Command; it receives the column header as
///    its parameter and opens <see cref="ColumnFilterPopup"/> for that grid and column.
///  * <see cref="Install"/> — attaches the source, gives each column its header style and repaints
///    the funnels' filtered state.
///
/// Honours <see cref="AppServices.GridFilters"/> through <see cref="Enabled"/>: while the switch is
/// off, headers get no funnel style.
/// </summary>
public static class GridColumnFilter {
    /// <summary>
    /// Read on every call, so a change to the switch takes effect at the next Install or header
    /// style lookup.
    /// </summary>
    public static bool Enabled => AppServices.GridFilters;

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source", typeof(IColumnFilterSource), typeof(GridColumnFilter),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(GridColumnFilter),
            new PropertyMetadata(null));

    // One instance, reused across all headers and grids.
    private static readonly ICommand OpenCommand = new OpenFunnel();

    // Frozen once, so every repaint shares the same brushes.
    private static readonly Brush Idle  = Frozen(148, 163, 184);   // slate-400
    /// <summary>
    /// A filtered column's funnel: blue on a light blue fill; an unfiltered one is slate on
    /// transparent.
    /// </summary>
    private static readonly Brush Live  = Frozen( 29,  78, 216);   // blue-700
    private static readonly Brush LiveBg = Frozen(219, 234, 254);  // blue-100

    /// <summary>
    /// Frozen brushes are immutable and can be shared across all headers.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b) {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public static IColumnFilterSource? GetSource(DependencyObject d)
        => (IColumnFilterSource?)d.GetValue(SourceProperty);

    public static void SetSource(DependencyObject d, IColumnFilterSource? v)
        => d.SetValue(SourceProperty, v);

    public static ICommand? GetCommand(DependencyObject d)
        => (ICommand?)d.GetValue(CommandProperty);

    public static void SetCommand(DependencyObject d, ICommand? v)
        => d.SetValue(CommandProperty, v);

    /// <summary>Wires a grid's funnels to <paramref name="source"/>; a null source clears the
    /// command, switching the funnels off.</summary>
    public static void Attach(DataGrid grid, IColumnFilterSource? source) {
        SetSource(grid, source);
        // The command is left null with no source, so the header buttons bound to it have nothing
        // to run.
        SetCommand(grid, source is null ? null : OpenCommand);
    }

    /// <summary>Attach + header styles + repaint, in one call.</summary>
    /// <param name="funnelOwnsSorting">When true, the grid's own header sorting is switched off
    /// while the funnels are enabled, leaving sorting to the funnel.</param>
    public static void Install(DataGrid grid, IColumnFilterSource? source, bool funnelOwnsSorting) {
        Attach(grid, source);
        // Only touched when the funnel owns sorting; with filters off the grid's own sorting is
        // restored.
        if (funnelOwnsSorting) grid.CanUserSortColumns = !Enabled;
        foreach (var col in grid.Columns) {
            var key = KeyOf(col);
            // The source decides whether a column is known: a header whose key it does not know
            // stays plain.
            var known = key is not null && source is not null && source.KnowsColumn(key);
            // Styles are set on every column each time, so re-running Install after the switch
            // changes restyles them all.
            col.HeaderStyle = HeaderStyleFor(col.Header, IsNumeric(col), known);
        }
        Repaint(grid);
    }

    /// <summary>A numeric column is a text column whose element style right-aligns its content.</summary>
    private static bool IsNumeric(DataGridColumn col)
        => col is DataGridTextColumn { ElementStyle: { } es } && es.Setters.OfType<Setter>().Any(s =>
               (s.Property == TextBlock.TextAlignmentProperty && Equals(s.Value, TextAlignment.Right)) ||
               (s.Property == FrameworkElement.HorizontalAlignmentProperty && Equals(s.Value, HorizontalAlignment.Right)));

    /// <summary>The header style for a column: the funnel styles for a filterable known column while
    /// filtering is enabled, the plain numeric header for other numeric columns, otherwise null.</summary>
    public static Style? HeaderStyleFor(object? header, bool numeric, bool known = true) {
        // All three must hold for the funnel: filters on, a column the source knows, a header that
        // qualifies.
        var swap = Enabled && known && IsFilterable(header);
        var key = numeric
            ? (swap ? "Grid.FilterHeadNum" : "Num.Header")
            : (swap ? "Grid.FilterHead"    : null);
        // A null key or a missing resource leaves the column's default header style.
        return key is null ? null : Application.Current?.TryFindResource(key) as Style;
    }

    /// <summary>Only headers naming a date, a number, a type, a vehicle, a GSTIN, a GST %, a party,
    /// a commodity, an item, a batch or an expiry get the funnel.</summary>
    public static bool IsFilterable(object? header) {
        var s = header?.ToString();
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Keeps only letters, digits and '%': "GST %" becomes "gst%", "Bill No." becomes "billno".
        var n = new string(s.Where(c => char.IsLetterOrDigit(c) || c == '%').ToArray()).ToLowerInvariant();
        return n.Length > 0
            && (n.Contains("date")
                || n.EndsWith("no")
                || n == "type"
                || n.Contains("vehicle")
                || n.Contains("gstin") || n.Contains("gsttin")
                || (n.Contains("gst") && n.Contains("%"))
                || n.Contains("party") || n.Contains("farmer") || n.Contains("purchaser") || n.Contains("seller")
                || n.Contains("commodity")
                || n == "item" || n == "itemname"
                || n.Contains("batch") || n.Contains("expiry"));
    }

    /// <summary>The key a header stands for: the binding path of its text column. Columns of any
    /// other kind have no key.</summary>
    public static string? KeyOf(DataGridColumn? col) {
        if (col is not DataGridTextColumn { Binding: Binding b }) return null;
        // Indexer paths like "[Party]" lose their brackets, so the key matches the plain column
        // name.
        return b.Path.Path.Trim('[', ']');
    }

    private static void Open(DataGridColumnHeader? head) {
        if (head?.Column is not { } col) return;
        var grid = Ancestor<DataGrid>(head);
        if (grid is null) return;
        var src = GetSource(grid);
        if (src is null) return;
        var key = KeyOf(col);
        if (key is null) return;
        // The header text, falling back to the key, is the popup title; the callbacks repaint so
        // funnel colours follow each change.
        ColumnFilterPopup.Open(
            head,
            col.Header?.ToString() ?? key,
            src.ValuesFor(key),
            src.ChosenValues(key),
            values => { src.SetColumnFilter(key, values); Repaint(grid); },
            src.CanSortFromFunnel ? asc => { src.SortColumn(key, asc); Repaint(grid); } : null);
    }

    /// <summary>Colours each header's funnel button by its column's filter state — called after every
    /// filter change so the signal and the filter cannot disagree.</summary>
    public static void Repaint(DataGrid grid) {
        var src = GetSource(grid);
        if (src is null) return;
        // Deferred to Loaded priority so headers and their templated buttons exist before they are
        // searched.
        grid.Dispatcher.BeginInvoke(new Action(() => {
            foreach (var head in Descendants<DataGridColumnHeader>(grid)) {
                var key = KeyOf(head.Column);
                if (key is null) continue;
                // The first button inside a header is taken as its funnel.
                var btn = Descendants<System.Windows.Controls.Button>(head).FirstOrDefault();
                if (btn is null) continue;
                var filtered = src.IsColumnFiltered(key);
                btn.Foreground = filtered ? Live : Idle;
                btn.Background = filtered ? LiveBg : Brushes.Transparent;
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static T? Ancestor<T>(DependencyObject node) where T : DependencyObject {
        // Returns null when no ancestor of type T exists, i.e. the walk reaches the root.
        while (node is not null and not T)
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        return node as T;
    }

    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject {
        // Depth-first and lazy; every match, nested or not, is yielded.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T t) yield return t;
            foreach (var d in Descendants<T>(child)) yield return d;
        }
    }

    /// <summary>The header button's command: CanExecute is constant, so CanExecuteChanged is never
    /// raised.</summary>
    private sealed class OpenFunnel : ICommand {
        /// <summary>
        /// The empty accessors drop subscriptions, since the command is always executable.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => GridColumnFilter.Open(parameter as DataGridColumnHeader);
    }
}
