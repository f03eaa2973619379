/*
 * Inserts a straight-through pipe or duct accessory into an existing run as a single undoable
 * change. ExecuteAsync checks the arguments before any Revit work. On the Revit dispatcher it
 * resolves the document, vets the curve and family type through MepAccessoryShared, fixes the cut
 * point, and picks a flow direction with FlowAlong. Inside one transaction group it places the
 * instance, checks it has two facing ports of the run's shape, sizes and turns it onto the run,
 * flips a one-way accessory so In faces the flow, centres it on the cut and checks it fits. It
 * then splits the run and joins each piece to the port on its side. Any failure rolls the whole
 * group back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared accessory guards: the curve kind (pipe / duct) and the accessory family type, with a named error (WrongCategory).
    /// </summary>
    internal static class MepAccessoryShared
    {
        /// <summary>
        /// Maps a curve to its kind descriptor by runtime type. Anything that is neither a Pipe nor
        /// a Duct yields null, which the caller reports as NotAPipeOrDuct.
        /// </summary>
        public static MepCurveKind KindOf(MEPCurve m)
        {
            if (m is Pipe) return PipeShared.Kind;
            if (m is Duct) return DuctShared.Kind;
            return null;
        }

        /// <summary>
        /// Looks the id up as a FamilySymbol and compares its category id with the requested
        /// built-in category. A missing element, a non-symbol, a symbol with no category or one in
        /// another category all throw the WrongCategory error; otherwise the symbol is returned.
        /// </summary>
        public static FamilySymbol RequireSymbol(Document doc, long id, BuiltInCategory category, string what)
        {
            var s = doc.GetElement(id.MakeElementId()) as FamilySymbol;
            if (s == null || s.Category == null || s.Category.Id.GetIdValue() != (int)category)
                throw new McpException(-32002,
                    $"symbolId {id} is not a {what} family type (got {AnnotationShared.Describe(doc, id)}). list_family_symbols with category {category} lists them.",
                    new JObject { ["kind"] = "WrongCategory" });
            return s;
        }
    }

    /// <summary>insert_inline_accessory: place an accessory family type in-line between the ends of a pipe or duct.</summary>
    [RevitTool("insert_inline_accessory",
        "Add a pipe or duct ACCESSORY: a family type with two ports on one axis that sits IN-LINE in a run " +
        "(a valve, a trap, a union, a coupling), placed and joined into the run in ONE step. " +
        "Build it: pass curveId (the pipe or duct; not a placeholder), symbolId (a pipe accessory or duct " +
        "accessory family type matching the curve; list_family_symbols lists them), and one of point {x,y,z} " +
        "or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters): where the run is cut. " +
        "The accessory's ports are sized to the run where the family allows (a port it keeps at its own size " +
        "is reported in notes), the accessory is turned onto the run and centred on the cut, the run is split " +
        "there and each piece is joined to the accessory's port on its side. An accessory whose ports are not " +
        "straight-through (an angle valve: place it with insert_family_instance), whose port shape differs from " +
        "the run's, or that would reach past an end of the run is refused and nothing is changed. " +
        "DIRECTIONAL accessories (an 'In' and an 'Out' port, such as a check valve) are turned so In faces the " +
        "flow: flowToward = 'end' (toward the run's end point) or 'start' when given, else the flow Revit " +
        "reports for the run's system, else from the run's start toward its end; returned as flow. " +
        "All steps are one undo group, 'Insert inline accessory'. Returns accessoryId, familyName, typeName, " +
        "point, length, the two <pipe|duct>Ids and <pipe|duct>s, flow for a directional accessory, and notes.",
        new
        {
            type = "object",
            properties = new
            {
                curveId = new { type = "integer" },
                symbolId = new { type = "integer" },
                point = new
                {
                    type = "object",
                    description = "Where to cut, {x,y,z} in model feet; give this or distanceFromStart(+pair).",
                    properties = new { x = new { type = "number" }, y = new { type = "number" }, z = new { type = "number" } }
                },
                distanceFromStart = new { type = "number", description = "Where to cut, measured FEET along the curve from its start." },
                distanceFromStartFeet = new { type = "number" },
                distanceFromStartMeters = new { type = "number" },
                flowToward = new
                {
                    type = "string",
                    description = "For a DIRECTIONAL accessory (one with In and Out ports): which end the flow runs toward. 'end' = the run's end point, 'start' = its start point. Echoed in flow."
                },
                docKey = new { type = "string" }
            },
            required = new[] { "curveId", "symbolId" }
        })]
    internal static class InsertInlineAccessoryTool
    {
        // Gives a lower-case name for the round, rectangular and oval shapes and falls back to the
        // enum's own name for any other. It is used only in the shape mismatch message.
        private static string ShapeName(ConnectorProfileType t)
            => t == ConnectorProfileType.Round ? "round" : t == ConnectorProfileType.Rectangular ? "rectangular" : t == ConnectorProfileType.Oval ? "oval" : t.ToString();
        // Formats a connector's size for notes. A round port is shown as its diameter (twice the
        // radius), any other shape as width x height, using the size spec of the connector's
        // domain. Invariant formatting keeps the text independent of the machine's culture.
        private static string SizeText(Connector c)
        {
            var spec = MepConnectivity.SizeSpec(c);
            return c.Shape == ConnectorProfileType.Round
                ? MepCurveShared.SizeText(spec, c.Radius * 2)
                : FormattableString.Invariant($"{MepCurveShared.SizeValue(spec, c.Width)} x {MepCurveShared.SizeText(spec, c.Height)}");
        }
        // Reads Connector.Direction and turns any exception into Bidirectional, so callers can
        // compare against In and Out without guarding.
        private static FlowDirectionType FlowOf(Connector c)
        {
            try { return c.Direction; } catch { return FlowDirectionType.Bidirectional; }
        }

        /// <summary>Design flow of a family connector from its flow direction parameter, else the connector's own Revit flow.</summary>
        private static FlowDirectionType DesignFlowOf(Connector c)
        {
            // The cast yields null when the connector has no family connector info, and any API
            // exception is swallowed. In both cases the method falls through to FlowOf.
            try
            {
                var info = c.GetMEPConnectorInfo() as MEPFamilyConnectorInfo;
                if (info != null)
                {
                    // The parameter id depends on the domain: one built-in parameter for HVAC
                    // connectors and another for every other domain. Only an integer value is
                    // used, and it is cast straight to FlowDirectionType.
                    var p = new ElementId((BuiltInParameter)(c.Domain == Domain.DomainHvac ? -1140219 : -1140248));
                    if (info.GetConnectorParameterValue(p) is IntegerParameterValue v) return (FlowDirectionType)v.Value;
                }
            }
            catch { }
            return FlowOf(c);
        }

        /// <summary>Flow arrow along a run plus its source: as asked, else from its one-way end connectors, else from its start toward its end.</summary>
        private static (XYZ dir, string from, string note) FlowAlong(MEPCurve curve, MepCurveKind k, XYZ runStart, XYZ runDir, string flowToward)
        {
            // pinned stays null unless the run's end connectors include both an Out and an In
            // connector that are distinct.
            XYZ pinned = null;
            var ends = MepCurveShared.EndConnectors(curve, k.Domain);
            var outlet = ends.FirstOrDefault(c => FlowOf(c) == FlowDirectionType.Out);
            var inlet = ends.FirstOrDefault(c => FlowOf(c) == FlowDirectionType.In);
            // The pinned direction is the run direction, signed by whether the outlet lies ahead
            // of the inlet along it. For example, an inlet at x=10 and an outlet at x=0 on a run
            // pointing +x give a dot product of -10, so pinned becomes -x.
            if (outlet != null && inlet != null && outlet.Id != inlet.Id)
                pinned = (outlet.Origin - inlet.Origin).DotProduct(runDir) >= 0 ? runDir : runDir.Negate();
            // An explicit flowToward always wins. When it points against the pinned direction, the
            // accessory still follows the argument and a note records the conflict.
            if (flowToward != null)
            {
                var asked = flowToward == "end" ? runDir : runDir.Negate();
                var note = pinned != null && (pinned.DotProduct(asked) < 0)
                    ? "flowToward '" + flowToward + "' is against the flow Revit reports for this " + k.Noun
                      + "'s system; the accessory was turned as asked."
                    : null;
                // The second value, "argument", "system" or "default", is reported later as
                // flowFrom and decides whether the default-flow note is added.
                return (asked, "argument", note);
            }
            if (pinned != null) return (pinned, "system", null);
            // With no argument and no pinned direction, flow is taken as running from the run's
            // start toward its end.
            return (runDir, "default", null);
        }
        // Argument checks run here, before the dispatcher, so a malformed request fails without
        // touching any document. Everything that reads or changes the model runs inside the
        // RunAsync callback.
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            long curveId = args.Value<long?>("curveId") ?? throw new McpException(-32602, "curveId is required (the pipe or duct to put the accessory in).");
            long symbolId = args.Value<long?>("symbolId") ?? throw new McpException(-32602, "symbolId is required (the accessory's family type).");
            var pj = args["point"] as JObject;
            XYZ point = pj != null ? ArgParse.ReadPoint(pj, "point") : null;
            double? dist = ArgParse.ReadNamedLength(args, "distanceFromStart");
            // Giving both a point and a distance, or neither, throws. The equality of the two null
            // tests covers both cases in one comparison.
            if ((point == null) == (dist == null))
                throw new McpException(-32602, "Pass exactly one of point {x,y,z} or distanceFromStart (distanceFromStartFeet / distanceFromStartMeters).");
            // flowToward is trimmed and lower-cased, so " End " is accepted as "end". It stays
            // null when absent, which lets FlowAlong fall back to the system or default direction.
            string flowToward = args.Value<string>("flowToward")?.Trim().ToLowerInvariant();
            if (flowToward != null && flowToward != "start" && flowToward != "end")
                throw new McpException(-32602, "flowToward must be 'end' (flow from the run's start point toward its end point) or 'start'.");
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var target = DocumentTarget.Resolve(uiapp, args);
                var doc = target.Document;
                var curve = doc.GetElement(curveId.MakeElementId()) as MEPCurve;
                // KindOf is called only on an MEPCurve. A null k therefore covers a missing
                // element, an element that is not a curve, and a curve that is neither pipe nor
                // duct.
                var k = curve != null ? MepAccessoryShared.KindOf(curve) : null;
                if (k == null)
                    throw new McpException(-32002,
                        $"curveId {curveId} is not a pipe or duct (got {AnnotationShared.Describe(doc, curveId)}).",
                        new JObject { ["kind"] = "NotAPipeOrDuct" });
                // isDuct chooses the accessory category that the family type must belong to and
                // the word used in its error.
                bool isDuct = k.Domain == Domain.DomainHvac;
                // Placeholders are refused before the family type is checked, so this error wins
                // when both would apply.
                if (MepCurveShared.IsPlaceholder(k, curve))
                    throw new McpException(-32003,
                        $"{k.Noun} {curveId} is a PLACEHOLDER; an accessory goes in a real {k.Noun}. Convert the run first with convert_{k.Noun}_placeholders.",
                        new JObject { ["kind"] = "Placeholder" });
                var symbol = MepAccessoryShared.RequireSymbol(doc, symbolId, isDuct ? BuiltInCategory.OST_DuctAccessory : BuiltInCategory.OST_PipeAccessory,
                    isDuct ? "duct accessory" : "pipe accessory");
                // The cut location is resolved from the point or distance before any transaction
                // starts.
                XYZ at = MepCurveShared.SplitPoint(curve, k, point, dist, "nothing to split");
                // The run's endpoints and direction are captured now, before the split changes the
                // curve. Flow, rotation, the fit check and the choice of piece on each side all
                // use these original values.
                var line = MepCurveShared.CurveOf(curve);
                XYZ runStart = line.GetEndPoint(0);
                XYZ runEnd = line.GetEndPoint(1);
                XYZ runDir = line.Direction;
                // The instance goes on the run's reference level. When the run has none, a level
                // is resolved from the cut point's height.
                Level level = curve.ReferenceLevel ?? MepCurveShared.ResolveLevel(doc, null, null, at.Z);
                (XYZ dir, string from, string note) = FlowAlong(curve, k, runStart, runDir, flowToward);
                XYZ flowDir = dir;
                string flowFrom = from;
                string flowNote = note;
                var notes = new JArray();
                if (flowNote != null) notes.Add(flowNote);

                // The write scope wraps every step; each transaction is committed through guard so
                // its warnings can be attached to the result.
                using var guard = new McpWriteScope(uiapp, MutationScope.SingleDocument);
                // The transaction group makes the several step transactions one undo entry:
                // Assimilate on success, RollBack on any exception.
                using (var group = new TransactionGroup(doc, "Insert inline accessory"))
                {
                    group.Start();
                    try
                    {
                        FamilyInstance inst = null;
                        JObject directional = null;
                        double half = 0;
                        // Runs one step in its own named transaction, regenerates so later steps
                        // read updated connectors, and commits through guard. If the work throws,
                        // the transaction is disposed uncommitted and the exception reaches the
                        // group's catch blocks.
                        void InDoc(string what, Action work)
                        {
                            using var t = new Transaction(doc, what);
                            t.Start();
                            work();
                            doc.Regenerate();
                            guard.Commit(t, what);
                        }

                        // Place the accessory first, then split the run and join each piece to it, each step its own transaction.
                        MEPCurve other = null;
                        InDoc("Place accessory", () =>
                        {
                            // A family type must be active before an instance of it can be placed,
                            // and regeneration makes the activation take effect.
                            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                            // The instance is placed at the cut point as non-structural. Its
                            // orientation and position are corrected in the steps that follow.
                            inst = doc.Create.NewFamilyInstance(at, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            doc.Regenerate();
                            var ends = MepCurveShared.EndConnectors(inst, k.Domain);
                            // Only connectors of the run's domain are counted, so an accessory
                            // with extra connectors of another domain can still pass this check.
                            if (ends.Count != 2)
                                throw new McpException(-32003,
                                    $"'{symbol.FamilyName}: {symbol.Name}' has {ends.Count} {k.Noun} connectors; an inline accessory needs exactly 2.",
                                    new JObject { ["kind"] = "NotInline" });
                            // Exactly two connectors can still be an angle piece: its two ports do not face each other.
                            double facing = ends[0].CoordinateSystem.BasisZ.DotProduct(ends[1].CoordinateSystem.BasisZ);
                            // facing is the dot product of the two ports' outward Z axes, which is
                            // -1 when they point exactly opposite. The -0.999 limit allows about
                            // 2.6° of error. The reported angle is acos(-facing): for example,
                            // facing 0 reports 90°.
                            if (facing > -0.999)
                                throw new McpException(-32003,
                                    $"'{symbol.FamilyName}: {symbol.Name}' is not straight-through: its two {k.Noun} ports are "
                                    + McpUnits.Inv(Math.Round(Math.Acos(Math.Max(-1, Math.Min(1, -facing))) * 180 / Math.PI)) + "° off line (an angle valve or similar)."
                                    + $" insert_inline_accessory places straight-through accessories only; place this one with insert_family_instance where the {k.Noun} turns and join it with {k.ConnectTool}.",
                                    new JObject { ["kind"] = "NotInline" });
                            // Shape and size are taken from the run's first end connector alone;
                            // every later comparison uses it.
                            var curveEnd = MepCurveShared.EndConnectors(curve, k.Domain).First();
                            // A differently shaped accessory (a round valve between rectangular duct) is not an inline fit:
                            // refused before anything is resized.
                            var shapeMismatch = ends.FirstOrDefault(c => c.Shape != curveEnd.Shape);
                            // The shape check comes before any resizing, so a refused accessory is
                            // never altered. The group rollback removes the placed instance.
                            if (shapeMismatch != null)
                                throw new McpException(-32003,
                                    $"'{symbol.FamilyName}: {symbol.Name}' has {ShapeName(shapeMismatch.Shape)} ports but the {k.Noun} is {ShapeName(curveEnd.Shape)}. Use an accessory family of the {k.Noun}'s shape.",
                                    new JObject { ["kind"] = "ShapeMismatch" });
                            // Size each port to the run where the family lets it.
                            foreach (var c in ends)
                                try
                                {
                                    // A port is resized only when it differs from the run by more
                                    // than 1e-6 feet. Any failure while setting a size, such as a
                                    // size fixed by the type, is swallowed here and reported by
                                    // the loop below.
                                    if (c.Shape == ConnectorProfileType.Round)
                                    {
                                        if (Math.Abs(c.Radius - curveEnd.Radius) > 1e-6) c.Radius = curveEnd.Radius;
                                    }
                                    else
                                    {
                                        if (Math.Abs(c.Width - curveEnd.Width) > 1e-6) c.Width = curveEnd.Width;
                                        if (Math.Abs(c.Height - curveEnd.Height) > 1e-6) c.Height = curveEnd.Height;
                                    }
                                }
                                catch { }
                            // Regenerate before reading sizes back, so the report reflects what
                            // Revit actually kept.
                            doc.Regenerate();
                            // Where the accessory's type keeps its own port size, report it.
                            foreach (var c in MepCurveShared.EndConnectors(inst, k.Domain)) // after re-sizing: report what now stands
                            {
                                bool differs;
                                try
                                {
                                    differs = c.Shape == ConnectorProfileType.Round ? Math.Abs(c.Radius - curveEnd.Radius) > 1e-6
                                                                                    : Math.Abs(c.Width - curveEnd.Width) > 1e-6 || Math.Abs(c.Height - curveEnd.Height) > 1e-6;
                                }
                                catch { continue; }
                                // A connector whose size cannot be read is skipped without a note,
                                // through the continue above.
                                if (differs)
                                    notes.Add($"Connector {c.Id} is {SizeText(c)} but the {k.Noun} is {SizeText(curveEnd)}: the family sets its size by type, so Revit connected them as-is. Use the type of the {k.Noun}'s size (list_family_symbols)." );
                            }
                            // Connectors are fetched again after resizing, since positions and
                            // sizes may have changed.
                            ends = MepCurveShared.EndConnectors(inst, k.Domain);
                            // Turn the accessory so the line through its two ports lies along the run.
                            var portDir = (ends[1].Origin - ends[0].Origin).Normalize();
                            // c2 is the cosine between the port line and the run, clamped so
                            // rounding cannot make Acos return NaN. An anti-parallel port line (c2
                            // ≈ -1) is left as is, because it already lies on the run. Otherwise
                            // the instance turns by acos(c2) about the normal through the port
                            // midpoint. For example, ports along +Y and a run along +X give c2 = 0
                            // and an axis of -Z, and a 90° turn brings +Y onto +X.
                            double c2 = Math.Max(-1.0, Math.Min(1.0, portDir.DotProduct(runDir)));
                            if (Math.Abs(c2) < 0.999999)
                            {
                                var axis = portDir.CrossProduct(runDir).Normalize();
                                XYZ mid = (ends[0].Origin + ends[1].Origin) / 2;
                                ElementTransformUtils.RotateElement(doc, inst.Id, Line.CreateBound(mid, mid + axis), Math.Acos(c2));
                                doc.Regenerate();
                                ends = MepCurveShared.EndConnectors(inst, k.Domain);
                            }
                            // Non-round ports: turn about the run so the port's width axis lines up with the run's
                            // (a half turn either way is the same fit).
                            if (curveEnd.Shape != ConnectorProfileType.Round)
                            {
                                // wantX is the run's width axis and havX is the accessory port's.
                                var wantX = curveEnd.CoordinateSystem.BasisX;
                                var havX = ends[0].CoordinateSystem.BasisX;
                                // atan2 of the sine (cross product along the run) and the cosine
                                // gives the signed roll about the run. It is folded into the range
                                // -90° to 90°, because a profile turned half way round fits the
                                // same. For example, 150° becomes -30°.
                                double ang = Math.Atan2(havX.CrossProduct(wantX).DotProduct(runDir), havX.DotProduct(wantX));
                                if (ang > Math.PI / 2) ang -= Math.PI; else if (ang < -Math.PI / 2) ang += Math.PI;
                                if (Math.Abs(ang) > 1e-6)
                                {
                                    XYZ mid = (ends[0].Origin + ends[1].Origin) / 2;
                                    ElementTransformUtils.RotateElement(doc, inst.Id, Line.CreateBound(mid, mid + runDir), ang);
                                    doc.Regenerate();
                                    ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                }
                            }
                            // Directional accessories: a half turn when the In port does not face the flow.
                            var inlet = ends.FirstOrDefault(c => DesignFlowOf(c) == FlowDirectionType.In)
                                ?? ends.Where(c => DesignFlowOf(c) == FlowDirectionType.Out).Select(c => ends.First(o => o.Id != c.Id)).FirstOrDefault();
                            if (inlet != null)
                            {
                                var outPort = ends.First(c => c.Id != inlet.Id);
                                // If the Out port lies behind the inlet along the flow, the
                                // accessory needs a half turn so the two ports swap ends.
                                if ((outPort.Origin - inlet.Origin).DotProduct(flowDir) < 0)
                                {
                                    XYZ axis2;
                                    // The half-turn axis must be perpendicular to the run. For a
                                    // non-round profile, the port's width axis maps the profile
                                    // onto itself. For a round one, world Z is projected off the
                                    // run, which gives a vertical axis on a horizontal run. On a
                                    // vertical run that projection vanishes, so the port's X axis
                                    // is used instead.
                                    if (curveEnd.Shape != ConnectorProfileType.Round)
                                    {
                                        axis2 = ends[0].CoordinateSystem.BasisX;
                                    }
                                    else
                                    {
                                        var perp = XYZ.BasisZ - runDir * XYZ.BasisZ.DotProduct(runDir);
                                        axis2 = perp.GetLength() > 1e-6 ? perp.Normalize() : ends[0].CoordinateSystem.BasisX;
                                    }
                                    var mid = (ends[0].Origin + ends[1].Origin) / 2;
                                    ElementTransformUtils.RotateElement(doc, inst.Id, Line.CreateBound(mid, mid + axis2), Math.PI);
                                    doc.Regenerate();
                                    ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                }
                                // The flow vector is reported rounded to four decimals, together
                                // with the source of the flow direction.
                                directional = new JObject
                                {
                                    ["flowToward"] = new JObject { ["x"] = Math.Round(flowDir.X, 4), ["y"] = Math.Round(flowDir.Y, 4), ["z"] = Math.Round(flowDir.Z, 4) },
                                    ["flowFrom"] = flowFrom
                                };
                                // This note is added only for the default source, where the
                                // start-to-end direction was assumed.
                                if (flowFrom == "default")
                                    notes.Add("The accessory is one-way (an In and an Out port). The " + k.Noun + " has no flow direction Revit can tell (not in a connected system with base equipment), so flow was taken as running from the " + k.Noun + "'s start point toward its end point. Pass flowToward to set it.");
                            }
                            // Centre the accessory on the cut: the midpoint of its two ports.
                            XYZ center = (ends[0].Origin + ends[1].Origin) / 2;
                            // The instance is moved so that its port midpoint lands exactly on the
                            // cut. Turning about the midpoint keeps it close, but this move
                            // settles any remaining offset.
                            if (center.DistanceTo(at) > 1e-6)
                            {
                                ElementTransformUtils.MoveElement(doc, inst.Id, at - center);
                                doc.Regenerate();
                                ends = MepCurveShared.EndConnectors(inst, k.Domain);
                            }
                            // half is half the port-to-port length. Each accessory end must stay
                            // at least 0.05 ft inside the run. For example, with a cut 1.0 ft from
                            // the start, a 1.8 ft accessory leaves 0.1 ft and fits, while a 2.0 ft
                            // one leaves 0 and is refused, rolling everything back.
                            half = ends[0].Origin.DistanceTo(ends[1].Origin) / 2;
                            double dToStart = at.DistanceTo(runStart);
                            double dToEnd = at.DistanceTo(runEnd);
                            if (dToStart - half < 0.05 || dToEnd - half < 0.05)
                                throw new McpException(-32602,
                                    $"The accessory is {MepCurveShared.SizeText(MepCurveShared.SizeSpec(k), half * 2)} long and does not fit there: it would reach past an end of the {k.Noun}. Move the point toward the middle or use a longer run.",
                                    new JObject { ["kind"] = "AccessoryDoesNotFit" });
                        });
                        // k.Break splits the run at the cut. curve stays one piece and the
                        // returned element is the other.
                        InDoc("Split " + k.Noun, () => other = k.Break(doc, curve, at));
                        // start is the original run start, used by both passes to tell the two
                        // sides apart after the split.
                        XYZ start = runStart;
                        // There are two passes, each in its own transaction: first the start side,
                        // then the end side.
                        foreach (var startSide in new[] { true, false })
                            InDoc("Connect " + k.Noun, () =>
                            {
                                // Each side: the accessory port nearest that side of the cut joins the piece of the run lying there.
                                var ends = MepCurveShared.EndConnectors(inst, k.Domain);
                                // nearStart is the accessory port closest to the original run
                                // start. The start-side pass joins that port, and the end-side
                                // pass joins the other one.
                                var nearStart = ends.OrderBy(c => c.Origin.DistanceTo(start)).First();
                                var mapper = startSide ? nearStart : ends.First(c => c.Id != nearStart.Id);
                                var ourEnds = MepCurveShared.EndConnectors(curve, k.Domain);
                                // cloneAtStart is true when the pass's side matches whether curve
                                // still ends at the original start. So curve is joined on the side
                                // it lies on, and other on the opposite side.
                                bool cloneAtStart = startSide == ourEnds.Any(c => c.Origin.DistanceTo(start) < 0.0001);
                                var clone = cloneAtStart ? curve : other;
                                // Pull the piece's cut end onto the accessory's port.
                                MepCurveShared.MoveEnd(clone, k.Domain, MepCurveShared.EndNear(clone, k.Domain, at), mapper.Origin);
                                doc.Regenerate();
                                var cloneEnd = MepCurveShared.EndNear(clone, k.Domain, mapper.Origin);
                                // Join them unless the move already did.
                                if (!cloneEnd.IsConnectedTo(mapper))
                                    cloneEnd.ConnectTo(mapper);
                            });

                        // The result is built after both joins. length is the full port-to-port
                        // distance in the run's size spec, and the two ids list curve first, then
                        // the split-off piece.
                        var result = new JObject
                        {
                            ["accessoryId"] = inst.Id.GetIdValue(),
                            ["familyName"] = symbol.FamilyName,
                            ["typeName"] = symbol.Name,
                            ["point"] = McpGeom.Point(at),
                            ["length"] = McpUnits.Size(MepCurveShared.SizeSpec(k), half * 2),
                            [k.Noun + "Ids"] = new JArray(curve.Id.GetIdValue(), other.Id.GetIdValue()),
                            [k.Noun + "s"] = new JArray(k.Json(curve), k.Json(other))
                        };
                        if (directional != null) result["flow"] = directional;
                        if (notes.Count > 0) result["notes"] = notes;
                        // Assimilate merges the step transactions into one undo entry named after
                        // the group.
                        group.Assimilate();
                        guard.AttachWarnings(result);
                        return (JToken)result;
                    }
                    catch (McpException)
                    {
                        // An McpException from any step is re-thrown unchanged after rollback. A
                        // failing rollback is ignored so the original error surfaces.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception x)
                    {
                        // Any other exception is wrapped as RevitApiFailed, carrying the API's
                        // message, after the group is rolled back.
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Insert inline accessory failed; nothing was changed (rolled back): " + x.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
