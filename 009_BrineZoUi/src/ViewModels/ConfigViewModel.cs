using System.Windows;
using BrineZo.Domain.Entities;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.Ui.ViewModels;

/// <summary>
/// The Configuration hub: opens the configuration screens (expenses, due days, options, number series, TDS, app folders)
/// inside itself and the settings dialogs (email, print layout, report font, cheque layout) over
/// the window, and on close returns to the screen that opened it.
/// </summary>
public partial class ConfigViewModel : ObservableObject
{
    private readonly MainViewModel main;

    public ConfigViewModel(MainViewModel main) => this.main = main;

    /// <summary>The screen Configuration was opened from, and its menu key; Close returns there.</summary>
    public object? ReturnTo { get; init; }
    public string? ReturnKey { get; init; }

    /// <summary>The form whose expense presets the Expenses screen opens at (a bill's own Configuration button).</summary>
    public string? PreferredFormCode { get; init; }

    /// <summary>Set by a host window (a bill's popup); when set, Close calls it instead of returning.</summary>
    public Action? OnClose { get; set; }

    /// <summary>The configuration screen shown inside the hub; null shows the hub's list.</summary>
    [ObservableProperty] private object? page;

    /// <summary>The hub opens on its list; nothing to load.</summary>
    public Task InitializeAsync() => Task.CompletedTask;

    [RelayCommand]
    private Task OpenExpensesAsync()
    {
        var vm = new ExpensesConfigViewModel(main) { OnClose = BackToList };
        Page = vm;
        return vm.InitializeAsync(PreferredFormCode);
    }

    [RelayCommand]
    private Task OpenDueDaysAsync()
    {
        if (MainViewModel.Blocks("duedaysconfig")) return Task.CompletedTask;
        var vm = new DueDaysConfigViewModel(main) { OnClose = BackToList };
        Page = vm;
        return vm.InitializeAsync();
    }

    [RelayCommand]
    private Task OpenOptionsAsync()
    {
        var vm = new OptionsConfigViewModel(main) { OnClose = BackToList };
        Page = vm;
        return vm.InitializeAsync();
    }

    [RelayCommand]
    private Task OpenNumberSeriesAsync()
    {
        var vm = new NumberSeriesConfigViewModel(main) { OnClose = BackToList };
        Page = vm;
        return vm.InitializeAsync();
    }

    [RelayCommand]
    private Task OpenTdsAsync()
    {
        if (MainViewModel.Blocks("tdsconfig")) return Task.CompletedTask;
        var vm = new TdsConfigViewModel(main) { OnClose = BackToList };
        Page = vm;
        return vm.InitializeAsync();
    }

    [RelayCommand]
    private Task OpenFoldersAsync()
    {
        var vm = new AppFoldersViewModel(main) { OnClose = BackToList };
        Page = vm;
        return vm.InitializeAsync();
    }

    [RelayCommand] private void OpenEmail() => ShowDialog(new SmtpSettingsDialog());
    [RelayCommand] private void OpenPrintLayout() => ShowDialog(new PrintLayoutDialog());
    [RelayCommand] private void OpenReportFont() => ShowDialog(new ReportFontDialog());

    /// <summary>The cheque layout: the first saved profile, or the standard one; saved on OK.</summary>
    [RelayCommand]
    private async Task OpenChequeProfileAsync()
    {
        try
        {
            var profile = (await AppServices.Masters.GetChequeProfilesAsync()).FirstOrDefault() ?? ChequeLibrary.Standard();
            if (ShowDialog(new ChequeProfileDialog(profile)) == true)
            {
                await AppServices.Masters.SaveChequeProfileAsync(profile);
                main.StatusText = "Cheque layout saved.";
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void BackToList() => Page = null;

    [RelayCommand]
    private void Close()
    {
        if (OnClose is { } close) close();
        else main.ReturnFromConfig(ReturnTo, ReturnKey);
    }

    private static bool? ShowDialog(Window dialog)
    {
        if (Application.Current?.MainWindow is { IsLoaded: true } owner) dialog.Owner = owner;
        return dialog.ShowDialog();
    }
}
