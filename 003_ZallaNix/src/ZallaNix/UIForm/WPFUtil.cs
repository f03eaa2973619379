using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// What the add-in's windows share: Revit as their owner, their remembered placement, and the
    /// question asked before edits are thrown away.
    /// </summary>
    public static class WPFUtil
    {
        private const string PlacementKey = "WindowPlacement:";

        /// <summary>Revit's main window owns the window, so it opens over Revit and closes with it.</summary>
        public static void SetRevitAsOwner(Window window)
        {
            IntPtr revit = Process.GetCurrentProcess().MainWindowHandle;
            if (revit != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = revit;
            }
        }

        private static string PlacementName(Window window, string name) =>
            PlacementKey + window.GetType().Name + (string.IsNullOrEmpty(name) ? "" : ":" + name);

        /// <summary>
        /// Puts the window where it was last closed; <paramref name="withSize"/> also gives it its last size.
        /// A placement that no longer lies on the screens is ignored.
        /// </summary>
        public static void LoadPlacement(Window window, string name = "", bool withSize = true)
        {
            double[] values = DMUtil.RegGetStr(PlacementName(window, name)).Split(';')
                .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN)
                .ToArray();
            if (values.Length != 4 || values.Any(double.IsNaN) || values[2] <= 0 || values[3] <= 0) return;

            Rect screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(new Rect(values[0], values[1], values[2], values[3]))) return;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = values[0];
            window.Top = values[1];
            if (withSize && window.SizeToContent == SizeToContent.Manual && window.ResizeMode != ResizeMode.NoResize)
            {
                window.Width = values[2];
                window.Height = values[3];
            }
        }

        /// <summary>Remembers where the window is, for LoadPlacement.</summary>
        public static void SavePlacement(Window window, string name = "")
        {
            Rect r = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (r.IsEmpty || double.IsNaN(r.Left) || r.Width <= 0 || r.Height <= 0) return;
            DMUtil.RegPut(PlacementName(window, name), string.Join(";",
                new[] { r.Left, r.Top, r.Width, r.Height }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// In a Cancel button's Click: true when the button itself was pressed, false when Esc pressed it
        /// (a window closed with Esc asks before it throws edits away).
        /// </summary>
        public static bool IsCancelButtonPress()
        {
            return !Keyboard.IsKeyDown(Key.Escape);
        }

        /// <summary>True to throw the edits away and close; false to stay in the window.</summary>
        public static bool ConfirmDiscardChanges(string title)
        {
            TaskDialog dialog = new TaskDialog(title);
            dialog.TitleAutoPrefix = false;
            dialog.MainInstruction = "Discard your changes?";
            dialog.MainContent = "The changes made in " + title + " haven't been saved.";
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Discard the changes and close");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Go back to " + title);
            dialog.CommonButtons = TaskDialogCommonButtons.None;
            dialog.DefaultButton = TaskDialogResult.CommandLink2;
            return dialog.Show() == TaskDialogResult.CommandLink1;
        }
    }
}
