using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The add-in's WPF theme: the theme file beside the add-in's assembly, the dark look over it, and the styles
    /// a control finds in them.
    /// </summary>
    internal static class DMTheme
    {
        /// <summary>The theme file of that name beside the add-in's assembly; an empty dictionary when there is none.</summary>
        public static ResourceDictionary LoadThemeFile(string fileName)
        {
            string dir = Path.GetDirectoryName(typeof(DMTheme).Assembly.Location) ?? "";
            string path = Path.Combine(dir, fileName);
            if (!File.Exists(path))
                return new ResourceDictionary();
            using (FileStream s = File.OpenRead(path))
                return (ResourceDictionary)XamlReader.Load(s);
        }

        /// <summary>The resources of a look, from its theme file ("DMTheme.Dark.xaml").</summary>
        public static ResourceDictionary LoadLook(DMLook look) => LoadThemeFile("DMTheme." + look + ".xaml");

        /// <summary>The style of that key the element can reach, or null.</summary>
        public static object FindStyle(FrameworkElement element, string key) => element?.TryFindResource(key) as Style;
    }
}

namespace ZallaNix
{
    /// <summary>The looks of the add-in's windows.</summary>
    internal enum DMLook
    {
        Light,
        Dark,
    }

    /// <summary>Revit's own UI theme.</summary>
    internal static class RevitUITheme
    {
        public static bool IsDark => Autodesk.Revit.UI.UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark;
    }

    /// <summary>A window's title bar drawn dark, as Windows draws dark-mode windows.</summary>
    internal static class DarkTitleBar
    {
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Apply(Window window)
        {
            void Set()
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                int on = 1;
                if (hwnd != IntPtr.Zero)
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
            }
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Set();
            else window.SourceInitialized += (s, e) => Set();
        }
    }
}
