using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// insert_flex_pipe — a flexible pipe run between two connectors, built through FlexShared.
    /// systemTypeId comes from a connector when it is not given; the diameter is given or taken
    /// from the connector.
    /// </summary>
    internal static class InsertFlexPipeTool
    {
        /// <summary>
        /// Every call shares one Spec instance, so the delegates below must not keep state between
        /// calls.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args) => FlexShared.Insert(args, Spec);

        private static readonly FlexShared.Spec Spec = new FlexShared.Spec
        {
            Noun = "flex pipe",
            Key = "flexPipe",
            Rigid = PipeShared.Kind,
            ListTool = "list_piping_types",
            ResolveType = delegate (Document doc, long? id)
            {
                // An explicit id must name a FlexPipeType. A wrong id is an error and never falls
                // back to the default type.
                if (id != null)
                {
                    if (doc.GetElement(id.Value.MakeElementId()) is FlexPipeType named) return named;
                    throw new McpException(-32002, 
                        $"flexPipeTypeId {id.Value} is not a FlexPipeType (got {AnnotationShared.Describe(doc, id.Value)}). See list_piping_types.",
                        new JObject { ["kind"] = "NotAFlexPipeType" });
                }
                // With no id, the document's default flex pipe type is used. A default id that is
                // unset or names some other element falls through to the first flex pipe type
                // found.
                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.FlexPipeType);
                if (defaultId != null
                    && doc.GetElement(defaultId) is FlexPipeType fallback) return fallback;
                // The collector's order decides which type "any" picks, so no particular type is
                // promised.
                var any = new FilteredElementCollector(doc).OfClass(typeof(FlexPipeType)).Cast<FlexPipeType>().FirstOrDefault();
                if (any == null)
                    throw new McpException(McpErrorCodes.Refused,
                        "The document has no flex pipe types.", new JObject { ["kind"] = "NoFlexPipeType" });
                return any;
            },
            ResolveSystemType = delegate (Document doc, long? id, Connector a, Connector b)
            {
                // The system type is taken from the first of these that gives one: the explicit
                // id, then the start connector, then the end connector.
                PipingSystemType system = id != null ? PipeShared.ResolveSystemType(doc, id.Value)
                                        : a != null ? PipeShared.SystemTypeFromConnector(doc, a)
                                        : null;
                // The end connector is tried whenever nothing has been found yet. That includes
                // the case where an id was given and resolving it returned null.
                if (system == null && b != null) system = PipeShared.SystemTypeFromConnector(doc, b);
                ElementId found = system?.Id;
                // The error is raised only when no source gave a system type, so a run between two
                // unconnected points needs systemTypeId.
                if (found == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "systemTypeId is required (it could not be taken from a start/end connector). See list_piping_types.",
                        new JObject { ["kind"] = "SystemTypeRequired" });
                return found;
            },
            Create = (doc, sys, type, level, t0, t1, pts)
                => FlexPipe.Create(doc, sys, type, level, t0, t1, pts),
            // Diameter from the arguments, else from the connector.
            ApplySize = delegate (MEPCurve m, JObject args, Connector con)
            {
                // A diameter in the arguments wins over the connector's diameter.
                double? diameter = MepCurveShared.ReadLengthFeet(args, "diameter", 120.0, SpecTypeId.PipeSize)
                                   ?? FlexShared.ConnectorDiameter(con);
                // When neither the arguments nor the connector give a diameter, SetSize is not
                // called and the run keeps the size it was created with.
                if (diameter != null)
                    FlexShared.SetSize(m, "flex pipe", BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "the diameter", diameter.Value);
            },
            SizeJson = delegate (MEPCurve m, JObject o)
            {
                // Reporting the size is best-effort. A failure leaves "diameter" out of the reply
                // instead of failing the insert that already happened.
                try { MepCurveShared.AddLength(o, "diameter", m.Diameter, SpecTypeId.PipeSize); }
                catch { }
            },
        };
    }

    /// <summary>
    /// insert_flex_duct — the flex-duct twin of InsertFlexPipeTool. The size follows
    /// FlexDuctType.Shape: a ROUND run takes ONE (diameter), a RECTANGULAR one takes width AND height.
    /// </summary>
    internal static class InsertFlexDuctTool
    {
        public static Task<JToken> ExecuteAsync(JObject args) => FlexShared.Insert(args, Spec);

        /// <summary>
        /// This Spec has the same shape as the pipe one above. Only the size handling differs,
        /// because it depends on the duct type's shape.
        /// </summary>
        private static readonly FlexShared.Spec Spec = new FlexShared.Spec
        {
            Noun = "flex duct",
            Key = "flexDuct",
            Rigid = DuctShared.Kind,
            ListTool = "list_duct_types",
            ResolveType = delegate (Document doc, long? id)
            {
                if (id != null)
                {
                    // An explicit id must name a FlexDuctType. A wrong id is an error and never
                    // falls back to the default type.
                    if (doc.GetElement(id.Value.MakeElementId()) is FlexDuctType named) return named;
                    throw new McpException(-32002, 
                        $"flexDuctTypeId {id.Value} is not a FlexDuctType (got {AnnotationShared.Describe(doc, id.Value)}). See list_duct_types.",
                        new JObject { ["kind"] = "NotAFlexDuctType" });
                }
                ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.FlexDuctType);
                if (defaultId != null
                    && doc.GetElement(defaultId) is FlexDuctType fallback) return fallback;
                var any = new FilteredElementCollector(doc).OfClass(typeof(FlexDuctType)).Cast<FlexDuctType>().FirstOrDefault();
                if (any == null)
                    throw new McpException(McpErrorCodes.Refused,
                        "The document has no flex duct types.", new JObject { ["kind"] = "NoFlexDuctType" });
                return any;
            },
            ResolveSystemType = delegate (Document doc, long? id, Connector a, Connector b)
            {
                // The precedence is the same as for pipes: explicit id, then start connector, then
                // end connector.
                MechanicalSystemType system = id != null ? DuctShared.ResolveSystemType(doc, id.Value)
                                            : a != null ? DuctShared.SystemTypeFromConnector(doc, a)
                                            : null;
                if (system == null && b != null) system = DuctShared.SystemTypeFromConnector(doc, b);
                ElementId found = system?.Id;
                if (found == null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "systemTypeId is required (it could not be taken from a start/end connector). See list_duct_types.",
                        new JObject { ["kind"] = "SystemTypeRequired" });
                return found;
            },
            Create = (doc, sys, type, level, t0, t1, pts)
                => FlexDuct.Create(doc, sys, type, level, t0, t1, pts),
            // The shape comes from the FlexDuctType. ROUND → one diameter (given or
            // from the connector); RECTANGULAR → width and height.
            ApplySize = delegate (MEPCurve m, JObject args, Connector con)
            {
                DuctShared.Size size = DuctShared.ReadSize(args);
                // The cast relies on Create having produced a FlexDuct. The shape comes from the
                // type, not from the arguments or the connector.
                ConnectorProfileType shape = ((FlexDuct)m).FlexDuctType.Shape;
                bool round = shape == ConnectorProfileType.Round;

                // Size arguments that do not fit the shape are an error, not silently dropped.
                // This check runs before anything is read from the connector.
                if (round && (size.Width != null || size.Height != null))
                    throw new McpException(McpErrorCodes.InvalidParams, 
                        "This flex duct type is ROUND: give a diameter (diameter, diameterInches or diameterMm), not a width/height.",
                        new JObject { ["kind"] = "SizeDoesNotFitShape" });
                if (!round && size.Diameter != null)
                    throw new McpException(McpErrorCodes.InvalidParams, 
                        "This flex duct type is RECTANGULAR: give width/height (or widthInches/heightInches, widthMm/heightMm), not a diameter.",
                        new JObject { ["kind"] = "SizeDoesNotFitShape" });

                if (round)
                {
                    // A round run copies only a diameter from the connector, never a width or
                    // height.
                    double? diameter = size.Diameter ?? FlexShared.ConnectorDiameter(con);
                    if (diameter != null)
                        FlexShared.SetSize(m, "flex duct", BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "the diameter", diameter.Value);
                }
                else
                {
                    double? width = size.Width, height = size.Height;
                    // Width and height are filled in one at a time. A given width with no height
                    // takes only the height from a rectangular connector. A round or oval
                    // connector gives neither, and an exception from the connector leaves the
                    // value unset.
                    try { if (width == null && con != null && con.Shape == ConnectorProfileType.Rectangular) width = con.Width; }
                    catch { }
                    try { if (height == null && con != null && con.Shape == ConnectorProfileType.Rectangular) height = con.Height; }
                    catch { }
                    // Each dimension that is still null is left as the type created it.
                    if (width != null)
                        FlexShared.SetSize(m, "flex duct", BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "the width", width.Value);
                    if (height != null)
                        FlexShared.SetSize(m, "flex duct", BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "the height", height.Value);
                }
            },
            SizeJson = delegate (MEPCurve m, JObject o)
            {
                try
                {
                    // The shape is written before the sizes. If a size getter throws, the reply
                    // carries the shape without its dimensions.
                    ConnectorProfileType shape = ((FlexDuct)m).FlexDuctType.Shape;
                    o["shape"] = DuctShared.ShapeName(shape);
                    if (shape == ConnectorProfileType.Round)
                        MepCurveShared.AddLength(o, "diameter", m.Diameter, SpecTypeId.DuctSize);
                    else
                    {
                        MepCurveShared.AddLength(o, "width", m.Width, SpecTypeId.DuctSize);
                        MepCurveShared.AddLength(o, "height", m.Height, SpecTypeId.DuctSize);
                    }
                }
                catch { }
            },
        };
    }

    /// <summary>
    /// MepSettingsShared — units, temperatures, sizes and reference helpers shared by the
    /// MEP-settings tools and the size catalogs.
    /// </summary>
    internal static class MepSettingsShared
    {
        /// <summary>The tools that list the system types a systemTypeId may name.</summary>
        internal const string SystemTypeLister = "list_piping_types / list_duct_types";

        /// <summary>Float-noise tolerance for a size lookup, in feet.</summary>
        public const double SizeTolFt = 0.0005;

        /// <summary>Snap-to-the-row tolerance for the temperature arguments, in kelvin.</summary>
        public const double RowTolK = 0.006;

        /// <summary>The row a near-row temperature belongs to: the nearest row within RowTolK, else
        /// the value itself.</summary>
        public static double SnapToRow(Autodesk.Revit.DB.Plumbing.FluidType fluid, double kelvin)
        {
            // The search starts with the tolerance as the best distance, so only rows within
            // RowTolK can replace the input. For example, 293.152 K snaps to a 293.15 row (0.002
            // away), but 293.160 stays as it is when the nearest row is 293.150 (0.010 away).
            double best = kelvin;
            double bestDiff = RowTolK;
            try
            {
                // If enumerating the rows throws, the best match found so far is still returned.
                foreach (FluidTemperature t in fluid)
                {
                    double diff = System.Math.Abs(t.Temperature - kelvin);
                    // The comparison is <=, so of two rows at equal distance the later one wins.
                    if (diff <= bestDiff) { best = t.Temperature; bestDiff = diff; }
                }
            }
            catch { }
            return best;
        }

        /// <summary>Reads one physical argument in two units — <name><suffixA> in unitA or
        /// <name><suffixB> in unitB — with mutual-exclusivity. bare != null also accepts a bare
        /// <name>, converted by bare.</summary>
        public static double? ReadEither(JObject o, string name, string suffixA, ForgeTypeId unitA, string suffixB, ForgeTypeId unitB, Func<double, double> bare = null)
        {
            // All three spellings are read before any is used, so passing several is an error
            // instead of one quietly taking precedence.
            double? a = o.Value<double?>(name + suffixA);
            double? b = o.Value<double?>(name + suffixB);
            // Without a converter a bare <name> is ignored, not rejected.
            double? c = bare != null ? o.Value<double?>(name) : (double?)null;
            int n = (a != null ? 1 : 0) + (b != null ? 1 : 0) + (c != null ? 1 : 0);
            if (n > 1) throw new McpException(McpErrorCodes.InvalidParams,
                bare != null ? $"Pass one of {name}{suffixA}, {name}{suffixB} or {name}, not several."
                             : $"Pass {name}{suffixA} OR {name}{suffixB}, not both.");
            // A returns null when no spelling is given. Zero is a value, not absence.
            if (a != null) return McpUnits.To(a.Value, unitA);
            if (b != null) return McpUnits.To(b.Value, unitB);
            if (c != null) return bare(c.Value);
            return null;
        }

        // ---------------- Temperatures ---------------------------------

        /// <summary>The input unit for piping temperatures, or null when there is none.</summary>
        private static McpUnits.ReportUnit TempUnit()
        {
            // Returns null when the input units have no entry for piping temperature. Callers then
            // fall back to °F.
            return McpUnits.ForInput().BySpec.TryGetValue(McpTypeIds.Bare(SpecTypeId.PipingTemperature), out McpUnits.ReportUnit u) ? u : null;
        }

        /// <summary>A bare temperature argument → internal K: in the input temperature unit when
        /// there is one, else in °F.</summary>
        public static double TemperatureIn(double v) => TempUnit()?.ToInternal(v) ?? McpUnits.To(v, UnitTypeId.Fahrenheit);

        /// <summary>Reads a temperature argument as <name>Fahrenheit, <name>Celsius or a bare <name>.</summary>
        public static double? ReadTemperature(JObject o, string name)
            => ReadEither(o, name, "Fahrenheit", UnitTypeId.Fahrenheit, "Celsius", UnitTypeId.Celsius, TemperatureIn);

        /// <summary>A temperature as a quantity in the report unit for piping temperatures.</summary>
        public static JObject Temperature(double kelvinInternal)
            => McpUnits.Q(SpecTypeId.PipingTemperature, kelvinInternal);

        /// <summary>A temperature as invariant text: in the input temperature unit when there is one,
        /// else in °F rounded to 2 decimals.</summary>
        public static string TemperatureText(double kelvinInternal)
        {
            // The fallback is °F rounded to 2 decimals. For example, 300 K gives "80.33 °F".
            var u = TempUnit();
            return u != null
                ? FormattableString.Invariant($"{u.ToReport(kelvinInternal)} {u.Symbol}")
                : FormattableString.Invariant($"{Math.Round(McpUnits.From(kelvinInternal, UnitTypeId.Fahrenheit), 2)} °F");
        }

        /// <summary>
        /// An MEP size length as a quantity in the size unit of sizeSpec (pipe size by default).
        /// </summary>
        public static JObject Length(double ft, ForgeTypeId sizeSpec = null)
            => McpUnits.Size(sizeSpec ?? SpecTypeId.PipeSize, ft);

        /// <summary>
        /// An MEP size length in the size unit of sizeSpec rounded to 6 decimals, or in inches when
        /// there is no size unit.
        /// </summary>
        public static JObject FineLength(double ft, ForgeTypeId sizeSpec = null)
        {
            // Lengths are internal feet. With no size unit the value is given in inches, so 0.5 ft
            // gives 6 in. Otherwise it is ft × Scale + Offset.
            var u = MepCurveShared.SizeUnit(sizeSpec ?? SpecTypeId.PipeSize);
            return u == null
                ? new JObject { ["value"] = Math.Round(ft * 12.0, 6), ["unit"] = "in" }
                : new JObject { ["value"] = Math.Round(ft * u.Scale + u.Offset, 6), ["unit"] = u.Symbol };
        }

        // ---------------- Shared resolution helpers --------------------

        /// <summary>
        /// {id, name} for an element, null when the id is unset, invalid or names no element.
        /// </summary>
        public static JToken Ref(Document doc, ElementId id)
        {
            // An unset id and an id that names no element both give JSON null, so the key is still
            // present in the reply.
            if (id == null || id == ElementId.InvalidElementId) return JValue.CreateNull();
            Element e = doc.GetElement(id);
            return e == null
                ? (JToken)JValue.CreateNull()
                : new JObject { ["id"] = id.GetIdValue(), ["name"] = RoomToolsShared.SafeName(e) };
        }

        /// <summary>
        /// The element with the given id as a T, or an error that names the list tool to consult.
        /// </summary>
        public static T Require<T>(Document doc, long id, string role, string listTool) where T : Element
            => doc.GetElement(id.MakeElementId()) is T e
                ? e
                : throw new McpException(-32002,
                    $"{role} {id} is not a {typeof(T).Name} (got {AnnotationShared.Describe(doc, id)}). See {listTool}.",
                    new JObject { ["kind"] = "Not" + typeof(T).Name });

        /// <summary>
        /// Every size as a row sorted by nominal diameter, with nominal, inside and outside diameters.
        /// </summary>
        public static JArray SizeRows(IEnumerable<Autodesk.Revit.DB.MEPSize> sizes)
            => new JArray(sizes.OrderBy(s => s.NominalDiameter)
                .Select(s => new JObject
                {
                    ["nominal"] = Length(s.NominalDiameter),
                    ["inside"] = Length(s.InnerDiameter),
                    ["outside"] = Length(s.OuterDiameter),
                    ["usedInSizeLists"] = s.UsedInSizeLists,
                    ["usedInSizing"] = s.UsedInSizing,
                })
                .ToArray());
    }
}
