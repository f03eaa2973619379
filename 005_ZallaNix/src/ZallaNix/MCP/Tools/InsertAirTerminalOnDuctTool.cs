using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// insert_air_terminal_on_duct: place an air terminal family instance on the bottom
    /// (default), top, left or right FACE of a horizontal duct, at a point on the duct's
    /// centreline (or a distance along it from the run's start), and connect it to the duct
    /// with ConnectAirTerminalOnDuct.
    ///
    /// A level-based terminal can only go on the bottom face. A work plane-based terminal is
    /// placed on a work plane through the face point whose normal is the duct's outward face
    /// direction; the normal is tried both ways round until the terminal's duct connector
    /// points into the duct. Host-based terminals (a diffuser in a ceiling, a grille in a wall)
    /// are refused with a plain message.
    /// </summary>
    internal static class InsertAirTerminalOnDuctTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long ductId = args.Value<long?>("ductId") ?? throw new McpException(McpErrorCodes.InvalidParams, "ductId is required.");
            long symbolId = args.Value<long?>("symbolId") ?? throw new McpException(McpErrorCodes.InvalidParams, "symbolId is required (the air terminal's family type).");
            var pt = args["point"] as JObject;
            var where = pt != null ? ArgParse.ReadPoint(pt, "point") : (XYZ?)null;
            var dist = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // Exactly one of point or distanceFromStart is accepted: both, or neither, is an
            // error.
            if ((where is null) == (dist is null))
                throw new McpException(McpErrorCodes.InvalidParams, "Pass exactly one of point {x,y,z} or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters).");
            // The face name is trimmed and lower-cased, and "bottom" is the default.
            string faceName = (args.Value<string>("face") ?? "bottom").Trim().ToLowerInvariant();
            if (faceName is not ("bottom" or "top" or "left" or "right"))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "face must be 'bottom' (default), 'top', 'left' or 'right' (looking along the duct from its start to its end).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                MepCurveKind kind = DuctShared.Kind;
                var duct = MepCurveShared.RequireCurve<Duct>(doc, ductId, "ductId", kind);
                var symbol = MepAccessoryShared.RequireSymbol(doc, symbolId, BuiltInCategory.OST_DuctTerminal, "air terminal");

                // What kind of family is it? Level-based and work plane-based families can be placed;
                // host-based ones go on a ceiling or wall, so they cannot be placed on a duct.
                FamilyPlacementType ptype = FamilyPlacementType.Invalid;
                // If reading the placement type throws, it stays Invalid. Invalid is not refused
                // below; it is handled as level-based.
                try { ptype = symbol.Family.FamilyPlacementType; } catch { }
                bool workPlaneBased = ptype == FamilyPlacementType.WorkPlaneBased;
                if (ptype != FamilyPlacementType.OneLevelBased && !workPlaneBased && ptype != FamilyPlacementType.Invalid)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"'{symbol.FamilyName}' is a host-based family ({ptype}); it is placed on a ceiling or wall, not on a duct. Use a non-hosted or face-based air terminal, " +
                        "or place this one with insert_family_instance and run a branch to it (insert_ducts startElementId, then connect_runs).",
                        new JObject { ["kind"] = "HostedTerminal" });
                // A level-based family always lies flat facing down, so it can only sit on the duct's
                // BOTTOM face. A side face needs a work plane-based (face-based) family.
                if (faceName != "bottom" && !workPlaneBased)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"'{symbol.FamilyName}' is level-based, so it always lies flat facing down: it can only go on the duct's bottom face. " +
                        $"A grille on the {faceName} face needs a face-based (work plane-based) air terminal family.",
                        new JObject { ["kind"] = "NotWorkPlaneBased" });

                var line = MepCurveShared.CurveOf(duct);
                // The duct's unit direction may have a vertical component of at most 1e-3;
                // anything steeper is refused.
                if (Math.Abs(line.Direction.Z) > 1e-3)
                    throw new McpException(McpErrorCodes.InvalidParams, "The duct is not horizontal; a terminal goes on a face of a horizontal duct.",
                        new JObject { ["kind"] = "DuctNotHorizontal" });
                var p = MepCurveShared.SplitPoint(duct, kind, where, dist,
                    "a terminal goes along the duct, at least " + MepCurveShared.LenText(0.1) + " in from either end");

                bool round = DuctShared.ShapeOf(duct.DuctType) == ConnectorProfileType.Round;
                // Round ducts have no rectangle: every face is a radius out from the centreline.
                double half = round ? duct.Diameter / 2.0 : duct.Height / 2.0;     // bottom AND top face
                double sideHalf = round ? duct.Diameter / 2.0 : duct.Width / 2.0;    // left AND right face
                // BasisZ × direction is the duct's left side. For a duct running along +X it is
                // +Y, which is on the left when looking from start to end.
                var across = XYZ.BasisZ.CrossProduct(line.Direction).Normalize();     // the duct's left side (a horizontal duct)
                var outward = faceName == "bottom" ? XYZ.BasisZ.Negate()
                            : faceName == "top" ? XYZ.BasisZ
                            : faceName == "left" ? across
                            : across.Negate();
                // The face point lies half the height (bottom/top) or half the width (left/right)
                // out from the centreline. For a 12 × 8 in rectangular duct, the bottom face point
                // is 4 in below the centre.
                var face = p + outward * (faceName is "bottom" or "top" ? half : sideHalf);
                // With no reference level on the duct, the level is resolved from the elevation of
                // the centreline point.
                var level = duct.ReferenceLevel ?? MepCurveShared.ResolveLevel(doc, null, null, p.Z);
                JToken result = McpWriteScope.Write(uiapp, doc, "Insert air terminal on duct", () =>
                    {
                    // An inactive symbol must be activated, and the document regenerated, before
                    // NewFamilyInstance can use it.
                    if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                    FamilyInstance term;
                    long? workPlaneId = null;
                    if (workPlaneBased)
                    {
                        // A work plane-based family gets a work plane through the face point whose
                        // normal is the duct's outward face direction; NewFamilyInstance with that
                        // work plane's reference, the point and the duct's direction places it there.
                        //
                        // The normal is tried both ways round: the sign is kept when the terminal's
                        // duct connector points into the duct. Otherwise the instance and its work
                        // plane are removed and the other sign is tried.
                        term = null;
                        foreach (var n in new[] { outward, outward.Negate() })
                        {
                            var wp = InsertFamilyInstanceTool.WorkPlaneThrough(doc, face, n);
                            var attempt = doc.Create.NewFamilyInstance(wp.GetReference(), face, line.Direction, symbol);
                            doc.Regenerate();
                            Connector probe = MepCurveShared.EndConnectors(attempt, Domain.DomainHvac).FirstOrDefault();
                            // A dot product below -0.99 means the connector's Z axis points into
                            // the duct, within about 8° of the inward normal.
                            if (probe != null && probe.CoordinateSystem.BasisZ.DotProduct(outward) < -0.99)
                            {
                                // A positive gap means the connector stands outside the face. A
                                // gap of 0.05 ft moves the work plane 0.05 ft inward, so the
                                // connector lands on the face.
                                double gap = (probe.Origin - face).DotProduct(outward);    // how far out of the face the connector came
                                if (Math.Abs(gap) > 1e-6)
                                {
                                    // The connector is off the face: place the instance again on a work
                                    // plane shifted back by that distance so the connector lands on the face.
                                    doc.Delete(attempt.Id);
                                    doc.Delete(wp.Id);
                                    wp = InsertFamilyInstanceTool.WorkPlaneThrough(doc, face - outward * gap, n);
                                    attempt = doc.Create.NewFamilyInstance(wp.GetReference(), face - outward * gap, line.Direction, symbol);
                                    doc.Regenerate();
                                }
                                term = attempt;
                                workPlaneId = wp.Id.GetIdValue();
                                break;
                            }
                            // A rejected attempt and its work plane are both deleted, so trying
                            // the other sign leaves no stray instance or plane behind.
                            doc.Delete(attempt.Id);
                            doc.Delete(wp.Id);
                            doc.Regenerate();
                        }
                        if (term is null)
                            throw new McpException(-32003,
                                $"'{symbol.FamilyName}' has no duct connector pointing straight out of its face (into the duct) whichever way it is placed, so it cannot be joined to the duct's {faceName} face. Nothing was changed.",
                                new JObject { ["kind"] = "ConnectorNotNormal" });
                    }
                    else term = doc.Create.NewFamilyInstance(face, symbol, level, StructuralType.NonStructural);

                    doc.Regenerate();

                    // Place by the connector, not the insertion point: move the whole terminal until
                    // its duct connector is on the face point.
                    Connector c = MepCurveShared.EndConnectors(term, Domain.DomainHvac).FirstOrDefault()
                        ?? throw new McpException(-32003, $"'{symbol.FamilyName}' has no duct connector.",
                            new JObject { ["kind"] = "NoDuctConnector" });
                    // The terminal is moved by the connector's offset, so the placement that
                    // matters is the connector's, not the family's insertion point.
                    if (c.Origin.DistanceTo(face) > 1e-6)
                    {
                        ElementTransformUtils.MoveElement(doc, term.Id, face - c.Origin);
                        doc.Regenerate();
                    }
                    // The connector is read again because the move makes the earlier origin stale.
                    c = MepCurveShared.EndConnectors(term, Domain.DomainHvac).First();
                    // A family that will not lie on the face it was asked for is refused (and rolled back)
                    // rather than leaving a terminal floating in space pretending to be on the duct.
                    if (c.Origin.DistanceTo(face) > 0.05)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"'{symbol.FamilyName}' could not be placed on the duct: it stays on its level / work plane (its connector ended up " +
                            $"{MepCurveShared.LenText(c.Origin.DistanceTo(face))} from the duct's {faceName} face). Use a level-based or face-based air terminal, or place this one with " +
                            "insert_family_instance and run a branch to it (insert_ducts startElementId = the terminal, then connect_runs to the main). Nothing was changed.",
                            new JObject { ["kind"] = "HostedTerminal" });

                    // Join the terminal to the duct: Revit returns false when it will not.
                    bool connected;
                    // Both a thrown exception and a false result count as a failed connection, and
                    // each is reported separately.
                    try { connected = MechanicalUtils.ConnectAirTerminalOnDuct(doc, term.Id, duct.Id); }
                    catch (Exception e) { throw new McpException(-32000, $"Revit could not connect the terminal to duct {ductId}: {e.Message}", new JObject { ["kind"] = "ConnectFailed" }); }
                    if (!connected)
                        throw new McpException(-32003,
                            $"Revit would not connect '{symbol.FamilyName}' to duct {ductId}. Its connector must point into the duct's {faceName} face " +
                            "and match the duct's system. Nothing was changed (rolled back).",
                            new JObject { ["kind"] = "ConnectFailed" });
                    doc.Regenerate();

                    c = MepCurveShared.EndConnectors(term, Domain.DomainHvac).First();
                    var others = new JArray();
                    // AllRefs also holds the terminal's own connectors and MEP systems; these are
                    // skipped, so only the elements the terminal is joined to remain.
                    foreach (Connector r in c.AllRefs)
                    {
                        if (r.Owner.Id == term.Id || r.Owner is MEPSystem) continue;
                        others.Add(new JObject
                        {
                            ["elementId"] = r.Owner.Id.GetIdValue(),
                            ["category"] = r.Owner.Category?.Name,
                            ["familyName"] = (r.Owner as FamilyInstance)?.Symbol?.FamilyName,
                        });
                    }
                    // Even when ConnectAirTerminalOnDuct returns true, a connector that ends up
                    // joined to nothing is treated as a failure.
                    if (others.Count == 0)
                        throw new McpException(-32003,
                            $"Revit reported the terminal connected, but it is not joined to duct {ductId}. Nothing was changed (rolled back).",
                            new JObject { ["kind"] = "ConnectFailed" });
                    return new JObject
                    {
                        ["terminalId"] = term.Id.GetIdValue(),
                        ["familyName"] = symbol.FamilyName,
                        ["typeName"] = symbol.Name,
                        ["connectorPoint"] = McpGeom.Point(c.Origin),
                        ["connectedTo"] = new JArray(others.ToArray()),
                        ["face"] = faceName,
                        ["workPlaneId"] = workPlaneId is long wpid ? (JToken)wpid : null,
                        ["duct"] = DuctShared.DuctJson(duct),
                    };
                });
                return result;
            });
        }
    }
}
