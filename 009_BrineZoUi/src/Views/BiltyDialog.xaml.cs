/*
 * Edits a bilty bound directly to the passed model, filling the transporter details from a chosen
 * transporter record. Saving serializes the model to JSON and hands it to the caller's onSave
 * callback. Print is enabled only after a save succeeds; it writes a PDF with BiltyPdf and opens
 * it through the shell. Both actions first require a transporter name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrineZo.Reports;

namespace BrineZo.Ui.Views;

/// <summary>A transporter offered by the Select Transporter Name dropdown.</summary>
public record BiltyTransporter(string Name, string Address, string Tin, string Pan);

public partial class BiltyDialog : Window
{
    private readonly BiltyModel model;
    private readonly Func<string, Task> onSave;

    public BiltyDialog(BiltyModel model, System.Collections.Generic.IReadOnlyList<BiltyTransporter> transporters,
        Func<string, Task> onSave)
    {
        InitializeComponent();
        this.model = model;
        this.onSave = onSave;
        DataContext = model;
        TransporterCombo.ItemsSource = transporters;
        // Preselects the transporter whose name matches the model's; with no match the combo
        // starts empty.
        TransporterCombo.SelectedItem = transporters.FirstOrDefault(t => t.Name == model.TransporterName);
        PrintButton.IsEnabled = false;
    }

    // Selecting a transporter copies its name, address, TIN and PAN into the bilty.
    private void Transporter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TransporterCombo.SelectedItem is BiltyTransporter t)
        {
            model.TransporterName = t.Name;
            model.TransporterAddress = t.Address;
            model.TransporterTin = t.Tin;
            model.TransporterPan = t.Pan;
        }
    }

    private bool RequireTransporter()
    {
        if (!string.IsNullOrWhiteSpace(model.TransporterName)) return true;
        MessageBox.Show("Please select a Transporter Name. Only ledgers marked as transporter can be chosen.",
            "Bilty", MessageBoxButton.OK, MessageBoxImage.Warning);
        TransporterCombo.Focus();
        return false;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireTransporter()) return;
        try
        {
            // If onSave throws, Print stays disabled and the exception message is shown instead.
            await onSave(JsonSerializer.Serialize(model));
            PrintButton.IsEnabled = true;
            MessageBox.Show("Bilty saved.", "Bilty", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Bilty", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireTransporter()) return;
        try
        {
            // The GR number becomes part of the file name, with a timestamp to the second so
            // prints at different times get different files.
            var path = ExportPaths.File($"Bilty-{Sanitize(model.GrNo)}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
            BiltyPdf.Generate(model, path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Bilty", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Splits on characters invalid in file names and joins the pieces with underscores, trimming
    /// underscores at the ends; for example "/12/A" gives "12_A", and null gives an empty string.
    /// </summary>
    private static string Sanitize(string s) =>
        string.Join("_", (s ?? "").Split(Path.GetInvalidFileNameChars())).Trim('_');
}
