using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// MEP sizes and other quantities as the MEP tools read and report them: sizes in the document's size unit
    /// (in or mm), values converted to and from a named unit, and lengths written with their unit.
    /// </summary>
    internal static partial class McpUnits
    {
        /// <summary>An MEP size (ft) as {value, unit} in the size unit of the spec; in inches when the spec has none.</summary>
        public static JObject Size(ForgeTypeId sizeSpec, double ft)
        {
            ReportUnit u = sizeSpec != null && Current.BySpec.TryGetValue(Bare(sizeSpec), out ReportUnit found) ? found : null;
            return u != null
                ? new JObject { ["value"] = Math.Round(u.ToReport(ft), 4), ["unit"] = u.Symbol }
                : new JObject { ["value"] = Math.Round(ft * 12.0, 4), ["unit"] = "in" };
        }

        /// <summary>A value in the given unit, in Revit's internal unit.</summary>
        public static double To(double value, ForgeTypeId unitTypeId) => UnitUtils.ConvertToInternalUnits(value, unitTypeId);

        /// <summary>An internal value in the given unit.</summary>
        public static double From(double internalValue, ForgeTypeId unitTypeId) => UnitUtils.ConvertFromInternalUnits(internalValue, unitTypeId);

        /// <summary>A quantity of a spec as {value, unit} in the call's reporting unit; the bare internal value when the spec has none.</summary>
        public static JObject Q(ForgeTypeId spec, double internalValue) =>
            Quantity(null, spec, internalValue) ?? new JObject { ["value"] = internalValue };

        /// <summary>A plain number, '.' as the decimal point, and nothing else.</summary>
        public static bool TryParseBareNumber(string text, out double value) =>
            double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        static readonly Regex LengthText = new Regex(
            @"^\s*(?<n>-?\d+(?:\.\d+)?)?\s*(?:(?<w>\d+)\s+)?(?:(?<num>\d+)\s*/\s*(?<den>\d+))?\s*(?<u>mm|cm|m|ft|feet|foot|in|inch|inches|""|')\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A length written with its unit, in feet: "150 mm", "6 in", "3/4 in", "1 1/2 in", "2 ft", "0.5 m", "10' - 6\"".</summary>
        public static bool TryParseLengthText(string text, out double feet)
        {
            feet = 0;
            string s = (text ?? "").Trim();
            if (s.Length == 0) return false;
            Match m = LengthText.Match(s);
            if (m.Success && (m.Groups["n"].Success || m.Groups["num"].Success))
            {
                double v = m.Groups["n"].Success ? double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 0;
                if (m.Groups["w"].Success) v += double.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture);
                if (m.Groups["num"].Success)
                {
                    double den = double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture);
                    if (den == 0) return false;
                    v += Math.Sign(v == 0 ? 1 : v) * double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
                }
                switch (m.Groups["u"].Value.ToLowerInvariant())
                {
                    case "mm": feet = v / 304.8; return true;
                    case "cm": feet = v / 30.48; return true;
                    case "m": feet = v / 0.3048; return true;
                    case "in": case "inch": case "inches": case "\"": feet = v / 12.0; return true;
                    default: feet = v; return true;
                }
            }
            return s.IndexOf('\'') >= 0 && UnitFormatUtils.TryParse(new Units(UnitSystem.Imperial), SpecTypeId.Length, s, out feet);
        }
    }
}
