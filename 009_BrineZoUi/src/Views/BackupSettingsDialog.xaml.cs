/*
 * A dialog over one BackupConfig, loaded when the window is created. The constructor copies its
 * folders, auto-on-close flag and keep counts into the controls. Store checks those controls,
 * writes them back and saves the config. Both Save and Backup now go through Store first, so a
 * manual backup runs with the settings shown on screen.
 */
using System.Windows;

namespace BrineZo.Ui.Views;

/// <summary>Edits the backup settings (folders, automatic backup, how many to keep) and takes a
/// backup of the selected company on demand.</summary>
public partial class BackupSettingsDialog : Window
{
    private readonly string? companyNumber;
    private readonly BackupConfig cfg = BackupConfig.Load();

    public BackupSettingsDialog(string? companyNumber)
    {
        InitializeComponent();
        this.companyNumber = companyNumber;
        foreach (var d in cfg.Destinations) FolderList.Items.Add(d);
        AutoBox.IsChecked = cfg.AutoOnClose;
        DailyBox.Text = cfg.KeepDaily.ToString();
        WeeklyBox.Text = cfg.KeepWeekly.ToString();
        MonthlyBox.Text = cfg.KeepMonthly.ToString();
        // Without a company there is nothing to back up, so the button stays off; BackupNow_Click
        // checks this again.
        NowButton.IsEnabled = companyNumber is not null;
        // The status shows this company's last backup line when the config has one, and otherwise
        // the config's last general message.
        StatusText.Text = companyNumber is not null && cfg.LastBackupLine(companyNumber) is { } line ? line.Text : cfg.LastMessage;
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a backup folder" };
        // A cancelled picker adds nothing, and a folder already in the list is not added twice.
        if (dialog.ShowDialog(this) == true && !FolderList.Items.Contains(dialog.FolderName))
            FolderList.Items.Add(dialog.FolderName);
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is { } item) FolderList.Items.Remove(item);
    }

    /// <summary>Writes the boxes back into the settings and saves them; false when a count is not a number.</summary>
    private bool Store()
    {
        // Negative counts are refused too. For example, "3" passes, while "-1" or "2.5" shows the
        // warning and nothing is saved.
        if (!int.TryParse(DailyBox.Text, out var daily) || !int.TryParse(WeeklyBox.Text, out var weekly)
            || !int.TryParse(MonthlyBox.Text, out var monthly) || daily < 0 || weekly < 0 || monthly < 0)
        {
            MessageBox.Show("Enter how many backups to keep as whole numbers.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        cfg.Destinations = FolderList.Items.Cast<string>().ToList();
        cfg.AutoOnClose = AutoBox.IsChecked == true;
        cfg.KeepDaily = daily;
        cfg.KeepWeekly = weekly;
        cfg.KeepMonthly = monthly;
        cfg.Save();
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Store()) DialogResult = true;
    }

    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        if (companyNumber is null || !Store()) return;
        NowButton.IsEnabled = false;
        StatusText.Text = "Backing up…";
        // The button stays off while the backup runs, so it cannot be started twice. The finally
        // block turns it back on even after an error, whose message replaces the status.
        try { StatusText.Text = (await BackupRunner.NowAsync(companyNumber)).Message; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { NowButton.IsEnabled = true; }
    }
}
