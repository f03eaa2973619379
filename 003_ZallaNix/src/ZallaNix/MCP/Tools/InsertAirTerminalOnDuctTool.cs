/*
 * Checks a JSON request, then, on the Revit side, places an air terminal family instance on one
 * face of a horizontal duct, shifts it so its HVAC connector lies on that face, and joins it to
 * the duct with MechanicalUtils.ConnectAirTerminalOnDuct. Argument checks run before
 * RevitDispatcher.RunAsync, so bad input fails without reaching the model. Duct and family checks,
 * and the face point, are worked out next, before any edit. Every model edit runs inside a single
 * McpWriteScope.Write call. The result reports the new terminal, its connector point, the elements
 * it is joined to and any work plane created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Place an air terminal (grille / diffuser / register) on a face of a horizontal duct and CONNECT it to the duct.
/// The face is bottom by default, or top, left or right, looking along the duct from its start to its end. Its position
/// comes from the duct's size and the given point or distance. A work plane-based terminal is placed on a reference
/// plane through that face. A level-based one is placed on the duct's level. Either way the terminal is then moved so
/// that its connector sits on the face.
/// </summary>
internal static class InsertAirTerminalOnDuctTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        // A missing or null ductId or symbolId fails here with InvalidParams.
        var ductId = args.Value<long?>("ductId") ?? throw new McpException(McpErrorCodes.InvalidParams, "ductId is required.");
        var symbolId = args.Value<long?>("symbolId") ?? throw new McpException(McpErrorCodes.InvalidParams,
            "symbolId is required (the air terminal's family type).");
        // The point is read only when "point" is a JSON object, so required: true applies only
        // once one was given.
        var rawPoint = args["point"] as JObject;
        var point = rawPoint is null ? null : ArgParse.ReadPoint(rawPoint, "point", required: true);
        var dist = ArgParse.ReadNamedLength(args, "distanceFromStart");
        // Both given or both missing fails alike, e.g. a point plus distanceFromStartFeet, or
        // neither.
        if ((point is null) == (dist is null))
            throw new McpException(McpErrorCodes.InvalidParams,
                "Pass exactly one of point {x,y,z} or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters).");
        // The face defaults to bottom and is trimmed and lower-cased, so " Top " is read as "top".
        var faceName = (args.Value<string>("face") ?? "bottom").Trim().ToLowerInvariant();
        if (faceName is not ("bottom" or "top" or "left" or "right"))
            throw new McpException(McpErrorCodes.InvalidParams,
                "face must be 'bottom' (default), 'top', 'left' or 'right' (looking along the duct from its start to its end).");

        return RevitDispatcher.RunAsync(uiApp =>
        {
            var doc = DocumentTarget.Resolve(uiApp, args).Document;
            var kind = DuctShared.Kind;
            var duct = MepCurveShared.RequireCurve<Duct>(doc, ductId, "ductId", kind);
            var symbol = MepAccessoryShared.RequireSymbol(doc, symbolId,
                BuiltInCategory.OST_DuctTerminal, "air terminal");
            // If reading the placement type throws, it stays Invalid; Invalid passes the host
            // check below and takes the level-based branch.
            var placement = FamilyPlacementType.Invalid;
            try { placement = symbol.Family.FamilyPlacementType; } catch { }
            var workPlaneBased = placement == FamilyPlacementType.WorkPlaneBased;
            // Only OneLevelBased, WorkPlaneBased or Invalid families get past this check.
            if (placement != FamilyPlacementType.OneLevelBased && !workPlaneBased && placement != FamilyPlacementType.Invalid)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"'{symbol.FamilyName}' is a host-based family ({placement}); it is placed on a ceiling or wall, not on a duct. Use a non-hosted or " +
                    "face-based air terminal, or place this one with insert_family_instance and run a branch to it (insert_ducts startElementId, " +
                    "then connect_runs).", new JObject { ["kind"] = "HostedTerminal" });
            // Only work plane-based families can take the top, left or right faces.
            if (faceName != "bottom" && !workPlaneBased)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"'{symbol.FamilyName}' is level-based, so it always lies flat facing down: it can only go on the duct's bottom face. A grille on the " +
                    $"{faceName} face needs a face-based (work plane-based) air terminal family.", new JObject { ["kind"] = "NotWorkPlaneBased" });
            var line = MepCurveShared.CurveOf(duct);
            // Line.Direction is a unit vector, so this rejects any duct whose slope exceeds about
            // 0.001 in Z per unit of length.
            if (Math.Abs(line.Direction.Z) > 0.001)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "The duct is not horizontal; a terminal goes on a face of a horizontal duct.", new JObject { ["kind"] = "DuctNotHorizontal" });
            // Resolves the given point or distance to the point "at" on the duct's axis; the text
            // describes the allowed range for error messages.
            var at = MepCurveShared.SplitPoint(duct, kind, point, dist,
                "a terminal goes along the duct, at least " + MepCurveShared.LenText(0.1) + " in from either end");
            // Round ducts use the diameter for both half-sizes.
            var round = DuctShared.ShapeOf(duct.DuctType) == ConnectorProfileType.Round;
            var halfHeight = round ? duct.Diameter / 2 : duct.Height / 2;
            var halfWidth = round ? duct.Diameter / 2 : duct.Width / 2;
            // For a duct running along +X, Z × X = +Y, which is on the left when looking from
            // start to end.
            var side = XYZ.BasisZ.CrossProduct(line.Direction).Normalize();   // 'left' / 'right' on a horizontal duct
            var outward = faceName switch { "bottom" => -XYZ.BasisZ, "top" => XYZ.BasisZ, "left" => side, _ => -side };
            // Moves from the axis out to the face. For example, a rectangular duct 2 ft wide and 1
            // ft high, on its bottom face, gives at minus 0.5 ft in Z.
            var face = at + outward * (faceName is "bottom" or "top" ? halfHeight : halfWidth);
            // Falls back to a level resolved from the axis height when the duct has no reference
            // level.
            var level = duct.ReferenceLevel ?? MepCurveShared.ResolveLevel(doc, null, null, at.Z);

            var created = McpWriteScope.Write(uiApp, doc, "Insert air terminal on duct", () =>
            {
                // Inactive symbols are activated and the document regenerated before any instance
                // is placed.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    doc.Regenerate();
                }
                FamilyInstance instance;
                long? workPlaneId = null;
                if (placement == FamilyPlacementType.WorkPlaneBased)
                {
                    // Place the terminal on a reference plane through the face, trying the plane's normal both ways
                    // along the face normal, and keep the placement whose connector points into the duct.
                    instance = null;
                    // The plane is first tried with its normal along outward, then reversed; the
                    // first placement that passes wins.
                    foreach (var outward2 in new[] { outward, outward.Negate() })
                    {
                        var refPlane = InsertFamilyInstanceTool.WorkPlaneThrough(doc, face, outward2);
                        var trial = doc.Create.NewFamilyInstance(refPlane.GetReference(), face, line.Direction, symbol);
                        doc.Regenerate();
                        var end = MepCurveShared.EndConnectors(trial, Domain.DomainHvac).FirstOrDefault();
                        // The connector's Z axis must point against outward, into the duct, within
                        // about 8 degrees (dot below -0.99).
                        if (end is not null && end.CoordinateSystem.BasisZ.DotProduct(outward) < -0.99)
                        {
                            // Signed distance of the connector beyond the face. For example, a
                            // connector 0.05 ft outside gives gap 0.05, and the plane is re-made
                            // 0.05 ft inward so that the connector lands on the face.
                            var gap = (end.Origin - face).DotProduct(outward);
                            if (Math.Abs(gap) > 1e-06)   // connector off the face: step the plane to the connector, re-place on it
                            {
                                doc.Delete(trial.Id);
                                doc.Delete(refPlane.Id);
                                refPlane = InsertFamilyInstanceTool.WorkPlaneThrough(doc, face - outward * gap, outward2);
                                trial = doc.Create.NewFamilyInstance(refPlane.GetReference(),
                                    face - outward * gap, line.Direction, symbol);
                                doc.Regenerate();
                            }
                            instance = trial;
                            // Recorded only in this branch, so the result shows null for
                            // level-based terminals.
                            workPlaneId = refPlane.Id.GetIdValue();
                            break;
                        }
                        // A failed trial and its reference plane are both deleted before the
                        // reversed direction is tried.
                        doc.Delete(trial.Id);
                        doc.Delete(refPlane.Id);
                        doc.Regenerate();
                    }
                    // Reached when neither direction gave an inward-pointing connector.
                    if (instance is null)
                        throw new McpException(-32003,
                            $"'{symbol.FamilyName}' has no duct connector pointing straight out of its face (into the duct) whichever way it is placed, so " +
                            $"it cannot be joined to the duct's {faceName} face. Nothing was changed.", new JObject { ["kind"] = "ConnectorNotNormal" });
                }
                else
                    instance = doc.Create.NewFamilyInstance(face, symbol, level, StructuralType.NonStructural);
                // Regenerates so that the connector positions reflect the placement just made.
                doc.Regenerate();
                // Only the first HVAC end connector is used, here and below.
                var conn = MepCurveShared.EndConnectors(instance, Domain.DomainHvac).FirstOrDefault();
                if (conn is null)
                {
                    throw new McpException(-32003, $"'{symbol.FamilyName}' has no duct connector.", new JObject { ["kind"] = "NoDuctConnector" });
                }
                var connector = conn;
                // Place the terminal by its connector, not its insertion point.
                if (connector.Origin.DistanceTo(face) > 1e-06)
                {
                    // Moves the whole instance by the offset from its connector to the face point.
                    ElementTransformUtils.MoveElement(doc, instance.Id, face - connector.Origin);
                    doc.Regenerate();
                }
                // the connector must now sit on the duct's face; otherwise the terminal stayed on its level / work plane
                connector = MepCurveShared.EndConnectors(instance, Domain.DomainHvac).First();
                // Allows 0.05 ft between the connector and the face after the move; beyond that,
                // the terminal is treated as held on its level or plane.
                if (connector.Origin.DistanceTo(face) > 0.05)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"'{symbol.FamilyName}' could not be placed on the duct: it stays on its level / work plane " +
                        $"(its connector ended up {MepCurveShared.LenText(connector.Origin.DistanceTo(face))} from the duct's {faceName} face). Use a " +
                        "level-based or face-based air terminal, or place this one with insert_family_instance and run a branch to it " +
                        "(insert_ducts startElementId = the terminal, then connect_runs to the main). Nothing was changed.",
                        new JObject { ["kind"] = "HostedTerminal" });
                bool connected;
                // An exception from Revit becomes error -32000 with kind ConnectFailed.
                try { connected = MechanicalUtils.ConnectAirTerminalOnDuct(doc, instance.Id, duct.Id); }
                catch (Exception e) { throw new McpException(-32000, $"Revit could not connect the terminal to duct {ductId}: {e.Message}", new JObject { ["kind"] = "ConnectFailed" }); }
                // A false return is reported separately, as -32003.
                if (!connected)
                    throw new McpException(-32003,
                        $"Revit would not connect '{symbol.FamilyName}' to duct {ductId}. Its connector must point into the duct's {faceName} face " +
                        "and match the duct's system. Nothing was changed (rolled back).", new JObject { ["kind"] = "ConnectFailed" });
                doc.Regenerate();
                // The connector is read again after connecting, because its reference set has
                // changed.
                connector = MepCurveShared.EndConnectors(instance, Domain.DomainHvac).First();
                var refs = new List<JObject>();
                // Skips the terminal itself and any MEPSystem owners, leaving the physical
                // elements the connector now touches.
                foreach (Connector other in connector.AllRefs)
                    if (other.Owner.Id != instance.Id && other.Owner is not MEPSystem)
                        refs.Add(new JObject { ["elementId"] = other.Owner.Id.GetIdValue(), ["category"] = other.Owner.Category?.Name, ["familyName"] = (other.Owner as FamilyInstance)?.Symbol?.FamilyName });
                // A true result with no such element is still treated as a failed connection.
                if (refs.Count == 0)
                    throw new McpException(-32003, $"Revit reported the terminal connected, but it is not joined to duct {ductId}. Nothing was changed (rolled back).", new JObject { ["kind"] = "ConnectFailed" });
                return new JObject
                {
                    ["terminalId"] = instance.Id.GetIdValue(),
                    ["familyName"] = symbol.FamilyName,
                    ["typeName"] = symbol.Name,
                    ["connectorPoint"] = McpGeom.Point(connector.Origin),
                    ["connectedTo"] = new JArray(refs.Cast<object>().ToArray()),
                    ["face"] = faceName,
                    ["workPlaneId"] = workPlaneId.HasValue ? (JToken)workPlaneId.Value : null,   // null when not work plane-based
                    ["duct"] = DuctShared.DuctJson(duct),
                };
            });
            // Passes on the JObject built inside the write scope as the task's result.
            return created;
        });
    }
}
