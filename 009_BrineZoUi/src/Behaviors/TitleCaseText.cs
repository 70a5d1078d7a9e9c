/*
 * Attached Enable property that rewrites typed and pasted text into Title Case. A letter is
 * uppercased when the character before it is not a letter, digit or apostrophe, and lowercased
 * otherwise. It hooks a TextBox directly, and a ComboBox's editable text box once the combo has
 * loaded. Auto turns the rewriting off under Caps Lock, non-Normal CharacterCasing or a read-only
 * box. Apply and AsTyped expose the same rule for whole strings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrineZo.Ui.Behaviors
{
    public static class TitleCaseText
    {
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached("Enable", typeof(bool), typeof(TitleCaseText),
                new PropertyMetadata(false, OnEnableChanged));

        public static bool GetEnable(DependencyObject o) => (bool)o.GetValue(EnableProperty);
        public static void SetEnable(DependencyObject o, bool v) => o.SetValue(EnableProperty, v);

        private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool on = (bool)e.NewValue;

            if (d is TextBox tb)
            {
                Hook(tb, on);
                return;
            }

            if (d is ComboBox cb)
            {
                // IsEditable wires its inner TextBox only when the template
                // applies, which is usually after this property is set.
                cb.Loaded += (_, _) =>
                {
                    // Runs on every Loaded; Hook removes its handlers first, so repeats do not
                    // stack.
                    if (cb.Template?.FindName("PART_EditableTextBox", cb) is TextBox inner)
                        Hook(inner, on);
                };
            }
        }

        private static void Hook(TextBox tb, bool on)
        {
            // Both handlers are removed before any are added, so enabling twice attaches each only
            // once.
            tb.PreviewTextInput -= OnPreviewTextInput;
            DataObject.RemovePastingHandler(tb, OnPaste);
            if (!on) return;

            tb.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(tb, OnPaste);
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only single-character input is rewritten; multi-character compositions pass through
            // unchanged.
            if (sender is not TextBox tb || e.Text.Length != 1 || !Auto(tb)) return;
            // Hold Shift while typing for literal case.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) return;

            char c = e.Text[0];
            if (!char.IsLetter(c)) return;

            int caret = tb.SelectionStart;
            // The character before the caret, or '\0' at the start, decides the case; '\0' counts
            // as a word start.
            char prev = caret > 0 && caret <= tb.Text.Length ? tb.Text[caret - 1] : '\0';
            char want = StartsWord(prev) ? char.ToUpper(c) : char.ToLower(c);
            // When the typed letter already has the wanted case, normal input proceeds.
            if (want == c) return;

            e.Handled = true;
            // Replaces any selection with the corrected letter and puts the caret after it.
            // Example: in "mary s" typing "S" after "s" gives "s", because the previous letter
            // means mid-word.
            tb.SelectedText = want.ToString();
            tb.CaretIndex = caret + 1;
        }

        /// Pasted text is fixed before it lands; typing edits it from there.
        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb || !Auto(tb)) return;
            if (!e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText, true)) return;
            if (e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) is not string text) return;

            string fixedText = Apply(text);
            // When nothing changes, the original paste goes ahead.
            if (fixedText == text) return;

            // DataFormats.Text is ANSI — a fixed-up Thai string would paste as mojibake.
            var data = new DataObject();
            data.SetData(System.Windows.DataFormats.UnicodeText, fixedText);
            e.DataObject = data;
        }

        /// <summary>Title-case a bound value at record time, for TextBoxes that bind without LostFocus.</summary>
        public static string AsTyped(string text)
        {
            // Caps Lock on means Title Case is off — no remap.
            if (Keyboard.IsKeyToggled(Key.CapsLock)) return text ?? "";
            return Apply(text);
        }

        /// Title-case a whole field value.
        public static string Apply(string text)
        {
            // Null becomes an empty string.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var chars = text.ToCharArray();

            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetter(chars[i])) continue;
                // Example: "o'NEIL smith-JONES" becomes "O'neil Smith-Jones". The apostrophe does
                // not start a word, and the hyphen does.
                chars[i] = StartsWord(i == 0 ? '\0' : chars[i - 1])
                    ? char.ToUpper(chars[i]) : char.ToLower(chars[i]);
            }
            return new string(chars);
        }

        private static bool Auto(TextBox tb) =>
            !Keyboard.IsKeyToggled(Key.CapsLock) &&
            tb.CharacterCasing == CharacterCasing.Normal &&
            !tb.IsReadOnly;

        /// <summary>
        /// Digits count as mid-word, so "3RD" becomes "3rd".
        /// </summary>
        private static bool StartsWord(char prev) =>
            !char.IsLetterOrDigit(prev) && prev != '\'';
    }
}
