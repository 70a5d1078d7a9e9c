/*
 * Keeps a keyboard-driven set of ticked rows on a DataGrid, separate from its selection. Each grid
 * stores a State in a private attached property. The State holds the host, the ticked rows
 * compared by reference, and the anchor row for range ticks. Install wires key and row-loading
 * handlers once per grid; calling it again only swaps the host. Each change repaints the realized
 * rows and passes the ticked rows to the host in grid order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrineZo.Ui.Behaviors
{
    /// <summary>
    /// The host decides which rows may be ticked and receives the ticked rows, in grid order, after
    /// each change.
    /// </summary>
    public interface IRowTickHost
    {
        bool CanTick(object row);
        void TicksChanged(IReadOnlyList<object> ticked);
    }

    public static class RowTicks
    {
        public const string Hint =
            "Space = Select   ·   Shift+Space = Select Range   ·   Ctrl+Space = Select All   ·   Esc = Clear";

        /// <summary>
        /// Optional sink for status text; Install sends Hint through it on each call, and nothing
        /// is sent while it is null.
        /// </summary>
        public static Action<string>? Announce;

        private static readonly Brush TickBg = Frozen(254, 243, 199);
        private static readonly Brush TickBar = Frozen(217, 119, 6);

        /// <summary>
        /// A frozen brush can no longer be modified, which lets one instance be shared by every
        /// painted row.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private sealed class State
        {
            public IRowTickHost Host = null!;
            /// <summary>
            /// Reference equality means ticks follow object identity: two rows that compare equal
            /// by Equals are still ticked separately.
            /// </summary>
            public readonly HashSet<object> Ticked = new(ReferenceEqualityComparer.Instance);
            /// <summary>
            /// The row last ticked with plain Space, and the start point of a Shift+Space range; it
            /// is cleared by Clear and when select-all unticks everything.
            /// </summary>
            public object? Anchor;
        }

        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(RowTicks));

        private static State? Get(DataGrid grid) => (State?)grid.GetValue(StateProperty);

        public static void Install(DataGrid grid, IRowTickHost host)
        {
            Announce?.Invoke(Hint);

            // A repeat install keeps the existing ticks and handlers and only replaces the host,
            // so handlers are never attached twice.
            if (Get(grid) is { } existing)
            {
                existing.Host = host;
                return;
            }

            var state = new State { Host = host };
            grid.SetValue(StateProperty, state);
            grid.PreviewKeyDown += (_, e) => OnKey(grid, state, e);
            // Row containers are painted as they are generated or reused, so the colours follow
            // the item rather than the container.
            grid.LoadingRow += (_, e) => Paint(e.Row, state);
        }

        public static IReadOnlyList<object> Ticked(DataGrid grid)
        {
            var state = Get(grid);
            if (state == null) return Array.Empty<object>();
            // Only items currently in the grid are returned, in display order; ticked objects no
            // longer listed stay in the set but are left out.
            return grid.Items.Cast<object>().Where(state.Ticked.Contains).ToList();
        }

        public static void Clear(DataGrid grid)
        {
            var state = Get(grid);
            // Nothing is ticked, so the host is not notified.
            if (state == null || state.Ticked.Count == 0) return;
            state.Ticked.Clear();
            state.Anchor = null;
            Changed(grid, state);
        }

        private static void OnKey(DataGrid grid, State state, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Escape is only consumed when there are ticks; otherwise it passes on to the grid
                // and its parents.
                case Key.Escape when state.Ticked.Count > 0:
                    Clear(grid);
                    e.Handled = true;
                    break;

                // Space typed into a text box being edited in a cell is left for the text box.
                case Key.Space when e.OriginalSource is not TextBox:
                    // Control is tested before Shift, so Ctrl+Shift+Space acts as select all.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ToggleAll(grid, state);
                        e.Handled = true;
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        Range(grid, state);
                        e.Handled = true;
                    }
                    else
                    {
                        Toggle(grid, state, grid.CurrentItem ?? grid.SelectedItem);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private static void Toggle(DataGrid grid, State state, object? row)
        {
            if (row == null || !state.Host.CanTick(row)) return;
            // Add returns false for a row that is already ticked, so a second Space unticks it.
            // Only a new tick moves the anchor.
            if (!state.Ticked.Add(row)) state.Ticked.Remove(row);
            else state.Anchor = row;
            Changed(grid, state);
        }

        private static void Range(DataGrid grid, State state)
        {
            var row = grid.CurrentItem ?? grid.SelectedItem;
            if (row == null) return;
            // Without an anchor, Shift+Space acts like plain Space.
            if (state.Anchor == null) { Toggle(grid, state, row); return; }

            var items = grid.Items.Cast<object>().ToList();
            int a = items.IndexOf(state.Anchor);
            int b = items.IndexOf(row);
            // If the anchor or the current row is no longer in the list, this falls back to a
            // single toggle.
            if (a < 0 || b < 0) { Toggle(grid, state, row); return; }

            (a, b) = a <= b ? (a, b) : (b, a);
            for (int i = a; i <= b; i++)
                if (state.Host.CanTick(items[i])) state.Ticked.Add(items[i]);
            Changed(grid, state);
        }

        private static void ToggleAll(DataGrid grid, State state)
        {
            var items = grid.Items.Cast<object>().Where(state.Host.CanTick).ToList();
            // With no tickable rows nothing changes and the host is not notified.
            if (items.Count == 0) return;
            // If every tickable row is already ticked, the whole set is cleared; otherwise the
            // missing rows are added.
            if (items.All(state.Ticked.Contains))
            {
                state.Ticked.Clear();
                state.Anchor = null;
            }
            else
            {
                foreach (var i in items) state.Ticked.Add(i);
            }
            Changed(grid, state);
        }

        private static void Changed(DataGrid grid, State state)
        {
            // Only rows that have containers can be painted here; the rest are painted by
            // LoadingRow when generated.
            foreach (var row in grid.Items)
                if (grid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow r)
                    Paint(r, state);
            state.Host.TicksChanged(grid.Items.Cast<object>().Where(state.Ticked.Contains).ToList());
        }

        private static void Paint(DataGridRow row, State state)
        {
            if (row.Item != null && state.Ticked.Contains(row.Item))
            {
                row.Background = TickBg;
                row.BorderBrush = TickBar;
                row.BorderThickness = new Thickness(4, 0, 0, 0);
            }
            else
            {
                // ClearValue drops the local values so the style or template look returns.
                row.ClearValue(Control.BackgroundProperty);
                row.ClearValue(Control.BorderBrushProperty);
                row.ClearValue(Control.BorderThicknessProperty);
            }
        }
    }
}
