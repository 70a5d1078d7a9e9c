using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// The App Folders screen: one <see cref="FolderRowVm"/> per folder of <see cref="AppFolders.All"/>, saved together.
/// </summary>
public partial class AppFoldersViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public AppFoldersViewModel(MainViewModel main) => _main = main;

    /// <summary>Set by the Configuration hub; Close calls it.</summary>
    public Action? OnClose { get; set; }

    [ObservableProperty] private List<FolderRowVm> rows = [];

    public async Task InitializeAsync() => Rows = await FolderRowVm.LoadAllAsync();

    [RelayCommand]
    private async Task SaveAsync()
    {
        await FolderRowVm.SaveAllAsync(Rows);
        _main.StatusText = "Folders saved.";
        Close();
    }

    [RelayCommand]
    private void Close() => OnClose?.Invoke();
}
