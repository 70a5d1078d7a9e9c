/*
 * Mirrors a PasswordBox's typed password into the BoundPassword attached property and writes
 * changes from elsewhere back into the box, but only while BindPassword is true. The private
 * Updating flag, kept on each box, stops the two directions from echoing: the PasswordChanged
 * handler raises it around its own write, so the change callback skips reassigning Password.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrineZo.Ui.Behaviors;

/// <summary>
/// PasswordBox.Password is not a bindable DependencyProperty, so the sign-in password
/// needs this attached-property bridge.
/// </summary>
public static class PasswordBoxAssist {
    public static readonly DependencyProperty BindPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BindPassword", typeof(bool), typeof(PasswordBoxAssist),
            new PropertyMetadata(false, OnBindPasswordChanged));

    /// <summary>
    /// No BindsTwoWayByDefault flag is given, so a binding must ask for Mode=TwoWay for typed
    /// passwords to reach its source.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(PasswordBoxAssist),
            new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

    /// <summary>
    /// Held on each box rather than in a static field, so every box has its own echo guard.
    /// </summary>
    private static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.RegisterAttached(
            "Updating", typeof(bool), typeof(PasswordBoxAssist),
            new PropertyMetadata(false));

    public static bool GetBindPassword(DependencyObject o)
        => (bool)o.GetValue(BindPasswordProperty);

    public static void SetBindPassword(DependencyObject o, bool v)
        => o.SetValue(BindPasswordProperty, v);

    public static string GetBoundPassword(DependencyObject o)
        => (string)o.GetValue(BoundPasswordProperty);

    public static void SetBoundPassword(DependencyObject o, string v)
        => o.SetValue(BoundPasswordProperty, v);

    private static bool GetUpdating(DependencyObject o)
        => (bool)o.GetValue(UpdatingProperty);

    private static void SetUpdating(DependencyObject o, bool v)
        => o.SetValue(UpdatingProperty, v);

    private static void OnBindPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not PasswordBox pb) return;

        // Unhooking on the old value and hooking on the new keeps at most one handler per box.
        if ((bool)e.OldValue) pb.PasswordChanged -= HandlePasswordChanged;
        if ((bool)e.NewValue) pb.PasswordChanged += HandlePasswordChanged;
    }

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not PasswordBox pb) return;
        if (!GetBindPassword(pb)) return;
        if (GetUpdating(pb)) return;          // we just set it from handler — echo guard

        // A null from the source is written as an empty password.
        pb.Password = (string)(e.NewValue ?? string.Empty);
    }

    private static void HandlePasswordChanged(object sender, RoutedEventArgs e) {
        var pb = (PasswordBox)sender;

        // Updating must be raised before the write and cleared after it, or the callback would
        // reassign Password while it is being read.
        SetUpdating(pb, true);
        SetBoundPassword(pb, pb.Password);
        SetUpdating(pb, false);
    }
}
