/*
 * Attached Enable property that selects the existing text when a TextBox, or the text field inside
 * a DatePicker, gains keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrineZo.Ui.Behaviors
{
    public static class SelectAllOnFocus
    {
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(SelectAllOnFocus),
                new PropertyMetadata(false, OnEnableChanged));

        public static bool GetEnable(DependencyObject o) => (bool)o.GetValue(EnableProperty);
        public static void SetEnable(DependencyObject o, bool v) => o.SetValue(EnableProperty, v);

        private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool on = (bool)e.NewValue;
            if (d is TextBox tb)
            {
                // Removing the handler before adding it means repeated true values attach it only
                // once. Elements that are neither TextBox nor DatePicker are ignored.
                tb.GotKeyboardFocus -= OnGotKeyboardFocus;
                if (on) tb.GotKeyboardFocus += OnGotKeyboardFocus;
            }
            else if (d is DatePicker dp)
            {
                dp.GotKeyboardFocus -= OnDatePickerGotFocus;
                if (on) dp.GotKeyboardFocus += OnDatePickerGotFocus;
            }
        }

        private static void OnGotKeyboardFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Empty text is left as is.
            if (sender is TextBox tb && tb.Text is { Length: > 0 }) tb.SelectAll();
        }

        private static void OnDatePickerGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The DatePicker sees focus moving into its parts, and NewFocus tells whether that
            // target is a text box. Selection is deferred to Input priority and is applied only if
            // focus is still inside that box when it runs.
            if (e.NewFocus is TextBox inner && inner.Text is { Length: > 0 })
                inner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    if (inner.IsKeyboardFocusWithin) inner.SelectAll();
                });
        }
    }
}
