using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Numbers as the field engine reads and writes them: a field's value text, a number in a field's unit, and a length
    /// in the document's unit.
    /// </summary>
    internal static partial class McpUnits
    {
        static readonly Regex LeadingNumber = new Regex(@"^\s*([-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)", RegexOptions.CultureInvariant);

        /// <summary>The number a value text starts with ("12.5 A", "30"), '.' as the decimal point; null when it starts with none.</summary>
        public static double? DmNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Match m = LeadingNumber.Match(text);
            if (!m.Success) return null;
            double v = double.Parse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            return double.IsNaN(v) || double.IsInfinity(v) ? (double?)null : v;
        }

        /// <summary>A number as the text a field's writer takes: invariant, no digit grouping, no trailing zeros.</summary>
        public static string DmNumberText(double value) => value.ToString("0.##########", CultureInfo.InvariantCulture);

        /// <summary>True when the text looks like a number (a sign, digits, a decimal point or comma), whatever follows.</summary>
        public static bool LooksLikeNumber(string text) =>
            !string.IsNullOrWhiteSpace(text) && Regex.IsMatch(text, @"^\s*[-+]?[\d.,]*\d", RegexOptions.CultureInvariant);

        /// <summary>A number for a field read in <paramref name="unit"/>: a bare number, or one followed by that unit.</summary>
        public static bool TryReadFieldNumber(string text, string unit, out double value)
        {
            value = 0;
            if (TryParseBareNumber(text, out value)) return true;
            if (string.IsNullOrEmpty(unit) || string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            if (!s.EndsWith(unit, StringComparison.OrdinalIgnoreCase)) return false;
            return TryParseBareNumber(s.Substring(0, s.Length - unit.Length), out value);
        }

        /// <summary>The text as a length in the document's length unit ("10' - 6\"", "3200 mm"); null when it is not a length.
        /// A bare number is in the call's length unit.</summary>
        public static string DocLengthText(string text, Document doc)
        {
            double ft;
            if (TryParseBareNumber(text, out double bare)) ft = ForInput().Length.ToInternal(bare);
            else if (!TryParseLengthText(text, out ft)) return null;
            Units units = doc?.GetUnits() ?? new Units(Current.Length.Metric ? UnitSystem.Metric : UnitSystem.Imperial);
            return UnitFormatUtils.Format(units, SpecTypeId.Length, ft, false);
        }
    }
}
