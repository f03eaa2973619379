// Stand-in for Autodesk.Revit.UI.UIThemeManager and UITheme (Revit API 2024+): the theme Revit's UI is drawn in.
namespace Autodesk.Revit.UI
{
    public enum UITheme { Light = 0, Dark = 1 }

    public static partial class UIThemeManager
    {
        /// <summary>
        /// Setting it here only stores the value, whereas Revit redraws its UI in the new theme.
        /// </summary>
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}
