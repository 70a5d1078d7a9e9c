using System.Windows;

namespace BrineZo.Ui.Controls
{
    /// <summary>
    /// A slice's tone: Strong draws the accent lightly washed, Soft heavily (PieChart.ToneBrush).
    /// </summary>
    public enum PieTone { Strong, Soft }
}
