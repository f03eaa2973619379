using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The pipe-specific half of the <c>pipe_*</c> tools: the <see cref="MepCurveKind"/> instance
    /// they are driven by, plus pipe size, slope and type helpers. Everything else lives in
    /// <see cref="MepCurveShared"/>.
    /// </summary>
    internal static class PipeShared
    {
        /// <summary>Two sizes closer than this (ft) are the same size.</summary>
        private const double SizeTolFt = 0.0005;

        /// <summary>
        /// Read the pipe diameter and state WHICH unit it was given in so the caller's echo can
        /// say it. The canonical name is <c>diameter</c>; <c>diameterMm</c> and
        /// <c>diameterInches</c> are also accepted.
        /// </summary>
        public static double? ReadDiameterFeet(JObject args, out string unit)
        {
            var ft = MepCurveShared.ReadLengthFeet(args, "diameter", 120.0, SpecTypeId.PipeSize);
            // The unit is null whenever no diameter was read. Otherwise mm wins over inches when
            // both alternates are present, and a canonical diameter reports the pipe-size display
            // symbol.
            unit = ft is null ? null
                 : args.Value<double?>("diameterMm")     is not null ? "mm"
                 : args.Value<double?>("diameterInches") is not null ? "in"
                 : MepCurveShared.SizeSymbol(SpecTypeId.PipeSize);
            return ft;
        }

        /// <summary>
        /// Read the pipe's fall, given either as <c>slopePercent</c> or as
        /// <c>slopeInchesPerFoot</c> (not both).
        /// </summary>
        /// <returns>Revit slope — rise/run as a fraction — or <c>null</c> when nothing was given (level).</returns>
        public static double? ReadSlope(JObject args)
        {
            var pct = args.Value<double?>("slopePercent");
            var ipf = args.Value<double?>("slopeInchesPerFoot");
            // Supplying both is refused before either is range-checked.
            if (pct is not null && ipf is not null)
                throw new McpException(-32602, "Pass slopePercent OR slopeInchesPerFoot, not both.", null);
            if (pct is not null)
            {
                if (pct.Value < 0 || pct.Value > 100)
                    throw new McpException(-32602, "slopePercent must be between 0 and 100.", null);
                // 2 percent becomes 0.02.
                return pct.Value / 100.0;       // slope is a ratio, rise/run
            }
            if (ipf is not null)
            {
                if (ipf.Value < 0 || ipf.Value > 12)
                    throw new McpException(-32602, "slopeInchesPerFoot must be between 0 and 12.", null);
                // There are 12 inches in a foot. 0.25 in/ft gives about 0.0208, and the upper
                // bound of 12 is a 1:1 fall.
                return ipf.Value / 12.0;
            }
            return null;
        }

        /// <summary>The sizes this pipe type offers, by nominal diameter (ft), sorted.</summary>
        public static List<MEPSize> AvailableSizes(Document doc, PipeType type)
        {
            var sizes = new List<MEPSize>();
            try
            {
                var rpm = type.RoutingPreferenceManager;
                int n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                for (int i = 0; i < n; i++)
                {
                    if (doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i).MEPPartId)
                        is Segment seg)
                        foreach (var s in seg.GetSizes())
                            if (!sizes.Any(x => Math.Abs(x.NominalDiameter - s.NominalDiameter) < SizeTolFt))
                                sizes.Add(s);
                }
            }
            catch { /* type without a rule manager offers no sizes */ }
            return sizes.OrderBy(s => s.NominalDiameter).ToList();
        }

        /// <summary>
        /// The type's size equal to the request, or the request back if the type offers none.
        /// A request the type does not offer is refused with the list of its sizes.
        /// </summary>
        public static double MatchSize(Document doc, PipeType type, double diameterFt, string unit)
        {
            var available = AvailableSizes(doc, type);
            // With no sizes to check against, the request passes through unvalidated.
            if (available.Count == 0) return diameterFt;
            var exact = available.FirstOrDefault(s => Math.Abs(s.NominalDiameter - diameterFt) < SizeTolFt);
            // The type's own stored diameter is returned rather than the request, so a value
            // within tolerance snaps to the exact size.
            if (exact is not null) return exact.NominalDiameter;
            // Any unit other than "mm" is reported in inches, including a display symbol. For
            // example, 0.5 ft shows as 152.4 mm or 6 in.
            string Inv(double ft) => McpUnits.Inv(unit == "mm" ? Math.Round(ft * 304.8, 2) : Math.Round(ft * 12.0, 4));
            throw new McpException(-32602,
                $"{Inv(diameterFt)} {(unit == "mm" ? "mm" : "in")} is not a size of pipe type " +
                $"'{type.Name}'. Its sizes are {(unit == "mm" ? "(mm)" : "(in)")}: " +
                $"{string.Join(", ", available.Select(s => Inv(s.NominalDiameter)))}.",
                new JObject { ["kind"] = "SizeNotAvailable", ["pipeTypeId"] = type.Id.GetIdValue() });
        }

        /// <summary>Resolve the requested pipe type, else the document default, else any pipe type.</summary>
        public static PipeType ResolvePipeType(Document doc, long? id)
        {
            if (id is not null)
            {
                // An explicit id that is not a pipe type is an error and never falls back to the
                // default.
                if (doc.GetElement(id.Value.MakeElementId()) is not PipeType type)
                    throw new McpException(-32002,
                        $"pipeTypeId {id.Value} is not a PipeType (got {AnnotationShared.Describe(doc, id.Value)}). " +
                        "See list_piping_types.",
                        new JObject { ["kind"] = "NotAPipeType" });
                return type;
            }

            // The default type id may be missing or may not resolve to a PipeType, so both are
            // checked before it is used.
            var defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.PipeType);
            if (defaultId != null
                && doc.GetElement(defaultId) is PipeType fromDefault)
                return fromDefault;

            // The last resort is the first pipe type the collector yields, with no preference
            // among them.
            var any = new FilteredElementCollector(doc)
                .OfClass(typeof(PipeType)).Cast<PipeType>().FirstOrDefault();
            if (any is null)
                throw new McpException(-32003,
                    "The document has no pipe types.", new JObject { ["kind"] = "NoPipeType" });
            return any;
        }

        /// <summary>Resolve the requested piping system type (where the water flows).</summary>
        public static PipingSystemType ResolveSystemType(Document doc, long id)
        {
            if (doc.GetElement(id.MakeElementId()) is not PipingSystemType st)
                throw new McpException(-32002,
                    $"systemTypeId {id} is not a PipingSystemType (got {AnnotationShared.Describe(doc, id)}). " +
                    "See list_piping_types.",
                    new JObject { ["kind"] = "NotAPipingSystemType" });
            return st;
        }

        /// <summary>
        /// The piping system type a connector belongs to (hot water, chilled, vent, drain…):
        /// the live system's type when the connector is connected, else the one its declared
        /// <c>PipeSystemType</c> names.
        /// </summary>
        public static PipingSystemType? SystemTypeFromConnector(Document doc, Connector c)
        {
            try
            {
                // A connected system's actual type takes precedence over the connector's declared
                // classification. Any exception falls through to the declared lookup.
                if (c.MEPSystem is { } sys
                    && doc.GetElement(sys.GetTypeId()) is PipingSystemType st)
                    return st;
            }
            catch { }
            try
            {
                // This maps by enum name: the connector's PipeSystemType must share a member name
                // with MEPSystemClassification. The first system type of that classification is
                // taken, and a name with no match yields null.
                if (Enum.TryParse(c.PipeSystemType.ToString(), out MEPSystemClassification cls))
                    return new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType))
                        .Cast<PipingSystemType>()
                        .FirstOrDefault(t => t.SystemClassification == cls);
            }
            catch { }
            return null;
        }

        /// <summary>The agent-facing record of a pipe.</summary>
        public static JObject PipeJson(Pipe p)
        {
            var j = MepCurveShared.BaseJson(p, Kind);
            try { if (p.IsPlaceholder) j["isPlaceholder"] = true; } catch { }

            // The declared system type, which a pipe carries even when it is in no system.
            try
            {
                var declared = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
                // A parameter holding InvalidElementId is reported as an explicit null, not
                // omitted.
                j["systemTypeId"] = declared is not null && declared != ElementId.InvalidElementId
                    ? declared.GetIdValue() : JValue.CreateNull();
            }
            catch { }

            // Grade: rise over horizontal run, as a percentage; a vertical run has none.
            try
            {
                var c = MepCurveShared.CurveOf(p);
                var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
                double rise = Math.Abs(b.Z - a.Z);
                double run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // A run of 1e-6 ft or less, or a rise of at least 1000 times the run, counts as
                // vertical. A rise of 10 ft over 0.005 ft of run is therefore vertical.
                if (run > 1e-6 && rise < run * 1000.0)      // a vertical run has no slope grade
                {
                    // Rounded to 3 decimals: a 0.25 ft rise over a 12 ft run gives 2.083.
                    j["slopePercent"] = Math.Round(rise / run * 100.0, 3);
                    // The direction is left out when the ends are at the same height, since a
                    // level pipe falls neither way.
                    if (rise > 1e-9) j["fallsTowardEnd"] = b.Z < a.Z;
                }
                else j["vertical"] = true;
            } catch { }
            try { MepCurveShared.AddLength(j, "diameter", p.Diameter, SpecTypeId.PipeSize); }
            catch { }
            return j;
        }

        /// <summary>
        /// A live <see cref="Document"/> id → a <c>Pipe</c> element, refused with the pipe wording
        /// when it is anything else.
        /// </summary>
        public static Pipe RequirePipe(Document doc, long id, string role)
            => MepCurveShared.RequireCurve<Pipe>(doc, id, role, Kind);

        /// <summary>The pipe domain every <c>pipe_*</c> tool is driven by.</summary>
        public static readonly MepCurveKind Kind = new MepCurveKind
        {
            Noun        = "pipe",
            ListTool    = "list_piping_types",
            ConnectTool = "connect_runs",
            Domain      = Domain.DomainPiping,
            SameSize    = (a, b) => Math.Abs(a.Diameter - b.Diameter) < 1e-6,
            Break       = (doc, m, at) => (MEPCurve)doc.GetElement(PlumbingUtils.BreakCurve(doc, m.Id, at)),
            PrefersTap  = m =>
            {
                try
                {
                    // Any failure reading the routing preferences means no tap is preferred.
                    return ((Pipe)m).PipeType.RoutingPreferenceManager.PreferredJunctionType
                        == PreferredJunctionType.Tap;
                }
                catch
                {
                    return false;
                }
            },
            Json             = m => PipeJson((Pipe)m),
            IsPlaceholder    = m => ((Pipe)m).IsPlaceholder,
            PlaceholderElbow = (doc, a, b) => PlumbingUtils.ConnectPipePlaceholdersAtElbow(doc, a, b),
            PlaceholderTee   = (doc, main, branch) => PlumbingUtils.ConnectPipePlaceholdersAtTee(doc, main, branch),
        };
    }
}
