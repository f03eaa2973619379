/*
 * Plans and draws a Revit pipe run from a JSON request. Arguments are checked first; then, on the
 * Revit dispatcher, the run's ends are resolved as element connectors or tees into existing pipes,
 * and the pipe type, size, system and level are worked out. A vertex list is built in which
 * connector ends keep their elevation and the given points are free. Offset and slope (SlopeRun,
 * SlopeVerts) then move the free elevations, and the path is cleaned. Any segment that misses the
 * requested slope gets a note, and the pipes, tees and fittings are created in one write scope
 * that returns a JSON report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class InsertPipesTool
    {
        // Horizontal distance between two points.
        internal static double Dist(XYZ a, XYZ b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        // True when the given span at i is vertical: no horizontal length but a change in elevation.
        private static bool SpanByZ(int i, List<XYZ> given) => Dist(given[i - 1], given[i]) < 0.01
                && Math.Abs(given[i].Z - given[i - 1].Z) > 0.01;

        /// <summary>
        /// Walks forward from vertex 1 to `last` inclusive, setting each free vertex's Z from the
        /// previous vertex's Z, which this loop has already updated. Vertex 0 is never moved.
        /// `given` must be index-parallel to `verts`.
        /// </summary>
        private static void SlopeVerts(List<(XYZ p, bool fix)> verts, List<XYZ> given, int last, double sign, double slope)
        {
            for (var j = 1; j <= last; j++)
            {
                // Fixed vertices keep their elevation, so when `last` is the fixed end the end
                // vertex is left alone and any mismatch stays in the last segment.
                if (verts[j].fix) continue;
                var a = verts[j - 1].p;
                var b = verts[j].p;
                // A vertical span keeps its drawn height; any other span falls or rises by slope
                // times horizontal length. For example, with slope 0.02, sign -1, a previous Z of
                // 10 and 5 ft across, the new Z is 10 - 0.1 = 9.9.
                var fall = SpanByZ(j, given) ? given[j].Z - given[j - 1].Z : sign * slope * Dist(a, b);
                verts[j] = (new XYZ(b.X, b.Y, a.Z + fall), false);
            }
        }

        /// <summary>
        /// Chooses where the slope is anchored. A free end lets the run slope forward from the
        /// start. A fixed end lays the slope backward from that end, and if there is a vertical
        /// span, the start and end parts meet at its leg. Notes explain each outcome, and an
        /// impossible leg throws before anything is drawn.
        /// </summary>
        private static void SlopeRun(List<(XYZ p, bool fix)> verts, List<XYZ> given, double slope, double sign,
            bool offsetGiven, string endWhat, JArray notes)
        {
            var n = verts.Count;
            var startFixed = verts[0].fix;
            var endFixed = verts[n - 1].fix;

            // The last vertical span in the given points, searched back from the end.
            int lastStep = -1;
            // Spans are tested on `given`, so an offset that flattened the vertices does not hide
            // a vertical leg.
            for (var i = n - 1; i >= 1 && lastStep < 0; i--) if (SpanByZ(i, given)) lastStep = i;

            // Forward sloping is used when the end can move, or when both ends are fixed with no
            // leg to absorb the difference; in that case the last segment takes whatever slope
            // results and is reported later.
            if (!endFixed || (startFixed && lastStep < 0))
            {
                SlopeVerts(verts, given, n - 1, sign, slope);
                if (offsetGiven) notes.Add(startFixed
                    ? "offsetFromLevel was not used: with a slope, each point's elevation follows from the start connector's."
                    : "offsetFromLevel set the FIRST point's elevation only; with a slope, the rest follow from it.");
                return;
            }

            // Lay the slope back from the fixed end down to the last vertical span.
            for (int i = n - 2; i >= Math.Max(lastStep, 0); i--)
            {
                // The loop runs down to vertex `lastStep`, the far end of the vertical leg, so
                // that vertex takes its Z from the end side.
                if (verts[i].fix) continue;
                var a = verts[i].p;
                var b = verts[i + 1].p;
                // Stepping backward reverses the fall. With sign -1 and slope 0.02, a vertex 5 ft
                // before a Z of 9.9 gets 9.9 + 0.1 = 10.
                verts[i] = (new XYZ(a.X, a.Y, b.Z - sign * slope * Dist(a, b)), false);
            }

            // With no leg the loop reached vertex 0. The start is not fixed in this branch, so its
            // elevation is now whatever the slope from the end gives.
            if (lastStep < 0)
            {
                notes.Add("The slope was laid back from " + endWhat + ", which fixes the run's end elevation: the first point is at z = "
                    + MepCurveShared.LenText(verts[0].p.Z) + "." + (offsetGiven ? " offsetFromLevel was not used." : ""));
            }
            else
            {
                // Slope forward from the start up to the vertical span, which then takes up the difference.
                SlopeVerts(verts, given, lastStep - 1, sign, slope);
                // The drawn leg height is compared with the height left between the forward-sloped
                // vertex `lastStep`-1 and the backward-sloped vertex `lastStep`.
                var legGiven = given[lastStep].Z - given[lastStep - 1].Z;
                var legNow = verts[lastStep].p.Z - verts[lastStep - 1].p.Z;
                var legAt = FormattableString.Invariant($"the vertical leg at ({McpGeom.Len(given[lastStep].X)}, {McpGeom.Len(given[lastStep].Y)}) {McpUnits.LengthSymbol}");
                // The leg fails if it shrinks below 0.01 ft or turns the other way from how it was
                // drawn, for example a drawn drop that would now have to rise.
                if (Math.Abs(legNow) < 0.01 || Math.Sign(legNow) != Math.Sign(legGiven))
                {
                    var bad = new JObject { ["kind"] = "SlopeCannotFit" };
                    McpUnits.SetNamedLength(bad, "legRise", legNow);
                    throw new McpException(-32003, "At this slope " + legAt + " cannot take up the difference between the start and "
                        + endWhat + ": it would " + (Math.Abs(legNow) < 0.01
                            ? "have no length"
                            : (legNow < 0 ? "drop" : "rise") + " " + MepCurveShared.LenText(Math.Abs(legNow)) + ", the other way from the "
                            + MepCurveShared.LenText(Math.Abs(legGiven)) + " " + (legGiven < 0 ? "drop" : "rise") + " drawn")
                        + ". Change the slope or move the points. Nothing was drawn.", bad);
                }
                notes.Add("The slope runs from the start to " + legAt + " and back to it from " + endWhat + ", so that leg takes up the difference: it now "
                    + (legNow < 0 ? "drops" : "rises") + " " + MepCurveShared.LenText(Math.Abs(legNow)) + ".");
            }
        }

        public static System.Threading.Tasks.Task<JToken> ExecuteAsync(JObject args)
        {
            // Arguments are read and checked here, before any work is queued on the Revit
            // dispatcher.
            if (args == null) throw new McpException(-32602, "request is required.", null);

            var points = MepCurveShared.ReadPoints(args["points"], "points");
            long? startElementId = args.Value<long?>("startElementId");
            long? endElementId = args.Value<long?>("endElementId");
            int? startConnectorId = MepCurveShared.ReadConnectorId(args, "startConnectorId", startElementId, "startElementId");
            int? endConnectorId = MepCurveShared.ReadConnectorId(args, "endConnectorId", endElementId, "endElementId");

            long? pipeTypeId = args.Value<long?>("pipeTypeId");
            long? systemTypeId = args.Value<long?>("systemTypeId");
            long? levelId = args.Value<long?>("levelId");
            double? offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            double? diameterFt = PipeShared.ReadDiameterFeet(args, out var unit);
            var slope = PipeShared.ReadSlope(args);
            bool placeholder = args.Value<bool?>("placeholder") ?? false;
            // A missing value means "down"; case and surrounding spaces are ignored.
            var slopeDir = (args.Value<string>("slopeDirection") ?? "down").Trim().ToLowerInvariant();
            if (slopeDir != "down" && slopeDir != "up") throw new McpException(-32602, "slopeDirection must be 'down' (default: falls from the first point toward the last) or 'up'.", null);
            // Connector elements count as run points. For example, one point plus a start element
            // gives 2, which is enough.
            if (points.Count + (startElementId.HasValue ? 1 : 0) + (endElementId.HasValue ? 1 : 0) < 2)
                throw new McpException(-32602, "A run needs at least 2 points in total (points, plus the start/end element's connector when given).", null);

            // Everything touching the document runs inside this callback, and its result becomes
            // the task's result.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var kind = PipeShared.Kind;

                Element startElement = null, endElement = null;
                if (startElementId.HasValue) startElement = MepCurveShared.RequireElement(doc, startElementId.Value, "startElementId");
                if (endElementId.HasValue) endElement = MepCurveShared.RequireElement(doc, endElementId.Value, "endElementId");
                var runNotes = new JArray();
                var startTie = MepCurveShared.RunEndTie<Pipe>(startElement, startConnectorId, points.FirstOrDefault());
                var endTie = MepCurveShared.RunEndTie<Pipe>(endElement, endConnectorId, points.LastOrDefault());
                // A run that tees into the same pipe at both ends is refused before any geometry
                // is built.
                if (startTie != null && endTie != null && startElement.Id == endElement.Id)
                    throw new McpException(-32602, "The run would tee into pipe " + startElementId + " at both ends; draw it to one end only, then connect_runs the other.",
                        new JObject { ["kind"] = "TeeAtBothEnds" });
                // A pipe end that is not tied counts as the met pipe, start first; failing that,
                // the main of a tie is used for the type fallback.
                var meetPipe = (startTie == null ? startElement as Pipe : null) ?? (endTie == null ? endElement as Pipe : null);
                var meetCurve = (MEPCurve)meetPipe ?? startTie?.Main ?? endTie?.Main;

                // Pipe type: an explicit pipeTypeId, else the type of the pipe the run meets.
                long? typeId = pipeTypeId ?? (meetCurve is null ? (long?)null : meetCurve.GetTypeId().GetIdValue());
                PipeType pipeType = PipeShared.ResolvePipeType(doc, typeId);
                // Without a given diameter, the met pipe's diameter is kept when it has the same type.
                double? size = diameterFt.HasValue
                    ? PipeShared.MatchSize(doc, pipeType, diameterFt.Value, unit)
                    : (meetPipe != null && meetPipe.GetTypeId() == pipeType.Id ? (double?)meetPipe.Diameter : (double?)null);
                PipingSystemType systemType = systemTypeId.HasValue ? PipeShared.ResolveSystemType(doc, systemTypeId.Value) : null;

                // Only ends that are not tees are passed in for connectors, so a tied end yields
                // no connector.
                var (startCon, endCon) = MepCurveShared.RunEndConnectors(
                    startTie == null ? startElement : null, startConnectorId,
                    endTie == null ? endElement : null, endConnectorId,
                    kind, points, systemType,
                    c => PipeShared.SystemTypeFromConnector(doc, c), runNotes);
                // The system type comes from an explicit systemTypeId, else from the
                // start/end connector, else from the pipe the run tees into.
                PipingSystemType runSystemType = systemType
                    ?? (startCon is null ? null : PipeShared.SystemTypeFromConnector(doc, startCon))
                    ?? (endCon is null ? null : PipeShared.SystemTypeFromConnector(doc, endCon))
                    ?? (startTie == null ? null : MepCurveShared.SystemTypeOf(startTie.Main) as PipingSystemType)
                    ?? (endTie == null ? null : MepCurveShared.SystemTypeOf(endTie.Main) as PipingSystemType)
                    ?? throw new McpException(-32602, "systemTypeId is required (it could not be taken from a start/end connector). See list_piping_types.",
                        new JObject { ["kind"] = "SystemTypeRequired" });

                // The vertex path: connector ends are fixed, the given points are free.
                var verts = new List<(XYZ p, bool fix)>();
                // A connector origin is always fixed, while a tie point is fixed only when its
                // FixedZ says so.
                if (startCon != null) verts.Add((startCon.Origin, true));
                else if (startTie != null) verts.Add((startTie.Point, startTie.FixedZ));
                for (var i = 0; i < points.Count; i++)
                {
                    // A tie can take the place of the first or last given point so that location
                    // is not listed twice.
                    if (i == 0 && startTie != null && startTie.ReplacesPoint) continue;
                    if (i == points.Count - 1 && endTie != null && endTie.ReplacesPoint) continue;
                    verts.Add((points[i], false));
                }
                if (endCon != null) verts.Add((endCon.Origin, true));
                else if (endTie != null) verts.Add((endTie.Point, endTie.FixedZ));
                // The check comes this early because level resolution and slope both index vertex
                // 0 and the last vertex.
                if (verts.Count < 2) throw new McpException(-32602, "The points collapse to a single location; a pipe needs length.", null);

                var level = MepCurveShared.ResolveLevel(doc, levelId, startElement ?? endElement, verts[0].p.Z);
                // The points as given, before any elevation is changed.
                var given = verts.Select(v => v.p).ToList();
                // `given` is taken before this, so vertical spans and their drawn heights survive
                // the offset, which moves every free vertex to one elevation.
                if (offset.HasValue)
                {
                    for (var i = 0; i < verts.Count; i++)
                        if (!verts[i].fix)
                            verts[i] = (new XYZ(verts[i].p.X, verts[i].p.Y, level.ProjectElevation + offset.Value), false);
                }
                if (slope.HasValue)
                {
                    // `endWhat` stays null only when the end is free, and SlopeRun reads it only
                    // when the end is fixed.
                    var endWhat = endCon != null ? "the end connector on element " + endElement.Id.GetIdValue()
                        : endTie != null ? "pipe " + endTie.Main.Id.GetIdValue() + ", where it tees in"
                        : null;
                    // Sign -1 makes each span fall toward the end of the run; +1 makes it rise.
                    SlopeRun(verts, given, slope.Value, slopeDir == "down" ? -1 : 1, offset.HasValue, endWhat, runNotes);
                }
                // The final first and last vertices are checked against their ties only when an
                // offset or slope may have moved them, and the message names which setting did.
                if (offset.HasValue || slope.HasValue)
                {
                    var what = offset.HasValue && slope.HasValue ? "offsetFromLevel and the slope" : offset.HasValue ? "offsetFromLevel" : "the slope";
                    MepCurveShared.RequireStackTee(startTie, verts[0].p, "start", what);
                    MepCurveShared.RequireStackTee(endTie, verts[verts.Count - 1].p, "end", what);
                }
                // Consecutive vertices closer than 0.01 ft in 3D are merged, so zero-length
                // segments are never drawn.
                var pts = new List<XYZ>();
                foreach (var v in verts)
                    if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(v.p) > 0.01) pts.Add(v.p);
                // Drop vertices where the path runs straight on.
                for (var i = pts.Count - 2; i >= 1; i--)
                {
                    // The loop goes backward so that RemoveAt never shifts a vertex still to be
                    // visited. Points (0,0,0), (5,0,0) and (10,0,0) give a dot product of 1, so
                    // the middle one goes; a reversal gives -1 and is kept.
                    var sideA = (pts[i] - pts[i - 1]).Normalize();
                    var sideB = (pts[i + 1] - pts[i]).Normalize();
                    if (sideA.DotProduct(sideB) > 0.999999) pts.RemoveAt(i);
                }
                // Merging and straightening can leave a single point even when the vertex list had
                // several.
                if (pts.Count < 2) throw new McpException(-32602, "The points collapse to a single location; a pipe needs length.", null);

                // What the created pipes actually rise between, for the report.
                if (slope.HasValue)
                {
                    // Slopes are measured on the cleaned points that will actually be drawn, not
                    // on the requested values.
                    for (var i = 0; i + 1 < pts.Count; i++)
                    {
                        var a = pts[i];
                        var b = pts[i + 1];
                        var run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                        // Spans with under 0.01 ft across, or steeper than 1000:1, count as
                        // vertical and have no slope to check.
                        if (run < 0.01 || Math.Abs(b.Z - a.Z) > run * 1000) continue; // vertical (or coincident) span: slope undefined
                        var got = (slopeDir == "down" ? a.Z - b.Z : b.Z - a.Z) / run;
                        // The tolerance is 1% of the slope, but at least 0.0001. For slope 0.02 it
                        // is 0.0002, so a measured 0.0199 passes silently.
                        if (Math.Abs(got - slope.Value) <= Math.Max(0.0001, slope.Value * 0.01)) continue;
                        var dir = slopeDir == "down" ? "fall" : "rise";
                        // A negative measured value means the segment goes against the requested
                        // direction. It gets the stronger note, with percentages rounded to 3
                        // places.
                        runNotes.Add(got < -1e-6
                            ? "Pipe segment " + i + " runs the WRONG way: it " + (slopeDir == "down" ? "rises" : "falls") + " " + McpUnits.Inv(Math.Round(-got * 100, 3))
                              + "% toward the end of the run instead of the requested " + McpUnits.Inv(Math.Round(slope.Value * 100, 3)) + "% " + dir
                              + ", because a connector or the pipe it tees into fixes that elevation. Move the points or the connector."
                            : "Pipe segment " + i + " " + dir + "s " + McpUnits.Inv(Math.Round(got * 100, 3))
                              + "%, not the requested " + McpUnits.Inv(Math.Round(slope.Value * 100, 3))
                              + "%, because a connector or the pipe it tees into fixes that elevation.");
                    }
                }

                // All creation happens inside this write scope, whose name depends on whether
                // placeholders were requested.
                JToken result = McpWriteScope.Write(uiapp, doc, placeholder ? "Insert pipe placeholders" : "Insert pipes", () =>
                {
                    var fittings = new JArray();
                    var connections = new JArray();
                    var curves = MepCurveShared.DrawRun(doc, kind, pts,
                        (a, b) =>
                        {
                            // The factory makes one pipe per segment, and a size is applied only
                            // when one was resolved; otherwise the type's default is kept.
                            var p = placeholder
                                ? Pipe.CreatePlaceholder(doc, runSystemType.Id, pipeType.Id, level.Id, a, b)
                                : Pipe.Create(doc, runSystemType.Id, pipeType.Id, level.Id, a, b);
                            if (size.HasValue) MepCurveShared.SetOrFail(p, kind, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "the diameter", prm => prm.Set(size.Value));
                            return p;
                        },
                        startCon, endCon, fittings, connections);
                    // Tees join the first and last created curves, after DrawRun has connected the
                    // segments and any end connectors.
                    if (startTie != null) MepCurveShared.TeeRunEnd(doc, kind, startTie, curves[0], "start", fittings, connections, runNotes);
                    if (endTie != null) MepCurveShared.TeeRunEnd(doc, kind, endTie, curves[curves.Count - 1], "end", fittings, connections, runNotes);
                    // The document is regenerated so the pipes' values are current before the JSON
                    // report reads them.
                    doc.Regenerate();

                    var json = new JObject
                    {
                        ["pipeTypeId"] = pipeType.Id.GetIdValue(),
                        ["pipeTypeName"] = pipeType.Name,
                        ["systemTypeId"] = runSystemType.Id.GetIdValue(),
                        ["systemTypeName"] = runSystemType.Name,
                        ["levelId"] = level.Id.GetIdValue(),
                        ["levelName"] = level.Name,
                        ["placeholder"] = placeholder,
                        ["pipeCount"] = curves.Count,
                        ["pipes"] = new JArray(curves.Select(p => (JToken)PipeShared.PipeJson((Pipe)p))),
                        ["fittings"] = fittings,
                        ["connections"] = connections,
                    };
                    // The notes key appears only when something was noted.
                    if (runNotes.Count > 0) json["notes"] = runNotes;
                    return json;
                });
                return result;
            });
        }
    }
}
