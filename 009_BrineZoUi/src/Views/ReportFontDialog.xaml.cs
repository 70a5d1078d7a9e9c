/*
 * Lets the user choose a report font family, size scale and style, shows a live preview, and saves
 * the choices to settings. The window creates its view model, wires Done to set DialogResult, and
 * on load awaits LoadAsync before focusing the font box. LoadAsync maps the stored settings onto
 * the fixed choice lists and falls back to the first font, 100% and Regular. Save writes the
 * choices to settings and then applies them through ReportFontService before reporting true
 * through Done. Cancel reports false.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrineZo.Reports;

namespace BrineZo.Ui.Views;

public partial class ReportFontDialog : Window
{
    public ReportFontDialog()
    {
        InitializeComponent();
        var vm = new ReportFontDialogViewModel();
        DataContext = vm;
        // Setting DialogResult closes the modal window, so the commands close it through this
        // callback without referencing the view.
        vm.Done = ok => DialogResult = ok;
        Loaded += async (_, _) => { await vm.LoadAsync(); FontBox.Focus(); };
    }
}

public partial class ReportFontDialogViewModel : ObservableObject
{
    public record SizeChoice(string Name, double Scale)
    {
        public override string ToString() => Name;
    }

    public IReadOnlyList<string> Fonts { get; } = new[]
    {
        "Segoe UI", "Nirmala UI", "Calibri", "Arial", "Times New Roman", "Consolas"
    };

    public IReadOnlyList<SizeChoice> Sizes { get; } = new[]
    {
        new SizeChoice("Smaller  (90%)", .9),
        new SizeChoice("Normal  (100%)", 1),
        new SizeChoice("Larger  (110%)", 1.10),
        new SizeChoice("Largest  (125%)", 1.25)
    };

    public IReadOnlyList<string> Styles { get; } = new[] { "Regular", "Bold", "Italic" };

    [ObservableProperty] string selectedFont = "Segoe UI";
    [ObservableProperty] SizeChoice? selectedSize;
    [ObservableProperty] string selectedStyle = "Regular";

    /// <summary>
    /// The preview properties are computed, so each selection change raises notifications for the
    /// preview properties it feeds. A style change affects both weight and slant.
    /// </summary>
    partial void OnSelectedFontChanged(string value) => OnPropertyChanged(nameof(PreviewFont));
    partial void OnSelectedSizeChanged(SizeChoice? value) => OnPropertyChanged(nameof(PreviewSize));
    partial void OnSelectedStyleChanged(string value)
    {
        OnPropertyChanged(nameof(PreviewWeight));
        OnPropertyChanged(nameof(PreviewStyle));
    }

    public Action<bool>? Done { get; set; }
    public System.Windows.Media.FontFamily PreviewFont => new(SelectedFont);
    /// <summary>
    /// For example, Larger (1.10) gives 1.1 times the base screen size, and no selection counts as
    /// 1.
    /// </summary>
    public double PreviewSize => ReportFontService.BaseScreenSize * (SelectedSize?.Scale ?? 1);
    public System.Windows.FontWeight PreviewWeight => ReportPdfModel.BoldFromStyle(SelectedStyle) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
    public System.Windows.FontStyle PreviewStyle => ReportPdfModel.ItalicFromStyle(SelectedStyle) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;

    public async Task LoadAsync()
    {
        // If loading fails, the selections keep their field defaults, and only the size, which has
        // no default, is set to Normal.
        try
        {
            var cfg = await AppServices.Masters.GetSettingsAsync();
            var font = PdfExporter.ReportFont(cfg);
            var scale = PdfExporter.ReportScale(cfg);
            var style = PdfExporter.ReportStyle(cfg);

            SelectedFont = Fonts.FirstOrDefault(f => f == font) ?? Fonts[0];
            // Scales are matched within 0.001, so a stored value near 1.1 still selects Larger.
            // Any other value falls back to Normal.
            SelectedSize = Sizes.FirstOrDefault(z => Math.Abs(z.Scale - scale) < 0.001) ?? Sizes.First(z => z.Scale == 1);
            SelectedStyle = Styles.FirstOrDefault(z => z == style) ?? "Regular";
        }
        catch { SelectedSize ??= Sizes.First(z => z.Scale == 1); }
    }

    [RelayCommand]
    void Reset()
    {
        SelectedFont = "Segoe UI";
        SelectedSize = Sizes.First(z => z.Scale == 1);
        SelectedStyle = "Regular";
    }

    [RelayCommand]
    async Task SaveAsync()
    {
        // The settings are saved before they are applied, so a failed save shows a warning, leaves
        // the current report font as it was and keeps the dialog open.
        var scale = SelectedSize?.Scale ?? 1.0;
        try
        {
            await AppServices.Masters.SaveSettingsAsync(ReportFontService.ToSettings(SelectedFont, scale, SelectedStyle));
            ReportFontService.Apply(SelectedFont, scale, SelectedStyle);
            Done?.Invoke(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Report Font", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    void Cancel() => Done?.Invoke(false);
}
