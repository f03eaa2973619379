/*
 * Builds the argument schemas the ToolManifest class publishes for its tools: JObjects that map
 * each argument name to a small schema carrying its JSON type and a description. WithTextNoteStyle
 * and Merged write into the JObject they are given and return it, so a caller can chain them onto
 * a base it already holds. ShapeProps and PenetrationScope start from their own fixed fields and
 * then copy in a caller's extra object, which can add fields or replace same-named ones.
 * InsertRequestSchema nests ParameterAssignmentSchema as the item of its parameters array.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
            // Text note style fields; an edit leaves the defaults out of the descriptions.
            private static JObject WithTextNoteStyle(JObject props, bool edit)
            {
                // The edit flag changes only the descriptions, never the accepted values. An edit
                // leaves out the " Default left." suffix because an omitted field there keeps the
                // note's current alignment rather than resetting it.
                props["horizontalAlignment"] = StrEnum(
                    "Optional. Horizontal text alignment (Revit's Align Left / Center / Right)." +
                    (edit ? "" : " Default left."),
                    new[] { "left", "center", "right" });
                // This follows the same pattern as horizontalAlignment: a create call gets "
                // Default top." appended, and an edit gets the bare sentence.
                props["verticalAlignment"] = StrEnum(
                    "Optional. Vertical text alignment (Align Top / Middle / Bottom)." +
                    (edit ? "" : " Default top."),
                    new[] { "top", "middle", "bottom" });
                // Both modes share the TextLeaderSchema item shape, but the semantics differ. On
                // create the array adds leaders. On edit it replaces the whole set, so a client
                // that sends one changed leader without the others removes the others.
                props["leaders"] = ArrObj(TextLeaderSchema(),
                    edit
                        ? "Optional. The note's COMPLETE set of leaders, replacing the ones it has; [] removes them all; omit to leave them as they are. To move one leader's end or elbow, read the note's leaders with get_element_data (basicElementInfo.leaders), change that entry and send them all back."
                        : "Optional. Leaders to add, each {end, elbow?, side?, shape?}.");
                // The attachment, width and background fields below are built the same way whether
                // edit is true or false. Only the alignment and leader wording depends on the
                // flag.
                props["leaderLeftAttachment"] = StrEnum(
                    "Optional. Where leaders on the note's LEFT side attach: the top line, middle or bottom line of the text (Revit's Left Attachment).",
                    new[] { "top", "middle", "bottom" });
                // This is kept as a separate field from leaderLeftAttachment, so the two sides of
                // a note can attach at different text lines.
                props["leaderRightAttachment"] = StrEnum(
                    "Optional. Where leaders on the note's RIGHT side attach (Revit's Right Attachment).",
                    new[] { "top", "middle", "bottom" });
                // The width is a paper measurement, not a model one. The description promises a
                // widthNote in the response whenever the requested width was clamped to Revit's
                // limits.
                props["widthInches"] = Num(
                    "Optional. The note's box width ON PAPER, in inches: the text wraps to it (Revit's note width; kept within what Revit allows for the note, widthNote says when it was clamped).");
                // widthInches and widthMm are offered as alternatives. The schema itself does not
                // stop a caller from sending both.
                props["widthMm"] = Num("Optional. The box width on paper in mm (instead of widthInches).");
                // The description promises that this may change the note's type, not just a
                // property: a sibling type named after the current one with " (Transparent)" is
                // created once and reused, and the response names it in backgroundNote.
                props["background"] = StrEnum(
                    "Optional. opaque (masks what is behind the note) or transparent. Revit keeps this on the " +
                    "text TYPE, so the note moves to a sibling type with that background ('<type> " +
                    "(Transparent)', made once) when its own type differs; backgroundNote names it.",
                    new[] { "opaque", "transparent" });
                // This returns the same props object it received, now filled in, rather than a
                // copy, so the caller's object holds these fields after the call.
                return props;
            }

            // A's entries in their place, B's appended.
            private static JObject Merged(JObject a, JObject b)
            {
                // The indexer replaces the value of an existing name in place and appends a new
                // name at the end. For example, a = {x:1, y:2} and b = {y:3, z:4} gives a = {x:1,
                // y:3, z:4}, so b wins on a clash.
                foreach (JProperty p in b.Properties())
                    a[p.Name] = p.Value.DeepClone();
                // a is changed and returned; only b's values are cloned. That leaves b's tree
                // untouched, so the same b can be merged into several schemas.
                return a;
            }

            // The wire fields of one connector's settings: a
            // family parameter to hold the value, flow / fixture units / loss inputs,
            // electrical load fields, description, primary status and pass-through link.
            private static JObject ConnectorSettingsProps()
            {
                // This builds the schema for one linkTo entry. Its type array allows either a bare
                // parameter name string or an object {name, isInstance}, and the same schema is
                // used for every linkable field.
                var named = new JObject
                {
                    ["type"] = new JArray("string", "object"),
                    ["description"] =
                        "The family parameter's name, or {name, isInstance}. Created (type parameter unless isInstance) when missing, holding the connector's current value in every type.",
                };
                // linkTo is built as its own object whose keys are the unit-free field names. For
                // example, diameter, flow, pressureDrop and apparentLoad stand in for the
                // unit-suffixed value fields such as diameterInches, flowCfm, pressureDropPsi and
                // apparentLoadVA.
                var link = new JObject();
                // Each of the fifteen linkable fields gets its own deep clone of named rather than
                // a shared reference, so every property in link owns a separate schema object.
                foreach (string field in new[]
                {
                    "diameter", "width", "height", "flow", "fixtureUnits", "flowFactor",
                    "lossCoefficient", "pressureDrop", "voltage", "poles", "apparentLoad",
                    "powerFactor", "loadClassification", "motor", "description",
                })
                    link[field] = ((JToken)named).DeepClone();
                // Size fields come in three spellings each (inches, mm, or the connector's own
                // size unit with an optional unit string), and the descriptions ask for exactly
                // one of them. Flow, loss and electrical fields are grouped by the connector
                // domain named at the start of each description.
                return new JObject
                {
                    ["diameterInches"] = Num("Round size (or diameterMm, or diameter)."),
                    ["diameterMm"] = Num("Round size in mm."),
                    ["diameter"] = NumOrStr("Round size in the connector's size unit (in, or mm on a metric family) — the number a read reports as diameter.value — or a string with its unit (\"3/4 in\", \"20 mm\"). One of diameterInches / diameterMm / diameter."),
                    ["widthInches"] = Num("Rectangular width (or widthMm, or width)."),
                    ["widthMm"] = Num("Rectangular width in mm."),
                    ["width"] = NumOrStr("Rectangular width in the connector's size unit (in or mm), as a read reports it, or a string with its unit. One of widthInches / widthMm / width."),
                    ["heightInches"] = Num("Rectangular height (or heightMm, or height)."),
                    ["heightMm"] = Num("Rectangular height in mm."),
                    ["height"] = NumOrStr("Rectangular height in the connector's size unit (in or mm), as a read reports it, or a string with its unit. One of heightInches / heightMm / height."),
                    ["flowDirection"] = StrEnum(
                        "Pipe and duct.",
                        new[] { "in", "out", "bidirectional" }),
                    ["description"] = Str("The connector's Connector Description (e.g. 'Hot Water', 'Gas') — how a placed element's ports are told apart."),

                    ["flowConfiguration"] = StrEnum(
                        "Pipe and duct: how the flow is found. calculated (from what is downstream), preset (the flow given here: an air terminal, a fixture with a known GPM), system: flowFactor × the system's flow, fixtureUnits (pipe: a plumbing fixture's fixture units). Implied when omitted: fixtureUnits by fixtureUnits, system by flowFactor, preset by a flow value.",
                        new[] { "calculated", "preset", "system", "fixtureUnits" }),
                    ["flowCfm"] = Num("Duct: the flow in CFM (or flowLitersPerSecond)."),
                    ["flowGpm"] = Num("Pipe: the flow in US GPM (or flowLitersPerSecond)."),
                    ["flowLitersPerSecond"] = Num("Pipe or duct: the flow in L/s."),
                    ["fixtureUnits"] = Num("Pipe: fixture units (what Revit sizes plumbing from)."),
                    ["flowFactor"] = Num("Pipe or duct, flowConfiguration system: this connector's share of the system flow."),
                    ["lossMethod"] = StrEnum(
                        "Pipe and duct: notDefined, coefficient (lossCoefficient), specificLoss (a fixed pressure drop), table (pipe: K coefficient from the fitting table). Implied by lossCoefficient / a pressure drop.",
                        new[] { "notDefined", "coefficient", "specificLoss", "table" }),
                    ["lossCoefficient"] = Num("Pipe (K) or duct loss coefficient."),
                    ["pressureDropPsi"] = Num("Pipe, lossMethod specificLoss: pressure drop in psi (or pressureDropKilopascals)."),
                    ["pressureDropKilopascals"] = Num("Pipe: pressure drop in kPa."),
                    ["pressureDropInchesOfWater"] = Num("Duct, lossMethod specificLoss: pressure drop in in. w.g. (or pressureDropPascals)."),
                    ["pressureDropPascals"] = Num("Duct: pressure drop in Pa."),
                    ["voltage"] = Num("Electrical: volts."),
                    ["poles"] = Int("Electrical: 1, 2 or 3."),
                    ["apparentLoadVA"] = Num("Electrical: apparent load in VA."),
                    ["powerFactor"] = Num("Electrical: 0 < pf ≤ 1."),
                    ["loadClassification"] = Str("Electrical: a load classification by name, as the family has them (e.g. 'Lighting', 'Power', 'HVAC', 'Other')."),
                    ["motor"] = Bool("Electrical: the Load Sub-Classification Motor flag."),
                    ["primary"] = Bool("true makes it the family's PRIMARY connector of its domain (what a placed element reports first and sizes by). A connector stops being primary only when another is made primary."),
                    ["linkedConnectorId"] = Int("Pipe and duct: the connector the flow passes through to (inlet ↔ outlet of a coil, valve or pump), so a system continues through the element; 0 unlinks."),

                    ["linkTo"] = WithDesc(Schema(link),
                        "Link connector fields to family parameters (the Associate Family Parameter button), e.g. {\"diameter\": \"Inlet Diameter\", \"apparentLoad\": \"Load\"}. A flow / fixture-unit / coefficient field can only be linked under its flowConfiguration / lossMethod. Applied last, so a value passed in the same call is what a NEW parameter starts with."),
                };
            }

            // The geometry a shape op takes (a box, cylinder or prism) plus the styling
            // fields a family's options accept. `extra` holds the op's own fields (such as
            // its direction field); `styled` adds subcategory/material/visibleParameter.
            private static JObject ShapeProps(JObject extra, bool styled)
            {
                // This builds the three geometry options a shape op can take. The description on
                // box tells the caller to pass exactly one of box, cylinder or prism. Lengths are
                // in the document's length unit (ft or m), or a string with its unit.
                var props = new JObject
                {
                    ["box"] = WithDesc(Schema(new JObject
                        {
                            ["min"] = XyzSchema(),
                            ["max"] = XyzSchema(),
                        }, "min", "max"),
                        "Opposite corners of an axis-aligned box. Pass exactly one of box, cylinder, prism."),
                    ["cylinder"] = WithDesc(Schema(new JObject
                        {
                            ["base"] = WithDesc(XyzSchema(), "Centre of one end."),
                            ["radius"] = NumOrStr("In the document's length unit (ft or m), or a string with its unit."),
                            ["length"] = NumOrStr("In the document's length unit."),
                            ["axis"] = WithDesc(XyzSchema(), "Direction (unitless), default {0,0,1} (up)."),
                        }, "base", "radius", "length"),
                        "A cylinder along any axis."),
                    ["prism"] = WithDesc(Schema(new JObject
                        {
                            ["points"] = ArrObj(XyStartSchema(),
                                "Plan outline corners (closed automatically), at least 3."),
                            ["bottom"] = NumOrStr("z of its underside, in the document's length unit (ft or m)."),
                            ["top"] = NumOrStr("z of its top, document length unit."),
                        }, "points", "bottom", "top"),
                        "A vertical extrusion of a plan outline."),
                };
                // Extra fields are copied after the geometry, so an extra key named box, cylinder
                // or prism replaces the built-in schema of that name.
                foreach (var kv in extra)
                    props[kv.Key] = kv.Value;
                // The styling fields are written after the extras. When styled is true, an extra
                // named subcategory, material or visibleParameter is overwritten by the standard
                // one below.
                if (styled)
                {
                    // This takes a subcategory name, matched against the family category's
                    // subcategories as Object Styles lists them.
                    props["subcategory"] = Str("A subcategory of the family's category (as Object Styles names it).");
                    props["material"] = Str("A material by name, already in the family.");
                    props["visibleParameter"] = Str("A Yes/No family parameter that switches it on and off.");
                }
                // The result is a new object each call, so callers can change it without affecting
                // other tools built from ShapeProps.
                return props;
            }

            // The scan-level inputs the penetration tools share, around the caller's own.
            private static JObject PenetrationScope(JObject extra)
            {
                // These are the scan inputs the penetration tools share. Each default described
                // here (all four MEP curve categories, all three host kinds, links included, 200
                // results) is text the caller relies on when it omits that field.
                var props = new JObject
                {
                    ["document"] = Str(DocDesc),
                    ["elementIds"] = Arr("integer",
                        "The pipes / ducts / conduits / cable trays to check. Default: every one of `categories` (on `levelId`)."),
                    ["categories"] = Arr("string",
                        "BuiltInCategory names to sweep when elementIds is not given. Default OST_PipeCurves, OST_DuctCurves, OST_Conduit, OST_CableTray."),
                    ["levelId"] = Int("Only runs on this reference level."),
                    ["hosts"] = Arr("string",
                        "What they pass through: any of walls, floors, roofs. Default all three."),
                    ["includeLinks"] = Bool("Also find walls / floors / roofs in loaded Revit links. Default true."),
                    ["dryRun"] = Bool("true lists the penetrations and what would be done, changing nothing."),
                    ["maxResults"] = Int("Most penetrations to handle in one call (default 200; the rest are counted)."),
                };
                // The caller's own fields are copied last, so any of them can override a shared
                // field of the same name, such as a tool-specific maxResults description.
                foreach (var kv in extra)
                    props[kv.Key] = kv.Value;
                // The returned object is freshly built, so two tools calling PenetrationScope with
                // different extras do not see each other's fields.
                return props;
            }

            /// <summary>
            /// This is the plan-point item for a prism's points array. Unlike XyzSchema it has no
            /// z, because the prism takes its heights from bottom and top.
            /// </summary>
            private static JObject XyStartSchema()
            {
                // Each coordinate's type allows a number or a string, matching the NumOrStr
                // convention that a string may carry its own unit. Neither coordinate has a
                // description.
                return Schema(new JObject
                {
                    ["x"] = new JObject { ["type"] = new JArray("number", "string") },
                    ["y"] = new JObject { ["type"] = new JArray("number", "string") },
                }, "x", "y");
            }

            /// <summary>
            /// These are the output switches for element reads. Only basicElementInfo is documented
            /// as on by default, and the description below explains why isConnected is usually
            /// false on a circuited connector.
            /// </summary>
            private static JObject OutputOptionsSchema()
            {
                // The parametersOutputType description documents the unit convention used by reads
                // and writes alike: value is in a fixed reporting unit, so a project that displays
                // "2 kVA" still reports 1500 with unit VA.
                return Schema(new JObject
                {
                    ["basicElementInfo"] = Bool(
                        "Include name, category, family/type, level, and typeId (the id of the element's type). Default true."),
                    ["elementClass"] = Bool(
                        "Include the element's Revit API class name (Wall, FamilyInstance, etc.). Default false."),
                    ["boundingBox"] = Bool(
                        "Include the world-axis-aligned bounding box. Default false."),
                    ["electricalConnectors"] = Bool(
                        "Include a short per-element electrical-connector summary (electricalConnectors:[" +
                        "{connectorId, systemType, isConnected, isCircuited, circuitId, circuitNumber, " +
                        "connectedToPanel, panelId, panelName, voltage}]) — the equipment's own power feed " +
                        "and its circuit reference; voltage in V. Default false. Fast: it reads stored values " +
                        "only. isConnected is Revit's physical connector join and is normally false even on a " +
                        "properly circuited connector; isCircuited says whether the connector is on a circuit, " +
                        "and connectedToPanel whether that circuit is fed by a panel. apparentLoad and apparentCurrent " +
                        "are not included, since they need a load calculation per circuit; get_connectors with " +
                        "this element's id and connectorIds:[connectorId] gives them for one connector."),
                    ["parametersOutputType"] = StrEnum(
                        "Which parameters to include for each element, each as {name, value, unit?, display?, storageType, isReadOnly, isShared}: `value` is the number in the fixed reporting unit (`unit` — 277 with unit V; 1500 with unit VA even where the project displays \"2 kVA\"), `display` the text Revit's Properties palette shows. " +
                        "KeyParameters = a small category-tuned set. For electrical loads (lighting, mechanical equipment and the device categories) that set is the feeding panel, circuit number, voltage and apparent load. Electrical equipment has its own set — its name, bus rating (Mains), distribution system, schedule size (Max #1 Pole Breakers), connected and demand current, and the circuit feeding it. " +
                        "AllParameters = every parameter shown in Revit's Properties palette, in palette order; internal parameters are not included. " +
                        "get_connectors gives load, voltage and current from the connected circuit rather than from the element's own parameters. " +
                        "Every mode reads only the parameters on the id passed: an instance id returns instance parameters, so a parameter defined on the type (e.g. Width and Height in stock door and window families) is absent there. Families differ — some keep dimensions on the instance, some on the type — so a dimension missing or 0 on the instance may be set on the type, which is read by passing basicElementInfo.typeId in elementIds. The type name is a free-text label and is not kept in step with the parameters.",
                        new[] { "None", "KeyParameters", "SpecificParameters", "AllParameters" }, "None"),
                    ["specificParameterNames"] = Arr("string",
                        "Required (and non-empty) when parametersOutputType = SpecificParameters. " +
                        "BuiltInParameter names, shared parameter GUIDs, or parameter definition names."),
                });
            }

            /// <summary>
            /// This is one parameter write, used as the item of InsertRequestSchema's parameters
            /// array. Its value description defines the same reporting-unit rules that
            /// set_parameter uses.
            /// </summary>
            private static JObject ParameterAssignmentSchema()
            {
                // value is typed as a string even for numbers, so a unit can travel with it ("3000
                // mm"). A bare number such as 277 for a voltage parameter is read in the reporting
                // unit, V.
                return Schema(new JObject
                {
                    ["name"] = Str("BuiltInParameter enum name, shared parameter GUID, or parameter definition name."),
                    ["value"] = Str(
                        "Value as a string. A bare number is in the parameter's REPORTING unit — the unit get_element_data reports it in, read as set_parameter and query_model.parameterFilters read it (277 for volts, 1500 for 1500 VA, 45 for degrees, ft or m for lengths) — or give it with its unit ('1.5 kVA', '3000 mm', '10 ft'). A value that cannot be parsed is an error (-32602 kind=ParameterValueInvalid) that rolls the placement back, rather than a silently rescaled number. ElementId values as a decimal string; a Yes/No parameter takes \"true\" / \"false\" (or 1 / 0). " +
                        "The response echoes each assignment back as appliedParameters:[{name, requested, applied, storageType, unitApplied?}] with `applied` read off the finished element ({value, unit, display} for a measured parameter), so a unit mistake is visible without a separate read-back; unitApplied is the reporting unit a bare number was read in, or \"as written\"."),
                }, "name", "value");
            }

            /// <summary>
            /// This is the request for placing one family instance. symbolId and location are the
            /// two names given to Schema after the properties. levelId is described as required
            /// only in a project, a rule the descriptions carry rather than the schema.
            /// </summary>
            private static JObject InsertRequestSchema()
            {
                // The heightAboveLevel fields override location.z. For example, a level at
                // elevation 10 ft with heightAboveLevelFeet 4.0 gives elevation 14 ft wherever
                // location.z points. The rotation fields are either-or, and a radians value above
                // 6.2832, such as 90, is rejected as degrees sent in the wrong field.
                return Schema(new JObject
                {
                    ["symbolId"] = Int("Revit ElementId of the FamilySymbol (type) to instantiate."),
                    ["location"] = WithDesc(XyzSchema(),
                        "Placement point in project coordinates, in the document's length unit (ft, or m on a metric project — list_documents.lengthUnit). x and y set the plan position. z is used as the elevation ONLY when no heightAboveLevel argument is given; otherwise elevation = the level's elevation + that height. In a FAMILY document: the family's own coordinates (the family document's length unit, origin = where its 'Defines Origin' reference planes cross), z normally 0."),
                    ["levelId"] = Int("Revit ElementId of the Level. REQUIRED in a project; not used in a family document. Sets the instance's level association and is the base for the elevation when a heightAboveLevel argument is given. Also assigned to devices face-hosted onto a LINKED wall/ceiling, which Revit otherwise leaves with no level."),
                    ["viewId"] = Int("FAMILY documents only: the view to place a view-based (detail item / annotation) family in. Default: the family's drawing view (the 'Ref. Level' plan of a detail-item family). Refused in a project."),
                    ["heightAboveLevelFeet"] = Num(
                        "Optional. Mounting height above the level, in feet. Pass one of heightAboveLevelFeet / heightAboveLevelMeters / heightAboveLevel. " +
                        "When provided, the placement elevation = the level's elevation + this value (overrides location.z). " +
                        "Use for AFF mounting heights, e.g. 4.0 = 48\" AFF."),
                    ["heightAboveLevelMeters"] = Num(
                        "Optional. Mounting height above the level, in meters (e.g. 1.2). One of the three."),
                    ["heightAboveLevel"] = NumOrStr(
                        "Optional. Mounting height above the level in the document's length unit (ft or m), or a string with its unit (\"48 in\", \"1200 mm\"). One of the three."),
                    ["hostElementId"] = Int(
                        "Revit ElementId of the host element. " +
                        "In THIS document (wall, ceiling, floor) unless hostLinkInstanceId is set, in which case this is the " +
                        "wall's / ceiling's / floor's id in the LINKED document. " +
                        "Omit for unhosted placement. A face-based device hosts on the face nearest `location` that the point projects onto, " +
                        "so the point picks the side of a wall: put it on (or just off) the face the device belongs on. " +
                        "The chosen face comes back as hostFace. " +
                        "May also be a REFERENCE PLANE in this document (face-based families only): the device goes on the plane at the point nearest " +
                        "`location` and moves with the plane when it is moved — the way to host on a CAD background with no walls, or to keep lights " +
                        "on a ceiling-height plane that survives the architect replacing the ceiling. faceToward picks the side it faces; the result " +
                        "carries hostReferencePlane {id, name, normal, deviceFacing, facingDecidedBy}."),
                    ["faceToward"] = WithDesc(XyzSchema(),
                        "Optional, only with hostElementId = a REFERENCE PLANE: a point {x,y[,z]} (document length unit; z defaults to the placement " +
                        "height) on the side of the plane the device should face — a point in the room for a wall plane, a point below for a ceiling " +
                        "plane. Without it the side is taken from `location` when that is off the plane, else (vertical plane) the side with a room or " +
                        "MEP space next to it, else (horizontal plane) down, else the plane's own normal with a warning. Devices on both sides of one " +
                        "plane share it (the far side is the instance's work-plane flip)."),
                    ["hostFaceId"] = Str("Optional. A faceId from get_face_references: host on exactly that face (this document or a link — the faceId says which), with `location` projected onto it. Skips face selection entirely; hostElementId/hostLinkInstanceId may be omitted (they are taken from the face) and hostFaceHint must be. Face-based families only. Curtain-panel faceIds are type-scoped and refused; host those with hostElementId and a point on the face."),
                    ["hostLinkInstanceId"] = Int(
                        "Optional. ElementId of a RevitLinkInstance (in this document) when hosting onto an element that lives in a linked model. " +
                        "With this set, hostElementId is the element's id within the linked document. With hostFaceHint TopFace/BottomFace the horizontal " +
                        "face of that linked ceiling/floor lying over/under the point is used (e.g. BottomFace for a ceiling-mounted device on a linked " +
                        "ceiling); otherwise the nearest vertical face (a linked wall). The family must be face-based (work-plane-based) to host across a link."),
                    ["hostFaceHint"] = StrEnum(
                        "Which face to host on. Needed only for FACE-based hosting on a ceiling/floor/slab (e.g. a fixture on the top vs bottom face), " +
                        "in this document OR in a link (with hostLinkInstanceId). The chosen face must lie directly over/under location's x/y (the nearest such face wins). " +
                        "Omit for wall hosting or level-only placement and Revit picks the face.",
                        new[] { "TopFace", "BottomFace", "Auto" }),
                    ["requireHostElementId"] = Bool(
                        "Optional, default false. When true, the placement FAILS (and is rolled back) unless the finished instance is hosted to exactly the element given in hostElementId. " +
                        "Use it whenever it matters what the device is mounted on: hosting onto a curtain wall otherwise binds the device to the panel under " +
                        "the point — glass, an infill, or a door — and hosting a family that can't bind at all leaves it free-standing, both reported only as warnings. " +
                        "Errors carry data.kind 'HostElementMismatch' (with hostId/hostCategory/hostName and hostIsCurtainPanelOfRequestedHost) or 'HostElementNotApplied'. " +
                        "ALSO ENFORCED on the linked-host path: with hostLinkInstanceId set, the instance's host face is resolved back to its link + " +
                        "linked element id and compared with what you asked for (kind 'HostElementMismatch' carries hostLinkedElementId, or 'HostElementNotApplied' when no linked host face resolves at all)."),
                    ["rotationZDegrees"] = Num(
                        "Rotation in DEGREES (e.g. 90) about the host face normal for a hosted device, or about +Z for unhosted/level placement. Pass this OR rotationZRadians, not both. " +
                        "The instance always rotates about ITS OWN position — it is never displaced by the rotation (the tool verifies this and reports the pivot it used in appliedRotation). " +
                        "NOTE for a wall-hosted device the axis is the wall's face normal, so 90 spins the device flat against the wall rather than re-aiming it; " +
                        "to change which way a device faces, host it on the other wall/face."),
                    ["rotationZRadians"] = Num(
                        "Rotation in RADIANS (e.g. 1.5708 = 90 degrees; 3.1416 = 180; 4.7124 = 270) about the host face normal, or +Z for unhosted/level placement. Pass this OR rotationZDegrees, not both. " +
                        "A value larger than a full turn (6.2832) is rejected as a degrees value in the wrong field."),
                    ["parameters"] = ArrObj(ParameterAssignmentSchema(),
                        "Initial parameter overrides applied immediately after creation, inside the same transaction: plain Revit parameter writes (a bare number in the reporting unit, or with its unit, as set_parameter reads them). A value that does not convert fails the placement and rolls it back; an unknown or read-only parameter is skipped with a warning. Every value is READ BACK after the placement has regenerated: one the family put back is written again (appliedParameters row reapplied:true), and one that still does not hold comes back as held:false with its current value and a warning. " +
                        "A TYPE parameter (many air terminals' and fittings' sizes are) is not set here, with a warning naming the type: place a type with that size, or set_parameter on the type to change every instance of it."),
                    ["phaseId"] = Int(
                        "Revit ElementId of the Phase to set as PHASE_CREATED on the new instance."),
                    ["workPlaneNormal"] = WithDesc(XyzSchema(),
                        "Optional, UNHOSTED work plane-based (face-based) families only: the way the family's work plane faces, as a direction {x,y,z} — the family's own 'up'. Omit (or {0,0,1}) to lie flat facing up as usual; {1,0,0} STANDS IT UP on a vertical plane facing +X (a sidewall grille or register, a wall sign); {0,0,-1} turns it over to face down. A reference plane through `location` with that normal becomes its work plane (reported as workPlaneId, with the normal Revit applied as workPlaneNormal); rotation then turns it about that normal. A level-based family cannot be tilted (kind NotWorkPlaneBased); a hosted placement faces out of its host face instead."),
                }, "symbolId", "location");
            }
    }
}
