/*
 * Modal prompt for a single date, held in the SelectedDate dependency property. On load it focuses
 * the text box inside the date field's template and selects its text, so typing replaces the
 * initial date. Return in the field moves focus to OK, and Escape closes the dialog. OK sets
 * DialogResult only when a date is present.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrineZo.Ui.Views;

public partial class DateInputDialog : System.Windows.Window
{
    /// <summary>
    /// Registering this as a dependency property lets XAML bind to it. Its default value is null.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register("SelectedDate", typeof(DateTime?), typeof(DateInputDialog));

    public DateTime? SelectedDate
    {
        get
        {
            return (DateTime?)GetValue(SelectedDateProperty);
        }
        set
        {
            SetValue(SelectedDateProperty, value);
        }
    }

    public DateInputDialog(string title, string prompt, DateTime initial)
    {
        this.InitializeComponent();
        base.Title = title;
        TitleText.Text = title;
        PromptText.Text = prompt;
        SelectedDate = initial;
        base.Loaded += delegate
        {
            // The template has to be applied before the inner text box that FindTextBox searches
            // for exists in the visual tree.
            DateField.ApplyTemplate();
            TextBox textBox = FindTextBox(DateField);
            if (textBox != null)
            {
                textBox.Focus();
                // SelectAll is queued at Input priority so that it runs after the pending focus
                // change has been processed.
                textBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(textBox.SelectAll));
            }
            else
            {
                DateField.Focus();
            }
        };
    }

    private static TextBox? FindTextBox(DependencyObject root)
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childrenCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox result)
            {
                return result;
            }
            TextBox textBox = FindTextBox(child);
            if (textBox != null)
            {
                return textBox;
            }
        }
        return null;
    }

    private void DateField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            // Return moves focus to OK rather than accepting directly. A focused WPF button then
            // clicks on the next Return.
            OkButton.Focus();
            e.Handled = true;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Handling Escape in the preview phase closes the dialog before any child control can
            // consume the key.
            e.Handled = true;
            Close();
        }
        else
        {
            base.OnPreviewKeyDown(e);
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With no date the dialog stays open and DialogResult is left unset.
        if (SelectedDate.HasValue)
        {
            base.DialogResult = true;
        }
    }

}
