/*
 * Gates user edits in a WPF window. Attach hooks preview text, key, left-click and command events
 * on the window. When the input targets an enabled, editable control inside the window's content,
 * it calls tryEdit and marks the event handled if that returns false, so the control never sees
 * it. Helpers climb from the event's original source to the nearest text box, combo box, grid
 * cell, toggle or button. They reject any control that has an ancestor, or is itself, marked
 * NotEdit. Each handler calls tryEdit at most once per event.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Edit-permission gate for PipeSizingWindow.
    /// A preview router on the Window asks tryEdit before letting through input that
    /// would change an INPUT control's value: text keystrokes, combo/toggle clicks and
    /// selection keys, button presses, Space/Enter on toggles and buttons, paste/cut/undo.
    /// Scroll, focus and clipboard copy still flow, so browsing stays usable.
    /// Regions marked with NotEdit="True" are left alone.
    /// </summary>
    public static class PipeSizingEditGate
    {
        /// <summary>Attach to regions whose controls are not gated.</summary>
        public static readonly DependencyProperty NotEditProperty =
            DependencyProperty.RegisterAttached("NotEdit", typeof(bool), typeof(PipeSizingEditGate),
                new PropertyMetadata(false));

        /// <summary>
        /// Unset elements read false. Marked checks every ancestor, so setting it on a panel
        /// exempts all controls beneath it.
        /// </summary>
        public static bool GetNotEdit(DependencyObject d) => (bool)d.GetValue(NotEditProperty);
        public static void SetNotEdit(DependencyObject d, bool value) => d.SetValue(NotEditProperty, value);

        /// <summary>
        /// Only these text-changing commands are gated. Any other command, such as Copy or
        /// SelectAll, returns early and runs untouched.
        /// </summary>
        static readonly HashSet<ICommand> TextCommands = new HashSet<ICommand>
        {
            ApplicationCommands.Paste, ApplicationCommands.Cut, ApplicationCommands.Undo, ApplicationCommands.Redo,
            EditingCommands.Backspace, EditingCommands.Delete, EditingCommands.DeleteNextWord,
            EditingCommands.DeletePreviousWord, EditingCommands.EnterLineBreak, EditingCommands.EnterParagraphBreak
        };

        public static void Attach(Window window, System.Func<bool> tryEdit)
        {
            // Yields null for sources outside window.Content or not DependencyObjects. Up then
            // starts from null, so every Edit* helper returns null and the event passes.
            System.Func<object, DependencyObject> inWindow = source =>
            {
                DependencyObject d = source as DependencyObject;
                return d != null && IsUnder(d, window.Content as DependencyObject) ? d : null;
            };
            window.PreviewTextInput += (s, e) =>
            {
                DependencyObject src = inWindow(e.OriginalSource);
                // EditCell catches typing on a selected cell that is not yet editing, which would
                // start an edit. Once the cell is editing, EditCell returns null and the text box
                // inside it is judged by EditableText instead.
                if (EditableText(src) != null || EditCombo(src) != null || EditCell(src) != null)
                    if (!tryEdit()) e.Handled = true;
            };
            window.PreviewKeyDown += (s, e) =>
            {
                if (IsEditKey(inWindow(e.OriginalSource), e))
                    if (!tryEdit()) e.Handled = true;
            };
            // Clicks on text boxes are not gated because they only move the caret or focus;
            // changes there are caught by key, text and command handlers.
            window.PreviewMouseLeftButtonDown += (s, e) =>
            {
                DependencyObject src = inWindow(e.OriginalSource);
                if (EditCombo(src) != null || EditToggle(src) != null || EditButton(src) != null)
                    if (!tryEdit()) e.Handled = true;
            };
            CommandManager.AddPreviewExecutedHandler(window, (s, e) =>
            {
                if (!TextCommands.Contains(e.Command)) return;
                if (EditableText(inWindow(e.OriginalSource)) != null)
                    if (!tryEdit()) e.Handled = true;
            });
        }

        static bool IsUnder(DependencyObject d, DependencyObject root)
        {
            if (root == null) return false;
            // Walks parent by parent until it meets root or runs out of parents.
            for (; d != null; d = Parent(d)) if (d == root) return true;
            return false;
        }

        static bool IsEditKey(DependencyObject source, System.Windows.Input.KeyEventArgs e)
        {
            if (source == null) return false;
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so this
            // lets Alt+Down on a combo be recognised.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

            // The combo test comes first, so inside an editable combo only these selection keys
            // count here. Characters typed into it are still caught by PreviewTextInput.
            if (EditCombo(source) != null)
                return key == Key.Up || key == Key.Down || key == Key.PageUp || key == Key.PageDown
                    || key == Key.Home || key == Key.End || key == Key.F4 || (alt && key == Key.Down);

            // Return counts only when the box accepts returns, since otherwise Enter leaves the
            // text unchanged.
            TextBoxBase text = EditableText(source);
            if (text != null)
                return key == Key.Back || key == Key.Delete
                    || (ctrl && (key == Key.V || key == Key.X || key == Key.Z || key == Key.Y))
                    || (shift && key == Key.Insert) || (key == Key.Return && text.AcceptsReturn);

            return (EditToggle(source) != null || EditButton(source) != null)
                && (key == Key.Space || key == Key.Return);
        }

        static DependencyObject Parent(DependencyObject d)
        {
            // Text elements such as a Run are not visuals and climb through the logical tree. A
            // visual with no visual parent also falls back to its logical parent.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                DependencyObject visual = VisualTreeHelper.GetParent(d);
                if (visual != null) return visual;
            }
            return LogicalTreeHelper.GetParent(d);
        }
        /// <summary>
        /// Returns the nearest element of type T, starting with d itself, or null.
        /// </summary>
        static T Up<T>(DependencyObject d) where T : DependencyObject
        {
            for (; d != null; d = Parent(d)) { T hit = d as T; if (hit != null) return hit; }
            return null;
        }
        static bool Marked(DependencyObject d)
        {
            for (; d != null; d = Parent(d)) if (GetNotEdit(d)) return true;
            return false;
        }
        static TextBoxBase EditableText(DependencyObject source)
        {
            TextBoxBase box = Up<TextBoxBase>(source);
            // Read-only or disabled boxes yield null, so their input is never gated.
            return box != null && !box.IsReadOnly && box.IsEnabled && !Marked(box) ? box : null;
        }
        static ComboBox EditCombo(DependencyObject source)
        {
            ComboBox box = Up<ComboBox>(source);
            return box != null && box.IsEnabled && !Marked(box) ? box : null;
        }
        static System.Windows.Controls.DataGridCell EditCell(DependencyObject source)
        {
            System.Windows.Controls.DataGridCell cell = Up<System.Windows.Controls.DataGridCell>(source);
            return cell != null && !cell.IsEditing && !cell.IsReadOnly && cell.IsEnabled && !Marked(cell) ? cell : null;
        }
        static System.Windows.Controls.Primitives.ToggleButton EditToggle(DependencyObject source)
        {
            System.Windows.Controls.Primitives.ToggleButton toggle = Up<System.Windows.Controls.Primitives.ToggleButton>(source);
            // A toggle inside a ComboBox is left to EditCombo. A toggle in a DataGrid counts only
            // when it sits inside a cell, so grid chrome outside cells is ignored.
            return toggle != null && toggle.IsEnabled && Up<ComboBox>(toggle) == null
                && (Up<System.Windows.Controls.DataGrid>(toggle) == null || Up<System.Windows.Controls.DataGridCell>(toggle) != null)
                && !Marked(toggle) ? toggle : null;
        }
        static System.Windows.Controls.Primitives.ButtonBase EditButton(DependencyObject source)
        {
            System.Windows.Controls.Primitives.ButtonBase button = Up<System.Windows.Controls.Primitives.ButtonBase>(source);
            // Toggles are excluded because EditToggle covers them. Buttons in scroll bars, combo
            // boxes or grid areas outside cells, such as column headers, are ignored, so scrolling
            // and sorting stay free.
            if (!(button is System.Windows.Controls.Primitives.ToggleButton) && button != null && button.IsEnabled
                && (Up<System.Windows.Controls.DataGrid>(button) == null || Up<System.Windows.Controls.DataGridCell>(button) != null)
                && Up<System.Windows.Controls.Primitives.ScrollBar>(button) == null
                && Up<ComboBox>(button) == null
                && !Marked(button))
                return button;
            return null;
        }
    }
}
