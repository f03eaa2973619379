using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using DB = Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>insert_ducts — route a duct run along a path.</summary>
    static class InsertDuctsTool
    {
        /// <summary>
        /// Every argument is read and checked here, before the dispatcher runs, so a malformed
        /// request fails without touching the document.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var points = MepCurveShared.ReadPoints(args["points"], "points");
            long? startElementId = args.Value<long?>("startElementId");
            long? endElementId   = args.Value<long?>("endElementId");
            int? startConnectorId = MepCurveShared.ReadConnectorId(args, "startConnectorId", startElementId, "startElementId");
            int? endConnectorId   = MepCurveShared.ReadConnectorId(args, "endConnectorId", endElementId, "endElementId");
            long? ductTypeId   = args.Value<long?>("ductTypeId");
            long? systemTypeId = args.Value<long?>("systemTypeId");
            long? levelId      = args.Value<long?>("levelId");
            double? offset     = ArgParse.ReadNamedLength(args, "offsetFromLevel");
            bool placeholder   = args.Value<bool?>("placeholder") == true;
            // The size is optional on insert: nothing at all means "match whatever the run continues / joins".
            DuctShared.Size size = DuctShared.ReadSize(args);

            // An explicit plan direction for the width of a shaped duct — for a vertical riser, in
            // particular, where nothing else tells us which way to turn it. `{x,y}` in plan,
            // normalised; Z is dropped so it is always a plan direction.
            DB.XYZ widthDir = null;
            if (args["widthDirection"] is JObject widthDirObj)
            {
                double wx = widthDirObj.Value<double?>("x").GetValueOrDefault();
                double wy = widthDirObj.Value<double?>("y").GetValueOrDefault();
                // The length is tested before Normalize, because a zero vector has no direction to
                // normalise to.
                if (Math.Sqrt(wx * wx + wy * wy) < 1e-9)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "widthDirection must be a plan direction {x, y} that is not zero, e.g. " +
                        "{x:1, y:0} for the width running east-west.");
                widthDir = new DB.XYZ(wx, wy, 0).Normalize();
            }
            else if (args["widthDirection"] != null && args["widthDirection"].Type != JTokenType.Null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "widthDirection must be an object {x, y} (a plan direction).");

            // A start or end element adds its connector as one end of the run, so a single point
            // plus startElementId already counts as 2.
            int pointCount = points.Count
                           + (startElementId != null ? 1 : 0)
                           + (endElementId   != null ? 1 : 0);
            if (pointCount < 2) throw new McpException(McpErrorCodes.InvalidParams,
                "A run needs at least 2 points in total (points, plus the start/end element's connector when given).");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc    = DocumentTarget.Resolve(uiapp, args).Document;
                var kind   = DuctShared.Kind;
                var notes = new JArray();

                Element startElement = startElementId != null
                    ? MepCurveShared.RequireElement(doc, startElementId.Value, "startElementId") : null;
                Element endElement = endElementId != null
                    ? MepCurveShared.RequireElement(doc, endElementId.Value, "endElementId") : null;
                var startTie = MepCurveShared.RunEndTie<Duct>(
                    startElement, startConnectorId, points.FirstOrDefault());
                var endTie = MepCurveShared.RunEndTie<Duct>(
                    endElement, endConnectorId, points.LastOrDefault());
                // Teeing both ends into the same duct is refused here, before any type, size or
                // system is resolved.
                if (startTie != null && endTie != null && startElement.Id == endElement.Id)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"The run would tee into duct {startElementId} at both ends; draw it to one " +
                        "end only, then connect_runs the other.",
                        new JObject { ["kind"] = "TeeAtBothEnds" });

                // The duct ends may be bare points, or be attached to an existing duct — running to
                // one of its connectors, or teeing into it. A tied end is tied once the run exists.
                var startDuct = startTie == null ? startElement as Duct : null;
                // The end duct is considered only when the start did not already give one, so at
                // most one duct is joined and the start wins.
                var endDuct   = startDuct != null ? null : (endTie == null ? endElement as Duct : null);
                var joinDuct  = startDuct ?? endDuct;
                // The duct the run joins comes first; otherwise the main duct of a tee supplies
                // the defaults.
                MEPCurve takeFrom = joinDuct ?? (MEPCurve)startTie?.Main ?? endTie?.Main;

                // An explicit ductTypeId always wins; the joined duct's type is used only when
                // none was given.
                long? ductTypeParamId = ductTypeId == null && takeFrom != null
                    ? takeFrom.GetTypeId().GetIdValue() : (long?)null;
                var ductType = DuctShared.ResolveDuctType(doc, ductTypeId ?? ductTypeParamId);

                // The size is copied only when the joined duct has the resolved type; a different
                // type keeps its own size.
                if (!size.Any && joinDuct != null && joinDuct.GetTypeId() == ductType.Id)
                {
                    // No size given, joining an existing duct of this very type: continue at the
                    // size it is drawn at, so a 450-wide duct does not silently grow to the type's 300.
                    try
                    {
                        if (DuctShared.ShapeOf(ductType) == ConnectorProfileType.Round)
                            size.Diameter = joinDuct.Diameter;
                        else { size.Width = joinDuct.Width; size.Height = joinDuct.Height; }
                    }
                    catch { /* leave the type's own size */ }
                }
                // The size is checked after it may have been filled in from the joined duct.
                DuctShared.CheckSizeFits(ductType, size);

                MechanicalSystemType systemType = systemTypeId != null
                    ? DuctShared.ResolveSystemType(doc, systemTypeId.Value) : null;
                var (startCon, endCon) = MepCurveShared.RunEndConnectors(
                    startTie == null ? startElement : null, startConnectorId,
                    endTie == null ? endElement : null, endConnectorId,
                    kind, points,
                    systemType,
                    c => DuctShared.SystemTypeFromConnector(doc, c),
                    notes);
                // Fallback order: explicit systemTypeId, then the start connector, the end
                // connector, the start tee's main duct and the end tee's main duct; if all are
                // null the request fails.
                systemType ??= (startCon != null ? DuctShared.SystemTypeFromConnector(doc, startCon) : null)
                             ?? (endCon != null ? DuctShared.SystemTypeFromConnector(doc, endCon) : null)
                             ?? (startTie != null ? MepCurveShared.SystemTypeOf(startTie.Main) as MechanicalSystemType : null)
                             ?? (endTie != null ? MepCurveShared.SystemTypeOf(endTie.Main) as MechanicalSystemType : null)
                                ?? throw new McpException(McpErrorCodes.InvalidParams,
                                       "systemTypeId is required (it could not be taken from a start/end connector). " +
                                       "See list_duct_types.",
                                       new JObject { ["kind"] = "SystemTypeRequired" });

                // This elevation only guides the level choice: start connector, then start tee
                // point, then the first point.
                double z0 = startCon?.Origin.Z ?? startTie?.Point.Z
                            ?? points.First().Z;
                var level = MepCurveShared.ResolveLevel(doc, levelId, startElement ?? endElement, z0);

                var pts = MepCurveShared.RunVertices(
                    points, startCon, endCon, level, offset, startTie, endTie);
                // Several input points may merge into one vertex, so the count is checked again
                // after RunVertices.
                if (pts.Count < 2)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "The points collapse to a single location; a duct needs length.");

                return McpWriteScope.Write(uiapp, doc, placeholder ? "Insert duct placeholders" : "Insert ducts",
                    () =>
                    {
                        var fittings = new JArray();
                        var connections = new JArray();
                        var seg = 0;
                        var ducts = MepCurveShared.DrawRun(doc, kind, pts, (a, b) =>
                        {
                            // Segments are drawn in order, so i is the index of the segment's
                            // first vertex: segment i runs from pts[i] to pts[i + 1].
                            int i = seg++;
                            // A placeholder can be switched to a real duct later with
                            // convert_duct_placeholders_to_real.
                            var d = placeholder
                                ? Duct.CreatePlaceholder(doc, systemType.Id, ductType.Id, level.Id, a, b)
                                : Duct.Create(doc, systemType.Id, ductType.Id, level.Id, a, b);
                            DuctShared.ApplySize(d, size);
                            // Regenerate so the new duct's size and geometry are current before it
                            // is tested as a riser and turned.
                            doc.Regenerate();
                            // A shaped riser is turned so its width faces the way its joins need.
                            if (DuctShared.IsShapedRiser(d))
                                FaceRiser(doc, d, i, pts, startCon, endCon, widthDir, notes);
                            return d;
                        }, startCon, endCon, fittings, connections);

                        // Tie each tied end now the run exists.
                        if (startTie != null) MepCurveShared.TeeRunEnd(doc, kind, startTie, ducts[0],
                            "start", fittings, connections, notes);
                        if (endTie != null) MepCurveShared.TeeRunEnd(doc, kind, endTie, ducts[ducts.Count - 1],
                            "end", fittings, connections, notes);
                        // Regenerate once more so the ducts and fittings reported below reflect
                        // the final joins.
                        doc.Regenerate();

                        var result = new JObject
                        {
                            ["ductTypeId"] = ductType.Id.GetIdValue(),
                            ["ductTypeName"] = ductType.Name,
                            ["systemTypeId"] = systemType.Id.GetIdValue(),
                            ["systemTypeName"] = systemType.Name,
                            ["levelId"] = level.Id.GetIdValue(),
                            ["levelName"] = level.Name,
                            ["placeholder"] = placeholder,
                            ["ductCount"] = ducts.Count,
                            ["ducts"] = new JArray(ducts.Select(d => DuctShared.DuctJson((Duct)d))),
                            ["fittings"] = fittings,
                            ["connections"] = connections,
                        };
                        if (notes.Count > 0) result["notes"] = notes;
                        return result;
                    });
            });
        }

        /// <summary>
        /// Face a riser segment's width to match the connector it joins or a horizontal neighbour,
        /// and note the join when the two do not agree. <paramref name="i"/> is the segment's index
        /// in the run's point sequence and <paramref name="pts"/> its vertices, so the neighbouring
        /// segments are found by index.
        /// </summary>
        private static void FaceRiser(
            Document doc, Duct d, int i, IList<DB.XYZ> pts,
            Connector startCon, Connector endCon, DB.XYZ widthDir, JArray notes)
        {
            // First choice: the connector this riser's end is joined to, at either end of the run.
            DB.XYZ fromConnector = null;
            // Only the first segment can meet startCon.
            if (i == 0 && startCon != null) fromConnector = DuctShared.WidthToMatch(startCon, d);
            // With n vertices there are n - 1 segments and the last has index n - 2; with 4
            // vertices it is segment 2. A single riser segment may try both ends.
            if (fromConnector == null && i == pts.Count - 2 && endCon != null)
                fromConnector = DuctShared.WidthToMatch(endCon, d);
            // The neighbouring horizontal segment, if any, as the fallback and as the cross-check.
            DB.XYZ fromNeighbour = null;
            foreach (int j in new[] { i - 1, i + 1 })
            {
                // The neighbour j must have both its vertices, j and j + 1, inside pts.
                if (j < 0 || j + 1 >= pts.Count) continue;
                var along = (pts[j + 1] - pts[j]).Normalize();
                // A neighbour counts as horizontal when its direction's Z is under 0.001.
                if (Math.Abs(along.Z) < 0.001)
                {
                    // Z × along is the plan perpendicular to the neighbour: along (1,0,0) gives
                    // (0,1,0), so the width lies across the horizontal duct.
                    fromNeighbour = DB.XYZ.BasisZ.CrossProduct(along);
                    break;
                }
            }
            // A caller who knows which way the width should face may say so, and then no guesswork.
            var wanted = widthDir ?? fromConnector ?? fromNeighbour;
            if (wanted == null) return;                                // nowhere to face — leave it square
            // Abs treats opposite directions as agreeing; below 0.99 the two differ by more than
            // about 8 degrees. No note is added when widthDirection was given.
            if (widthDir == null && fromConnector != null && fromNeighbour != null
                && Math.Abs(fromConnector.DotProduct(fromNeighbour)) < 0.99)
            {
                notes.Add("Riser duct " + d.Id.GetIdValue() + " is faced to match the connector it joins, " +
                    "which is turned differently from the horizontal duct beside it, " +
                    "so the elbow between them has to twist and Revit may refuse it. " +
                    "Pass widthDirection to choose, or swap the run's width and height.");
            }
            DuctShared.FaceWidth(doc, d, wanted);
        }
    }
}
