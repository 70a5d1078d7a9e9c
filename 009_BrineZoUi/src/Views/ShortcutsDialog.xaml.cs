/*
 * Shows a keyboard-shortcut reference read from a text file under the application's Assets folder.
 * The same path drives the on-screen text, the path label, the Open button and printing. A missing
 * or unreadable file becomes a message in the text area or a warning box, so the dialog still
 * opens.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrineZo.Ui.Views;

public partial class ShortcutsDialog : Window
{
    /// <summary>
    /// Built from AppContext.BaseDirectory on every access, so it points at the install folder and
    /// not at the current working directory.
    /// </summary>
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "Assets", "Shortcuts.txt");

    public ShortcutsDialog()
    {
        InitializeComponent();
        // A read failure, such as a locked file, is shown in the text area instead of throwing out
        // of the constructor.
        try
        {
            TextArea.Text = File.Exists(FilePath)
                ? File.ReadAllText(FilePath)
                : "Shortcuts.txt was not found at:\n" + FilePath;
        }
        catch (Exception ex) { TextArea.Text = "Could not read Shortcuts.txt:\n" + ex.Message; }
        PathText.Text = FilePath;
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                MessageBox.Show("Shortcuts.txt was not found at:\n" + FilePath, "Manditally",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // UseShellExecute = true lets the shell open the .txt file in its associated editor;
            // without it, Process.Start would try to run the text file as a program.
            Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            // A cancelled or closed print dialog returns false or null, and nothing is printed.
            if (dlg.ShowDialog() != true) return;
            var doc = new FlowDocument(new Paragraph(new Run(TextArea.Text)))
            {
                // An infinite ColumnWidth keeps the text in one column, and PageWidth is set to
                // the printer's printable area so lines wrap to the page.
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                PagePadding = new Thickness(48),
                ColumnWidth = double.PositiveInfinity,
                PageWidth = dlg.PrintableAreaWidth,
            };
            // The cast is needed because FlowDocument exposes DocumentPaginator only through the
            // IDocumentPaginatorSource interface.
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Keyboard Shortcuts");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
