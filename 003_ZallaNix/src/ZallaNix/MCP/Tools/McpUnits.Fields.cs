using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    internal static partial class McpUnits
    {
        /// <summary>A bare number: invariant, '.' as the decimal point, no digit grouping, finite.</summary>
        public static bool TryParseBareNumber(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>True when the text starts like a number (a sign, digits, a decimal point) though it may not parse as one.</summary>
        public static bool LooksLikeNumber(string text) =>
            text != null && Regex.IsMatch(text.Trim(), @"^[-+]?(\d|[.,]\d)[\d.,\s']*$");

        /// <summary>A field's number: bare, or followed by the field's own unit ("75 °C" for unit °C).</summary>
        public static bool TryReadFieldNumber(string text, string unit, out double value)
        {
            string s = (text ?? "").Trim();
            if (TryParseBareNumber(s, out value)) return true;
            if (!string.IsNullOrEmpty(unit) && s.EndsWith(unit, System.StringComparison.OrdinalIgnoreCase))
                return TryParseBareNumber(s.Substring(0, s.Length - unit.Length).Trim(), out value);
            return false;
        }

        /// <summary>The number a value's text starts with ("75 °C" is 75); null when it has none.</summary>
        public static double? DmNumber(string text)
        {
            Match m = Regex.Match(text ?? "", @"^\s*([-+]?\d*\.?\d+(?:[eE][-+]?\d+)?)");
            return m.Success && TryParseBareNumber(m.Groups[1].Value, out double v) ? v : (double?)null;
        }

        /// <summary>A number as the fields write it: invariant, at most six decimals.</summary>
        public static string DmNumberText(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>
        /// A length's text as the document formats it, read from a bare number in the call's length unit or text
        /// with its unit; null when the text is not a length.
        /// </summary>
        public static string DocLengthText(string text, Document doc)
        {
            string s = (text ?? "").Trim();
            if (s.Length == 0) return null;
            Units units = doc?.GetUnits() ?? new Units(Current.Length.Metric ? UnitSystem.Metric : UnitSystem.Imperial);
            double feet;
            if (TryParseBareNumber(s, out double bare)) feet = Current.Length.ToInternal(bare);
            else if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, s, out feet)) return null;
            return UnitFormatUtils.Format(units, SpecTypeId.Length, feet, false);
        }
    }
}
