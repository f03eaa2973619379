/*
 * Builds the JSON input schemas, as Newtonsoft JObjects, that describe what each tool accepts, and
 * looks up finished schemas and op listings by tool name from lazily built maps. Op and OpEntry
 * work as a pair: Op records one operation, and OpEntry folds a list of them into a single tool
 * entry. That entry has an `op` enum that includes 'help', carries the shared fields and a typed
 * union of every op's own fields, takes the longest op timeout, and keeps the op list under
 * OpsKey. The remaining helpers build reusable pieces such as schedule filters and columns, pipe
 * sizing tables, the model query filters, boxes, points, clash sets and text leaders. Most of them
 * return a fresh object on each call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP;

internal static partial class ToolManifest
{
    /// <summary>
    /// The input schema of the named tool, or null when there is none.
    /// </summary>
    public static JObject InputSchemaOf(string toolName)
        => toolName != null && _inputSchemaByName.Value.TryGetValue(toolName, out var schema) ? schema : null;

    /// <summary>
    /// The operations of a consolidated tool; empty for any other tool.
    /// </summary>
    public static IReadOnlyList<JObject> OpsOf(string toolName)
        => _opsByName.Value.TryGetValue(toolName, out var ops) ? ops : Array.Empty<JObject>();

    // One operation of a consolidated tool: the `op` value that selects it, what it does, and the fields
    // beside `op` (an inputSchema of type object). `example` and `timeoutSeconds` are optional.
    static JObject Op(string name, string summary, JObject inputSchema,
        string example = null, double timeoutSeconds = 0)
    {
        // The op's name, summary and field schema are always present; OpEntry relies on
        // inputSchema holding a `properties` object.
        var op = new JObject { ["op"] = name, ["summary"] = summary, ["inputSchema"] = inputSchema };
        // The example is parsed at build time, so malformed example JSON throws here, when the
        // manifest is built, rather than when a tool is called.
        if (example != null) op["example"] = JObject.Parse(example);
        // A timeout of zero or less is left off. OpEntry reads a missing timeout as 0, so such an
        // op never raises the entry's timeout.
        if (timeoutSeconds > 0) op["timeoutSeconds"] = timeoutSeconds;
        return op;
    }

    // A consolidated tool: one entry whose `op` enum selects among the given operations, with the shared
    // fields declared on the envelope and the op listing stored under `_ops`. The longest op timeout becomes
    // the entry's timeout.
    static JObject OpEntry(string name, string description, bool readOnly, bool destructive,
        JObject shared, params JObject[] ops)
    {
        // Each op object is changed in place below (its revitInstanceId is removed, its shared
        // fields are replaced, its timeout is taken off and it may be marked idempotent) before it
        // goes into this array.
        var opsArray = new JArray();
        // Stays 0 when no op carries a timeout, and Entry then receives 0.
        double longestTimeout = 0;
        foreach (var op in ops)
        {
            // Null ops are skipped, so callers can pass an op conditionally. A skipped op also
            // never appears in the `op` enum.
            if (op == null) continue;
            var opSchema = (JObject)op["inputSchema"];
            var opProps = (JObject)opSchema["properties"];
            // The instance id is declared once on the envelope, so it is dropped from each op's
            // own fields.
            opProps.Remove("revitInstanceId"); // lives on the envelope
            // A shared field that an op also lists is replaced in the op's schema by a pointer to
            // the envelope. The full description then appears only once, and the key stays in the
            // op's listing.
            foreach (var sh in shared.Properties())
                if (opProps[sh.Name] != null)
                    opProps[sh.Name] = new JObject { ["description"] = "Shared argument, described in the tool's own schema." };
            // The entry keeps the largest value. For example, ops with 30 and 120 seconds and one
            // without a timeout give 120.
            longestTimeout = Math.Max(longestTimeout, op.Value<double?>("timeoutSeconds") ?? 0);
            // The timeout is removed after it is read, so the stored op listing does not carry it.
            op.Remove("timeoutSeconds");
            // Every op of a read-only tool is idempotent. Otherwise an op is idempotent only when
            // "toolName.opName" is in _idempotentWriteTools, so for tool "x" and op "set" the key
            // looked up is "x.set".
            if (readOnly || _idempotentWriteTools.Contains(name + "." + (string)op["op"])) op["idempotent"] = true;
            opsArray.Add(op);
        }

        // 'help' is an operation too: it describes the other ops.
        var opNames = new List<string>();
        // Enum order follows the order the ops were given, without the skipped nulls.
        foreach (var o in opsArray) opNames.Add((string)o["op"]);
        // 'help' comes last and has no entry in opsArray. It exists only in the enum and in the
        // `ops` argument.
        opNames.Add("help");

        // The envelope's own fields come first: the instance id and the op selector.
        var properties = new JObject
        {
            ["revitInstanceId"] = Int(PidDesc),
            ["op"] = StrEnum("The operation. 'help' describes the others.", opNames.ToArray()),
        };
        // Shared fields are copied onto the envelope with their full schemas. These are the
        // schemas the op listings point back to.
        foreach (var sh in shared.Properties()) properties[sh.Name] = sh.Value;
        // `ops` narrows what 'help' describes; the other ops do not use it.
        properties["ops"] = Arr("string", "op 'help' only: the ops to describe (default all).");

        // Every op's un-shared properties, with their types unioned, declared once beside the shared
        // fields.
        var declared = new HashSet<string>(StringComparer.Ordinal) { "op", "ops", "revitInstanceId" };
        // Names already on the envelope are excluded from the union, so a shared field keeps its
        // full schema instead of the stripped pointer left in the ops.
        foreach (var sh in shared.Properties()) declared.Add(sh.Name);
        // Maps each remaining field name to every type any op declares for it.
        var unionType = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Records the order in which names are first seen, so the envelope lists fields in op
        // order and then in property order. A HashSet or Dictionary alone would not guarantee that
        // order.
        var unionOrder = new List<string>();
        foreach (var op in opsArray)
            foreach (var p in (op["inputSchema"]["properties"] as JObject) ?? new JObject())
            {
                // Fields declared earlier, and shared fields that were replaced by pointers, are
                // skipped here.
                if (declared.Contains(p.Key)) continue;
                // The first time a name is seen, it gets an empty type set and takes its place in
                // the output order.
                if (!unionType.TryGetValue(p.Key, out var types)) { unionType[p.Key] = types = new HashSet<string>(StringComparer.Ordinal); unionOrder.Add(p.Key); }
                // A field without a `type` still gets an entry, just with no types added.
                var t = (p.Value as JObject)?["type"];
                // A type array adds each string member. For example, one op's "number" and
                // another's ["number","string"] give {number, string}.
                if (t is JArray ta) { foreach (var x in ta) if (x.Type == JTokenType.String) types.Add((string)x); }
                else if (t != null && t.Type == JTokenType.String) types.Add((string)t);
            }
        foreach (var k in unionOrder)
        {
            if (properties[k] != null) continue; // already declared on the envelope
            var types = unionType[k];
            var s = new JObject();
            // One type becomes a plain string type. Two or more become an ordinally sorted array,
            // so {string, number} gives ["number","string"]. A field with no types gets an empty
            // schema, which leaves its type open.
            if (types.Count == 1) foreach (var t in types) s["type"] = t;
            else if (types.Count > 1) { var sorted = new List<string>(types); sorted.Sort(StringComparer.Ordinal); s["type"] = new JArray(sorted.ToArray()); }
            // Only the type is kept; descriptions and other keywords stay in each op's listing.
            properties[k] = s;
        }

        // `op` is passed to Schema along with the merged properties.
        var related = Schema(properties, "op");
        related["additionalProperties"] = true; // an op ignores fields meant for the other ops
        // The text added to every consolidated tool's description explains where op fields go and
        // how 'help' reports them.
        var entry = Entry(name,
            description + " Put the op's own fields beside `op`. op 'help' (optionally with ops:[…]) returns each op's fields; an argument error returns them too.",
            readOnly, destructive, related, longestTimeout);
        // The trimmed op objects are stored on the entry under OpsKey, next to the schema Entry
        // built.
        entry[OpsKey] = opsArray;
        return entry;
    }

    // An array argument whose items follow the given schema.
    private static JObject ArrObj(JObject itemSchema, string description) => new()
    {
        ["type"] = "array", ["description"] = description, ["items"] = itemSchema,
    };

    // A schedule's filter rules: field, comparison and value per rule.
    private static JObject ScheduleFiltersArg(string description)
    {
        // Each rule is its own object with a field to filter on, a comparison (default "equals")
        // and a value as text.
        var filter = new JObject
        {
            ["field"] = Str("Field name to filter on (added hidden if not a column)."),
            ["comparison"] = StrEnum("Comparison. hasValue / hasNoValue take no value.",
                new[] { "equals", "notEquals", "contains", "notContains", "beginsWith", "notBeginsWith", "endsWith", "notEndsWith", "greaterThan", "greaterThanOrEqual", "lessThan", "lessThanOrEqual", "hasValue", "hasNoValue" },
                "equals"),
            ["value"] = Str("The value: for a measured field a bare number in its reporting unit or text with its unit; otherwise as Revit displays it. Not with hasValue / hasNoValue."),
        };
        // The rule schema becomes the item schema of an array argument, with `field` passed to
        // Schema.
        return ArrObj(Schema(filter, "field"), description);
    }

    // Per-column formatting of a schedule.
    private static JObject ScheduleColumnsArg()
    {
        // Each column item names the column it formats and can carry a heading, a width in inches
        // or millimetres, and an alignment.
        var column = new JObject
        {
            ["field"] = Str("The column: its field name or current heading."),
            ["heading"] = Str("Column heading text shown on the schedule (instead of the parameter name)."),
            ["widthInches"] = Num("Column width on the printed sheet, in inches (or widthMm)."),
            ["widthMm"] = Num("Column width on the printed sheet, in mm."),
            ["alignment"] = StrEnum("Horizontal alignment of the column's cells.", new[] { "left", "center", "right" }),
        };
        // The array's description is fixed here, unlike ScheduleFiltersArg, which takes its
        // description from the caller.
        return ArrObj(Schema(column, "field"), "Optional per-column formatting: heading text, a fixed width on the sheet, alignment.");
    }

    // Removes the given keys unless `on`.
    private static JObject WaterDemandOnly(bool on, JObject properties, params string[] keys)
    {
        // The keys are removed from the caller's object itself. A key that is not present is
        // simply not removed, and when `on` is true the object is left untouched.
        if (!on)
            foreach (var key in keys) properties.Remove(key);
        // The same instance is returned, so the call can wrap a property object inline.
        return properties;
    }

    // One point of a fixture-unit-to-flow curve.
    private static JObject CurvePointSchema() => Schema(new JObject
    {
        ["fixtureUnits"] = Num("Greater than 0."),
        ["flow"] = Num("Flow in the sizing unit (GPM), 0 or more."),
    }, "fixtureUnits", "flow");

    // The title, headings and column widths a sizing table is drawn with; nullable as a whole.
    private static JObject SizingScheduleSchema()
    {
        // Schema is called here without any names after the properties, unlike the row and point
        // helpers, so every field is optional and only the given ones change.
        var schema = Schema(new JObject
        {
            ["title"] = new JObject
            {
                ["type"] = new JArray("string", "null"),
                ["description"] = "The title. '' or null: the table's name in capitals.",
            },
            ["sizeHeading"] = Str("The size column's heading. Default SIZE."),
            ["horizontalHeading"] = Str("The horizontal column's heading. Default (empty or null): the sizing unit in capitals, \"GPM\" on a horizontalOnly table, else \"HORIZONTAL GPM\"; it follows the system type's base load category."),
            ["verticalHeading"] = Str("The vertical column's heading. Default (empty or null): \"VERTICAL \" and the sizing unit in capitals."),
            ["sizeWidth"] = new JObject
            {
                ["type"] = new JArray("number", "null"),
                ["description"] = "The size column's width in inches on the printed sheet. null: the project options' (describe_project_options pipeSizingTableSizeColumnWidth).",
            },
            ["horizontalWidth"] = new JObject
            {
                ["type"] = new JArray("number", "null"),
                ["description"] = "The horizontal column's width in inches. null: the project options' flow column width.",
            },
            ["verticalWidth"] = new JObject
            {
                ["type"] = new JArray("number", "null"),
                ["description"] = "The vertical column's width in inches. null: the project options' flow column width. Refused for a horizontalOnly table, which has no vertical column.",
            },
        });
        // The whole argument's type is widened after Schema builds it, so that null, meaning the
        // defaults, is accepted as well as an object.
        schema["type"] = new JArray("object", "null");
        // The description also goes on the built object, because Schema here was given only the
        // properties.
        schema["description"] = "Optional. The title, headings and column widths Place Sizing Table draws the table with; only the fields given change. null: the defaults. Every column is drawn, the vertical one only when the table isn't horizontalOnly; every drawing of the table is redrawn to follow.";
        // A new object is returned on each call, so callers may edit it without affecting other
        // tools.
        return schema;
    }

    // One row of a pipe sizing table.
    private static JObject SizingRowSchema() => Schema(new JObject
    {
        ["nominalInches"] = Num("Nominal size in INCHES. Pass one of nominalInches / nominalMm / nominal."),
        ["nominalMm"] = Num("Nominal size in MILLIMETRES."),
        ["nominal"] = NumOrStr("Nominal size in the document's pipe size unit (in or mm), or a string with its unit."),
        ["maxHorizontal"] = Num("The most a horizontal pipe of this size may carry, in the base load unit."),
        ["maxVertical"] = Num("The most a vertical pipe of this size may carry (one at the table's verticalAngle or steeper)."),
        ["noVertical"] = Bool("True: vertical pipes never use this size, a code table's dash in the stack column; maxVertical is then not needed. Horizontal pipes still use it."),
        ["standardSize"] = Bool("False: this size is never picked."),
    });

    // A nominal size alone.
    private static JObject SizeOnlySchema() => Schema(new JObject
    {
        ["nominalInches"] = Num("Nominal size in INCHES. Pass one of nominalInches / nominalMm / nominal."),
        ["nominalMm"] = Num("Nominal size in MILLIMETRES."),
        ["nominal"] = NumOrStr("Nominal size in the document's pipe size unit (in or mm), or a string with its unit."),
    });

    /// <summary>An object argument mapping names to string values.</summary>
    private static JObject Dict(string description) => new()
    {
        ["type"] = "object", ["description"] = description,
        ["additionalProperties"] = new JObject { ["type"] = "string" },
    };

    // Sets a schema's description and returns the schema.
    private static JObject WithDesc(JObject schema, string description)
    { schema["description"] = description; return schema; }

    // Adds the schedule kind filter on fire alarm tools.
    private static JObject WithScheduleKindFilter(this JObject props, bool fireAlarm)
    {
        // Only fire alarm tools get the optional kind filter, which defaults to "all". For other
        // tools the properties pass through unchanged.
        if (fireAlarm) props["scheduleType"] = StrEnum("Optional filter by schedule kind.", new[] { "battery", "voltageDrop", "all" }, "all");
        return props;
    }

    // Adds addressing a schedule by viewId + graphNum instead of scheduleId.
    private static JObject WithScheduleAddress(this JObject props, bool fireAlarm)
    {
        // viewId and graphNum are added for every tool, as a second way to address a schedule
        // besides scheduleId.
        props["viewId"] = Int("With graphNum, instead of scheduleId: the drafting view the schedule is on (list_schedules gives it). viewId + graphNum stay the same when the schedule is redrawn; a scheduleId does not.");
        // graphNum works only together with viewId, as its description says.
        props["graphNum"] = Int("With viewId, instead of scheduleId: the schedule's graph number on that view (list_schedules or the insert result gives it).");
        // This writes to the same key as WithScheduleKindFilter, but as a plain string with no
        // enum. When both are called on one object, whichever runs last decides the scheduleType
        // schema.
        if (fireAlarm) props["scheduleType"] = Str("Only with viewId + graphNum, when that view has a battery AND a voltage-drop schedule with that graphNum (they are numbered separately): 'battery' or 'voltageDrop'.");
        return props;
    }

    // The model query's schema: its filter properties plus instance and document targeting.
    private static JObject QueryModelSchema()
    {
        // The instance id comes first, so it leads the property order.
        var props = new JObject { ["revitInstanceId"] = Int(PidDesc) };
        // Each filter property is deep-copied, so this schema owns its tokens and does not share
        // them with the object QueryModelFilterProperties returned.
        foreach (var p in QueryModelFilterProperties().Properties())
            props[p.Name] = p.Value.DeepClone();
        // Document targeting comes after the filters: first the project document, then the family
        // document.
        props["document"] = Str(DocDesc);
        props["familyDocument"] = Str(FamilyDocOnGenericDesc);
        // revitInstanceId is the one name passed to Schema after the properties.
        return Schema(props, "revitInstanceId");
    }

    /// <summary>
    /// Returns a new object on each call, so QueryModelSchema and any other caller can copy or
    /// change it freely. maxResults has three meanings: 0 for counts only, N for that many ids,
    /// "all" for no cap. The pipeSizing filter is a nested object schema in which every rule given
    /// must hold.
    /// </summary>
    private static JObject QueryModelFilterProperties() => new()
    {
                ["searchScope"] = StrEnum("Which views to search.",
                    new[] { "CurrentView", "AllViews", "SpecificView" },
                    "AllViews"),
                ["viewId"] = Int("Required when searchScope = SpecificView. Revit ElementId of the target view."),
                ["includeOutsideViewRange"] = Bool("Floor/area plan scope only (CurrentView or SpecificView). Revit's view collector also returns elements the plan does not draw because they lie wholly above its Top or below its View Depth; those are left out by default and listed in a kind=OutsideViewRange warning. true keeps them in the results (still listed in the warning). Family instances between View Depth and Bottom are always kept and listed in a kind=BelowBottomClip warning (Revit probably does not draw them there)."),
                ["selectedOnly"] = Bool("If true, restrict results to the user's current Revit selection."),
                ["maxResults"] = IntOrAll(
                    "Maximum element IDs to return. Note the default: 0 returns the analysis summary (counts/breakdowns) "
                        + "with no element ids — a positive value (e.g. 100) returns that many ids, and \"all\" returns "
                        + "every match. Same three-way meaning as the maxResults on the list tools (list_views, "
                        + "list_mep_systems, ...): 0 = counts only, N = that many, \"all\" = no cap."),
                ["elementInclusionMode"] = StrEnum("Whether to match placed instances, their types, or both.",
                    new[] { "InstancesOnly", "TypesOnly", "TypesAndInstances" },
                    "InstancesOnly"),
                ["categories"] = Arr("string", "BuiltInCategory enum names, e.g. OST_Walls, OST_Rooms. AND-combined with other filters; the list itself OR-combines categories."),
                ["elementNameFilters"] = Arr("string", "Partial, case-insensitive name match against Element.Name. OR-combined."),
                ["familyNameFilters"] = Arr("string", "Partial, case-insensitive match against FamilyInstance.Symbol.FamilyName or ElementType.FamilyName. OR-combined."),
                ["levelNameFilters"] = Arr("string", "Partial, case-insensitive match against the level the element belongs to. OR-combined. Matched against the level names of the document being queried — with linkInstanceId that is the LINK's level names, which commonly differ from the host's (a link whose levels are 'Level 1/2/3' vs a host using 'L1/L2/L3'). A filter that matches no level name there can only exclude everything, so the response then carries a `warnings` entry (kind=LevelNameFilterMatchedNothing) listing availableLevelNames instead of just returning 0 elements."),
                ["parameterFilters"] = ArrObj(ParameterFilterSchema(),
                    "Per-parameter rules; all AND-combined with each other and with other filters."),
                ["textContains"] = Arr("string", "Find TEXT NOTES and TAGS by what they say: partial, case-insensitive match against a text note's text or the text a tag displays (room / space / area tags too). OR-combined; anything that is not a note or tag is left out. Searches the whole project by default (every view and sheet). Each match then comes back in results.textMatches with its text, its owner view and the sheets that view is on (onSheets [] = a working view that does not print). E.g. ['WH-1', 'trap primer'] finds every note and tag naming either. Replace across notes with annotate op replace_text."),
                ["boundingBox"] = WithDesc(BoundingBoxSchema(),
                    "Spatial filter (Revit's BoundingBoxIs* filters). Corners are in the document's length unit (ft, or m on a metric project — list_documents.lengthUnit), and by default in the HOST "
                        + "project's coordinates even when linkInstanceId is set: the corners are mapped through the "
                        + "link instance's transform for you (a rotated link is handled by hulling all eight "
                        + "transformed corners, so the filter volume is a slight superset). Pass "
                        + "boundingBoxSpace=\"link\" if your corners are already in the linked model's own coordinates."),
                ["boundingBoxFilteringMode"] = StrEnum("How the boundingBox filter matches. Ignored unless boundingBox is supplied.",
                    new[] { "ElementsInside", "ElementsIntersecting" }),
                ["boundingBoxSpace"] = StrEnum("Which coordinate system boundingBox's corners are in. Only meaningful with linkInstanceId; OMIT it for a host-document query (passing \"link\" without a linkInstanceId is an error, not a no-op). 'host' (the behavior when OMITTED): host-project coordinates, mapped into the link for you — this is what you want when the corners came from host bounding boxes or a host view. 'link': the corners are already in the linked model's own coordinates, so no mapping is applied.",
                    new[] { "host", "link" }),
                ["linkInstanceId"] = Int("Optional. ElementId of a RevitLinkInstance to query INSTEAD of the host document. Use to find walls/elements in a linked architectural model. Discover link instances with list_links. View scope and selectedOnly are ignored when set."),
                ["pipeSizing"] = WithDesc(Schema(new JObject
                {
                    ["sizeLocked"] = Bool("Optional. true: only pipes whose size is locked (set_pipes sizeLocked); false: only pipes that are not."),
                    ["recirculation"] = Bool("Optional. true: only pipes marked as hot water recirculation returns (set_pipes recirculation); false: only pipes that are not."),
                    ["hasSizingTable"] = Bool("Optional. true: only pipes that set their own sizing table; false: only pipes on Same as Previous (they inherit theirs from upstream)."),
                    ["sizingTableId"] = new JObject
                    {
                        ["type"] = new JArray("string", "null"),
                        ["description"] = "Optional. Only pipes whose own sizing table is this one (tableId from list_pipe_sizing_tables); null or '' for pipes on Same as Previous. A pipe that inherits the table from upstream does not match.",
                    },
                }),
                    "Optional. Filters PIPES by their own pipe sizing settings — DorleRa data stored on the pipe, which parameterFilters can't see. Every rule given must hold; anything that is not a pipe is left out. E.g. {sizeLocked:true} with categories [OST_PipeCurves] finds the locked pipes in one read. Pipes whose sizing data can't be read are left out and listed in a kind=PipeSizingUnreadable warning."),
            };

    // One parameter rule: parameter name, comparison and value.
    private static JObject ParameterFilterSchema() => Schema(new JObject
    {
        ["parameterName"] = Str("BuiltInParameter enum name (e.g. WINDOW_HEIGHT), shared parameter GUID, or project parameter name."),
        ["comparisonType"] = StrEnum("How to compare the parameter to `value`.",
            new[] { "Equals", "Contains", "StartsWith", "EndsWith", "GreaterThan", "LessThan" }),
        ["value"] = Str("Compared value. A bare number is in the parameter's REPORTING unit — the unit get_element_data reports it in (277 for volts, 1500 for 1500 VA, 45 for degrees, ft or m for lengths) — or give the number with its unit ('1.5 kVA', '3000 mm'). ElementId values as a decimal string; a Yes/No parameter compares \"true\" / \"false\" (or 1 / 0)."),
    }, "parameterName", "comparisonType", "value");

    // Minimum and maximum corners of a box in project coordinates.
    private static JObject BoundingBoxSchema() => Schema(new JObject
    {
        ["minXYZ"] = WithDesc(XyzSchema(), "Minimum corner {x,y,z} in project coordinates, in the document's length unit (ft or m)."),
        ["maxXYZ"] = WithDesc(XyzSchema(), "Maximum corner {x,y,z} in project coordinates, in the document's length unit (ft or m)."),
    });

    // One side of a clash check: categories and/or element ids, in the host and/or its links.
    private static JObject ClashSetSchema() => Schema(new JObject
    {
        ["categories"] = Arr("string", "BuiltInCategory names (OST_DuctCurves, OST_PipeCurves, OST_Conduit, OST_CableTray, OST_StructuralFraming, OST_StructuralColumns, OST_Walls, OST_Floors, OST_Ceilings, …). Pass this and/or elementIds."),
        ["elementIds"] = Arr("integer", "Specific elements (ids in ONE document: the host, or the single link in linkInstanceIds). Combined with categories when both are given."),
        ["source"] = StrEnum("Where to look: this project, its links, or both.", new[] { "host", "links", "hostAndLinks" }, "host"),
        ["linkInstanceIds"] = Arr("integer", "Optional with source 'links' / 'hostAndLinks': only these links (list_links). Default every loaded link."),
    });

    // A point {x,y,z}; each coordinate a number or a string.
    private static JObject XyzSchema() => Schema(new JObject
    {
        ["x"] = new JObject { ["type"] = new JArray("number", "string") },
        ["y"] = new JObject { ["type"] = new JArray("number", "string") },
        ["z"] = new JObject { ["type"] = new JArray("number", "string") },
    }, "x", "y", "z");

    // One leader of a text note.
    private static JObject TextLeaderSchema() => Schema(new JObject
    {
        ["end"] = WithDesc(XyzSchema(), "The point the leader points at (its arrowhead), {x,y,z} in the document length unit. Projected onto the note's view plane."),
        ["elbow"] = WithDesc(XyzSchema(),
            "Optional. The leader's middle point: on a straight leader the shoulder (the leader becomes kinked there), on an arc leader the point that sets the arc's radius. Omit for Revit's default."),
        ["side"] = StrEnum("Optional. Which side of the note the leader leaves from. Default: the side nearer `end`.", new[] { "left", "right" }),
        ["shape"] = StrEnum("Optional. straight (default; kinked once it has an elbow) or arc. Revit gives every leader on a note the same kind, so all leaders in one call must agree.", new[] { "straight", "arc" }, "straight"),
        ["anchor"] = WithDesc(XyzSchema(), "Ignored. Where the leader leaves the note, as read back; Revit sets it from the note and side."),
    }, "end");
}
