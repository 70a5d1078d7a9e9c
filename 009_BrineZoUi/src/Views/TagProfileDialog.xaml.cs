/*
 * Lets the user edit a TagProfile bound as the data context, and accepts only when the profile has
 * a non-blank name and a column count above zero.
 */
using System.Windows;
using BrineZo.Domain.Entities;

namespace BrineZo.Ui.Views;

/// <summary>Edits the tag sheet layout, in millimetres, like the cheque format dialog.</summary>
public partial class TagProfileDialog : Window
{
    public TagProfile Profile { get; }

    public TagProfileDialog(TagProfile profile)
    {
        InitializeComponent();
        Profile = profile;
        DataContext = Profile;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Profile.Name) || Profile.Columns <= 0)
        {
            MessageBox.Show("Enter a layout name and at least one column.", "Tag Layout", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The warning leaves the dialog open for correction.
            return;
        }
        DialogResult = true;
    }
}
