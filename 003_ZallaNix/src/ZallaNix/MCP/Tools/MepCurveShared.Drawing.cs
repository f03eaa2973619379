using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Drawing a run, the run record, the set_* results, fitting refits, splits and the
    /// size helpers the other pieces share.</summary>
    internal static partial class MepCurveShared
    {
        // ============================ drawing ============================

        /// <summary>Where a run's end ties into a main: the main, the point on its axis, whether that
        /// point's height is fixed by the main, and whether it stands in for the run's own end point.</summary>
        internal sealed class BranchTiePoint
        {
            public MEPCurve Main;
            public XYZ Point;
            public bool FixedZ;
            public bool ReplacesPoint;
        }

        /// <summary>Draws one run along the points, a curve per span made by <paramref name="create"/>,
        /// each joint joined (an elbow where the run turns); the first and last ends are joined to the
        /// start and end connectors when given. Placed fittings go in <paramref name="fittings"/>, the
        /// joins to the start and end elements in <paramref name="connections"/>.</summary>
        public static List<MEPCurve> DrawRun(Document doc, MepCurveKind kind, List<XYZ> pts, Func<XYZ, XYZ, MEPCurve> create,
            Connector startCon, Connector endCon, JArray fittings, JArray connections)
        {
            var curves = new List<MEPCurve>();
            for (int i = 0; i + 1 < pts.Count; i++)
                curves.Add(create(pts[i], pts[i + 1]));
            // Regenerate before joining, so the new curves' connectors sit at their ends when the
            // joins look for them.
            doc.Regenerate();
            for (int i = 1; i < curves.Count; i++)
            {
                // The joint at pts[i] is between the far end of the span before it and the near
                // end of the span after it. Both ends are found by nearness to that shared point.
                var (method, fitting) = Join(doc, kind, EndNear(curves[i - 1], kind.Domain, pts[i]), EndNear(curves[i], kind.Domain, pts[i]));
                if (fitting != null) fittings.Add(FittingJson(fitting, method));
            }
            // pts must hold at least two points when a start or end connector is given, since
            // curves[0] and the last curve are taken here.
            if (startCon != null) JoinRunEnd(doc, kind, curves[0], pts[0], startCon, "start", fittings, connections);
            if (endCon != null) JoinRunEnd(doc, kind, curves[curves.Count - 1], pts[pts.Count - 1], endCon, "end", fittings, connections);
            return curves;
        }

        private static void JoinRunEnd(Document doc, MepCurveKind kind, MEPCurve curve, XYZ at, Connector target, string which,
            JArray fittings, JArray connections)
        {
            var (method, fitting) = Join(doc, kind, EndNear(curve, kind.Domain, at), target);
            var j = new JObject
            {
                ["end"] = which,
                ["elementId"] = target.Owner.Id.GetIdValue(),
                ["connectorId"] = target.Id,
                ["joint"] = method,
            };
            if (fitting != null)
            {
                j["fittingId"] = fitting.Id.GetIdValue();
                fittings.Add(FittingJson(fitting, method));
            }
            // A direct join has no fitting to take up a size difference, so the mismatch is
            // reported on the connection.
            if (method == "direct" && SizeMismatch(kind, target, curve) is string note) j["sizeNote"] = note;
            connections.Add(j);
        }

        /// <summary>The vertices of a run: the start connector's or tie point, the points, the end
        /// connector's or tie point. Points a tie stands in for are left out; offsetFromLevel puts the
        /// free ones at that height above the level; repeated points and straight-through vertices
        /// are dropped.</summary>
        public static List<XYZ> RunVertices(List<XYZ> points, Connector startCon, Connector endCon, Level level, double? offset,
            BranchTiePoint startTie, BranchTiePoint endTie)
        {
            var verts = new List<(XYZ p, bool fix)>();
            // A connector's origin counts as fixed, so offsetFromLevel never moves it. A tie's
            // point is fixed only when the main sets its height.
            if (startCon != null) verts.Add((startCon.Origin, true));
            else if (startTie != null) verts.Add((startTie.Point, startTie.FixedZ));
            for (int i = 0; i < points.Count; i++)
            {
                // A tie that replaces a point takes the place of the first or last given point, so
                // that point is left out rather than drawn twice.
                if (i == 0 && startTie != null && startTie.ReplacesPoint) continue;
                if (i == points.Count - 1 && endTie != null && endTie.ReplacesPoint) continue;
                verts.Add((points[i], false));
            }
            if (endCon != null) verts.Add((endCon.Origin, true));
            else if (endTie != null) verts.Add((endTie.Point, endTie.FixedZ));
            // Nothing to draw. Returning here also keeps verts[0] below from being read on an
            // empty list.
            if (verts.Count == 0) return new List<XYZ>();
            if (offset.HasValue)
            {
                for (int i = 0; i < verts.Count; i++)
                    if (!verts[i].fix)
                        verts[i] = (new XYZ(verts[i].p.X, verts[i].p.Y, level.ProjectElevation + offset.Value), false);
                // These checks run after the heights are moved, so they see the end points at
                // their new height.
                RequireStackTee(startTie, verts[0].p, "start", "offsetFromLevel");
                RequireStackTee(endTie, verts[verts.Count - 1].p, "end", "offsetFromLevel");
            }
            var pts = new List<XYZ>();
            foreach (var v in verts)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(v.p) > PointTolFt) pts.Add(v.p);
            // Walking backwards lets RemoveAt leave the vertices still to be visited where they
            // are. After a removal, the next test sees the old i+1 as its forward neighbour.
            for (int i = pts.Count - 2; i >= 1; i--)
            {
                var a = (pts[i] - pts[i - 1]).Normalize();
                var b = (pts[i + 1] - pts[i]).Normalize();
                // A dot above 0.999999 is a turn of under about 0.08 degrees, so the vertex is
                // straight-through. A vertex where the run doubles back has a dot near -1 and is
                // kept.
                if (a.DotProduct(b) > 0.999999) pts.RemoveAt(i);
            }
            return pts;
        }

        // ============================ the run record ============================

        /// <summary>What every run record carries: its id, type, level, ends, length, height above
        /// its level, its system and what each end is joined to.</summary>
        public static JObject BaseJson(MEPCurve m, MepCurveKind k)
        {
            var doc = m.Document;
            var o = new JObject { ["elementId"] = m.Id.GetIdValue() };
            // Each part of the record is read in its own try, so a property Revit refuses drops
            // only that part and the rest is still returned.
            try
            {
                var type = doc.GetElement(m.GetTypeId());
                o[k.Id + "TypeId"] = m.GetTypeId().GetIdValue();
                o[k.Id + "TypeName"] = type?.Name;
            }
            catch { }
            try
            {
                var level = m.ReferenceLevel;
                o["levelId"] = level?.Id.GetIdValue();
                o["levelName"] = level?.Name;
            }
            catch { }
            try
            {
                var c = ((LocationCurve)m.Location).Curve;
                o["start"] = McpGeom.Point(c.GetEndPoint(0));
                o["end"] = McpGeom.Point(c.GetEndPoint(1));
                McpUnits.SetNamedLength(o, "length", c.Length);
                var offset = m.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM);
                if (offset != null) McpUnits.SetNamedLength(o, "offsetFromLevel", offset.AsDouble());
            }
            catch { }
            try
            {
                var sys = m.MEPSystem;
                if (sys != null)
                {
                    o["systemId"] = sys.Id.GetIdValue();
                    o["systemName"] = sys.Name;
                }
            }
            catch { }
            try
            {
                var joined = new JObject();
                var line = ((LocationCurve)m.Location).Curve;
                foreach (var c in EndConnectors(m, k.Domain))
                {
                    // A connector is filed under the curve end it is nearer to. An exact tie goes
                    // to "start".
                    string which = c.Origin.DistanceTo(line.GetEndPoint(0)) <= c.Origin.DistanceTo(line.GetEndPoint(1)) ? "start" : "end";
                    // Partners are reduced to distinct owner ids, so an element joined more than
                    // once appears once.
                    joined[which] = McpJson.Ids(Partners(c).Select(p => p.Owner.Id.GetIdValue()).Distinct().ToList());
                }
                o["connectedTo"] = joined;
            }
            catch { }
            return o;
        }

        /// <summary>The first part of each fitting group of a curve type's routing preferences, as
        /// <c>fittings.elbow</c>, <c>.junction</c>, <c>.cross</c>, <c>.transition</c>, <c>.union</c> (null
        /// when the group is empty) and every cap as <c>fittings.caps</c>.</summary>
        public static void AddRoutingFittings(Document doc, RoutingPreferenceManager rpm, JObject fittings)
        {
            JToken Part(ElementId id)
            {
                var e = doc.GetElement(id);
                // A rule whose part is no longer in the document shows as null, not as an error.
                if (e == null) return JValue.CreateNull();
                var o = new JObject { ["id"] = id.GetIdValue() };
                if (e is FamilySymbol fs) { o["familyName"] = fs.FamilyName; o["typeName"] = fs.Name; }
                else o["name"] = e.Name;
                return o;
            }
            foreach (var (key, group) in new[]
            {
                ("elbow", RoutingPreferenceRuleGroupType.Elbows),
                ("junction", RoutingPreferenceRuleGroupType.Junctions),
                ("cross", RoutingPreferenceRuleGroupType.Crosses),
                ("transition", RoutingPreferenceRuleGroupType.Transitions),
                ("union", RoutingPreferenceRuleGroupType.Unions),
            })
                fittings[key] = rpm.GetNumberOfRules(group) > 0 ? Part(rpm.GetRule(group, 0).MEPPartId) : JValue.CreateNull();
            var caps = new JArray();
            int n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Caps);
            for (int i = 0; i < n; i++) caps.Add(Part(rpm.GetRule(RoutingPreferenceRuleGroupType.Caps, i).MEPPartId));
            fittings["caps"] = caps;
        }

        // ============================ set_* ============================

        /// <summary>Sets a built-in parameter of a run, or fails naming what Revit refused.</summary>
        public static void SetOrFail(MEPCurve m, MepCurveKind k, BuiltInParameter bip, string what, Func<Parameter, bool> set)
        {
            var p = m.get_Parameter(bip);
            string why = null;
            // The checks run in order: a missing parameter, then a read-only one, then the setter.
            // Only the first reason found is reported.
            if (p == null) why = "the " + k.Noun + " has no such parameter";
            else if (p.IsReadOnly) why = "the parameter is read-only";
            else
            {
                // A setter returning false counts as a refusal, the same as one that throws. The
                // exception's message becomes the reason.
                try { if (!set(p)) why = "Revit did not take the value"; }
                catch (Exception ex) { why = ex.Message; }
            }
            if (why != null)
                throw new McpException(McpErrorCodes.ParameterNotSet,
                    $"Revit would not set {what} on {k.Noun} {m.Id.GetIdValue()}: {why}. Nothing was changed (rolled back).",
                    new JObject { ["kind"] = "ParameterNotSet", ["elementId"] = m.Id.GetIdValue(), ["field"] = what });
        }

        /// <summary>Raises or lowers a run so its middle is <paramref name="offset"/> above
        /// <paramref name="fromLevel"/>, or above its own reference level when none is given.</summary>
        public static void SetMiddleElevation(Document doc, MEPCurve m, MepCurveKind k, double offset, Level fromLevel)
        {
            var own = m.ReferenceLevel;
            // target is an absolute elevation. With no fromLevel the run's own level is used, and
            // with neither level the offset is taken as absolute. Example: fromLevel at 10 ft,
            // offset 3 ft, gives a target of 13 ft.
            double target = (fromLevel ?? own)?.ProjectElevation + offset ?? offset;
            // RBS_OFFSET_PARAM is measured from the run's own level. Example: a 13 ft target with
            // the own level at 4 ft gives a value of 9 ft.
            double value = target - (own?.ProjectElevation ?? 0);
            SetOrFail(m, k, BuiltInParameter.RBS_OFFSET_PARAM, "offsetFromLevel", p => p.Set(value));
        }

        /// <summary>One edited run: its record before and after, and what was said about it.</summary>
        internal sealed class SetRow
        {
            public long Id;
            public JObject Before;
            public JObject After;
            public JArray Notes = new JArray();
        }

        /// <summary>A field a set_* call asked for, by its path in the run record. A run whose record
        /// shows <see cref="NotApplicable"/> there was left alone for that field.</summary>
        internal sealed class SetField
        {
            public SetField(string path, JToken notApplicable = null)
            {
                Path = path;
                NotApplicable = notApplicable;
            }

            public string Path { get; }
            public JToken NotApplicable { get; }

            /// <summary>
            /// A record without the path yields NotApplicable, which is null when none was given.
            /// </summary>
            public JToken Read(JObject record) => record?.SelectToken(Path) ?? NotApplicable;
        }

        /// <summary>The result of a set_* call. Compact: the counts, which runs changed (their record
        /// differs in anything after the write, a length moved by a re-made fitting included) and which
        /// already had the values, the values each asked field now has grouped with counts (20 a
        /// field, the rest counted in resultingOmitted), the notes, and how many fittings were placed
        /// again. Full: every run's record before and after, and the re-made fittings.</summary>
        public static JObject SetResult(MepCurveKind k, int count, List<SetRow> rows, JArray fittings, bool compact, List<SetField> fields)
        {
            string cap = k.IdCap;
            var result = new JObject
            {
                ["requestedCount"] = count,
                ["updatedCount"] = rows.Count,
                ["response"] = compact ? "compact" : "full",
            };
            if (!compact)
            {
                result[k.Id + "s"] = new JArray(rows.Select(r =>
                {
                    var o = new JObject { [k.Id + "Id"] = r.Id, ["before"] = r.Before, ["after"] = r.After };
                    if (r.Notes != null && r.Notes.Count > 0) o["notes"] = r.Notes;
                    return (object)o;
                }).ToArray());
                result["refittedFittings"] = fittings ?? new JArray();
                return result;
            }
            // A run counts as changed when any part of its record differs. This includes a length
            // that moved only because a fitting was placed again.
            var changed = rows.Where(r => !JToken.DeepEquals(r.Before, r.After)).Select(r => r.Id).ToList();
            var unchanged = rows.Where(r => JToken.DeepEquals(r.Before, r.After)).Select(r => r.Id).ToList();
            result["changedCount"] = changed.Count;
            result["changed" + cap + "Ids"] = McpJson.Ids(changed);
            result["unchanged" + cap + "Ids"] = McpJson.Ids(unchanged);
            var resulting = new JObject();
            var omitted = new JObject();
            foreach (var f in fields)
            {
                // A run with no value for the field groups under null. Values are grouped by their
                // compact JSON text, so equal JSON values group together whatever their .NET type.
                var groups = rows.Select(r => f.Read(r.After) ?? JValue.CreateNull())
                    .GroupBy(v => v.ToString(Newtonsoft.Json.Formatting.None))
                    .Select(g => new JObject { ["value"] = g.First().DeepClone(), ["count"] = g.Count() })
                    .OrderByDescending(o => o.Value<int>("count")).ToList();
                resulting[f.Path] = new JArray(groups.Take(MaxResultingGroups).ToArray());
                // Only groups past the cap are counted, and their run counts are summed. Example:
                // 25 distinct values with the cap at 20 gives the sum of the counts of the five
                // smallest groups.
                if (groups.Count > MaxResultingGroups) omitted[f.Path] = groups.Skip(MaxResultingGroups).Sum(o => o.Value<int>("count"));
            }
            if (resulting.Count > 0) result["resulting"] = resulting;
            if (omitted.Count > 0) result["resultingOmitted"] = omitted;
            var notes = new JArray(rows.Where(r => r.Notes != null && r.Notes.Count > 0)
                .Select(r => (object)new JObject { [k.Id + "Id"] = r.Id, ["notes"] = r.Notes }).ToArray());
            if (notes.Count > 0) result["notes"] = notes;
            // A null fittings list is reported as zero, as in the full form, where it becomes an
            // empty array.
            result["refittedFittingCount"] = fittings?.Count ?? 0;
            return result;
        }

        // ============================ split_run ============================

        /// <summary>Splits a run in two at a point (or a distance from its start) and joins the two
        /// pieces again, with a union where the run's type has one, so the run stays connected.</summary>
        public static Task<JToken> SplitRunAsync<T>(JObject args, MepCurveKind k) where T : MEPCurve
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long id = args.Value<long?>("elementId") ?? throw new McpException(McpErrorCodes.InvalidParams, "elementId is required.");
            var pointJo = args["point"] as JObject;
            XYZ point = pointJo != null ? ArgParse.ReadPoint(pointJo, "point", true, 0d, false) : null;
            double? dist = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // This is true when both are given or neither is, so exactly one is required.
            if ((point == null) == !dist.HasValue)
                throw new McpException(McpErrorCodes.InvalidParams, "Pass exactly one of point {x,y,z} or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var m = RequireCurve<T>(doc, id, "elementId", k);
                // The split point and the original start are worked out before the write scope. A
                // bad point is refused before anything is changed, and the start is taken before
                // the break can move it.
                var at = SplitPoint(m, k, point, dist);
                var start = CurveOf(m).GetEndPoint(0);
                return McpWriteScope.Write(uiapp, doc, "Split " + k.Noun, () =>
                {
                    var other = k.Break(doc, m, at);
                    // Regenerate so the new piece's connectors exist at the split before they are
                    // joined.
                    doc.Regenerate();
                    var (method, fitting) = Join(doc, k, EndNear(m, k.Domain, at), EndNear(other, k.Domain, at));
                    // Regenerate again so the records below include the joint just placed.
                    doc.Regenerate();
                    var result = new JObject
                    {
                        ["elementId"] = id,
                        ["newElementId"] = other.Id.GetIdValue(),
                        ["point"] = McpGeom.Point(at),
                        ["joint"] = method,
                    };
                    if (fitting != null) result["fitting"] = FittingJson(fitting, method);
                    if (IsPlaceholder(k, m)) result["placeholder"] = true;
                    result["pieces"] = PiecesInOrder(m, other, start);
                    result[k.Id + "s"] = new JArray(k.Json(m), k.Json(other));
                    return result;
                });
            });
        }

        /// <summary>How far the piece's nearer end is from a point (the run's start before a split).</summary>
        private static double DistanceFromStart(MEPCurve m, XYZ originalStart)
        {
            var c = CurveOf(m);
            // The nearer end is used because the two pieces need not keep the original run's
            // direction.
            return Math.Min(c.GetEndPoint(0).DistanceTo(originalStart), c.GetEndPoint(1).DistanceTo(originalStart));
        }

        // ============================ sizes ============================

        /// <summary>The size across a run: its diameter, or the larger of its width and height.</summary>
        private static double CrossSize(MEPCurve m)
        {
            // A run that has no diameter throws here, and its width and height are tried next. The
            // result is 0 when neither can be read.
            try { return m.Diameter; }
            catch { }
            try { return Math.Max(m.Width, m.Height); }
            catch { return 0; }
        }

        /// <summary>How near a run's end a joint counts as at that end: 1.5 times its size, 3" to 1 ft.</summary>
        private static double EndZone(MEPCurve m) => Math.Max(0.25, Math.Min(1.0, 1.5 * CrossSize(m)));

        /// <summary>Two sizes in feet the same to a hundredth of an inch.</summary>
        private static bool Same(double a, double b) => Math.Abs(a - b) < 0.01 / InchesPerFoot;

        /// <summary>A size in feet as a number in the size unit of the spec, as text.</summary>
        private static string Inch(double ft, ForgeTypeId spec) => SizeValue(spec, ft).ToString(CultureInfo.InvariantCulture);

        /// <summary>Two legs leaving a joint at less than a right angle to each other.</summary>
        private static bool Sharp(XYZ a, XYZ b) => a.Normalize().DotProduct(b.Normalize()) > 1e-3;

        // ============================ fittings ============================

        /// <summary>The hint that ends a refusal about an element's connectors: how to see them.</summary>
        private static string Fix(Element e, MepCurveKind kind) =>
            $" get_connectors with elementIds [{e.Id.GetIdValue()}] lists its connectors; pass one that is an open {kind.Noun} end, or leave the connector id out to use the nearest open one.";

        /// <summary>Refuses to make a tee a cross, saying why; nothing has been changed yet.</summary>
        private static bool MccRefusePlacement(string why, string kind) =>
            throw new McpException(McpErrorCodes.Refused, "The tee can't be made a cross: " + why + " Nothing was changed.",
                new JObject { ["kind"] = kind });

        /// <summary>A fitting type the kind's runs can take: a family type of its fitting category.</summary>
        private static FamilySymbol RequireFittingType(Document doc, MepCurveKind k, long id)
        {
            var cat = k.Domain == Domain.DomainHvac ? BuiltInCategory.OST_DuctFitting : BuiltInCategory.OST_PipeFitting;
            // The category is matched by its id value against the built-in category, so only a
            // family type of that exact category passes.
            if (doc.GetElement(id.MakeElementId()) is FamilySymbol fs && fs.Category?.Id.GetIdValue() == (long)cat) return fs;
            throw new McpException(-32002,
                $"fittingTypeId {id} is not a {k.Noun} fitting type (got {AnnotationShared.Describe(doc, id)}). list_family_symbols with category {cat} lists them.",
                new JObject { ["kind"] = "NotAFittingType" });
        }

        /// <summary>The routing preference group a fitting of that part type belongs to.</summary>
        private static RoutingPreferenceRuleGroupType GroupOf(PartType? part) => part switch
        {
            PartType.Elbow => RoutingPreferenceRuleGroupType.Elbows,
            PartType.Tee or PartType.LateralTee or PartType.Wye or PartType.TapPerpendicular or PartType.TapAdjustable
                or PartType.SpudPerpendicular or PartType.SpudAdjustable => RoutingPreferenceRuleGroupType.Junctions,
            PartType.Cross or PartType.LateralCross => RoutingPreferenceRuleGroupType.Crosses,
            PartType.Transition => RoutingPreferenceRuleGroupType.Transitions,
            PartType.Union => RoutingPreferenceRuleGroupType.Unions,
            PartType.Cap => RoutingPreferenceRuleGroupType.Caps,
            _ => RoutingPreferenceRuleGroupType.Undefined,
        };

        /// <summary>Runs <paramref name="act"/> with the fitting type first in its group of the
        /// routing preferences of the runs' types, so Revit picks it; the preferences are put back
        /// afterwards.</summary>
        private static void WithFittingFirst(Document doc, FamilySymbol fitting, List<MEPCurve> around, Action act)
        {
            var group = GroupOf(PartTypeOf(fitting));
            if (group == RoutingPreferenceRuleGroupType.Undefined)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"fittingTypeId {fitting.Id.GetIdValue()} ('{fitting.FamilyName}: {fitting.Name}') is not an elbow, tee, tap, cross, transition or union.",
                    new JObject { ["kind"] = "NotAFittingType" });
            // Managers are taken once per distinct curve type. A type shared by several runs gets
            // the rule added once and removed once.
            var managers = around.Select(m => doc.GetElement(m.GetTypeId())).OfType<MEPCurveType>()
                .GroupBy(t => t.Id).Select(g => g.First().RoutingPreferenceManager).ToList();
            foreach (var rpm in managers)
                rpm.AddRule(group, new RoutingPreferenceRule(fitting.Id, "fittingTypeId"), 0);
            try
            {
                act();
            }
            finally
            {
                // The rule is removed even when act throws. It is removed only if it is still
                // first, so a rule that act moved is not taken in its place.
                foreach (var rpm in managers)
                    if (rpm.GetNumberOfRules(group) > 0 && rpm.GetRule(group, 0).MEPPartId == fitting.Id)
                        rpm.RemoveRule(group, 0);
            }
        }

        /// <summary>Whether Revit places a tee on long copies of the main and the branch with the
        /// branch <paramref name="offDeg"/> degrees off square, leaning the way <paramref name="sign"/>
        /// says along the main; the test is rolled back.</summary>
        private static bool TeePlacesAt(double offDeg, Document doc, MepCurveKind k, MEPCurve main, MEPCurve branch, XYZ at, XYZ m, XYZ bp, int sign)
        {
            double a = offDeg * Math.PI / 180.0;
            // dir is bp turned offDeg toward sign times m. Example: 0 degrees gives bp itself, and
            // 90 degrees gives m or -m.
            XYZ dir = (bp * Math.Cos(a) + m * (sign * Math.Sin(a))).Normalize();
            using (var sp = new SubTransaction(doc))
            {
                try
                {
                    sp.Start();
                    MEPCurve Copy(MEPCurve like, XYZ from)
                    {
                        var c = (MEPCurve)doc.GetElement(ElementTransformUtils.CopyElement(doc, like.Id, XYZ.Zero).First());
                        ((LocationCurve)c.Location).Curve = Line.CreateBound(from, at);
                        return c;
                    }
                    // The copies run 20 ft from the joint on each side, so the test does not
                    // depend on the real runs' lengths.
                    var m1 = Copy(main, at - m * 20.0);
                    var m2 = Copy(main, at + m * 20.0);
                    var b = Copy(branch, at + dir * 20.0);
                    doc.Regenerate();
                    doc.Create.NewTeeFitting(EndNear(m1, k.Domain, at), EndNear(m2, k.Domain, at), EndNear(b, k.Domain, at));
                    // true is returned inside the try. The finally still rolls the subtransaction
                    // back, so a successful test leaves nothing behind either.
                    return true;
                }
                catch
                {
                    // Any failure while copying, moving or placing the tee counts as "does not
                    // place".
                    return false;
                }
                finally
                {
                    try { if (sp.HasStarted() && !sp.HasEnded()) sp.RollBack(); } catch { }
                }
            }
        }

        /// <summary>Joins a branch that is not square to the main, or does not point at it, through
        /// a short leg square to the main: from the branch's end to the foot of it on the main's
        /// axis, turned onto with an elbow, and teed into the main.</summary>
        private static void SquareLegBranch(Document doc, MepCurveKind k, MEPCurve src, Connector srcEnd, MEPCurve main,
            JObject result, FamilySymbol fitting, string teeNote)
        {
            Line ml = CurveOf(main);
            XYZ e = srcEnd.Origin;
            XYZ foot = Line.CreateUnbound(ml.GetEndPoint(0), ml.Direction).Project(e).XYZPoint;
            // along is how far the foot lies from the main's start, measured along its direction.
            // It is negative or longer than the main when the foot falls past an end.
            double along = (foot - ml.GetEndPoint(0)).DotProduct(ml.Direction);
            double zone = EndZone(main);
            // The foot must be more than EndZone in from both ends, so there is main on either
            // side to tee into.
            if (along <= zone || along >= ml.Length - zone)
                throw new McpException(McpErrorCodes.Refused,
                    $"reachBy 'leg': a leg square to {k.Noun} {main.Id.GetIdValue()} from the end of {k.Noun} {src.Id.GetIdValue()} meets it " +
                    $"{(along <= 0 || along >= ml.Length ? "past its end" : "within " + FtIn(zone) + " of its end")}, so there is no {k.Noun} on both sides to tee into. Nothing was changed.",
                    new JObject { ["kind"] = "BranchNotOnRun" });
            // An end already on the axis would give a leg of no length.
            if (e.DistanceTo(foot) < PointTolFt)
                throw new McpException(McpErrorCodes.Refused,
                    $"reachBy 'leg': {k.Noun} {src.Id.GetIdValue()} already ends on the centerline of {k.Noun} {main.Id.GetIdValue()}, at an angle, so a square leg has no length. " +
                    "Use reachBy 'reslope', or end the branch short of the main. Nothing was changed.",
                    new JObject { ["kind"] = "LegTooShort" });
            var leg = CopyLeg(doc, src, e, foot);
            var (method, elbow) = Join(doc, k, EndNear(src, k.Domain, e), EndNear(leg, k.Domain, e));
            var legJson = new JObject { ["elementId"] = leg.Id.GetIdValue(), ["joint"] = method };
            if (elbow != null) legJson["fitting"] = FittingJson(elbow, method);
            McpUnits.SetNamedLength(legJson, "length", e.DistanceTo(foot));
            // Regenerate so the leg's connectors are in place before it is teed into the main.
            doc.Regenerate();
            Connect(doc, k, leg, main, result, fitting, "branch");
            result["leg"] = legJson;
            if (teeNote != null) AddNote(result, teeNote);
        }

        /// <summary>Why an element can't be changed by this call (pinned, in a group), or null.</summary>
        private static string ClobberCheck(Document doc, Element e, string editTool, bool isConvert = false)
        {
            if (e.Pinned) return "it is pinned";
            if (e.IsInGroup()) return "it is in a group";
            if (isConvert && e is MEPCurve m && SystemTypeOf(m) == null) return "it has no system type to convert in";
            return null;
        }

        private static McpException ClobberError(Document doc, Element e, string editTool, string clobber) =>
            new McpException(McpErrorCodes.Refused,
                $"{AnnotationShared.Describe(doc, e.Id.GetIdValue())} {e.Id.GetIdValue()} can't be changed: {clobber}. " +
                $"Unpin or ungroup it first (or set it up with {editTool}), then call again. Nothing was changed.",
                new JObject { ["kind"] = "ElementLocked", ["elementId"] = e.Id.GetIdValue(), ["reason"] = clobber });

        // ============================ refit ============================

        private sealed partial class Refit
        {
            public MepCurveKind K;
            public string Kind;
            public string PlacedKind;
            public bool InPlace;
            public ElementId OldId;
            public double? BendRadius;
            /// <summary>Each run joined to the fitting: the run, where its end met the fitting, and
            /// whether it is one of the runs the call names.</summary>
            public List<(MEPCurve M, XYZ End, bool IsMember)> Ends = new List<(MEPCurve M, XYZ End, bool IsMember)>();
            private FamilyInstance _fitting;
            private List<int> _mains;
            private List<int> _portIds = new List<int>();
            private XYZ _meet;

            /// <summary>The plan to place fitting <paramref name="f"/> again once its runs have changed:
            /// its kind, its runs (looking past a transition in a chain, which is then removed with it)
            /// and, for a tee or cross, which runs are its main. Null, with the reason, for a fitting
            /// that can't be placed again: not an elbow, tee, cross, transition or union, or not joined
            /// to a run of the kind on every side.</summary>
            public static Refit Plan(FamilyInstance f, MepCurveKind k, HashSet<ElementId> members, out string why)
            {
                why = null;
                var part = PartTypeOf(f);
                var kind = RefitKind(part);
                if (kind == null)
                {
                    why = $"it is a {part?.ToString().ToLowerInvariant() ?? "part of no known type"}, not an elbow, tee, cross, transition or union; it was left as it is.";
                    return null;
                }
                var r = new Refit { K = k, Kind = kind, PlacedKind = kind, OldId = f.Id, _fitting = f };
                foreach (var c in EndConnectors(f, k.Domain))
                {
                    var p = Partners(c).FirstOrDefault();
                    if (p == null)
                    {
                        why = $"its connector {c.Id} is open; only a fitting joined on every side is placed again.";
                        return null;
                    }
                    Element owner = p.Owner;
                    XYZ end = p.Origin;
                    // Looking past a transition is only done when placing a tee, cross or elbow. A
                    // transition or union keeps its own immediate neighbours.
                    if (owner is FamilyInstance t && IsTransitionPart(PartTypeOf(t)) && kind != "transition" && kind != "union")
                    {
                        var across = EndConnectors(t, k.Domain).FirstOrDefault(x => x.Id != p.Id);
                        var beyond = across == null ? null : Partners(across).FirstOrDefault();
                        // The transition is absorbed only when a run lies beyond it. Otherwise its
                        // owner stays the transition, and the kind check below rejects it.
                        if (beyond?.Owner is MEPCurve) { r.Absorbed.Add(t.Id); owner = beyond.Owner; end = beyond.Origin; }
                    }
                    if (!(owner is MEPCurve m) || KindOfCurve(m) != k)
                    {
                        why = $"it is joined to {owner.Category?.Name} {owner.Id.GetIdValue()}, not to a {k.Noun}; only a fitting between {k.Noun}s is placed again.";
                        return null;
                    }
                    // With no member set every run counts as a member.
                    r.Ends.Add((m, end, members == null || members.Contains(m.Id)));
                    r._portIds.Add(c.Id);
                }
                // Each kind has a fixed number of run ends: tee 3, cross 4, and elbow, transition
                // or union 2.
                int want = kind == "tee" ? 3 : kind == "cross" ? 4 : 2;
                if (r.Ends.Count != want)
                {
                    why = $"it has {r.Ends.Count} {k.Noun} ends, and a {kind} has {want}.";
                    return null;
                }
                if (kind == "tee" || kind == "cross")
                {
                    r._mains = MainPair(k, r.Ends, members != null);
                    if (r._mains == null)
                    {
                        why = $"no two of its {k.Noun}s are in line, so it has no main to place a {kind} on.";
                        return null;
                    }
                    XYZ main = CurveOf(r.Ends[r._mains[0]].M).Direction;
                    // InPlace is set for a tee whose branch is more than about 0.25 degrees off
                    // square to the main. 0.00436 is roughly the cosine of 89.75 degrees.
                    r.InPlace = kind == "tee" && Enumerable.Range(0, r.Ends.Count).Where(i => !r._mains.Contains(i))
                        .Any(i => Math.Abs(CurveOf(r.Ends[i].M).Direction.DotProduct(main)) > 0.00436);
                }
                if (kind == "elbow")
                {
                    var bend = f.LookupParameter("Bend Radius");
                    // The bend radius is kept only when it is a double that has a value. Otherwise
                    // BendRadius stays null.
                    if (bend != null && bend.StorageType == StorageType.Double && bend.HasValue) r.BendRadius = bend.AsDouble();
                }
                return r;
            }
        }
    }
}
