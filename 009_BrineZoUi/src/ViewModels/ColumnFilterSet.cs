namespace BrineZo.Ui.ViewModels;

/// <summary>
/// Excel-style per-column filter and sort for a grid while it is open.  Rows are already
/// materialised in memory, so the predicates are plain lambdas and the distinct options come
/// from the same source.
///
/// A header's sort is kept here too and applied to the rows after the filter has pruned them.
/// </summary>
public sealed class ColumnFilterSet<TRow>
{
    private readonly Dictionary<string, HashSet<string>> chosen = new();
    private IReadOnlyDictionary<string, Column> columns = null!;

    /// <summary>The grid's filterable columns, by the key its headers carry.</summary>
    public ColumnFilterSet(IReadOnlyDictionary<string, Column> columns) => this.columns = columns;

    /// <summary>The sort key added on a header click - null until one is chosen.</summary>
    public string? SortKey { get; private set; }

    public bool SortAscending { get; private set; } = true;

    /// <summary>True once any column has a value list or a sort - the filter strip's gate.</summary>
    public bool Any => chosen.Count > 0 || SortKey != null;

    /// <summary>True when a value list is on, not just a sort - the toolbar's FILTERED stamp.</summary>
    public bool AnyFilter => chosen.Count > 0;

    public bool Knows(string key) => columns.ContainsKey(key);

    public bool IsOn(string key) => chosen.ContainsKey(key);

    /// <summary>The kept values of a column, or null when the column is not filtered.</summary>
    public IReadOnlyCollection<string>? Chosen(string key) =>
        chosen.TryGetValue(key, out var set) ? set : null;

    /// <summary>The display title of a column, for the menu caption.</summary>
    public string Title(string key) =>
        columns.TryGetValue(key, out var c) ? c.Title : key;

    /// <summary>
    /// Puts a column under filtering.  `null` lifts the column's filtering but leaves its sort,
    /// so a column can be sorted and then told what to show.  Returns whether anything changed,
    /// so the builder paints once.
    /// </summary>
    public bool Set(string key, IReadOnlyList<string>? values)
    {
        // Remove returns false when the column had no list, so the builder skips a repaint.
        if (values is null) return chosen.Remove(key);

        // The values are copied into a fresh set: later edits to the caller's list do not leak in,
        // and duplicates collapse. An empty list keeps the column on and shows no rows.
        chosen[key] = [.. values];
        return true;
    }

    /// <summary>Adds a header's sort; false when the header is not a known column.</summary>
    public bool Sort(string key, bool ascending)
    {
        if (!columns.ContainsKey(key)) return false;

        SortKey = key;
        SortAscending = ascending;
        return true;
    }

    /// <summary>Back to the grid's own order and nothing cut.  False when there was nothing on.</summary>
    public bool Clear()
    {
        if (!Any) return false;

        chosen.Clear();
        SortKey = null;
        // Resets the direction so the next header sort starts from the default.
        SortAscending = true;
        return true;
    }

    /// <summary>
    /// Cuts the rows every open list disagrees with, `skip` lifted so that a list can still show
    /// the values it could take - Excel's way of listing what else you could have picked.
    /// </summary>
    public IEnumerable<TRow> Apply(IEnumerable<TRow> rows, string? skip = null)
    {
        foreach (var (key, set) in chosen)
        {
            // The skipped column's own list is lifted so its menu can list every value the other
            // lists allow. Keys with no known column are ignored.
            if (key == skip || !columns.TryGetValue(key, out var impl))
                continue;

            // Copied to a local so each deferred Where keeps this column's accessor.
            var text = impl.Text;

            // Where is deferred: the rows are only cut when the caller enumerates. Each pass
            // captures its own set, and Set swaps in a new set rather than editing it, so a later
            // Set does not change an earlier query.
            rows = rows.Where(r => set.Contains(text(r)));
        }

        return rows;
    }

    /// <summary>Orders a materialised list by the header that was clicked, or returns it untouched.</summary>
    public List<TRow> Order(List<TRow> rows)
    {
        if (SortKey is null || !columns.TryGetValue(SortKey, out var impl))
            return rows;

        // OrderBy is stable, so tied rows keep the grid's order. A new list is returned and the
        // input is left as it was.
        return SortAscending
            ? rows.OrderBy(impl.Order).ToList()
            : rows.OrderByDescending(impl.Order).ToList();
    }

    /// <summary>
    /// The sorted, deduplicated text of what is shown in a column, over the rows the other lists
    /// leave - what Excel offers for checking, not whole-grid state.
    /// </summary>
    public IReadOnlyList<string> Values(IEnumerable<TRow> source, string key)
    {
        if (!columns.TryGetValue(key, out var impl)) return [];

        var values = new List<string>();

        // Sorting on the raw value before Distinct keeps the options in the column's order, e.g. 9
        // before 10 rather than "10" before "9". Distinct keeps the first occurrence's position.
        values.AddRange(Apply(source, key)
            .OrderBy(impl.Order)
            .Select(impl.Text)
            .Distinct());

        return values.AsReadOnly();
    }

    /// <summary>
    /// The note the toolbar stamp carries after the filtering: "Filtered on X, Y  (12 of 437
    /// lines)", or "Sorted by X".
    /// </summary>
    public string Note(int shown, int available) =>
        chosen.Count > 0
            ? $"Filtered on {string.Join(", ", chosen.Keys.Select(Title))}  ({shown} of {available} lines)"
            : SortKey is null
                ? ""
                : "Sorted by " + Title(SortKey);

    /// <param name="Title">The header caption the column is known by.</param>
    /// <param name="Text">The row's value as it is shown in the cell - the filter keeps on this.</param>
    /// <param name="Order">The column's raw value for sorting.</param>
    public sealed record Column(
        string Title,
        Func<TRow, string> Text,
        Func<TRow, IComparable> Order);
}
