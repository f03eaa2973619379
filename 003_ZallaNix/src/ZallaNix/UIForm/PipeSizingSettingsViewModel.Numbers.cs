using System;
using System.Globalization;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// How the pipe sizing editors write a number and read one back, and when two sizes are the same size.
    /// </summary>
    public partial class PipeSizingSettingsViewModel
    {
        /// <summary>Two sizes (feet) closer than this are one size.</summary>
        private const double SizeTolFt = 1e-6;

        /// <summary>A number as it is edited: the user's culture, to 15 significant digits, so what
        /// was stored reads back as stored.</summary>
        public static string Format(double value) => value.ToString("G15", CultureInfo.CurrentCulture);

        /// <summary>A typed number: in the user's culture, else with a point or a comma for the decimals.</summary>
        public static bool TryNumber(string text, out double value)
        {
            value = 0d;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static bool SameSize(double aFt, double bFt) => Math.Abs(aFt - bFt) < SizeTolFt;
    }
}
