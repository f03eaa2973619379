using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Small argument-reading helpers shared by the op methods, so every op reports
    /// missing and invalid input the same way (an <see cref="McpException"/>).
    /// </summary>
    internal static class OpArgs
    {
        /// <summary>The named array, or a <c>-32602</c> naming the argument that is missing.</summary>
        public static JArray RequireArray(JObject args, string key)
        {
            // A null args or an empty array both count as missing, so callers can read the first
            // entry without another check.
            if (args?[key] is JArray array && array.Count > 0)
                return array;
            throw new McpException(McpErrorCodes.InvalidParamsCode, $"{key} is required and must contain at least one entry.");
        }
        
        /// <summary>The named positive number, or a <c>-32602</c> naming the field.</summary>
        public static double RequirePositive(JObject o, string key, string where = null)
        {
            double? value = o.Value<double?>(key);
            if (value == null)
                throw new McpException(McpErrorCodes.InvalidParamsCode, (where != null ? where + "." : "") + key + " is required.");
            // Written as a negation so a NaN also fails; anything at or below 1e-6 counts as zero.
            if (!(value.Value > 1e-6))
                throw new McpException(McpErrorCodes.InvalidParamsCode, (where != null ? where + "." : "") + key + " must be greater than 0.");
            return value.Value;
        }
        
        /// <summary>
        /// A length argument in feet, or <c>null</c> when it is not given. The caller may pass the size in inches
        /// (<c>nameInches</c>), in millimetres (<c>nameMm</c>) or, when <paramref name="bareSizeSpec"/> is given, as the
        /// bare <c>name</c>, read through <see cref="MepCurveShared.ReadSize"/> with that spec. Passing more than one of
        /// these is rejected.
        /// </summary>
        public static double? Length(JObject o, string name, ForgeTypeId bareSizeSpec = null)
        {
            double? inches = o.Value<double?>(name + "Inches");
            double? mm = o.Value<double?>(name + "Mm");
            // The bare name is read only when a spec is given; without one, a bare value is
            // ignored and does not count towards the conflict check below.
            JToken bareToken = bareSizeSpec != null ? o[name] : null;
            bool barePresent = bareToken != null && bareToken.Type != JTokenType.Null && bareToken.Type != JTokenType.Undefined;
            int given = (inches != null ? 1 : 0) + (mm != null ? 1 : 0) + (barePresent ? 1 : 0);
            if (given > 1)
                throw new McpException(McpErrorCodes.InvalidParamsCode,
                    barePresent
                        ? $"pass one of {name}Inches, {name}Mm or {name}, not several."
                        : $"pass {name}Inches OR {name}Mm, not both.");
            // Results are in feet: 6 inches gives 0.5 ft, and 150 mm gives 150 / 304.8 ≈ 0.492 ft.
            if (inches != null) return inches.Value / 12.0;
            if (mm != null) return mm.Value / 304.8;
            if (barePresent) return MepCurveShared.ReadSize(bareToken, name, bareSizeSpec);
            return null;
        }
    }
}
