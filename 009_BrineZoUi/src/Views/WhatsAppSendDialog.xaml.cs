using System.Windows;

namespace BrineZo.Ui.Views;

/// <summary>
/// Asks for the mobile number (and optionally a caption) before a PDF is handed to WhatsApp. The
/// last number used is filled in, and an empty number is refused here.
/// </summary>
public partial class WhatsAppSendDialog : Window
{
    /// <summary>
    /// Both are trimmed, so a number of only spaces counts as empty.
    /// </summary>
    public string Number => NumberBox.Text.Trim();
    public string Message => CaptionBox.Text.Trim();

    public WhatsAppSendDialog(string caption, string lastNumber)
    {
        InitializeComponent();
        CaptionBox.Text = caption;
        NumberBox.Text = lastNumber;
        Loaded += (_, _) => { NumberBox.Focus(); NumberBox.SelectAll(); };
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        if (Number.Length == 0)
        {
            MessageBox.Show("Enter the mobile number.", "Manditally",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the dialog; callers read Number and Message after a true
        // result.
        DialogResult = true;
    }
}
