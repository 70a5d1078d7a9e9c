using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BrineZo.Ui.Views;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// One row of the App Folders screen. Shows a folder's name, what's saved in it, and where
/// it currently is, with Browse / Use default / Open.
///
/// The saved path IS the setting: blank means "the built-in folder"; anything else is a
/// full path stored under the kind's setting key.
/// </summary>
public partial class FolderRowVm : ObservableObject
{
    public FolderRowVm(AppFolderKind kind, string? savedPath)
    {
        Kind = kind;
        // An empty or whitespace saved path shows the built-in folder, so Path itself is not blank
        // after loading.
        path = string.IsNullOrWhiteSpace(savedPath) ? kind.Default() : savedPath;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Note))]
    private string path;

    public AppFolderKind Kind { get; }

    public string Name => Kind.Name;
    public string What => Kind.What;

    /// <summary>True when this is just its built-in folder, i.e. nobody has pointed it anywhere.</summary>
    public bool IsDefault =>
        string.IsNullOrWhiteSpace(Path)
        || string.Equals(Path.Trim().TrimEnd('\\'), Kind.Default().TrimEnd('\\'),
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>What goes into the setting when the screen is saved - blank for "the default".</summary>
    public string SettingValue => IsDefault ? "" : Path.Trim();

    /// <summary>
    /// The note under the path - whether it is the built-in folder, and otherwise whether
    /// the typed folder already exists.
    /// </summary>
    public string Note
    {
        get
        {
            if (IsDefault)
                return "This is the built-in folder - it follows the company and financial year on its own.";
            // Checked each time the note is read, so it reflects the disk at that moment.
            return Directory.Exists(Path.Trim())
                ? "This folder is in place."
                : "This folder does not exist yet - it will be made when it is first needed.";
        }
    }

    [RelayCommand]
    private void Browse()
    {
        var start = string.IsNullOrWhiteSpace(Path) ? Kind.Default() : Path.Trim();
        var dlg = new OpenFolderDialog
        {
            Title            = Kind.Name,
            InitialDirectory = Directory.Exists(start) ? start : AppContext.BaseDirectory
        };
        if (dlg.ShowDialog() == true) Path = dlg.FolderName;
    }

    [RelayCommand]
    private void UseDefault() => Path = Kind.Default();

    /// <summary>Makes sure the folder is there, then opens it.</summary>
    [RelayCommand]
    private void Open()
    {
        // A blank path opens the folder in use now, not necessarily the built-in one.
        var target = string.IsNullOrWhiteSpace(Path) ? Kind.Current() : Path.Trim();
        try
        {
            // Create the folder first so opening it works even before the app has used it; a no-op
            // when it already exists.
            Directory.CreateDirectory(target);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageDialog.Show(Kind.Name, ex.Message, MessageDialog.Kind.Success);
        }
    }

    public static async Task<List<FolderRowVm>> LoadAllAsync()
    {
        var saved = new Dictionary<string, string>();
        // If settings cannot be read, every row starts at its built-in folder rather than the
        // screen failing.
        try { saved = await AppServices.Masters.GetSettingsAsync(); } catch { }

        return AppFolders.All.Select(k =>
            new FolderRowVm(k, saved.GetValueOrDefault(k.SettingKey, ""))).ToList();
    }

    public static async Task SaveAllAsync(IEnumerable<FolderRowVm> rows)
    {
        // Default rows are saved as blank so they keep following the built-in location.
        await AppServices.Masters.SaveSettingsAsync(
            rows.ToDictionary(r => r.Kind.SettingKey, r => r.SettingValue));
        await AppServices.RefreshOptionsAsync();
    }
}
