/*
 * Gates user edits in a WPF window behind a callback supplied by the caller. Attach hooks preview
 * text input, key presses, left mouse clicks and text-editing commands on the window. For each
 * event whose source lies under the window's content, it walks up from the source to find an
 * enabled editing control that no ancestor has marked with NotEdit. If one is found, it calls
 * tryEdit and marks the event handled when that returns false, so the control never receives it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ZallaNix.UIForm
{
    public static class PipeSizingEditGate
    {
        /// <summary>
        /// An element with this flag set to true, or any element below it, is never gated, because
        /// Marked checks every ancestor reached through Parent.
        /// </summary>
        public static readonly DependencyProperty NotEditProperty =
            DependencyProperty.RegisterAttached("NotEdit", typeof(bool), typeof(PipeSizingEditGate),
                new PropertyMetadata(false));

        public static bool GetNotEdit(DependencyObject d) => (bool)d.GetValue(NotEditProperty);
        public static void SetNotEdit(DependencyObject d, bool value) => d.SetValue(NotEditProperty, value);

        /// <summary>
        /// tryEdit is called only for events that would edit a control, and may be called more than
        /// once for one user action, for example key down followed by text input.
        /// </summary>
        public static void Attach(Window window, Func<bool> tryEdit)
        {
            window.PreviewTextInput += (s, e) =>
            {
                var source = e.OriginalSource as DependencyObject;
                // When Content is not a DependencyObject, IsUnder returns false and no event is
                // gated.
                if (!IsUnder(source, window.Content as DependencyObject)) return;
                if ((EditableText(source) != null || EditCombo(source) != null) && !tryEdit()) e.Handled = true;
            };
            window.PreviewKeyDown += (s, e) =>
            {
                var source = e.OriginalSource as DependencyObject;
                if (!IsUnder(source, window.Content as DependencyObject)) return;
                if (IsEditKey(source, e) && !tryEdit()) e.Handled = true;
            };
            window.PreviewMouseLeftButtonDown += (s, e) =>
            {
                var source = e.OriginalSource as DependencyObject;
                if (!IsUnder(source, window.Content as DependencyObject)) return;
                // Clicks on a text box are not gated; only typing, editing keys and text commands
                // are.
                if ((EditCombo(source) != null || EditToggle(source) != null || EditButton(source) != null) && !tryEdit()) e.Handled = true;
            };
            CommandManager.AddPreviewExecutedHandler(window, (s, e) =>
            {
                // Commands outside this set, such as Copy, pass through without calling tryEdit.
                if (!TextCommands.Contains(e.Command)) return;
                var source = e.OriginalSource as DependencyObject;
                if (!IsUnder(source, window.Content as DependencyObject)) return;
                if (EditableText(source) != null && !tryEdit()) e.Handled = true;
            });
        }

        /// <summary>
        /// Commands that can change text without raising PreviewTextInput.
        /// </summary>
        static readonly HashSet<ICommand> TextCommands = new HashSet<ICommand>
        {
            ApplicationCommands.Paste, ApplicationCommands.Cut, ApplicationCommands.Undo, ApplicationCommands.Redo,
            EditingCommands.Backspace, EditingCommands.Delete, EditingCommands.DeleteNextWord, EditingCommands.DeletePreviousWord,
            EditingCommands.EnterLineBreak, EditingCommands.EnterParagraphBreak
        };

        static bool IsUnder(DependencyObject d, DependencyObject root)
        {
            if (root == null) return false;
            for (; d != null; d = Parent(d))
                if (d == root) return true;
            return false;
        }

        static bool IsEditKey(DependencyObject source, KeyEventArgs e)
        {
            if (source == null) return false;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Down is read as Down here.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (EditCombo(source) != null)
                switch (key)
                {
                    // These navigation keys change a combo box's selection or open its list, so
                    // they count as edits.
                    case Key.Down: case Key.Up: case Key.PageUp: case Key.PageDown: case Key.Home: case Key.End: case Key.F4:
                        return true;
                    default:
                        return alt && key == Key.Down;
                }
            // Ordinary characters are left to PreviewTextInput; this gates only keys that delete,
            // paste, cut, undo or redo. Return counts only when the box accepts it as a newline.
            var textBox = EditableText(source);
            if (textBox != null)
                return key == Key.Delete || key == Key.Back
                    || (ctrl && (key == Key.V || key == Key.X || key == Key.Z || key == Key.Y))
                    || (shift && key == Key.Insert)
                    || (key == Key.Return && textBox.AcceptsReturn);
            return (EditToggle(source) != null || EditButton(source) != null) && (key == Key.Space || key == Key.Return);
        }

        static DependencyObject Parent(DependencyObject d)
        {
            // The visual parent is tried first so that parts inside control templates reach their
            // owning control; elements without one fall back to the logical parent.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                var parent = VisualTreeHelper.GetParent(d);
                if (parent != null) return parent;
            }
            return LogicalTreeHelper.GetParent(d);
        }

        /// <summary>
        /// Returns the nearest element of type T, including d itself, or null when there is none.
        /// </summary>
        static T Up<T>(DependencyObject d) where T : DependencyObject
        {
            for (; d != null; d = Parent(d)) if (d is T t) return t;
            return null;
        }

        static bool Marked(DependencyObject d)
        {
            for (; d != null; d = Parent(d)) if (GetNotEdit(d)) return true;
            return false;
        }

        static TextBoxBase EditableText(DependencyObject source)
        {
            var t = Up<TextBoxBase>(source);
            // A read-only or disabled text box returns null, so typing in it never calls tryEdit.
            return t != null && !t.IsReadOnly && t.IsEnabled && !Marked(t) ? t : null;
        }

        static ComboBox EditCombo(DependencyObject source)
        {
            var combo = Up<ComboBox>(source);
            return combo != null && combo.IsEnabled && !Marked(combo) ? combo : null;
        }

        static ToggleButton EditToggle(DependencyObject source)
        {
            var toggle = Up<ToggleButton>(source);
            // The drop-down toggle inside a ComboBox is left to EditCombo, and toggles in a
            // DataGrid but outside any cell are not treated as edits.
            if (toggle == null || !toggle.IsEnabled || Up<ComboBox>(toggle) != null
                || (Up<DataGrid>(toggle) != null && Up<DataGridCell>(toggle) == null)
                || Marked(toggle))
                return null;
            return toggle;
        }

        static ButtonBase EditButton(DependencyObject source)
        {
            var button = Up<ButtonBase>(source);
            if (button == null || button is ToggleButton || !button.IsEnabled) return null;
            if (Up<DataGrid>(button) != null && Up<DataGridCell>(button) == null) return null;
            // Scroll bar buttons and ComboBox parts are excluded, so scrolling or opening a list
            // through them does not count as a button edit.
            if (Up<ScrollBar>(button) != null || Up<ComboBox>(button) != null || Marked(button)) return null;
            return button;
        }
    }
}
