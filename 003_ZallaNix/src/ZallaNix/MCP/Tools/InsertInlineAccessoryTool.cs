using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using MathJ = System.Math;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Insert an inline accessory family -- gate valve, check valve, strainer, reducer, flex
    /// connector, union -- into an EXISTING pipe or duct: place it at the point, line it up with
    /// the run and face its inlet upstream, break the run there and join both pieces to the
    /// accessory's two ports. Every step runs inside one transaction group that is rolled back
    /// if any step fails.
    ///
    /// The flow direction: flowToward if the caller passes it; else the direction Revit reports
    /// for the run's connectors; else from the run's start point toward its end point.
    /// </summary>
    internal static class InsertInlineAccessoryTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            long? curveIdN = args.Value<long?>("curveId");
            if (!curveIdN.HasValue) throw new McpException(-32602, "curveId is required (the pipe or duct to put the accessory in).");
            long curveId = curveIdN.Value;
            long? symbolIdN = args.Value<long?>("symbolId");
            if (!symbolIdN.HasValue) throw new McpException(-32602, "symbolId is required (the accessory's family type).");
            long symbolId = symbolIdN.Value;

            JObject pointJo = args["point"] as JObject;
            XYZ point = pointJo != null ? ArgParse.ReadPoint(pointJo, "point", true, 0d, false) : null;

            double? dist = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // The test is true when both are missing or both are given, so exactly one of the two
            // must be present.
            if ((point == null) == !dist.HasValue)
                throw new McpException(-32602, "Pass exactly one of point {x,y,z} or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters).");

            string flowToward = args.Value<string>("flowToward")?.Trim().ToLowerInvariant();
            if (flowToward != null && flowToward != "start" && flowToward != "end")
                throw new McpException(-32602, "flowToward must be 'end' (flow from the run's start point toward its end point) or 'start'.");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                MEPCurve curve = doc.GetElement(curveId.MakeElementId()) as MEPCurve;
                MepCurveKind k = curve != null ? MepAccessoryShared.KindOf(curve) : null;
                if (k == null)
                    throw new McpException(-32002, $"curveId {curveId} is not a pipe or duct (got {AnnotationShared.Describe(doc, curveId)}).",
                        new JObject { ["kind"] = "NotAPipeOrDuct" });

                bool forDuct = k.Domain == Domain.DomainHvac;
                if (MepCurveShared.IsPlaceholder(k, curve))
                    throw new McpException(-32003, $"{k.Noun} {curveId} is a PLACEHOLDER; an accessory goes in a real {k.Noun}. Convert the run first with convert_{k.Noun}_placeholders.",
                        new JObject { ["kind"] = "Placeholder" });

                // The family type must be an accessory of the run's category.
                FamilySymbol symbol = MepAccessoryShared.RequireSymbol(doc, symbolId,
                    forDuct ? BuiltInCategory.OST_DuctAccessory : BuiltInCategory.OST_PipeAccessory,
                    forDuct ? "duct accessory" : "pipe accessory");

                // The break point first -- everything else keys off it, and a bad point must be
                // reported before any write.
                XYZ at = MepCurveShared.SplitPoint(curve, k, point, dist, "nothing to split");

                // The run's own geometry, then the host level -- both before any write.
                Line line = MepCurveShared.CurveOf(curve);
                XYZ runStart = line.GetEndPoint(0);
                XYZ runEnd = line.GetEndPoint(1);
                XYZ runDir = line.Direction;
                Level level = curve.ReferenceLevel
                    ?? MepCurveShared.ResolveLevel(doc, null, null, at.Z);

                // Flow: what the caller asked for, then the run's connected system, then a
                // default (the run's start point toward its end point). Computed before
                // placement, so the accessory is placed already faced the right way.
                XYZ flowDir;
                string flowFrom;
                string warn;
                (flowDir, flowFrom, warn) = FlowAlong(curve, k, runStart, runDir, flowToward);

                McpWriteScope guard = new McpWriteScope(uiapp, 1);
                try
                {
                    using (TransactionGroup grp = new TransactionGroup(doc, "Insert inline accessory"))
                    {
                        grp.Start();
                        try
                        {
                            // Each physical change is its own committed transaction inside the
                            // group; a failure in any of them rolls the whole group back.
                            void Step(string what, Action work)
                            {
                                using (Transaction t = new Transaction(doc, what))
                                {
                                    t.Start();
                                    work();
                                    doc.Regenerate();
                                    guard.Commit(t, what);
                                }
                            }

                            JArray notes = new JArray();
                            if (warn != null) notes.Add(warn);

                            // 1. Place it at the point, check it is a two-port straight-through
                            //    accessory of the run's shape, size its ports, line it up with
                            //    the run and face it with the flow.
                            JObject directional = null;
                            FamilyInstance inst = null;
                            double half = 0d;
                            Step("Place accessory", delegate
                            {
                                // An inactive type must be activated before it can be placed, and
                                // the document regenerated so the activation takes hold.
                                if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                                inst = doc.Create.NewFamilyInstance(
                                    at, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                // Regenerate so the new instance's connectors exist and have their
                                // final positions before they are read.
                                doc.Regenerate();

                                List<Connector> ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                if (ends.Count != 2)
                                    throw new McpException(-32003,
                                        $"'{symbol.FamilyName}: {symbol.Name}' has {ends.Count} {k.Noun} connectors; "
                                        + $"an inline accessory needs exactly 2.",
                                        new JObject { ["kind"] = "NotInline" });
                                // Ports of a straight-through accessory face opposite ways, so
                                // their BasisZ dot product is close to -1. The -0.999 limit allows
                                // about 2.6° off line. The message reports acos(-facing), so
                                // facing 0 shows as 90°.
                                double facing = ends[0].CoordinateSystem.BasisZ.DotProduct(ends[1].CoordinateSystem.BasisZ);
                                if (facing > -0.999)
                                    throw new McpException(-32003,
                                        $"'{symbol.FamilyName}: {symbol.Name}' is not straight-through: its two {k.Noun} ports are "
                                        + $"{McpUnits.Inv(MathJ.Round(MathJ.Acos(MathJ.Max(-1d, MathJ.Min(1d, -facing))) * 180d / MathJ.PI))}° off line "
                                        + $"(an angle valve or similar). insert_inline_accessory places straight-through accessories only; place this "
                                        + $"one with insert_family_instance where the {k.Noun} turns and join it with {k.ConnectTool}.",
                                        new JObject { ["kind"] = "NotInline" });
                                // Both ports must have the run's shape.
                                Connector curveEnd = MepCurveShared.EndConnectors(curve, k.Domain).First();
                                // Only the first curve end's shape is compared, since both ends of
                                // one run share a shape.
                                Connector odd = ends.FirstOrDefault(c => c.Shape != curveEnd.Shape);
                                if (odd != null)
                                    throw new McpException(-32003,
                                        $"'{symbol.FamilyName}: {symbol.Name}' has {ShapeName(odd.Shape)} ports but the {k.Noun} is {ShapeName(curveEnd.Shape)}. "
                                        + $"Use an accessory family of the {k.Noun}'s shape.",
                                        new JObject { ["kind"] = "ShapeMismatch" });
                                // Set the ports to the run's size where the family allows it, and
                                // note any port that still differs.
                                foreach (Connector c in ends)
                                {
                                    // Setting a size the type locks throws. The catch keeps the
                                    // family's size, and the check after the next regeneration
                                    // reports what still differs.
                                    try
                                    {
                                        if (c.Shape == ConnectorProfileType.Round)
                                        { if (MathJ.Abs(c.Radius - curveEnd.Radius) > 1e-6) c.Radius = curveEnd.Radius; }
                                        else
                                        {
                                            if (MathJ.Abs(c.Width - curveEnd.Width) > 1e-6) c.Width = curveEnd.Width;
                                            if (MathJ.Abs(c.Height - curveEnd.Height) > 1e-6) c.Height = curveEnd.Height;
                                        }
                                    }
                                    catch { /* a size-locked type simply stays as the family has it */ }
                                }
                                doc.Regenerate();
                                // The ports are read again after regeneration, so the note
                                // reflects the size the family actually kept. A connector whose
                                // size cannot be read is skipped rather than failing the insert.
                                foreach (Connector c in MepCurveShared.EndConnectors(inst, k.Domain))
                                {
                                    bool mismatch;
                                    try
                                    {
                                        mismatch = c.Shape == ConnectorProfileType.Round
                                            ? MathJ.Abs(c.Radius - curveEnd.Radius) > 1e-6
                                            : MathJ.Abs(c.Width - curveEnd.Width) > 1e-6 || MathJ.Abs(c.Height - curveEnd.Height) > 1e-6;
                                    }
                                    catch { continue; }
                                    if (mismatch)
                                        notes.Add($"Connector {c.Id} is {SizeText(c)} but the {k.Noun} is {SizeText(curveEnd)}: the family sets its size by type, so Revit connected them as-is. Use the type of the {k.Noun}'s size (list_family_symbols).");
                                }
                                // Turn the accessory's port axis onto the run's direction.
                                ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                // The port axis is taken from the port origins, running from port
                                // 0 to port 1.
                                XYZ axis = (ends[1].Origin - ends[0].Origin).Normalize();
                                double lineCos = MathJ.Max(-1d, MathJ.Min(1d, axis.DotProduct(runDir)));
                                // If the axis is already on the run's line, either way round, no
                                // turn is made. This also keeps the cross product away from a zero
                                // vector when the axis lies opposite the run. Facing the flow is
                                // handled further down.
                                if (MathJ.Abs(lineCos) < 0.999999)
                                {
                                    // Turning about axis × runDir by acos(lineCos) carries the
                                    // axis onto runDir. Pivoting on the port midpoint keeps that
                                    // midpoint in place.
                                    XYZ ax = axis.CrossProduct(runDir).Normalize();
                                    XYZ acent = (ends[0].Origin + ends[1].Origin) / 2d;
                                    ElementTransformUtils.RotateElement(doc, inst.Id,
                                        Line.CreateBound(acent, acent + ax), MathJ.Acos(lineCos));
                                    doc.Regenerate();
                                    ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                }
                                // For a non-round run, spin the accessory about the run so its
                                // ports' width axis matches the run's.
                                if (curveEnd.Shape != ConnectorProfileType.Round)
                                {
                                    XYZ cfx = curveEnd.CoordinateSystem.BasisX;
                                    XYZ pbx = ends[0].CoordinateSystem.BasisX;
                                    // The signed angle from the port's width axis to the run's,
                                    // measured about runDir.
                                    double spin = MathJ.Atan2(pbx.CrossProduct(cfx).DotProduct(runDir), pbx.DotProduct(cfx));
                                    // A width axis and its reverse describe the same orientation,
                                    // so the spin is folded into ±90°. For example, 170° becomes
                                    // -10°.
                                    if (spin > Math.PI / 2d) spin -= Math.PI;
                                    else if (spin < -Math.PI / 2d) spin += Math.PI;
                                    if (MathJ.Abs(spin) > 1e-6)
                                    {
                                        XYZ scent = (ends[0].Origin + ends[1].Origin) / 2d;
                                        ElementTransformUtils.RotateElement(doc, inst.Id,
                                            Line.CreateBound(scent, scent + runDir), spin);
                                        doc.Regenerate();
                                        ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                    }
                                }
                                // The inlet is the port the family marks In. Failing that, it is
                                // the port opposite one marked Out. With neither mark, the
                                // accessory is treated as two-way and is never flipped.
                                Connector inlet = ends.FirstOrDefault(c => DesignFlowOf(c) == FlowDirectionType.In);
                                if (inlet == null)
                                {
                                    inlet = ends
                                        .Where(c => DesignFlowOf(c) == FlowDirectionType.Out)
                                        .Select(c => ends.First(o => o.Id != c.Id))
                                        .FirstOrDefault();
                                }
                                // A one-way accessory: if its outlet points against the flow, turn
                                // it half a turn so the inlet faces upstream.
                                if (inlet != null)
                                {
                                    Connector outlet = ends.First(c => c.Id != inlet.Id);
                                    // A negative value means the outlet lies upstream of the
                                    // inlet.
                                    if ((outlet.Origin - inlet.Origin).DotProduct(flowDir) < 0d)
                                    {
                                        XYZ boxLong;
                                        // The half turn must be about an axis across the run, so
                                        // the ports swap ends but stay on the run's line. For a
                                        // non-round run, turning about the width axis also keeps
                                        // the width alignment made above.
                                        if (curveEnd.Shape != ConnectorProfileType.Round)
                                        {
                                            boxLong = ends[0].CoordinateSystem.BasisX;
                                        }
                                        else
                                        {
                                            // For a round run, the axis is vertical with its
                                            // along-run part removed. For example, runDir (1,0,0)
                                            // gives (0,0,1), so the accessory flips end over end
                                            // about the vertical and does not turn upside down. A
                                            // vertical run leaves nothing, and the port's BasisX
                                            // is used instead.
                                            XYZ ba = XYZ.BasisZ - runDir * XYZ.BasisZ.DotProduct(runDir);
                                            boxLong = ba.GetLength() > 1e-6 ? ba.Normalize() : ends[0].CoordinateSystem.BasisX;
                                        }
                                        XYZ aaxis = (ends[0].Origin + ends[1].Origin) / 2d;
                                        ElementTransformUtils.RotateElement(doc, inst.Id,
                                            Line.CreateBound(aaxis, aaxis + boxLong), MathJ.PI);
                                        doc.Regenerate();
                                        ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                    }
                                    directional = new JObject
                                    {
                                        ["flowToward"] = new JObject
                                        {
                                            ["x"] = MathJ.Round(flowDir.X, 4),
                                            ["y"] = MathJ.Round(flowDir.Y, 4),
                                            ["z"] = MathJ.Round(flowDir.Z, 4)
                                        },
                                        ["flowFrom"] = flowFrom
                                    };
                                    // Say so when the direction is only the default.
                                    if (flowFrom == "default")
                                        notes.Add($"The accessory is one-way (an In and an Out port). The {k.Noun} has no flow direction Revit can tell (not in a connected system with base equipment), "
                                            + $"so flow was taken as running from the {k.Noun}'s start point toward its end point. Pass flowToward to set it.");
                                }
                                // Centre the accessory's ports on the break point.
                                XYZ now = (ends[0].Origin + ends[1].Origin) / 2d;
                                if (now.DistanceTo(at) > 1e-6)
                                {
                                    ElementTransformUtils.MoveElement(doc, inst.Id, at - now);
                                    doc.Regenerate();
                                    ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                }

                                // The accessory must leave some of the run on both sides.
                                half = ends[0].Origin.DistanceTo(ends[1].Origin) / 2d;
                                double dStart = at.DistanceTo(runStart), dEnd = at.DistanceTo(runEnd);
                                if (dStart - half < 0.05 || dEnd - half < 0.05)
                                    throw new McpException(-32602,
                                        $"The accessory is {MepCurveShared.SizeText(MepCurveShared.SizeSpec(k), half * 2)} long and does not fit there: it would reach past an end of the {k.Noun}. "
                                        + "Move the point toward the middle or use a longer run.",
                                    new JObject { ["kind"] = "AccessoryDoesNotFit" });
                            });

                            // 2. Break the run at the point.
                            MEPCurve other = null;
                            // k.Break leaves part of the run on curve and returns the new piece as
                            // other.
                            Step("Split " + k.Noun, delegate { other = k.Break(doc, curve, at); });

                            // The run's original start point, captured before the split, tells the
                            // two pieces apart.
                            XYZ start = runStart;
                            foreach (bool startSide in new[] { true, false })
                            {
                                Step("Connect " + k.Noun, delegate
                                {
                                    List<Connector> ends = MepCurveShared.EndConnectors(inst, k.Domain);

                                    // The accessory port nearer the run's start joins the start side.
                                    Connector nearStart = ends.OrderBy(c => c.Origin.DistanceTo(start)).First();
                                    Connector port = startSide ? nearStart : ends.First(c => c.Id != nearStart.Id);
                                    // The curve whose own end IS the run's start point is the
                                    // one that still has its original endpoint there; the
                                    // other one was created at the break.
                                    bool curveHasStart = MepCurveShared.EndConnectors(curve, k.Domain).Any(c => c.Origin.DistanceTo(start) < 1e-4);
                                    MEPCurve side = (startSide == curveHasStart) ? curve : other;
                                    // The piece's end at the break point is drawn back to the
                                    // port. This trims each side by half the accessory length so
                                    // the pipe or duct does not overlap it.
                                    MepCurveShared.MoveEnd(side, k.Domain,
                                        MepCurveShared.EndNear(side, k.Domain, at), port.Origin);
                                    doc.Regenerate();
                                    Connector localEnd = MepCurveShared.EndNear(side, k.Domain, port.Origin);
                                    // Moving the end can already join it to the port, so ConnectTo
                                    // is called only when it did not.
                                    if (!localEnd.IsConnectedTo(port)) localEnd.ConnectTo(port);
                                });
                            }

                            JObject result = new JObject
                            {
                                ["accessoryId"] = inst.Id.GetIdValue(),
                                ["familyName"] = symbol.FamilyName,
                                ["typeName"] = symbol.Name,
                                ["point"] = McpGeom.Point(at),
                                // Port-to-port length of the accessory.
                                ["length"] = McpUnits.Size(MepCurveShared.SizeSpec(k), half * 2d),
                                [k.Noun + "Ids"] = new JArray { curve.Id.GetIdValue(), other.Id.GetIdValue() },
                                [k.Noun + "s"] = new JArray { k.Json(curve), k.Json(other) }
                            };
                            if (directional != null) result["flow"] = directional;
                            if (notes.Count > 0) result["notes"] = notes;
                            // Assimilate merges the committed step transactions into one undoable
                            // change. Any earlier throw reaches the catches below, and the whole
                            // group is rolled back.
                            grp.Assimilate();
                            guard.AttachWarnings(result);
                            return (JToken)result;
                        }
                        catch (McpException) { try { grp.RollBack(); } catch { } throw; }
                        catch (Exception ex)
                        {
                            try { grp.RollBack(); } catch { }
                            throw new McpException(-32000, "Insert inline accessory failed; nothing was changed (rolled back): " + ex.Message,
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }
                finally { guard?.Dispose(); }
            });
        }

        private static string ShapeName(ConnectorProfileType t)
        {
            switch (t)
            {
                case ConnectorProfileType.Round: return "round";
                case ConnectorProfileType.Rectangular: return "rectangular";
                case ConnectorProfileType.Oval: return "oval";
                default: return t.ToString();
            }
        }

        // A connector's size as text: the diameter, or width x height.
        private static string SizeText(Connector c)
        {
            // The units are written once, after the height, for example "W x H unit". The width
            // goes through SizeValue rather than SizeText.
            ForgeTypeId spec = MepConnectivity.SizeSpec(c);
            return c.Shape == ConnectorProfileType.Round
                ? MepCurveShared.SizeText(spec, c.Radius * 2d)
                : FormattableString.Invariant($"{MepCurveShared.SizeValue(spec, c.Width)}") + " x " + MepCurveShared.SizeText(spec, c.Height);
        }

        private static FlowDirectionType FlowOf(Connector c)
        {
            // Reading Direction can throw. Such a connector counts as Bidirectional, so it is
            // never taken as In or Out.
            try { return c.Direction; } catch { return FlowDirectionType.Bidirectional; }
        }

        /// <summary>
        /// The port's flow direction as set in the family, else Connector.Direction.
        /// </summary>
        private static FlowDirectionType DesignFlowOf(Connector c)
        {
            try
            {
                // Only a family connector carries the designed flow parameter. Anything else falls
                // through to Connector.Direction.
                MEPFamilyConnectorInfo info = c.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                if (info != null)
                {
                    // Duct ports and pipe ports keep their flow direction in different built-in
                    // parameters.
                    BuiltInParameter bip = c.Domain == Domain.DomainHvac
                        ? BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM
                        : BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM;
                    // The stored integer is cast straight to FlowDirectionType.
                    if (info.GetConnectorParameterValue(new ElementId(bip)) is IntegerParameterValue iv)
                        return (FlowDirectionType)iv.Value;
                }
            }
            catch { /* falls back to Connector.Direction */ }
            return FlowOf(c);
        }

        /// <summary>
        /// flowToward if given (with a warning when it is against the flow Revit reports for the
        /// run), else the flow direction Revit reports for the run's connectors, else the run's
        /// own start-to-end line. From says which of these ("argument", "system", "default").
        /// </summary>
        private static (XYZ Dir, string From, string Warn) FlowAlong(MEPCurve curve, MepCurveKind k, XYZ runStart, XYZ runDir, string flowToward)
        {
            XYZ systemDir = null;
            List<Connector> ends = MepCurveShared.EndConnectors(curve, k.Domain);
            Connector inConn = ends.FirstOrDefault(c => FlowOf(c) == FlowDirectionType.In);
            Connector outConn = ends.FirstOrDefault(c => FlowOf(c) == FlowDirectionType.Out);
            // A system direction is taken only when one end is In and a different end is Out. Its
            // sign comes from projecting out−in onto the run.
            if (inConn != null && outConn != null && inConn.Id != outConn.Id)
                systemDir = (outConn.Origin - inConn.Origin).DotProduct(runDir) >= 0 ? runDir : runDir.Negate();

            if (flowToward != null)
            {
                XYZ fromArg = flowToward == "end" ? runDir : runDir.Negate();
                // The caller's direction always wins. The warning appears only when a system
                // direction is known and points the other way.
                string warn = systemDir != null && systemDir.DotProduct(fromArg) < 0
                    ? $"flowToward '{flowToward}' is against the flow Revit reports for this {k.Noun}'s system; the accessory was turned as asked."
                    : null;
                return (fromArg, "argument", warn);
            }
            if (systemDir != null) return (systemDir, "system", null);
            return (runDir, "default", null);
        }
    }
}
