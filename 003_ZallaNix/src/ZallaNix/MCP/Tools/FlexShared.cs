/*
 * Creates a flex pipe or duct through a list of points, optionally starting and/or ending on
 * connectors of existing elements, and connects those ends. Spec supplies the pipe- or
 * duct-specific parts: type and system-type lookup, the creation call, sizing and size output.
 * Insert itself is therefore shared by both. Argument checks, end connectors, point cleanup,
 * tangents and the level are worked out before the write scope. Creation, sizing, connecting and
 * building the JSON happen inside the scope, with Revit errors rethrown as McpException tagged
 * with a kind. SetSize and ConnectorDiameter are public helpers for setting a size parameter and
 * reading a round connector's diameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Creating a flex pipe / duct from point lists, connected at its ends to the given elements'
/// connectors; failures are reported with <c>kind</c>.
/// </summary>
internal static class FlexShared
{
    /// <summary>
    /// Holds the per-kind parts. Noun appears in messages, and Key prefixes the type-id argument
    /// and the output keys: with Key "x", Insert reads "xTypeId" and writes "xId", "xTypeId" and
    /// "xTypeName".
    /// </summary>
    public sealed class Spec
    {
        public string Noun, Key;
        public MepCurveKind Rigid;
        public string ListTool;
        public Func<Document, long?, ElementType> ResolveType;
        /// <summary>
        /// Insert calls this three ways: with only the requested id, with one end connector (to
        /// suggest a system type per end), and finally with the id and both end connectors.
        /// </summary>
        public Func<Document, long?, Connector?, Connector?, ElementId> ResolveSystemType;
        public Func<Document, ElementId, ElementId, ElementId, XYZ, XYZ, IList<XYZ>, MEPCurve> Create;
        public Action<MEPCurve, JObject, Connector?> ApplySize;  // diameter / width+height from the op, else from the first end
        public Action<MEPCurve, JObject> SizeJson;
    }

    public static Task<JToken> Insert(JObject? args, Spec spec)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        var points = MepCurveShared.ReadPoints(args["points"], "points");
        var startElementId = args.Value<long?>("startElementId");
        var endElementId = args.Value<long?>("endElementId");
        var startConnectorId = MepCurveShared.ReadConnectorId(args, "startConnectorId", startElementId, "startElementId");
        var endConnectorId = MepCurveShared.ReadConnectorId(args, "endConnectorId", endElementId, "endElementId");
        var typeId = args.Value<long?>(spec.Key + "TypeId");
        var systemTypeId = args.Value<long?>("systemTypeId");
        var levelId = args.Value<long?>("levelId");
        // Each given end element adds one point, its connector origin. For example, one point plus
        // start and end elements gives 3 and passes, while one point alone gives 1 and fails.
        var fixedPoints = points.Count
            + (startElementId.HasValue ? 1 : 0)
            + (endElementId.HasValue ? 1 : 0);
        if (fixedPoints < 2)
            throw new McpException(McpErrorCodes.InvalidParams, "A " + spec.Noun + " needs at least 2 points in total (points, plus the start/end element's connector when given).");

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;

            var k = spec.Rigid;
            var type = spec.ResolveType(doc, typeId);
            var notes = new JArray();

            var requestedSystemType = systemTypeId.HasValue ? doc.GetElement(spec.ResolveSystemType(doc, systemTypeId, null, null)) as MEPSystemType : null;
            Element? startElement = null, endElement = null;
            if (startElementId.HasValue) startElement = MepCurveShared.RequireElement(doc, startElementId.Value, "startElementId");
            if (endElementId.HasValue) endElement = MepCurveShared.RequireElement(doc, endElementId.Value, "endElementId");
            var (startCon, endCon) = MepCurveShared.RunEndConnectors(
                startElement, startConnectorId, endElement, endConnectorId, k, points, requestedSystemType,
                c => doc.GetElement(spec.ResolveSystemType(doc, null, c, null)) as MEPSystemType, notes);
            var systemType = spec.ResolveSystemType(doc, systemTypeId, startCon, endCon);
            var pts = new List<XYZ>();
            if (startCon != null) pts.Add(startCon.Origin);
            // Revit lengths are in feet, so any point within 0.01 ft of the previous kept point is
            // dropped. For example, a start connector at (0,0,0) followed by a point at
            // (0.005,0,0) keeps only the connector origin.
            foreach (var p in points) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 0.01) pts.Add(p);
            // The end connector's origin is appended only when it is not already the last point
            // within the same tolerance.
            if (endCon != null && pts[pts.Count - 1].DistanceTo(endCon.Origin) > 0.01) pts.Add(endCon.Origin);
            if (pts.Count < 2)
                throw new McpException(McpErrorCodes.InvalidParams, "The points collapse to a single location; a " + spec.Noun + " needs length.");

            // At a connector, the tangent is the connector's Z axis. The end axis is negated so
            // both tangents run from first to last point, given that a connector's Z faces away
            // from its owner. Without a connector, the first or last segment's direction is used.
            var startTangent = startCon != null ? Direction(startCon) : (pts[1] - pts[0]).Normalize();
            var endTangent = endCon != null ? Direction(endCon).Negate() : (pts[pts.Count - 1] - pts[pts.Count - 2]).Normalize();
            // ResolveLevel gets the requested level id, the start element or else the end element,
            // and the first point's elevation.
            var level = MepCurveShared.ResolveLevel(doc, levelId, startElement ?? endElement, pts[0].Z);

            return McpWriteScope.Write(uiapp, doc, "Insert " + spec.Noun, () =>
            {
                MEPCurve flex;
                try
                {
                    flex = spec.Create(doc, systemType, type.Id, level.Id, startTangent, endTangent, pts);
                }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.ErrRevitApi, "Revit refused the " + spec.Noun + ": " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
                // Regenerating after each step lets sizing see the new element and lets connecting
                // see the resized end connectors.
                doc.Regenerate();

                // When the request has no size, ApplySize falls back to the start connector, or
                // the end connector when there is no start.
                spec.ApplySize(flex, args, startCon ?? endCon);
                doc.Regenerate();

                var connections = new JArray();
                // Each side connects at the same first or last point that was passed to Create, so
                // the matching flex end is the one nearest that point.
                if (startCon != null) Connect(startCon, pts[0], "start", flex, k, connections, spec.Noun);
                if (endCon != null) Connect(endCon, pts[pts.Count - 1], "end", flex, k, connections, spec.Noun);
                doc.Regenerate();

                var json = new JObject
                {
                    [spec.Key + "Id"] = flex.Id.GetIdValue(),
                    [spec.Key + "TypeId"] = type.Id.GetIdValue(),
                    [spec.Key + "TypeName"] = type.Name,
                    ["systemTypeId"] = systemType.GetIdValue(),
                    ["levelId"] = level.Id.GetIdValue(),
                    ["levelName"] = level.Name,
                    ["points"] = new JArray(pts.Select(p => McpGeom.Point(p)).ToArray()),
                };
                // The length field is optional in the result; a failure to read the location curve
                // is ignored.
                try { McpUnits.SetNamedLength(json, "length", ((LocationCurve)flex.Location).Curve.Length); } catch { }
                spec.SizeJson(flex, json);
                json["connections"] = connections;
                if (notes.Count > 0) json["notes"] = notes;
                return json;
            });
        });
    }

    private static void Connect(Connector target, XYZ at, string which, MEPCurve flex, MepCurveKind k, JArray connections, string noun)
    {
        // A failed ConnectTo is rethrown with kind ConnectFailed and the side ("start" or "end"),
        // and no connection entry is added.
        var end = MepCurveShared.EndConnectors(flex, k.Domain).OrderBy(c => c.Origin.DistanceTo(at)).First();
        try
        {
            end.ConnectTo(target);
        }
        catch (Exception ex)
        {
            throw new McpException(McpErrorCodes.ErrRevitApi, $"Revit would not connect the {noun}'s {which} to element {target.Owner.Id.GetIdValue()}: {ex.Message}",
                new JObject { ["kind"] = "ConnectFailed", ["end"] = which });
        }
        connections.Add(new JObject { ["end"] = which, ["elementId"] = target.Owner.Id.GetIdValue() });
    }

    private static XYZ Direction(Connector c)
    {
        // If the connector's coordinate system cannot be read, the global Z axis is used instead.
        try { return c.CoordinateSystem.BasisZ.Normalize(); }
        catch { return XYZ.BasisZ; }
    }

    public static void SetSize(MEPCurve m, string noun, BuiltInParameter bip, string field, double value)
    {
        var p = m.get_Parameter(bip);
        // This throws when the parameter is missing, read-only, or rejected by Set.
        if (p == null || p.IsReadOnly || !p.Set(value))
            throw new McpException(McpErrorCodes.ParameterNotSet, $"Revit would not set {field} on the {noun}; nothing was changed (rolled back).",
                new JObject { ["kind"] = "ParameterNotSet", ["field"] = field });
    }

    /// <summary>Diameter in feet of a round connector, when it has one.</summary>
    public static double? ConnectorDiameter(Connector? c)
    {
        try
        {
            // Non-round shapes and a null connector give null, as does any exception while reading
            // the shape or radius.
            return c == null ? null : c.Shape == ConnectorProfileType.Round ? c.Radius * 2 : (double?)null;
        }
        catch { return null; }
    }
}
