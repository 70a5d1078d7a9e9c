using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineZo.Ui.Controls;

/// <summary>
/// Sélecteur à recherche : une zone texte affiche le libellé de l'élément
/// sélectionné ; le contenu est sélectionné à la prise du focus ; chaque
/// frappe filtre la liste et l'ouvre, ↑↓ parcourent, Entrée sélectionne
/// (référence = SelectedItem, comme un ComboBox), Échap ferme en
/// restaurant. API : ItemsSource, DisplayMemberPath/ItemTemplate,
/// SelectedItem (TwoWay).
/// Alt+C = « Ajouter » (AddCommand) ; Ctrl+Entrée = « Modifier » sur
/// l'élément courant (EditCommand).
/// </summary>
public partial class SearchDropdown : UserControl
{
    /// <summary>
    /// Initialised by OnItemsSourceChanged; stays null while ItemsSource is null, and every
    /// filtering step then does nothing.
    /// </summary>
    ICollectionView? _view;
    /// <summary>
    /// While true, OnTextChanged ignores text written by the control, so showing a label never
    /// filters or opens the list. OnSelectedItemChanged also skips SyncText, so a commit keeps the
    /// text the user sees.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Stores the window that received the click handler, so the handler is removed from that same
    /// window even if the control has since moved.
    /// </summary>
    Window? _dismissHost;

    public SearchDropdown()
    {
        InitializeComponent();

        // Sélectionner le contenu dès la prise du focus clavier ; ouvrir la
        // liste reste réservé à la frappe, au clic et à la flèche bas.
        DisplayBox.GotKeyboardFocus += (_, _) => ShowSelectedNoOpen();

        Box.PreviewMouseLeftButtonDown += OnBoxMouseDown;
        DisplayBox.TextChanged += OnTextChanged;
        DisplayBox.PreviewKeyDown += OnBoxKeyDown;
        DisplayBox.LostKeyboardFocus += OnBoxLostFocus;
        ResultList.PreviewMouseLeftButtonDown += OnListMouseDown;
        // À la fermeture : plus d'écoute des clics extérieurs, libellé restauré.
        Popup.Closed += (_, _) => { UnhookOutsideDismiss(); SyncText(); };

        // Popup placée sous le champ, alignée à gauche.
        Popup.CustomPopupPlacementCallback = PlaceBelowLeft;

        // Largeur plafonnée une fois le popup mis en page.
        Popup.Opened += (_, _) => Dispatcher.BeginInvoke(CapPopupWidth,
                                                          System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ---------- API ----------

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SearchDropdown),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>TwoWay, mis à jour à la SÉLECTION (pas à la frappe).</summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SearchDropdown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>Chemin de la propriété affichée ; vide = ToString() de l'élément.</summary>
    public static readonly DependencyProperty DisplayMemberPathProperty =
        DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(SearchDropdown),
            new PropertyMetadata("", OnDisplayMemberPathChanged));

    public string DisplayMemberPath
    {
        get => (string)GetValue(DisplayMemberPathProperty);
        set => SetValue(DisplayMemberPathProperty, value);
    }

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(SearchDropdown),
            new PropertyMetadata(null, OnItemTemplateChanged));

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    /// <summary>Padding interne de la zone de saisie (défaut 6,4,6,4).</summary>
    public static readonly DependencyProperty BoxPaddingProperty =
        DependencyProperty.Register(nameof(BoxPadding), typeof(Thickness), typeof(SearchDropdown),
            new PropertyMetadata(new Thickness(6, 4, 6, 4)));

    public Thickness BoxPadding
    {
        get => (Thickness)GetValue(BoxPaddingProperty);
        set => SetValue(BoxPaddingProperty, value);
    }

    /// <summary>Libellé d'un élément d'après DisplayMemberPath.</summary>
    string? Display(object? item)
    {
        // A null item has no label. The callers turn this into an empty text.
        if (item is null) return null;
        var path = DisplayMemberPath;
        if (string.IsNullOrEmpty(path)) return item.ToString();

        // If the path names no public instance property, or its value is null, the label falls
        // back to ToString(), so a wrong path still shows something.
        return item.GetType().GetProperty(path)?.GetValue(item)?.ToString() ?? item.ToString();
    }

    static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (SearchDropdown)d;
        // Each new source gets its own view, so the Filter set here never reaches other views of
        // the same collection.
        c._view = (e.NewValue as IEnumerable) is { } list
            ? new CollectionViewSource { Source = list }.View
            : null;
        c.ResultList.ItemsSource = c._view;
        c.SyncText();
    }

    static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (SearchDropdown)d;
        // An ItemTemplate takes priority. The list's DisplayMemberPath is only copied when no
        // template is set, because a ListBox with both set throws.
        if (c.ItemTemplate is null) c.ResultList.DisplayMemberPath = (string?)e.NewValue;
        c.SyncText();
    }

    static void OnItemTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (SearchDropdown)d;
        if (e.NewValue is not null) c.ResultList.DisplayMemberPath = ""; // mutuelle exclusion
        c.ResultList.ItemTemplate = (DataTemplate?)e.NewValue;
        // Once the template is removed, the list goes back to the control's DisplayMemberPath.
        if (e.NewValue is null) c.ResultList.DisplayMemberPath = c.DisplayMemberPath;
    }

    /// <summary>Levé à chaque changement de SelectedItem.</summary>
    public event EventHandler? SelectionChanged;

    static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (SearchDropdown)d;
        // During a commit the text is left as is, and the Closed handler resynchronises it
        // afterwards.
        if (!c._busy) c.SyncText();
        c.SelectionChanged?.Invoke(c, EventArgs.Empty);
    }

    /// <summary>Commande « Modifier » (Ctrl+Entrée), exécutée avec l'élément
    /// sélectionné pour paramètre.</summary>
    public static readonly DependencyProperty EditCommandProperty =
        DependencyProperty.Register(nameof(EditCommand), typeof(ICommand), typeof(SearchDropdown));

    public ICommand? EditCommand
    {
        get => (ICommand?)GetValue(EditCommandProperty);
        set => SetValue(EditCommandProperty, value);
    }

    /// <summary>« Ajouter un nouvel élément » (Alt+C), exécutée avec le
    /// contrôle pour paramètre. L'appelant crée l'élément et le sélectionne.</summary>
    public static readonly DependencyProperty AddCommandProperty =
        DependencyProperty.Register(nameof(AddCommand), typeof(ICommand), typeof(SearchDropdown));

    public ICommand? AddCommand
    {
        get => (ICommand?)GetValue(AddCommandProperty);
        set => SetValue(AddCommandProperty, value);
    }

    /// <summary>Revient au libellé de l'élément sélectionné et sélectionne tout
    /// le texte pour que la frappe suivante le remplace, sans ouvrir la liste.</summary>
    void ShowSelectedNoOpen()
    {
        _busy = true;
        {
            DisplayBox.Text = Display(SelectedItem) ?? "";
            DisplayBox.SelectAll();
        }
        _busy = false;

        // Resélection différée, tant que le texte n'a pas changé entre-temps.
        var shown = DisplayBox.Text;
        // Input priority runs after the pending mouse or focus handling, which could otherwise
        // place the caret and lose the selection. The check on shown skips this when the user has
        // typed in the meantime, and also skips an empty text.
        Dispatcher.BeginInvoke(() =>
        {
            if (DisplayBox.IsKeyboardFocused && shown.Length > 0
                && DisplayBox.Text == shown)
                DisplayBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);

    }

    void Open()
    {
        _busy = true;
        {
            DisplayBox.Text = Display(SelectedItem) ?? "";
            DisplayBox.SelectAll();   // la frappe remplace
        }
        _busy = false;
        // Opening always shows the full list, whatever text was filtered before.
        if (_view is not null) _view.Filter = null;

        OpenPopup();
        // This runs after the filter is cleared, so the current selection can always be
        // highlighted.
        SelectCurrent();

        // Resélection différée, tant que le texte n'a pas changé entre-temps.
        var shown = DisplayBox.Text;
        Dispatcher.BeginInvoke(() =>
        {
            if (DisplayBox.IsKeyboardFocused && shown.Length > 0
                && DisplayBox.Text == shown)
                DisplayBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);

    }

    void OpenPopup()
    {
        // The width cap is recomputed on every call, even when the popup is already open, because
        // the field may have moved or resized.
        CapPopupWidth();
        if (Popup.IsOpen) return;
        Popup.IsOpen = true;
        HookOutsideDismiss();
    }

    // Fermeture au clic hors du contrôle et du popup, écoutée sur la fenêtre hôte.
    void HookOutsideDismiss()
    {
        _dismissHost = Window.GetWindow(this);
        // handledEventsToo makes clicks count even when another control has already marked them as
        // handled, such as buttons or grids.
        _dismissHost?.AddHandler(UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnOutsideMouseDown), handledEventsToo: true);
    }

    void UnhookOutsideDismiss()
    {
        // RemoveHandler matches by delegate target and method, so a new delegate instance removes
        // the one added by HookOutsideDismiss.
        _dismissHost?.RemoveHandler(UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnOutsideMouseDown));
        _dismissHost = null;
    }

    void OnOutsideMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!Popup.IsOpen) return;
        // Clicks on the field or inside the popup leave it open. Any other click closes it, and
        // Popup.Closed then restores the label.
        if (e.OriginalSource is DependencyObject src && (IsDescendant(src, this) || IsDescendant(src, PopupBox)))
            return;
        Popup.IsOpen = false;
    }

    // Clic à gauche d'un élément de la liste = sélection directe (confirme, ferme).
    void OnListMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject src) return;
        if (ItemsControl.ContainerFromElement(ResultList, src) is not ListBoxItem container) return;
        var item = ResultList.ItemContainerGenerator.ItemFromContainer(container);
        // A click on a container not linked to an item is ignored; ItemFromContainer returns
        // UnsetValue in that case.
        if (item is null || item == DependencyProperty.UnsetValue) return;
        ResultList.SelectedItem = item;
        CommitHighlighted();
        // Marking the click as handled keeps the ListBox from processing it again after the popup
        // has closed.
        e.Handled = true;
    }

    /// <summary>Plafonne la largeur du popup à l'espace restant entre le bord
    /// gauche du champ et le bord droit de la fenêtre hôte (moins une marge),
    /// sans jamais descendre sous la largeur du champ. Sans fenêtre chargée,
    /// pas de plafond.</summary>
    void CapPopupWidth()
    {
        double max = double.PositiveInfinity;
        // La fenêtre du contrôle, sinon la fenêtre principale.
        var w = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        if (w is not null && IsLoaded && w.IsLoaded)
        {
            try
            {
                var topLeftInWindow = TransformToVisual(w).Transform(new Point(0, 0));
                // Example: a window 1000 wide with the field at X = 300 gives a cap of 1000 − 300
                // − 16 = 684. A negative X means the field is not inside the window, so there is
                // no cap.
                if (topLeftInWindow.X >= 0 && w.ActualWidth > 0) max = w.ActualWidth - topLeftInWindow.X - 16;
            }
            catch (InvalidOperationException)
            {
                // Pas d'ancêtre visuel commun pour l'instant : pas de plafond.
            }
        }
        // The cap never goes below the field's width, which matches the popup's MinWidth.
        PopupBox.MaxWidth = Math.Max(ActualWidth, max);
    }

    static CustomPopupPlacement[] PlaceBelowLeft(Size popupSize, Size targetSize, Point offset)
        => [new(new Point(0, targetSize.Height), PopupPrimaryAxis.None)];

    // Clic sur le champ : sans focus → prend le focus et ouvre la liste ;
    // dans le texte → ouvre la liste si elle est fermée (le curseur se pose
    // normalement) ; ailleurs dans le cadre → ouvre ou ferme la liste.
    void OnBoxMouseDown(object sender, MouseButtonEventArgs e)
    {
        var hitBox = e.OriginalSource is DependencyObject src && IsDescendant(src, DisplayBox);

        if (!DisplayBox.IsKeyboardFocusWithin)
        {
            // The click is marked as handled, so the TextBox does not place the caret over the
            // SelectAll done in Open.
            DisplayBox.Focus();
            Open();
            e.Handled = true;
            return;
        }

        if (hitBox)
        {
            // The click is not marked as handled, so the TextBox still places the caret normally.
            if (!Popup.IsOpen) Open();   // clic dans le texte : pose le curseur, ouvre
            return;
        }

        if (Popup.IsOpen) Popup.IsOpen = false;
        else Open();
        e.Handled = true;
    }

    static bool IsDescendant(DependencyObject node, DependencyObject ancestor)
    {
        while (node is not null)
        {
            if (ReferenceEquals(node, ancestor)) return true;
            // Content inside a Popup has no visual parent. The walk moves to the logical parent
            // for non-visual nodes such as text elements.
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    // ---------- Comportement ----------

    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_busy || _view is null) return;

        // Spaces at the edges are ignored. A blank text shows the whole list.
        var text = DisplayBox.Text.Trim();
        _view.Filter = string.IsNullOrEmpty(text)
            ? null
            : o => Matches(o, text);

        // Comme la saisie libre du ComboBox : l'utilisateur tape → ça filtre.
        OpenPopup();
        if (ResultList.Items.Count > 0)
        {
            // The first match is highlighted, so pressing Enter straight after typing confirms it.
            ResultList.SelectedIndex = 0;
            ScrollSelectedIntoView();
        }
    }

    void OnBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Keys already handled by an earlier handler are left alone.
        if (e.Handled) return;

        // Alt+C = « Ajouter un nouvel élément » (AddCommand).
        if (e.SystemKey == Key.C
            && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        {
            if (AddCommand is { } addCommand && addCommand.CanExecute(this))
            {
                addCommand.Execute(this);
                e.Handled = true;
            }
            // Alt+C is passed on when no command is available, so a menu mnemonic can still take
            // it.
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // Ctrl+Entrée = confirmer puis « Modifier » l'élément courant.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // The highlighted item is committed first, so Edit works on the item the user
                    // chose.
                    if (Popup.IsOpen) CommitHighlighted();
                    if (EditCommand is { } editCommand
                        && SelectedItem is { } current
                        && editCommand.CanExecute(current))
                        editCommand.Execute(current);
                    e.Handled = true;
                    return;
                }
                if (Popup.IsOpen) CommitHighlighted();
                // Enter is not marked as handled, so EnterNavigation or the host can still move
                // the focus.
                return;

            case Key.Escape:
                if (Popup.IsOpen)
                {
                    Popup.IsOpen = false;
                    e.Handled = true;
                }
                // With the list closed, Escape is passed on, for example to close a dialog.
                return;

            case Key.Down:
                if (!Popup.IsOpen) Open();
                // On opening, the current item is highlighted first, so the down arrow moves to
                // the next one.
                Move(1);
                e.Handled = true;
                return;

            case Key.Up:
                if (!Popup.IsOpen) return;
                Move(-1);
                e.Handled = true;
                return;
        }
    }

    void OnBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Ferme la liste quand le focus quitte le contrôle.
        if (Popup.IsOpen && !IsKeyboardFocusWithin) Popup.IsOpen = false;
    }

    void Move(int delta)
    {
        var n = ResultList.Items.Count;
        if (n == 0) return;

        var i = ResultList.SelectedIndex;
        // With nothing highlighted, down goes to the first item and up to the last. Otherwise the
        // index stops at the ends without wrapping: for example, 4 + 1 with n = 5 stays at 4.
        i = i < 0 ? (delta > 0 ? 0 : n - 1) : Math.Clamp(i + delta, 0, n - 1);
        ResultList.SelectedIndex = i;
        ScrollSelectedIntoView();
    }

    /// <summary>Surligne l'élément sélectionné s'il passe le filtre courant,
    /// sinon aucun.</summary>
    void SelectCurrent()
    {
        // Filter is a Predicate, so the selected item is only highlighted if it is visible in the
        // list.
        if (SelectedItem is not null
            && (_view?.Filter is null || _view.Filter(SelectedItem)))
            ResultList.SelectedItem = SelectedItem;
        else
            ResultList.SelectedIndex = -1;
        ScrollSelectedIntoView();
    }

    void ScrollSelectedIntoView()
    {
        if (ResultList.SelectedItem is { } sel) ResultList.ScrollIntoView(sel);
    }

    // ---------- Surface publique ----------

    /// <summary>Liste ouverte.</summary>
    public bool IsOpen => Popup.IsOpen;

    /// <summary>Texte saisi, sans espaces de bord.</summary>
    public string SearchText => DisplayBox.Text?.Trim() ?? "";

    /// <summary>Un élément est surligné dans la liste ou du texte est saisi.</summary>
    public bool HasSelectionInProgress => ResultList.SelectedIndex >= 0
                                        || DisplayBox.Text.Trim().Length > 0;

    /// <summary>Confirme l'élément surligné (à défaut le premier de la liste)
    /// et ferme la liste. Sans aucun élément, la sélection reste inchangée et
    /// la fermeture restaure son libellé.</summary>
    public void CommitHighlighted()
    {
        // With nothing highlighted, the first visible item is confirmed. With an empty list,
        // SelectedItem does not change.
        var h = ResultList.SelectedItem
             ?? (ResultList.Items.Count > 0 ? ResultList.Items[0] : null);
        _busy = true;
        {
            if (h is not null) SelectedItem = h;
            // The filter is cleared so the next opening shows every item.
            if (_view is not null) _view.Filter = null;
        }
        _busy = false;
        // Closing triggers Closed, which calls SyncText and shows the label of the confirmed item.
        Popup.IsOpen = false;
    }

    /// <summary>Donne le focus à la zone de saisie ; avec un texte initial,
    /// le saisit (ce qui filtre et ouvre la liste) et place le curseur à la fin.</summary>
    public void FocusInput(string? initialText = null)
    {
        DisplayBox.Focus();
        if (string.IsNullOrEmpty(initialText)) return;

        // _busy is set to false so that this text filters and opens the list, like normal typing.
        _busy = false;
        DisplayBox.Text = initialText;
        DisplayBox.CaretIndex = initialText.Length;
    }

    /// <summary>Premier SearchDropdown à liste ouverte dans l'arbre visuel
    /// sous <paramref name="root"/>, ou null.</summary>
    public static SearchDropdown? FindOpen(DependencyObject? root)
    {
        if (root is null) return null;
        // The check is done before the children are visited, so the outermost open dropdown is
        // found first. The popup content is not part of the visual tree.
        if (root is SearchDropdown d && d.IsOpen) return d;

        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
            if (FindOpen(VisualTreeHelper.GetChild(root, i)) is { } found)
                return found;
        return null;
    }

    /// <summary>Met à jour la saisie et le filtre à partir de SelectedItem.</summary>
    void SyncText()
    {
        // The previous value of _busy is restored, because this method can be called while a
        // commit is in progress.
        var wasBusy = _busy;
        _busy = true;
        {
            var display = Display(SelectedItem) ?? "";
            if (DisplayBox.Text != display)
            {
                DisplayBox.Text = display;
                DisplayBox.CaretIndex = display.Length;
            }
            if (_view is not null) _view.Filter = null;
        }
        _busy = wasBusy;
    }

    bool Matches(object item, string text)
    {
        if (Display(item) is not { } v) return false;
        // The match is a substring match, ignoring case under the current culture.
        return v.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }
}
