using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Ui.Controls;

namespace BrineZo.Ui.Behaviors;

/// <summary>
/// Enter = valider le champ puis passer à la cible déclarée (EnterTarget),
/// sinon au champ suivant. S'active par la propriété attachée IsEnabled.
/// </summary>
public static class EnterNavigation
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(EnterNavigation),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static readonly DependencyProperty EnterTargetProperty =
        DependencyProperty.RegisterAttached(
            "EnterTarget",
            typeof(FrameworkElement),
            typeof(EnterNavigation));

    public static FrameworkElement? GetEnterTarget(DependencyObject obj) => (FrameworkElement?)obj.GetValue(EnterTargetProperty);
    public static void SetEnterTarget(DependencyObject obj, FrameworkElement? value) => obj.SetValue(EnterTargetProperty, value);

    static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement ui) return;

        if ((bool)e.NewValue)
            ui.PreviewKeyDown += OnPreviewKeyDown;
        else
            ui.PreviewKeyDown -= OnPreviewKeyDown;
    }

    static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Ctrl+Enter is passed through, so SearchDropdown can run its Edit command.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;   // Ctrl+Entrée laissé aux contrôles

        // Enter dans une DataGrid : laissé à la grille.
        if (FindAncestorDataGrid(e.OriginalSource as DependencyObject) is not null) return;

        // The search starts at sender, the element that has the behavior, so it finds an open list
        // inside its subtree. This runs in the tunnel phase, before the control's own handler.
        var sdHost = SearchDropdown.FindOpen(sender as DependencyObject);
        if (sdHost is not null)
        {
            sdHost.CommitHighlighted();
            // Comme un ComboBox : Enter = confirmer ET passer au champ suivant.
            if (Reachable(FindEnterTarget(e.OriginalSource as DependencyObject)) is { } next)
                FocusTarget(next);
            else
                sdHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Enter is consumed, so the control's own handler does not commit a second time.
            e.Handled = true;
            return;
        }

        // Champ de saisie : Enter mène à la cible déclarée et est consommé.
        if (e.OriginalSource is TextBox { AcceptsReturn: false }
            or ComboBox or DatePicker or CheckBox)
        {
            // Controls not listed here, such as buttons, keep their normal use of Enter.
            if (Reachable(FindEnterTarget(e.OriginalSource as DependencyObject)) is { } target)
            {
                FocusTarget(target);
                e.Handled = true;
            }
            // Pas de cible déclarée : focus au contrôle suivant.
            else if (Keyboard.FocusedElement is UIElement ue)
            {
                ue.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }
        // TextBox multiligne (AcceptsReturn) : Enter = saut de ligne.
    }

    static FrameworkElement? FindEnterTarget(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is FrameworkElement fe && GetEnterTarget(fe) is { } target) return target;
            // The search walks up the visual tree, so a target declared on a container applies to
            // every field inside it.
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    static FrameworkElement? Reachable(FrameworkElement? target)
    {
        // If a target is hidden or disabled, the chain follows that target's own EnterTarget, up
        // to ten hops, which stops any cycle.
        for (var i = 0; target is not null && i < 10; i++, target = GetEnterTarget(target))
            if (target.IsVisible && target.IsEnabled) return target;
        return null;
    }

    /// <summary>Donne le focus à la cible : un SearchDropdown reçoit le focus
    /// de saisie, une DataGrid passe en édition sur sa première ligne, tout
    /// autre contrôle reçoit simplement le focus.</summary>
    static void FocusTarget(FrameworkElement target)
    {
        if (target is Controls.SearchDropdown sd)
        {
            sd.FocusInput();
            return;
        }
        // An empty grid, or one with no columns, only receives plain focus.
        if (target is DataGrid dg && dg.Items.Count > 0 && dg.Columns.Count > 0)
        {
            // Première colonne visible et éditable, sinon la première colonne.
            var col = dg.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly) ?? dg.Columns[0];
            // The grid has focus before CurrentCell is set and BeginEdit is called; BeginEdit acts
            // on the current cell.
            dg.Focus();
            dg.CurrentCell = new DataGridCellInfo(dg.Items[0], col);
            dg.ScrollIntoView(dg.Items[0]);
            dg.BeginEdit();
            return;
        }
        target.Focus();
    }

    /// <summary>Première DataGrid parmi les ancêtres visuels, ou null.</summary>
    static DataGrid? FindAncestorDataGrid(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is DataGrid dg) return dg;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }
}
