/*
 * Dialog that loads a help text file from the Assets folder beside the application and shows it in
 * a text box. It also offers find, print, open in the default app and a shortcuts dialog. findFrom
 * carries the search position between Find Next calls, so repeated Enter presses step through the
 * matches.
 */
using BrineZo.Ui.Behaviors;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineZo.Ui.Views;

public partial class HelpDialog : Window
{
    /// <summary>
    /// Built anew on each access from the application base directory.
    /// </summary>
    private static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Help.txt");

    public HelpDialog()
    {
        InitializeComponent();
        try
        {
            // A missing file puts a message in the text area instead of throwing, so find and
            // print then work on that message.
            TextArea.Text = File.Exists(FilePath)
                ? File.ReadAllText(FilePath)
                : "Help.txt was not found at:\n" + FilePath;
        }
        catch (Exception x)
        {
            TextArea.Text = "Could not read Help.txt:\n" + x.Message;
        }
        PathText.Text = FilePath;
        Loaded += (_, _) => FindBox.Focus();
    }

    /// <summary>
    /// Index just past the last match; it is reset to 0 when nothing is found.
    /// </summary>
    private int findFrom;

    // Enter in the find box walks the matches; a search that finds
    // nothing starts again from the top.
    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        FindNext();
        e.Handled = true;
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();

    private void FindNext()
    {
        string term = FindBox.Text.Trim();
        if (term.Length == 0) { FindHint.Text = ""; return; }
        string txt = TextArea.Text;
        // Math.Min keeps the start index inside the text. Example: text "abc abc" and term "abc"
        // give a match at 0 (findFrom 3), then at 4 (findFrom 7). From 7 there is no match, so the
        // search wraps to 0.
        int i = txt.IndexOf(term, Math.Min(findFrom, txt.Length), StringComparison.OrdinalIgnoreCase);
        if (i < 0 && findFrom > 0)
            i = txt.IndexOf(term, 0, StringComparison.OrdinalIgnoreCase);   // wrap once
        // Still nothing after the wrap, so the next search starts from the top and a not-found
        // hint is shown.
        if (i < 0) { findFrom = 0; FindHint.Text = "कुछ नहीं मिला"; return; }
        findFrom = i + term.Length;
        FindHint.Text = "";
        TextArea.Focus();
        TextArea.Select(i, term.Length);
        // Scrolls so the match sits about two lines below the top; Math.Max stops the index going
        // negative near the start.
        TextArea.ScrollToLine(Math.Max(0, TextArea.GetLineIndexFromCharacterIndex(i) - 2));
    }

    private void Shortcuts_Click(object sender, RoutedEventArgs e) =>
        new ShortcutsDialog { Owner = this }.ShowDialog();

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                MessageBox.Show("Help.txt was not found at:\n" + FilePath,
                    "Ralbevel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // UseShellExecute opens the file with the app associated with its type.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(FilePath) { UseShellExecute = true });
        }
        catch (Exception x)
        {
            MessageBox.Show(x.Message, "Ralbevel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Prints the help text as a flow document in Nirmala UI, so the
    // Hindi script comes out as shown on screen.
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;
            var doc = new FlowDocument(
                new Paragraph(new Run(TextArea.Text)))
            {
                // An infinite column width with PageWidth set to the printable width lays the text
                // out as one column across each page.
                FontFamily = new FontFamily("Nirmala UI"),
                FontSize = 11,
                PagePadding = new Thickness(48),
                ColumnWidth = double.PositiveInfinity,   // paginate single column
                PageWidth = dlg.PrintableAreaWidth,
            };
            // FlowDocument exposes DocumentPaginator only through this interface.
            IDocumentPaginatorSource src = doc;
            dlg.PrintDocument(src.DocumentPaginator, "Ralbevel Help");
        }
        catch (Exception x)
        {
            MessageBox.Show(x.Message, "Ralbevel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
