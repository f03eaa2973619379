using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Parameter values and lengths as the element tools read and report them.
    /// </summary>
    internal static partial class McpUnits
    {
        /// <summary>A Double parameter's value as {value, unit, display} in the reporting unit of its spec; null for a
        /// parameter of another storage, or of a spec without a unit.</summary>
        public static JToken ParamValue(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.Double) return null;
            ForgeTypeId spec = null;
            // Any throw while reading the spec counts as having no spec, and the parameter reports
            // null.
            try { spec = p.Definition?.GetDataType(); } catch { }
            if (spec == null || spec.Empty() || !UnitUtils.IsMeasurableSpec(spec)) return null;
            string display = null;
            // The display text is optional. If reading it throws, the value is still reported
            // without it.
            try { display = p.AsValueString(); } catch { }
            // With no element document, Quantity falls back to the current call's profile.
            return Quantity(p.Element?.Document, spec, p.AsDouble(), display);
        }

        /// <summary>A length argument: a number in the call's length unit, or text with its unit; null when absent.</summary>
        public static double? ReadLength(JToken tok, string name)
        {
            if (tok == null || tok.Type == JTokenType.Null) return null;
            // A JSON number is in the call's length unit. In a metric call, 3 means 3 m, about
            // 9.84 ft internally.
            if (tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float)
                return ForInput().Length.ToInternal(tok.Value<double>());
            // Numeric text is read like a JSON number. Only text that is not a bare number is
            // tried as a length with its unit.
            if (TryParseBareNumber(tok.ToString(), out double bare)) return ForInput().Length.ToInternal(bare);
            // This is already in feet, so no unit conversion is applied.
            if (TryParseLengthText(tok.ToString(), out double ft)) return ft;
            throw new McpException(McpErrorCodes.InvalidParams, $"{name}: '{tok}' is not a length; give a number in {LengthSymbol} or text with its unit (\"150 mm\", \"6 in\").",
                new JObject { ["kind"] = "BadLength" });
        }
    }
}
