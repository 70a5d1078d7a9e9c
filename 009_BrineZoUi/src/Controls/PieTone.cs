using System.Windows;

namespace BrineZo.Ui.Controls
{
    /// <summary>
    /// Two tone choices, named as they stand; no chart code uses them here.
    /// </summary>
    public enum PieTone { Strong, Soft }
}
