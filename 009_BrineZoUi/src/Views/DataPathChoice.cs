/*
 * Four outcomes of a data path choice; the default value is Cancelled.
 */
using System.Windows.Controls;
using BrineZo.Domain;
using BrineZo.Help;

namespace BrineZo.Ui.Views
{
    public enum DataPathChoice { Cancelled, Retry, Chosen, Exit }
}
