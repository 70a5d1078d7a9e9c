using System.Collections.Specialized;
using System.IO;
using System.Windows;
using BrineZo.Ui.Views;

namespace BrineZo.Ui;

/// <summary>
/// The shared WhatsApp flow of bills and reports: ask for the number (WhatsAppSendDialog), render
/// the PDF, put the file on the clipboard and open WhatsApp's chat with that number and the
/// caption, where the user pastes the PDF.
/// </summary>
public static class WhatsAppShare
{
    private static string LastNumberFile
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorridex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "whatsapp-last.txt");
        }
    }

    /// <summary>
    /// <paramref name="phone"/> prefills the number (a bill's party); when blank the last number used
    /// is offered. <paramref name="whole"/> marks a whole report rather than one party's bill: only
    /// then is the number remembered as the last one used.
    /// </summary>
    public static async Task SendPdfAsync(string caption, string? phone, bool whole, Func<Task<string>> render)
    {
        string last = "";
        try { if (File.Exists(LastNumberFile)) last = File.ReadAllText(LastNumberFile).Trim(); } catch { }

        var dialog = new WhatsAppSendDialog(caption, string.IsNullOrWhiteSpace(phone) ? last : phone.Trim())
        {
            Owner = Application.Current?.MainWindow is { IsLoaded: true } w ? w : null,
        };
        if (dialog.ShowDialog() != true) return;
        if (whole) { try { File.WriteAllText(LastNumberFile, dialog.Number); } catch { } }

        try
        {
            var path = await render();
            var files = new StringCollection { path };
            Clipboard.SetFileDropList(files);

            var digits = new string(dialog.Number.Where(char.IsDigit).ToArray());
            // A ten-digit Indian mobile gets the country code WhatsApp's link needs.
            if (digits.Length == 10) digits = "91" + digits;
            var url = $"https://wa.me/{digits}?text={Uri.EscapeDataString(dialog.Message)}";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
