/*
 * Loads the bill print settings from AppServices.Masters when the window is shown and lets the
 * user edit them: the bill template, a logo and a signature image, header/footer and detail
 * options, and the Form-I / Form-J options. On Save it writes every key back. Until then, the logo
 * and signature bytes and the Form-I / Form-J values are held in fields, while the check boxes are
 * read directly. Template, logo, signature and header/footer changes call RenderPreviewAsync. That
 * method draws a sample bill on a worker thread and uses a counter so that only the newest request
 * updates the preview.
 */
using System.IO;
using System.Windows;
using BrineZo.Reports;
using Microsoft.Win32;

namespace BrineZo.Ui.Views;

/// <summary>
/// Print layout: the bill template, the company logo and signature, and the Form-I / Form-J
/// print settings, with a preview of a sample bill.
/// </summary>
public partial class PrintLayoutDialog : Window
{
    /// <summary>
    /// Image bytes held in memory until Save. A null or zero-length array is treated as no image
    /// throughout.
    /// </summary>
    private byte[]? logo;
    private byte[]? signature;

    // Form-I / Form-J print settings, edited in their own dialog.
    private bool formTwoUp;
    private bool formPrePrinted;
    /// <summary>
    /// Offsets are kept as the stored text and passed through to the settings dialog and back
    /// unchanged. This window never parses them.
    /// </summary>
    private string formOffsetX = "";
    private string formOffsetY = "";

    /// <summary>
    /// Raised by each RenderPreviewAsync call, so a finished render can tell whether a newer one
    /// has started since.
    /// </summary>
    private int renderToken;

    public PrintLayoutDialog()
    {
        InitializeComponent();
        TemplateList.ItemsSource = BillTemplates.All;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Stored flags are compared with "1". A missing key is not "1", so its box starts
            // unchecked.
            var settings = await AppServices.Masters.GetSettingsAsync();

            logo = CompanyLogo.Decode(settings.GetValueOrDefault("company.logo", ""));
            PrintLogoBox.IsChecked = settings.GetValueOrDefault("company.logo.on_bill") == "1";
            signature = CompanyLogo.Decode(settings.GetValueOrDefault("company.signature", ""));
            PrintSignBox.IsChecked = settings.GetValueOrDefault("company.signature.on_bill") == "1";
            SwapHeaderFooterBox.IsChecked = settings.GetValueOrDefault("bill.template.swap_header_footer") == "1";
            CalcDetailBox.IsChecked = settings.GetValueOrDefault("bill.template.calc_detail") == "1";
            PackingListBox.IsChecked = settings.GetValueOrDefault("bill.template.packing_list") == "1";

            FormIDetailBox.IsChecked = settings.GetValueOrDefault("bill.template.form_i_detail") == "1";
            formTwoUp = settings.GetValueOrDefault("print.form_ij.two_up") == "1";
            formPrePrinted = settings.GetValueOrDefault("print.form_ij.preprinted") == "1";
            formOffsetX = settings.GetValueOrDefault("print.form_ij.offset_x", "");
            formOffsetY = settings.GetValueOrDefault("print.form_ij.offset_y", "");
            ShowFormPrintSummary();

            // Selecting the template here raises Template_SelectionChanged, which starts a render
            // of its own. The render at the end of this method supersedes it through the token.
            TemplateList.SelectedItem = BillTemplates.Get(settings.GetValueOrDefault("bill.template", ""));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a load failure the first template is picked so the list is never left without
            // a selection.
            TemplateList.SelectedIndex = 0;
        }

        // These run after the try/catch so the image panels and the preview are refreshed even
        // when loading failed.
        ShowLogo();
        ShowSignature();
        await RenderPreviewAsync();
    }

    /// <summary>
    /// Falls back to BillTemplates.Mandi when nothing is selected.
    /// </summary>
    private string SelectedKey => (TemplateList.SelectedItem as BillTemplate)?.Key ?? BillTemplates.Mandi;

    /// <summary>The logo exactly as the preview has to draw it.</summary>
    private byte[]? PreviewLogo => PrintLogoBox.IsChecked == true ? logo : null;

    /// <summary>
    /// Like PreviewLogo: the signature only reaches the preview when its box is checked.
    /// </summary>
    private byte[]? PreviewSignature => PrintSignBox.IsChecked == true ? signature : null;

    private async void Template_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => await RenderPreviewAsync();

    private async void PrintLogo_Toggled(object sender, RoutedEventArgs e)
        => await RenderPreviewAsync();

    private async void SwapHeaderFooter_Toggled(object sender, RoutedEventArgs e)
        => await RenderPreviewAsync();

    /// <summary>
    /// Draws the sample bill as it will print. A newer request supersedes an older one
    /// mid-flight, because the template list and these three boxes all ask for a fresh
    /// picture on their own.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        // Change events can fire before the window has loaded. LoadAsync renders once itself
        // afterwards, so earlier requests are dropped.
        if (!IsLoaded) return;

        // Example: call A gets token 1 and starts drawing, then call B gets token 2. When A
        // finishes, 1 != 2, so A returns without touching the preview and only B's picture is
        // shown.
        int token = ++renderToken;
        string key = SelectedKey;
        // Control state is read here on the UI thread, because WPF controls cannot be touched from
        // inside Task.Run. It also fixes the inputs for this request.
        byte[]? withLogo = PreviewLogo;
        byte[]? withSign = PreviewSignature;
        bool swap = SwapHeaderFooterBox.IsChecked == true;

        PreviewStatus.Text = "Rendering preview…";
        PreviewStatus.Visibility = Visibility.Visible;

        try
        {
            // Drawing runs on the thread pool so the window stays responsive. Only the first page
            // is shown.
            List<byte[]> pages = await Task.Run(()
                => BillTemplates.SampleImages(key, withLogo, swap, withSign));

            if (token != renderToken) return;

            // An empty page list or an undecodable first page leaves Source null, and the status
            // text then stays visible with a failure message.
            BillPreview.Source = pages.Count > 0 ? ToImage(pages[0]) : null;
            PreviewStatus.Visibility = BillPreview.Source == null ? Visibility.Visible : Visibility.Collapsed;
            if (BillPreview.Source == null) PreviewStatus.Text = "Preview could not be drawn.";
        }
        catch (Exception ex)
        {
            // A failure from a superseded request must not overwrite a newer preview.
            if (token != renderToken) return;
            BillPreview.Source = null;
            PreviewStatus.Text = "Preview could not be drawn: " + ex.Message;
            PreviewStatus.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Decodes on the thread it is asked from and seals the result there too, so nothing is
    /// ever lazily decoded later from whichever thread binding happens to be on.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? ToImage(byte[] bytes)
    {
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // MemoryStream afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            // A frozen image is immutable and can be used from any thread.
            image.Freeze();
            return image;
        }
        catch
        {
            // Any decode failure becomes null. Callers treat null as "not a readable image", both
            // when choosing a file and when drawing the preview.
            return null;
        }
    }

    /// <summary>
    /// Syncs the logo panel and buttons with the logo field. With no logo, PrintLogoBox is disabled
    /// but keeps its checked state; Save writes "0" for it in that case.
    /// </summary>
    private void ShowLogo()
    {
        if (logo is { Length: > 0 })
        {
            LogoPreview.Source = ToImage(logo);
            NoLogoText.Visibility = Visibility.Collapsed;
            LogoText.Text = "Logo set  ·  " + CompanyLogo.Describe(logo.Length);
            RemoveButton.IsEnabled = true;
            PrintLogoBox.IsEnabled = true;
        }
        else
        {
            LogoPreview.Source = null;
            NoLogoText.Visibility = Visibility.Visible;
            LogoText.Text = "No logo set.";
            RemoveButton.IsEnabled = false;
            PrintLogoBox.IsEnabled = false;
        }
    }

    private async void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the company logo",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg|Bitmap|*.bmp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        // Read gives null with a reason when it rejects the file. The reason may be empty, so a
        // generic message is the fallback.
        byte[]? bytes = CompanyLogo.Read(dialog.FileName, out string reason);
        if (bytes == null)
        {
            MessageBox.Show(reason.Length > 0 ? reason : "That image could not be read.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The bytes also have to decode through ToImage. A file WPF cannot show is rejected before
        // it replaces the current logo.
        if (ToImage(bytes) == null)
        {
            MessageBox.Show("That file is not an image Windows can read. Try a PNG or JPG.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The field changes only after both checks pass, so a rejected file leaves the previous
        // logo in place.
        logo = bytes;
        ShowLogo();
        if (PrintLogoBox.IsChecked != true) PrintLogoBox.IsChecked = true;   // picking one means wanting it used
        else await RenderPreviewAsync();                                     // already checked, so .Checked does not fire
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Remove the company logo?", "Manditally",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // No check box changes here, so the preview has to be redrawn explicitly.
        logo = null;
        ShowLogo();
        await RenderPreviewAsync();
    }

    /// <summary>
    /// Mirrors ShowLogo for the signature field and its controls.
    /// </summary>
    private void ShowSignature()
    {
        if (signature is { Length: > 0 })
        {
            SignPreview.Source = ToImage(signature);
            NoSignText.Visibility = Visibility.Collapsed;
            SignText.Text = "Signature set  ·  " + CompanyLogo.Describe(signature.Length);
            RemoveSignButton.IsEnabled = true;
            PrintSignBox.IsEnabled = true;
        }
        else
        {
            SignPreview.Source = null;
            NoSignText.Visibility = Visibility.Visible;
            SignText.Text = "No signature set.";
            RemoveSignButton.IsEnabled = false;
            PrintSignBox.IsEnabled = false;
        }
    }

    private async void ChooseSign_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the signature and stamp",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg|Bitmap|*.bmp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        // Same two-stage check as Choose_Click: Read first, then a WPF decode.
        byte[]? bytes = CompanyLogo.Read(dialog.FileName, out string reason);
        if (bytes == null)
        {
            MessageBox.Show(reason.Length > 0 ? reason : "That image could not be read.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ToImage(bytes) == null)
        {
            MessageBox.Show("That file is not an image Windows can read. Try a PNG or JPG.",
                "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        signature = bytes;
        ShowSignature();
        if (PrintSignBox.IsChecked != true) PrintSignBox.IsChecked = true;  // picking one means wanting it used
        else await RenderPreviewAsync();                                    // already checked, so .Checked does not fire
    }

    private async void RemoveSign_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Remove the signature and stamp?", "Manditally",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // As with the logo, the preview is redrawn explicitly because no box toggles.
        signature = null;
        ShowSignature();
        await RenderPreviewAsync();
    }

    private async void PrintSign_Toggled(object sender, RoutedEventArgs e)
        => await RenderPreviewAsync();

    private void FormPrintSettings_Click(object sender, RoutedEventArgs e)
    {
        // The current values seed the dialog, so a cancel leaves the fields untouched. Accepted
        // changes are only held in memory until Save_Click.
        var dialog = new FormPrintSettingsDialog(formTwoUp, formPrePrinted, formOffsetX, formOffsetY) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        formTwoUp = dialog.TwoCopiesPerPage;
        formPrePrinted = dialog.PrePrinted;
        formOffsetX = dialog.OffsetX;
        formOffsetY = dialog.OffsetY;
        ShowFormPrintSummary();
    }

    /// <summary>Shows the chosen Form-I / Form-J options on the button that edits them.</summary>
    private void ShowFormPrintSummary()
    {
        // Example: two-up and pre-printed both set gives "Form-I / Form-J Printing…   (2 copies /
        // page · pre-printed)". With neither set, the suffix is left off. Offsets are never shown.
        var parts = new List<string>();
        if (formTwoUp) parts.Add("2 copies / page");
        if (formPrePrinted) parts.Add("pre-printed");
        FormPrintButton.Content = "Form-I / Form-J Printing…"
            + (parts.Count == 0 ? "" : "   (" + string.Join(" · ", parts) + ")");
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var masters = AppServices.Masters;
            // Every key is written on each save, with flags as "1" or "0", which are the same
            // values LoadAsync compares against.
            var values = new Dictionary<string, string>
            {
                ["bill.template"] = SelectedKey,
                ["bill.template.swap_header_footer"] = SwapHeaderFooterBox.IsChecked == true ? "1" : "0",
                ["bill.template.calc_detail"] = CalcDetailBox.IsChecked == true ? "1" : "0",
                ["bill.template.packing_list"] = PackingListBox.IsChecked == true ? "1" : "0",
                ["bill.template.form_i_detail"] = FormIDetailBox.IsChecked == true ? "1" : "0",
                ["print.form_ij.two_up"] = formTwoUp ? "1" : "0",
                ["print.form_ij.preprinted"] = formPrePrinted ? "1" : "0",
                ["print.form_ij.offset_x"] = formOffsetX,
                ["print.form_ij.offset_y"] = formOffsetY,
                ["company.logo"] = CompanyLogo.Encode(logo),
                ["company.logo.on_bill"] = logo is { Length: > 0 } && PrintLogoBox.IsChecked == true ? "1" : "0",
                ["company.signature"] = CompanyLogo.Encode(signature),
                ["company.signature.on_bill"] = signature is { Length: > 0 } && PrintSignBox.IsChecked == true ? "1" : "0"
            };
            await masters.SaveSettingsAsync(values);
            // DialogResult is set only after a successful save. On an exception the window stays
            // open with the message, so the user can try again.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Manditally", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
