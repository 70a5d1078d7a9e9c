using System.Windows.Controls;

namespace BrineZo.Ui.Views;

/// <summary>The account groups as a tree, with add, edit and delete.</summary>
public partial class AccountGroupListView : UserControl
{
    public AccountGroupListView() => InitializeComponent();
}
