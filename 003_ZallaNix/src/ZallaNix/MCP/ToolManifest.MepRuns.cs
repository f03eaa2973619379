/*
 * Builds the input schemas, as Newtonsoft JObjects, for the tools that draw, join, split, resize
 * and cap pipe and duct runs. Each schema method starts from Props, which holds revitInstanceId,
 * and adds its tool's keys. Shared helpers add whole families of alternative keys: a length, an
 * MEP size, run ends or a point along a run. WithDocument then adds the document key, and the set
 * is wrapped by Schema, sometimes with key names listed after it. Rules such as "one of the three"
 * or defaults live only in the description text; nothing here adds a constraint that enforces
 * them.
 */
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    // Schema pieces of the MEP run tools (insert/set pipes and ducts, flex, placeholders, fittings, caps).
    internal static partial class ToolManifest
    {
        // A length given as stem (the document's length unit, or text with its unit), stemFeet or stemMeters.
        private static void AddNamedLength(JObject props, string stem, string description)
        {
            // With stem "offsetFromLevel" this writes offsetFromLevel, offsetFromLevelFeet and
            // offsetFromLevelMeters. Only the bare stem takes NumOrStr, so only it accepts text
            // with a unit; the escapes put the sample 10' - 6" into the text.
            props[stem] = NumOrStr(description + " In the document's length unit (ft or m), or text with its unit (\"10' - 6\\\"\", \"3.2 m\"). " +
                                   "Or pass " + stem + "Feet / " + stem + "Meters; one of the three.");
            // The unit-suffixed keys take plain numbers; their descriptions reuse the stem, so
            // they read as "offsetFromLevel in feet."
            props[stem + "Feet"] = Num(stem + " in feet.");
            props[stem + "Meters"] = Num(stem + " in meters.");
        }

        // An MEP size given as name (the document's size unit, in or mm, or text with its unit), nameInches or nameMm.
        private static void AddMepSize(JObject props, string name, string description)
        {
            // Same pattern as AddNamedLength, but in size units: "diameter" gives diameter,
            // diameterInches and diameterMm.
            props[name] = NumOrStr(description + " A number in the document's size unit (in or mm) or a value with its unit (\"150 mm\", \"6 in\", \"3/4 in\"). " +
                                   "Or pass " + name + "Inches / " + name + "Mm; one of the three.");
            props[name + "Inches"] = Num(name + " in inches.");
            props[name + "Mm"] = Num(name + " in millimetres.");
        }

        // The ends of a new run: its points, and the elements (and their connectors) it starts and ends at.
        private static void AddRunEnds(JObject props, string noun)
        {
            // The key names are fixed, so a second call on the same props overwrites them; noun
            // only changes the wording of startElementId. The "at least 2 points" count includes
            // the connector ends, so with both element ids the points array may be empty.
            props["points"] = ArrObj(XyzSchema(),
                "The run's points {x, y, z} in the document's length unit, in order. With startElementId / endElementId the run also starts / ends at that element's connector, " +
                "so the points may then be only the ones between (at least 2 points in all).");
            props["startElementId"] = Int("An element the run starts at: a fixture, equipment or fitting (its open connector nearest the first point), or a " + noun +
                                          " (its open end, or a tee into it where the first point lies along it).");
            // endConnectorId gets only a short description that points back to the start wording.
            props["startConnectorId"] = Int("The connector of startElementId to start at (get_connectors lists them); default the open one nearest the first point.");
            props["endElementId"] = Int("An element the run ends at, as startElementId.");
            props["endConnectorId"] = Int("The connector of endElementId to end at.");
        }

        // A point along a run, or a distance from its start.
        private static void AddRunPoint(JObject props, string noun)
        {
            // The point schema is stored first and then read back and cast to JObject, so a
            // description can be set on that stored object.
            props["point"] = XyzSchema();
            ((JObject)props["point"])["description"] = "A point on or near the " + noun + " (projected onto it), in the document's length unit. Pass this or distanceFromStart.";
            // Together with point this gives four ways to place the position: point,
            // distanceFromStart, distanceFromStartFeet or distanceFromStartMeters.
            AddNamedLength(props, "distanceFromStart", "The distance along the " + noun + " from its start point.");
        }

        /// <summary>
        /// Returns a new object on each call, so schemas never share property sets. Nested item
        /// schemas in the systems tools remove revitInstanceId again after calling this.
        /// </summary>
        private static JObject Props() => new JObject { ["revitInstanceId"] = Int(PidDesc) };

        /// <summary>
        /// Mutates and returns the same object, so it can sit inline inside a Schema(...) call.
        /// </summary>
        private static JObject WithDocument(JObject props)
        {
            props["document"] = Str(DocDesc);
            return props;
        }

        /// <summary>
        /// No key names follow the properties here, since the run can be fixed by points alone or
        /// by its connected elements.
        /// </summary>
        private static JObject InsertPipesSchema()
        {
            var p = Props();
            AddRunEnds(p, "pipe");
            p["pipeTypeId"] = Int("The pipe type (list_piping_types). Default: the type of the pipe the run meets, else the document's default pipe type.");
            p["systemTypeId"] = Int("The piping system type (list_piping_types). Required unless a start/end connector or the pipe the run tees into gives one.");
            p["levelId"] = Int("The reference level. Default: the start/end element's level, else the level at or below the first point.");
            // Adds three keys: offsetFromLevel, offsetFromLevelFeet and offsetFromLevelMeters.
            AddNamedLength(p, "offsetFromLevel", "Puts every free point at this height above the level.");
            AddMepSize(p, "diameter", "The pipe size; it must be one of the type's sizes. Default: the size of the pipe the run continues, else the type's.");
            // The two slope forms convert as percent = in/ft ÷ 12 × 100. For example, 1/8 in per
            // foot is 0.125 / 12 × 100 ≈ 1.04 percent.
            p["slopePercent"] = Num("A fall along the run, in percent (rise over run x 100). Or slopeInchesPerFoot; not both.");
            p["slopeInchesPerFoot"] = Num("A fall along the run, in inches per foot.");
            // The third argument, "down", is the enum default, and it matches the default named in
            // the text.
            p["slopeDirection"] = StrEnum("Which way the slope goes: 'down' (default, falls from the first point toward the last) or 'up'.", new[] { "down", "up" }, "down");
            p["placeholder"] = Bool("Draw pipe placeholders (no fittings) instead of pipes; convert them later with convert_pipe_placeholders.");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// Round and shaped sizes are both offered. Per the text, diameter is for round ducts and
        /// width/height for rectangular or oval ones.
        /// </summary>
        private static JObject InsertDuctsSchema()
        {
            var p = Props();
            AddRunEnds(p, "duct");
            p["ductTypeId"] = Int("The duct type (list_duct_types). Default: the type of the duct the run meets, else the document's default duct type.");
            p["systemTypeId"] = Int("The mechanical system type (list_duct_types). Required unless a start/end connector or the duct the run tees into gives one.");
            p["levelId"] = Int("The reference level. Default: the start/end element's level, else the level at or below the first point.");
            AddNamedLength(p, "offsetFromLevel", "Puts every free point at this height above the level.");
            AddMepSize(p, "diameter", "The size of a round duct.");
            AddMepSize(p, "width", "The width of a rectangular or oval duct.");
            AddMepSize(p, "height", "The height of a rectangular or oval duct.");
            // Built inline because it has only x and y, being a plan direction, and XyzSchema
            // would add z.
            p["widthDirection"] = new JObject
            {
                ["type"] = "object",
                ["description"] = "A plan direction {x, y} the width of a shaped riser faces.",
                ["properties"] = new JObject { ["x"] = Num("x"), ["y"] = Num("y") },
            };
            p["placeholder"] = Bool("Draw duct placeholders (no fittings) instead of ducts; convert them later with convert_duct_placeholders.");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// The array key is passed in, so pipe and duct conversion share this shape. No
        /// WithDocument is used, so this schema has no document key.
        /// </summary>
        private static JObject ConvertPlaceholdersSchema(string key, string noun) => Schema(new JObject
        {
            ["revitInstanceId"] = Int(PidDesc),
            [key] = Arr("integer", "The " + noun + " placeholders to convert. Or all=true.") ,
            ["all"] = Bool("Convert every " + noun + " placeholder in the document."),
        });

        /// <summary>
        /// The flag picks both the key name (flexDuctTypeId or flexPipeTypeId) and the list tool
        /// named in the text. Unlike the rigid inserts, it has no offset, slope or placeholder
        /// keys.
        /// </summary>
        private static JObject InsertFlexSchema(bool duct)
        {
            var p = Props();
            AddRunEnds(p, duct ? "duct" : "pipe");
            p[duct ? "flexDuctTypeId" : "flexPipeTypeId"] = Int("The flex " + (duct ? "duct" : "pipe") + " type (" + (duct ? "list_duct_types" : "list_piping_types") + "). Default: the document's default.");
            p["systemTypeId"] = Int("The " + (duct ? "mechanical" : "piping") + " system type. Required unless a start/end connector gives one.");
            p["levelId"] = Int("The reference level. Default: the start/end element's level, else the level at or below the first point.");
            AddMepSize(p, "diameter", duct ? "The size of a round flex duct. Default: the connector's." : "The size. Default: the connector's.");
            // Width and height exist only for flex ducts; a flex pipe takes diameter alone.
            if (duct)
            {
                AddMepSize(p, "width", "The width of a rectangular flex duct.");
                AddMepSize(p, "height", "The height of a rectangular flex duct.");
            }
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// Works on either a pipe or a duct; the family category in symbolId tells which.
        /// </summary>
        private static JObject InlineAccessorySchema()
        {
            var p = Props();
            p["curveId"] = Int("The pipe or duct to put the accessory in.");
            p["symbolId"] = Int("The accessory's family type: OST_PipeAccessory for a pipe, OST_DuctAccessory for a duct (list_family_symbols).");
            AddRunPoint(p, "run");
            // No default argument is passed to StrEnum here, unlike slopeDirection, because the
            // default depends on the flow Revit reports.
            p["flowToward"] = StrEnum("Which way the flow runs: 'end' (from the run's start point toward its end point) or 'start'. Default: the flow Revit reports, else 'end'.", new[] { "end", "start" });
            return Schema(WithDocument(p), "curveId", "symbolId");
        }

        /// <summary>
        /// Position comes from AddRunPoint, so the terminal is placed by point or by
        /// distanceFromStart along the duct.
        /// </summary>
        private static JObject AirTerminalOnDuctSchema()
        {
            var p = Props();
            p["ductId"] = Int("The horizontal duct.");
            p["symbolId"] = Int("The air terminal's family type (OST_DuctTerminal, list_family_symbols).");
            AddRunPoint(p, "duct");
            // The faces are named relative to the duct's start-to-end direction, so reversing a
            // duct swaps left and right.
            p["face"] = StrEnum("The face of the duct, looking along it from its start: 'bottom' (default), 'top', 'left' or 'right'. A level-based terminal goes on the bottom only.",
                new[] { "bottom", "top", "left", "right" }, "bottom");
            return Schema(WithDocument(p), "ductId", "symbolId");
        }

        /// <summary>
        /// The object is built inline because none of the shared helpers fit. elementId and
        /// targetId are the two names given to Schema.
        /// </summary>
        private static JObject ConnectRunsSchema() => Schema(WithDocument(new JObject
        {
            ["revitInstanceId"] = Int(PidDesc),
            ["elementId"] = Int("The pipe or duct whose open end is joined."),
            ["targetId"] = Int("What it is joined to: another run (at its end, or a tee / tap into it), a fitting, a fixture or equipment."),
            ["targetConnectorId"] = Int("The target's connector, for equipment, a fixture or a fitting (get_connectors lists them)."),
            ["fittingTypeId"] = Int("A fitting type to use for this joint instead of the run type's routing preferences."),
            ["joinAs"] = StrEnum("With a run as target: 'auto' (default: at its end when the run lands near one, else a tee or tap), 'end' or 'branch'.", new[] { "auto", "end", "branch" }, "auto"),
            ["reachBy"] = StrEnum("How the run's end gets to the target when it is not in line: 'move' (default, moves the end), 'leg' (adds a connecting leg) or 'reslope' (swings the run and re-makes the elbow at its other end).",
                new[] { "move", "leg", "reslope" }, "move"),
        }), "elementId", "targetId");

        /// <summary>
        /// elementIds may mix fittings and runs; for a run, its fittings are the ones placed again.
        /// </summary>
        private static JObject ResizeFittingsSchema() => Schema(WithDocument(new JObject
        {
            ["revitInstanceId"] = Int(PidDesc),
            ["elementIds"] = Arr("integer", "Fittings to place again at their runs' sizes, or runs whose fittings are placed again."),
        }), "elementIds");

        /// <summary>
        /// Only elementId is named, because the split position comes from either point or
        /// distanceFromStart.
        /// </summary>
        private static JObject SplitRunSchema()
        {
            var p = Props();
            p["elementId"] = Int("The pipe or duct to split.");
            AddRunPoint(p, "run");
            return Schema(WithDocument(p), "elementId");
        }

        /// <summary>
        /// No names are passed to Schema, because either elementIds or systemIds selects what gets
        /// capped.
        /// </summary>
        private static JObject CapOpenEndsSchema() => Schema(WithDocument(new JObject
        {
            ["revitInstanceId"] = Int(PidDesc),
            ["elementIds"] = Arr("integer", "Pipes, ducts, fittings or accessories whose open ends get caps."),
            ["systemIds"] = Arr("integer", "MEP systems: every member's open ends get caps."),
            ["capTypeId"] = Int("A duct cap family type to use instead of the duct type's routing preferences."),
        }));

        /// <summary>
        /// Only ductIds is named; every change key is optional, so a call may change any subset.
        /// </summary>
        private static JObject SetDuctsSchema()
        {
            var p = Props();
            p["ductIds"] = Arr("integer", "The ducts to change.");
            AddMepSize(p, "diameter", "A new size for round ducts; the fittings at their joined ends are placed again to match.");
            AddMepSize(p, "width", "A new width for rectangular or oval ducts.");
            AddMepSize(p, "height", "A new height for rectangular or oval ducts.");
            // Each duct's middle is measured from offsetLevelId when it is given, else from the
            // duct's own level.
            AddNamedLength(p, "offsetFromLevel", "Raises or lowers each duct so its middle is this far above its level (or offsetLevelId).");
            p["offsetLevelId"] = Int("The level offsetFromLevel is measured from; default each duct's own reference level.");
            p["ductTypeId"] = Int("A new duct type (list_duct_types).");
            // A system type change spreads past ductIds to every duct of that system, which the
            // response lists as alsoRetyped.
            p["systemTypeId"] = Int("A new mechanical system type; Revit keeps it on the system, so every duct of it takes it (reported in alsoRetyped).");
            // The response shape is shared with the other MEP set tools through MepSetResponseArg.
            p["response"] = MepSetResponseArg("duct");
            return Schema(WithDocument(p), "ductIds");
        }
    }
}
