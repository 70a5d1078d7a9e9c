using System.Windows.Controls;
namespace BrineZo.Ui.Views;
public partial class NumberSeriesConfigView : UserControl { public NumberSeriesConfigView() => InitializeComponent(); }
