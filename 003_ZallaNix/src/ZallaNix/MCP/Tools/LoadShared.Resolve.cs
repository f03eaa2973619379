/*
 * Provides the conversion and lookup helpers the energy code relies on: quantities shown in
 * project units, numbers, booleans and enum names read from JSON, and elements found by id or
 * name. Every refusal is a McpException whose message names the field and, where there is a fixed
 * set, the valid choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Resolution by id-or-name and JSON read with Revit's own units.</summary>
    internal static partial class LoadShared
    {
        #region JSON read / resolve

        /// <summary>A quantity as the project's units show it: McpUnits' form, or { value, display }.</summary>
        public static JToken Q(Document doc, ForgeTypeId spec, double v)
        {
            // display stays null if formatting throws. When McpUnits.Quantity returns null, the
            // fallback object carries the raw value rounded to 6 decimals next to that display
            // text.
            string display = null;
            try { display = UnitFormatUtils.Format(doc.GetUnits(), spec, v, false); } catch { }
            return McpUnits.Quantity(doc, spec, v, display) ?? new JObject { ["value"] = Math.Round(v, 6), ["display"] = display };
        }

        /// <summary>ParseQuantity: a number, or a UI string ("70 °F", "0.4 m3/h"), read for the given spec.</summary>
        public static double ParseQ(Document doc, ForgeTypeId spec, JToken tok, string what) =>
            McpUnits.ParseQuantity(doc, spec, ProjectSettingsShared.ValueText(tok), what, out _);

        /// <summary>
        /// JSON numbers are read directly. Other tokens are parsed as invariant-culture text
        /// without thousands separators, so "1.5" is accepted and "1,5" refused. A null token is
        /// refused.
        /// </summary>
        public static double Num(JToken tok, string what)
        {
            if (tok != null && (tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer)) return tok.Value<double>();
            if (tok != null && double.TryParse(tok.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            throw new McpException(-32602, $"{what}: '{tok}' is not a number.", null);
        }
        /// <summary>
        /// JSON booleans are read directly; anything else, including null, goes to YesNo and is
        /// refused when that gives no answer.
        /// </summary>
        public static bool Bool(JToken tok, string what)
        {
            if (tok != null && tok.Type == JTokenType.Boolean) return tok.Value<bool>();
            bool? b = ProjectSettingsShared.YesNo(tok == null ? null : tok.ToString());
            if (!b.HasValue) throw new McpException(-32602, $"{what}: '{tok}' is not true or false.", null);
            return b.Value;
        }

        /// <summary>An enum's member names, its real ones: Revit's COUNT markers (NoOfColumns, kNoOfBytes…) are excluded.</summary>
        public static string[] EnumNames<T>() where T : struct =>
            Enum.GetNames(typeof(T)).Where(n =>
                !n.StartsWith("NoOf", StringComparison.Ordinal) &&
                !n.StartsWith("Num", StringComparison.Ordinal) &&
                !n.StartsWith("Invalid", StringComparison.Ordinal) &&
                !n.StartsWith("kNoOf", StringComparison.Ordinal)).ToArray();

        /// <summary>Case-insensitive enum name: "IP" == "Ip"; a refused value lists the choices.</summary>
        public static T ParseEnum<T>(JToken tok, string what) where T : struct
        {
            // Tries an exact name first, then names with their leading lowercase "k" stripped, so
            // "EnergyStudiesIp" finds the "kEnergyStudiesIp" member. Members dropped by EnumNames
            // can never be parsed.
            string s = (tok?.ToString() ?? "").Trim();
            string[] names = EnumNames<T>();
            string hit = names.FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase))
                      ?? names.FirstOrDefault(n => string.Equals(n.TrimStart('k'), s, StringComparison.OrdinalIgnoreCase)); // kEnergyStudiesIp
            if (hit == null)
                throw new McpException(-32602, $"{what}: unknown value '{s}'. Choices: {string.Join(", ", names)}.", new JObject { ["kind"] = "BadValue" });
            return (T)Enum.Parse(typeof(T), hit);
        }

        /// <summary>A referenced element as {id,name}, null when unset.</summary>
        public static JToken IdName(Document doc, ElementId id)
        {
            // A null or invalid id yields null, so callers can omit the key. An id with no element
            // still gives {id, name: null}.
            if (id == null || id == ElementId.InvalidElementId) return null;
            Element e = doc.GetElement(id);
            return new JObject { ["id"] = id.GetIdValue(), ["name"] = e == null ? null : RoomToolsShared.SafeName(e) };
        }

        /// <summary>The element an operation should act on: an id (number or numeric string) or a name, matched case-insensitively.</summary>
        public static T Resolve<T>(Document doc, JToken tok, string what, Func<T, string> name = null) where T : Element
        {
            // Integer tokens, and floats with no fraction such as 42.0, try the id first and the
            // name second; text tries the name first, so "42" prefers an element named "42".
            name = name ?? (Func<T, string>)(e => e.Name);
            if (tok == null || tok.Type == JTokenType.Null) throw new McpException(-32602, what + " is required.", null);
            string s = tok.ToString().Trim();
            // The 1e-9 tolerance treats 42.0000000001 as the whole number 42.
            bool wholeNumber = tok.Type == JTokenType.Integer || (tok.Type == JTokenType.Float && Math.Abs(tok.Value<double>() % 1) < 1e-9);
            bool numeric = long.TryParse(wholeNumber ? Convert.ToInt64(tok.Value<double>()).ToString(CultureInfo.InvariantCulture) : s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id);
            List<T> all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            // Example: token 42 returns element 42 when it is a T, otherwise a T named "42". An
            // element of another type is never returned because ById casts with "as".
            T hit = wholeNumber ? (ById() ?? ByName()) : (ByName() ?? ById());
            if (hit != null) return hit;

            string names = "Names: " + string.Join(", ", McpSort.Names(all.Select(name)).Take(40)) + (all.Count > 40 ? " …" : "") + ".";
            // an id that IS an element, just not this type, is named; only a name that exists nowhere is the catch-all
            if (numeric && doc.GetElement(id.MakeElementId()) != null)
                throw new McpException(-32002, $"{what}: {id} is not a {typeof(T).Name} (got {AnnotationShared.Describe(doc, id)}), and nothing is named '{s}'. {names}",
                    new JObject { ["kind"] = "NotA" + typeof(T).Name });
            throw new McpException(-32002, $"{what}: no {typeof(T).Name} has the id or name '{s}'. {names}", new JObject { ["kind"] = "NotFound" });

            // Local functions share id, s, numeric and all, which are set above, so both lookups
            // see the same parsed input.
            T ById() => numeric ? doc.GetElement(id.MakeElementId()) as T : null;
            T ByName() => all.FirstOrDefault(e => string.Equals(name(e), s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives "NotA" + what when the id exists as some element, else "NotFound", matching the
        /// kinds Resolve reports.
        /// </summary>
        public static JObject KindNotA(Document doc, long id, string what) =>
            new JObject { ["kind"] = doc.GetElement(id.MakeElementId()) != null ? "NotA" + what : "NotFound" };

        public static Autodesk.Revit.DB.Mechanical.Space RequireSpace(Document doc, long id, string role) => SpaceShared.RequireSpace(doc, id, role);

        /// <summary>
        /// Instances only: WhereElementIsNotElementType and OfType leave out anything that is not
        /// an MEP Space.
        /// </summary>
        public static List<Autodesk.Revit.DB.Mechanical.Space> AllSpaces(Document doc) =>
            new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.Mechanical.Space>().ToList();
        #endregion
    }
}
