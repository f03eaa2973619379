using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class McpUnits
    {
        /// <summary>
        /// Sets a length ON PAPER named <paramref name="stem"/>: stem + "Inches" in an imperial call, stem + "Mm"
        /// (rounded to 0.1) in a metric one.
        /// </summary>
        public static void SetPaper(JObject o, string stem, double inches)
        {
            // Metric rounds to 0.1 mm and imperial to 4 places of inches. For example, 2 in is
            // written as stem + "Mm" = 50.8.
            if (Current.Length.Metric) o[stem + "Mm"] = System.Math.Round(inches * 25.4, 1);
            else o[stem + "Inches"] = System.Math.Round(inches, 4);
        }

        /// <summary>
        /// Reads a length on paper named <paramref name="stem"/>, in inches: stem + "Inches" or stem + "Mm"; null when
        /// neither is given. Both at once, or a value that is not a number, is refused.
        /// </summary>
        public static double? ReadPaper(JObject o, string stem, string what)
        {
            // With `o?`, a null object counts as neither key given, so the method returns null
            // instead of throwing.
            JToken inches = o?[stem + "Inches"], mm = o?[stem + "Mm"];
            // A JSON null counts as absent. So a null "…Mm" next to a set "…Inches" is not a
            // conflict.
            bool hasIn = inches != null && inches.Type != JTokenType.Null, hasMm = mm != null && mm.Type != JTokenType.Null;
            if (!hasIn && !hasMm) return null;
            if (hasIn && hasMm)
                throw new McpException(McpErrorCodes.InvalidParams, $"{what}: pass {stem}Inches OR {stem}Mm, not both.", new JObject { ["kind"] = "ConflictingArguments" });
            JToken t = hasIn ? inches : mm;
            double v;
            if (!(t.Type == JTokenType.Integer || t.Type == JTokenType.Float
                  || (t.Type == JTokenType.String && double.TryParse(t.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))))
                throw new McpException(McpErrorCodes.InvalidParams, $"{what}: {stem}{(hasIn ? "Inches" : "Mm")} must be a number.", new JObject { ["kind"] = "BadNumber" });
            // Text was already checked with the same invariant parse, so this cannot throw. "1.5"
            // is read, and "1,5" was refused above.
            v = t.Type == JTokenType.String ? double.Parse(t.Value<string>(), CultureInfo.InvariantCulture) : t.Value<double>();
            // Millimetres come back as inches: 50.8 mm gives 2.0.
            return hasIn ? v : v / 25.4;
        }
    }
}
