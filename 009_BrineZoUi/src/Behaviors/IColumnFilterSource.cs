/*
 * Declares a string-keyed column filter contract: the values a column offers, the values chosen,
 * applying and testing a filter, and optional funnel sorting, which by default is unsupported and
 * does nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrineZo.Ui.Behaviors
{
    public interface IColumnFilterSource
    {
        IReadOnlyList<string> ValuesFor(string key);
        IReadOnlyCollection<string> ChosenValues(string key);
        void SetColumnFilter(string key, IReadOnlyList<string> values);
        bool IsColumnFiltered(string key);
        bool KnowsColumn(string key) => false;

        bool CanSortFromFunnel => false;
        void SortColumn(string key, bool ascending) { }
    }
}
