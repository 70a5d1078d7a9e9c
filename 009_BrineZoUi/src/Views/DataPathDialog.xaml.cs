/*
 * Asks the user how to deal with an unreachable data folder: choose a new one, retry the saved
 * one, or exit the application. AskUntilResolved shows a fresh dialog in a loop while the catalog
 * still reports its saved root missing. Each pass reads the Choice that a button set before
 * closing with DialogResult true. Browse passes the picked folder to CompanyCatalog.SetDataRoot;
 * if that throws, the exception message appears in the note text and the dialog stays open.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace BrineZo.Ui.Views;

public partial class DataPathDialog : System.Windows.Window
{
    /// <summary>
    /// Only the three buttons assign this, so it keeps its default value when the window is closed
    /// with Escape.
    /// </summary>
    public DataPathChoice Choice { get; private set; }

    public DataPathDialog(string savedPath)
    {
        this.InitializeComponent();
        PathText.Text = savedPath;
        base.PreviewKeyDown += delegate (object _, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                base.Close();
            }
        };
    }

    public void ShowStillMissing(string path)
    {
        NoteText.Text = "Still cannot reach " + path;
        NoteText.Visibility = Visibility.Visible;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog folder = new OpenFolderDialog
        {
            Title = "Select the Ralbevel data folder",
            InitialDirectory = AppContext.BaseDirectory
        };
        // Cancelling the folder picker leaves this dialog open.
        if (!folder.ShowDialog().GetValueOrDefault())
        {
            return;
        }
        try
        {
            CompanyCatalog.SetDataRoot(folder.FolderName);
            Choice = DataPathChoice.Chosen;
            base.DialogResult = true;
        }
        catch (Exception ex)
        {
            NoteText.Text = ex.Message;
            NoteText.Visibility = Visibility.Visible;
        }
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        Choice = DataPathChoice.Retry;
        base.DialogResult = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Choice = DataPathChoice.Exit;
        base.DialogResult = true;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Returns true when a folder is chosen or the saved root becomes reachable. Exit requests
    /// shutdown and returns false, and any other choice also returns false. After a Retry that
    /// still fails, the next dialog shows the still-missing note.
    /// </summary>
    public static bool AskUntilResolved(Window? owner)
    {
        bool stillMissing = false;
        while (CompanyCatalog.IsSavedDataRootMissing)
        {
            DataPathDialog dataPathDialog = new DataPathDialog(CompanyCatalog.DataRoot);
            if (owner != null && owner != dataPathDialog)
            {
                dataPathDialog.Owner = owner;
            }
            if (stillMissing)
            {
                dataPathDialog.ShowStillMissing(CompanyCatalog.DataRoot);
            }
            dataPathDialog.ShowDialog();
            switch (dataPathDialog.Choice)
            {
                case DataPathChoice.Chosen:
                    return true;
                case DataPathChoice.Retry:
                    stillMissing = CompanyCatalog.IsSavedDataRootMissing;
                    break;
                case DataPathChoice.Exit:
                    System.Windows.Application.Current.Shutdown();
                    return false;
                default:
                    return false;
            }
        }
        return true;
    }
}
