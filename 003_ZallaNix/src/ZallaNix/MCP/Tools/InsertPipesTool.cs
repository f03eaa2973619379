using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// insert_pipes / insert_pipe_placeholders: draws a run of pipes through the given points. The run
/// may start or end at an element's connector, or tee into a pipe there. The pipe type, system type
/// and size may be taken from those anchors when they are not given. offsetFromLevel sets the
/// elevation of the points that no connector fixes, and an optional slope lays the elevations along
/// the run. placeholder: true draws pipe placeholders instead of pipes.
/// </summary>
internal static class InsertPipesTool
{
    /// <summary>
    /// Reads and checks every argument before anything reaches Revit. Inside the dispatcher it then
    /// resolves the anchors, the type, size and system, builds the vertices, applies the offset and
    /// slope, and cleans the points. Only then does it call McpWriteScope.Write, so every refusal
    /// thrown earlier comes before the write.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
        List<XYZ> points = MepCurveShared.ReadPoints(args["points"], "points");
        long? startElementId = args.Value<long?>("startElementId");
        long? endElementId = args.Value<long?>("endElementId");
        int? startConnectorId = MepCurveShared.ReadConnectorId(args, "startConnectorId", startElementId, "startElementId");
        int? endConnectorId = MepCurveShared.ReadConnectorId(args, "endConnectorId", endElementId, "endElementId");
        long? pipeTypeId = args.Value<long?>("pipeTypeId");
        long? systemTypeId = args.Value<long?>("systemTypeId");
        long? levelId = args.Value<long?>("levelId");
        double? offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
        double? diameterFt = PipeShared.ReadDiameterFeet(args, out string unit);
        double? slope = PipeShared.ReadSlope(args);
        bool placeholder = args.Value<bool?>("placeholder") ?? false;
        // The value is trimmed and lower-cased, so " Down " is accepted; when it is absent the
        // direction is "down".
        string slopeDir = (args.Value<string>("slopeDirection") ?? "down").Trim().ToLowerInvariant();
        if (slopeDir != "down" && slopeDir != "up")
            throw new McpException(McpErrorCodes.InvalidParams, "slopeDirection must be 'down' (default: falls from the first point toward the last) or 'up'.", null);
        // Each start or end element adds its connector as one point. One point plus startElementId
        // gives 2; no points with both elements also gives 2.
        int total = points.Count + (startElementId.HasValue ? 1 : 0) + (endElementId.HasValue ? 1 : 0);
        if (total < 2)
            throw new McpException(McpErrorCodes.InvalidParams, "A run needs at least 2 points in total (points, plus the start/end element's connector when given).", null);

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            Document doc = DocumentTarget.Resolve(uiapp, args).Document;
            MepCurveKind kind = PipeShared.Kind;
            Element? startElement = null;
            Element? endElement = null;
            if (startElementId.HasValue) startElement = MepCurveShared.RequireElement(doc, startElementId.Value, "startElementId");
            if (endElementId.HasValue) endElement = MepCurveShared.RequireElement(doc, endElementId.Value, "endElementId");
            var runNotes = new JArray();
            // The first and last given points go to the tie builders; with no points,
            // FirstOrDefault and LastOrDefault pass null.
            var startTie = MepCurveShared.RunEndTie<Pipe>(startElement, startConnectorId, points.FirstOrDefault());
            var endTie = MepCurveShared.RunEndTie<Pipe>(endElement, endConnectorId, points.LastOrDefault());
            // A non-null tie is only read here together with its element, hence the null-forgiving
            // operators. A run teeing into the same pipe at both ends is refused.
            if (startTie != null && endTie != null && startElement!.Id == endElement!.Id)
                throw new McpException(McpErrorCodes.InvalidParams, $"The run would tee into pipe {startElementId} at both ends; draw it to one end only, then connect_runs the other.",
                    new JObject { ["kind"] = "TeeAtBothEnds" });

            // ownPipe is a pipe anchor the run is not teed into; the start element is preferred
            // over the end.
            Pipe? ownPipe = (startTie == null ? startElement as Pipe : null) ?? (endTie == null ? endElement as Pipe : null);
            // When pipeTypeId is absent, the type comes from the own pipe first, then the main
            // pipe of the start tie, then the end tie.
            MEPCurve? template = ownPipe ?? startTie?.Main ?? endTie?.Main;
            long? templateTypeId = null;
            if (!pipeTypeId.HasValue && template != null) templateTypeId = template.GetTypeId().GetIdValue();
            PipeType pipeType = PipeShared.ResolvePipeType(doc, pipeTypeId ?? templateTypeId);

            // With no diameter given, the own pipe's diameter is reused only if the resolved type
            // is that pipe's type. Otherwise size stays null and the diameter parameter is left
            // unset on the new pipes.
            double? size = null;
            if (diameterFt.HasValue) size = PipeShared.MatchSize(doc, pipeType, diameterFt.Value, unit);
            else if (ownPipe != null && ownPipe.GetTypeId() == pipeType.Id) size = ownPipe.Diameter;

            PipingSystemType? givenSystem = systemTypeId.HasValue ? PipeShared.ResolveSystemType(doc, systemTypeId.Value) : null;
            // Tie ends are passed as null elements, so only direct connector ends yield
            // connectors. The callback lets RunEndConnectors read a connector's piping system
            // type.
            var (startCon, endCon) = MepCurveShared.RunEndConnectors(startTie == null ? startElement : null, startConnectorId,
                endTie == null ? endElement : null, endConnectorId, kind, points, givenSystem,
                c => PipeShared.SystemTypeFromConnector(doc, c), runNotes);
            // Precedence: explicit systemTypeId, start connector, end connector, the start tie's
            // main pipe, then the end tie's. If all of them are null the request is refused.
            PipingSystemType systemType = givenSystem
                ?? (startCon != null ? PipeShared.SystemTypeFromConnector(doc, startCon) : null)
                ?? (endCon != null ? PipeShared.SystemTypeFromConnector(doc, endCon) : null)
                ?? (startTie != null ? MepCurveShared.SystemTypeOf(startTie.Main) as PipingSystemType : null)
                ?? (endTie != null ? MepCurveShared.SystemTypeOf(endTie.Main) as PipingSystemType : null)
                ?? throw new McpException(McpErrorCodes.InvalidParams, "systemTypeId is required (it could not be taken from a start/end connector). See list_piping_types.",
                    new JObject { ["kind"] = "SystemTypeRequired" });

            // Connector origins are fixed, tie points use the tie's FixedZ, and caller points stay
            // free for the offset and slope to move.
            var verts = new List<(XYZ P, bool Fixed)>();
            if (startCon != null) verts.Add((startCon.Origin, true));
            else if (startTie != null) verts.Add((startTie.Point, startTie.FixedZ));
            for (int i = 0; i < points.Count; i++)
            {
                // When ReplacesPoint is set, the tie point stands in for the first or last given
                // point instead of sitting beside it.
                if (i == 0 && startTie != null && startTie.ReplacesPoint) continue;
                if (i == points.Count - 1 && endTie != null && endTie.ReplacesPoint) continue;
                verts.Add((points[i], false));
            }
            if (endCon != null) verts.Add((endCon.Origin, true));
            else if (endTie != null) verts.Add((endTie.Point, endTie.FixedZ));
            // For example, a single given point replaced by its tie leaves only one vertex.
            if (verts.Count < 2) throw new McpException(McpErrorCodes.InvalidParams, "The points collapse to a single location; a pipe needs length.", null);

            // ResolveLevel is given the explicit levelId, the anchor element and the first
            // vertex's elevation.
            Level level = MepCurveShared.ResolveLevel(doc, levelId, startElement ?? endElement, verts[0].P.Z);
            // given keeps the elevations as drawn, before offset or slope change them. SlopeRun
            // reads it to find vertical legs and their drawn direction.
            List<XYZ> given = verts.Select(v => v.P).ToList();
            if (offset.HasValue)
            {
                // The offset is measured from level.ProjectElevation: a level at 10 with offset 3
                // puts every free vertex at z = 13, while fixed vertices keep their z.
                for (int i = 0; i < verts.Count; i++)
                    if (!verts[i].Fixed)
                        verts[i] = (new XYZ(verts[i].P.X, verts[i].P.Y, level.ProjectElevation + offset.Value), false);
            }

            if (slope.HasValue)
            {
                // endWhat names the fixed end in SlopeRun's notes and errors; it is null when the
                // end is free.
                string? endWhat = endCon != null ? $"the end connector on element {endElement!.Id.GetIdValue()}"
                    : endTie != null ? $"pipe {endTie.Main.Id.GetIdValue()}, where it tees in"
                    : null;
                // A sign of -1 makes elevation decrease along the run ("down"); +1 makes it rise.
                SlopeRun(verts, given, slope.Value, slopeDir == "down" ? -1 : 1, offset.HasValue, endWhat, runNotes);
            }
            if (offset.HasValue || slope.HasValue)
            {
                string what = offset.HasValue && slope.HasValue ? "offsetFromLevel and the slope" : offset.HasValue ? "offsetFromLevel" : "the slope";
                // Once elevations have moved, each tie is checked against its new end point, and
                // what names the cause in any error.
                MepCurveShared.RequireStackTee(startTie, verts[0].P, "start", what);
                MepCurveShared.RequireStackTee(endTie, verts[verts.Count - 1].P, "end", what);
            }

            // Vertices closer than 0.01 (Revit internal feet) to the previously kept one are
            // dropped, so the earlier vertex wins.
            var pts = new List<XYZ>();
            foreach (var v in verts)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(v.P) > 0.01) pts.Add(v.P);
            // Walking backwards lets RemoveAt(i) run without shifting indices still to be checked.
            // A dot product above 0.999999 between the unit directions means both segments point
            // the same way, and the middle point would only split one pipe in two.
            for (int i = pts.Count - 2; i >= 1; i--)
            {
                XYZ before = (pts[i] - pts[i - 1]).Normalize();
                XYZ after = (pts[i + 1] - pts[i]).Normalize();
                if (before.DotProduct(after) > 0.999999) pts.RemoveAt(i);   // a straight-through point
            }
            // Merging can again leave one point, e.g. three points all within 0.01 of each other.
            if (pts.Count < 2) throw new McpException(McpErrorCodes.InvalidParams, "The points collapse to a single location; a pipe needs length.", null);

            if (slope.HasValue)
            {
                // This only reports: each final segment whose slope differs from the request gets
                // a note, and no point is moved.
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    XYZ a = pts[i], b = pts[i + 1];
                    double run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    // A plan length under 0.01, or a height change over 1000 times the plan
                    // length, counts as vertical.
                    if (run < 0.01 || Math.Abs(b.Z - a.Z) > run * 1000d) continue;   // vertical segments carry no slope
                    // actual is positive when the segment goes the requested way: going down, a
                    // fall of 0.25 over 12 gives about 0.0208.
                    double actual = (slopeDir == "down" ? a.Z - b.Z : b.Z - a.Z) / run;
                    // The tolerance is 1% of the slope, but at least 0.0001. For slope 0.02 it is
                    // 0.0002, so 0.0198 to 0.0202 passes.
                    if (Math.Abs(actual - slope.Value) <= Math.Max(0.0001, slope.Value * 0.01)) continue;
                    string fall = slopeDir == "down" ? "fall" : "rise";
                    // A negative ratio means the segment goes against the requested direction. The
                    // percentages are ratios times 100, rounded to 3 places.
                    runNotes.Add(actual < -1e-06
                        ? $"Pipe segment {i} runs the WRONG way: it {(slopeDir == "down" ? "rises" : "falls")} {McpUnits.Inv(Math.Round(-actual * 100d, 3))}% toward the end of the run instead of the requested {McpUnits.Inv(Math.Round(slope.Value * 100d, 3))}% {fall}, because a connector or the pipe it tees into fixes that elevation. Move the points or the connector."
                        : $"Pipe segment {i} {fall}s {McpUnits.Inv(Math.Round(actual * 100d, 3))}%, not the requested {McpUnits.Inv(Math.Round(slope.Value * 100d, 3))}%, because a connector or the pipe it tees into fixes that elevation.");
                }
            }

            return McpWriteScope.Write(uiapp, doc, placeholder ? "Insert pipe placeholders" : "Insert pipes", () =>
            {
                var fittings = new JArray();
                var connections = new JArray();
                // DrawRun gets the cleaned points and a factory that makes one pipe between points
                // a and b, plus the end connectors and the arrays it records into.
                List<MEPCurve> pipes = MepCurveShared.DrawRun(doc, kind, pts, (a, b) =>
                {
                    // Both branches return a Pipe, so the (Pipe)p cast in the result holds for
                    // placeholders too.
                    Pipe pipe = placeholder
                        ? Pipe.CreatePlaceholder(doc, systemType.Id, pipeType.Id, level.Id, a, b)
                        : Pipe.Create(doc, systemType.Id, pipeType.Id, level.Id, a, b);
                    if (size.HasValue)
                        MepCurveShared.SetOrFail(pipe, kind, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "the diameter", prm => prm.Set(size.Value));
                    return pipe;
                }, startCon, endCon, fittings, connections);
                // The tees use the first and last pipe that DrawRun returned.
                if (startTie != null) MepCurveShared.TeeRunEnd(doc, kind, startTie, pipes[0], "start", fittings, connections, runNotes);
                if (endTie != null) MepCurveShared.TeeRunEnd(doc, kind, endTie, pipes[pipes.Count - 1], "end", fittings, connections, runNotes);
                // Regenerate before PipeJson reads the new pipes, so it sees the updated model.
                doc.Regenerate();

                var result = new JObject
                {
                    ["pipeTypeId"] = pipeType.Id.GetIdValue(),
                    ["pipeTypeName"] = pipeType.Name,
                    ["systemTypeId"] = systemType.Id.GetIdValue(),
                    ["systemTypeName"] = systemType.Name,
                    ["levelId"] = level.Id.GetIdValue(),
                    ["levelName"] = level.Name,
                    ["placeholder"] = placeholder,
                    ["pipeCount"] = pipes.Count,
                    ["pipes"] = new JArray(pipes.Select(p => PipeShared.PipeJson((Pipe)p)).ToArray()),
                    ["fittings"] = fittings,
                    ["connections"] = connections,
                };
                // "notes" appears only when something was noted.
                if (runNotes.Count > 0) result["notes"] = runNotes;
                return result;
            });
        });
    }

    /// <summary>
    /// Rewrites the free elevations in verts. With a free end, or both ends fixed and no vertical
    /// leg, it slopes forward from the start. With a fixed end and a free start, it slopes backward
    /// from the end. With a fixed end and a drawn vertical leg, it slopes forward up to the leg and
    /// backward down to it. It throws when that leg cannot take up the difference.
    /// </summary>
    private static void SlopeRun(List<(XYZ P, bool Fixed)> verts, List<XYZ> given, double slope, double sign,
        bool offsetGiven, string? endWhat, JArray notes)
    {
        int n = verts.Count;
        bool startFixed  = verts[0].Fixed;
        bool endFixed    = verts[n - 1].Fixed;
        int lastLeg      = -1;
        // lastLeg is the highest i where given[i-1] to given[i] is vertical, or -1 if there is
        // none; the loop stops at the first hit.
        for (int i = n - 1; i >= 1 && lastLeg < 0; i--)
            if (IsVerticalLeg(i)) lastLeg = i;                      // the vertical leg nearest the end

        // When both ends are fixed and there is no leg, Lay leaves the fixed end's z alone. The
        // segment check in ExecuteAsync then notes any mismatch.
        if (!endFixed || (startFixed && lastLeg < 0))
        {
            Lay(n - 1);                                             // run on to the end
            // With a fixed start, Lay overwrites every free vertex the offset set. With a free
            // start, Lay begins at index 1, so only vertex 0 keeps the offset.
            if (offsetGiven) notes.Add(startFixed
                ? "offsetFromLevel was not used: with a slope, each point's elevation follows from the start connector's."
                : "offsetFromLevel set the FIRST point's elevation only; with a slope, the rest follow from it.");
            return;
        }

        // Each free vertex takes its successor's z minus sign*slope*plan distance. Going down at
        // 0.02 with a 10 plan hop, z = b.Z + 0.2, so the pipe falls toward the end. The loop stops
        // at lastLeg, the leg's upper-index vertex, or at 0.
        for (int i = n - 2; i >= Math.Max(lastLeg, 0); i--)
        {
            if (verts[i].Fixed) continue;
            XYZ a = verts[i].P, b = verts[i + 1].P;
            verts[i] = (new XYZ(a.X, a.Y, b.Z - sign * slope * Hop(a, b)), false);
        }
        if (lastLeg < 0)
        {
            notes.Add($"The slope was laid back from {endWhat}, which fixes the run's end elevation: the first point is at z = {MepCurveShared.LenText(verts[0].P.Z)}."
                      + (offsetGiven ? " offsetFromLevel was not used." : ""));
            return;
        }
        // Lay fills from the start to the vertex before the leg. The leg between lastLeg-1 and
        // lastLeg keeps whatever height difference the two sides leave.
        Lay(lastLeg - 1);                                           // the leg climbing back to the fixed end sets itself
        // fromSloped is the leg's drawn height change and legZ what it has become. A drawn drop of
        // 2 that now rises 0.5 has opposite signs.
        double fromSloped = given[lastLeg].Z - given[lastLeg - 1].Z;
        double legZ = verts[lastLeg].P.Z - verts[lastLeg - 1].P.Z;
        string leg = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "the vertical leg at ({0}, {1}) {2}", McpGeom.Len(given[lastLeg].X), McpGeom.Len(given[lastLeg].Y), McpUnits.LengthSymbol);
        // Refused when the leg would shrink below 0.01 or reverse its drawn direction.
        if (Math.Abs(legZ) < 0.01 || Math.Sign(legZ) != Math.Sign(fromSloped))
        {
            var info = new JObject { ["kind"] = "SlopeCannotFit" };
            McpUnits.SetNamedLength(info, "legRise", legZ);
            throw new McpException(McpErrorCodes.Refused, $"At this slope {leg} cannot take up the difference between the start and {endWhat}: it would "
                + (Math.Abs(legZ) < 0.01 ? "have no length" : $"{(legZ < 0 ? "drop" : "rise")} {MepCurveShared.LenText(Math.Abs(legZ))}, the other way from the {MepCurveShared.LenText(Math.Abs(fromSloped))} {(fromSloped < 0 ? "drop" : "rise")} drawn")
                + ". Change the slope or move the points. Nothing was drawn.", info);
        }
        notes.Add($"The slope runs from the start to {leg} and back to it from {endWhat}, so that leg takes up the difference: it now {(legZ < 0 ? "drops" : "rises")} {MepCurveShared.LenText(Math.Abs(legZ))}.");

        // The horizontal distance between two vertices.
        static double Hop(XYZ a, XYZ b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        // A vertical leg the caller drew: no horizontal length, but a change in height.
        bool IsVerticalLeg(int i) => Hop(given[i - 1], given[i]) < 0.01
                             && Math.Abs(given[i].Z - given[i - 1].Z) > 0.01;

        void Lay(int last)
        {
            // Starting at 1 leaves vertex 0 as it is, so the first elevation anchors the forward
            // slope.
            for (int i = 1; i <= last; i++)
            {
                if (verts[i].Fixed) continue;                        // a connector's elevation is the fitting's
                XYZ a = verts[i - 1].P, b = verts[i].P;
                // A vertical leg keeps its drawn height change. Any other hop moves z by
                // sign*slope*plan distance from the previous vertex: going up at 0.01 over 5 adds
                // 0.05.
                double drop = IsVerticalLeg(i) ? given[i].Z - given[i - 1].Z : sign * slope * Hop(a, b);
                verts[i] = (new XYZ(b.X, b.Y, a.Z + drop), false);
            }
        }
    }
}
