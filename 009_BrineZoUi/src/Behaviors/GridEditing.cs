using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineZo.Ui.Behaviors;

/// <summary>
/// One-click, Excel-style cell editing for editable grids: a single click puts the cell in edit
/// mode and drops the caret on the field (a ComboBox opens its dropdown), and typing on a focused
/// cell starts editing it. Grids that don't attach stay as they are.
/// </summary>
public static class GridEditing {
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(GridEditing),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not DataGrid grid) return;
        if ((bool)e.NewValue) {
            // Subscribes with no prior removal, so setting true twice without false between
            // attaches the handlers twice.
            grid.PreviewMouseLeftButtonDown += OnPreviewMouseDown;
            grid.PreviewTextInput += OnPreviewTextInput;   // type-to-edit the FOCUSED cell
            grid.PreparingCellForEdit += OnPreparingCellForEdit;
        } else {
            grid.PreviewMouseLeftButtonDown -= OnPreviewMouseDown;
            grid.PreviewTextInput -= OnPreviewTextInput;
            grid.PreparingCellForEdit -= OnPreparingCellForEdit;
        }
    }

    // Typing a character onto a focused cell starts editing it, carrying the typed text along.
    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
        var grid = (DataGrid)sender;
        if (grid.CurrentCell.Column is null) return;
        // Focus may rest on a child of the cell or on the cell itself; both are checked.
        var cell = FindAncestor<DataGridCell>(Keyboard.FocusedElement as DependencyObject)
                   ?? Keyboard.FocusedElement as DataGridCell;
        if (cell is null || cell.IsEditing || cell.IsReadOnly) return;
        // Stored statically across grids; OnPreparingCellForEdit consumes and clears it.
        _pendingInitialText = e.Text;
        grid.BeginEdit();
    }

    /// <summary>Type-to-edit seed: the text from PreviewTextInput, handed to the editor once it is
    /// prepared.</summary>
    private static string? _pendingInitialText;

    // The clicked cell becomes the CurrentCell and editing begins at once.
    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
        var grid = (DataGrid)sender;
        var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        // Clicks on cells already editing fall through, so the editor receives the click normally.
        if (cell is null || cell.IsEditing || cell.IsReadOnly) return;
        cell.Focus();
        // Set before BeginEdit, which edits the current cell rather than the clicked one.
        grid.CurrentCell = new DataGridCellInfo(cell);
        grid.BeginEdit();
    }

    // PreparingCellForEdit fires after the editing element is created. Focus is moved one dispatcher
    // tick later, at Input priority, once the editor has loaded.
    private static void OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e) {
        var editor = e.EditingElement;
        // Taken and cleared at once, so a later click-started edit never gets stale typed text.
        var pending = _pendingInitialText;   // type-to-edit: the PreviewTextInput char(s)
        _pendingInitialText = null;
        // Deferred because the editor is not yet loaded or focusable when this event fires.
        editor.Dispatcher.BeginInvoke(new Action(() => {
            if (editor is TextBox textBox) {
                textBox.Focus();
                if (pending is null) textBox.SelectAll();
                else { textBox.Text = pending; textBox.CaretIndex = pending.Length; }
                return;
            }
            if (editor is ComboBox comboBox) { comboBox.Focus(); comboBox.IsDropDownOpen = true; return; }
            if (editor is CheckBox checkBox) { checkBox.Focus(); return; }
            // A search dropdown editor receives the typed text.
            if (editor is Controls.SearchDropdown dropdown) { dropdown.FocusInput(pending); return; }
            // A search dropdown nested inside the editor gets the typed text too.
            var matcher = FindDescendant<Controls.SearchDropdown>(editor);
            if (matcher is not null) { matcher.FocusInput(pending); return; }
            // A ComboBox is preferred over a TextBox when both are inside the editor.
            Control? target = (Control?)FindDescendant<ComboBox>(editor)
                              ?? FindDescendant<TextBox>(editor);
            if (target is ComboBox cb) { cb.Focus(); cb.IsDropDownOpen = true; }
            else if (target is TextBox tb) { tb.Focus(); tb.SelectAll(); }
            else editor.Focus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject {
        while (node is not null) {
            if (node is T t) return t;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>
    /// Returns the first match found depth-first, or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject node) where T : DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is T t) return t;
            if (FindDescendant<T>(child) is { } found) return found;
        }
        return null;
    }
}
