using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml.Linq;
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
        /// Called from SourceInitialized, when the window has its handle. Windows brings a placement that no
        /// longer lies on the screens back onto one.
        /// </summary>
        public static void LoadPlacement(Window window, string name = "", bool withSize = true)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var placement = new CaptureNative.WINDOWPLACEMENT { length = Marshal.SizeOf<CaptureNative.WINDOWPLACEMENT>() };
            CaptureNative.RECT r;
            try
            {
                XElement normal = XElement.Parse(DMUtil.RegGetStr(PlacementName(window, name)).TrimStart('\uFEFF')).Element("normalPosition");
                r = new CaptureNative.RECT { Left = (int)normal.Element("Left"), Top = (int)normal.Element("Top"),
                    Right = (int)normal.Element("Right"), Bottom = (int)normal.Element("Bottom") };
            }
            catch (Exception)
            {
                return; // none saved, or not a placement
            }
            if (r.Right <= r.Left || r.Bottom <= r.Top || !CaptureNative.GetWindowPlacement(hwnd, ref placement)) return;

            if (!withSize || window.SizeToContent != SizeToContent.Manual || window.ResizeMode == ResizeMode.NoResize)
            {
                r.Right = r.Left + placement.normalPosition.Right - placement.normalPosition.Left;
                r.Bottom = r.Top + placement.normalPosition.Bottom - placement.normalPosition.Top;
            }
            placement.normalPosition = r;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            CaptureNative.SetWindowPlacement(hwnd, ref placement);
        }

        /// <summary>
        /// Remembers where the window is, for LoadPlacement: the XML of its Win32 WINDOWPLACEMENT's normal
        /// position, as dialog_layout reads it (DialogLayoutPreset).
        /// </summary>
        public static void SavePlacement(Window window, string name = "")
        {
            var placement = new CaptureNative.WINDOWPLACEMENT { length = Marshal.SizeOf<CaptureNative.WINDOWPLACEMENT>() };
            if (!CaptureNative.GetWindowPlacement(new WindowInteropHelper(window).Handle, ref placement)) return;
            CaptureNative.RECT r = placement.normalPosition;
            if (r.Right <= r.Left || r.Bottom <= r.Top) return;
            DMUtil.RegPut(PlacementName(window, name), new XElement("WINDOWPLACEMENT", new XElement("normalPosition",
                new XElement("Left", r.Left), new XElement("Top", r.Top), new XElement("Right", r.Right), new XElement("Bottom", r.Bottom)))
                .ToString(SaveOptions.DisableFormatting));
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
