using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// The catalog: one entry per tool this add-in serves, built fresh on each call (Build strips the
        /// internal markers from the entries it is given).
        /// </summary>
        private static List<JObject> BuildList()
        {
            var list = new List<JObject>
            {
                // Session and documents
                Entry("get_running_revit_instances",
                    "The Revit process this server runs in: its processId (pass it as revitInstanceId when several Revits run), " +
                    "the active document and view, the open-modal-dialog name when a dialog is showing, and readOnly (with a note) " +
                    "when the server is in read-only mode. Call it first.",
                    true, false, Schema(new JObject { ["revitInstanceId"] = Int(PidDesc) })),
                Entry("list_documents",
                    "The open Revit documents as { documents: [{title, path, isFamily, isActive, isWorkshared, isModified}] }. " +
                    "A title or path is what the other tools' `document` argument takes.",
                    true, false, Schema(new JObject { ["revitInstanceId"] = Int(PidDesc) })),
                Entry("list_levels",
                    "Every Level, ordered by elevation and then by name, with its id, name, elevation, the elevation as the document " +
                    "formats it, and whether it is a building story. Read-only. A linkInstanceId lists the levels of that linked " +
                    "document instead; those ids are valid only for reading the link.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["linkInstanceId"] = Int("A Revit link instance: list that linked document's levels instead."),
                        ["document"] = Str(DocDesc),
                    })),

                // MEP runs
                Entry("insert_pipes",
                    "Draws a pipe run along points, one pipe per span, with an elbow where it turns (the fittings come from the pipe type's routing preferences). " +
                    "It can start and end at an element's connector, continue a pipe's open end or tee into a pipe; the system type comes from systemTypeId or from a connector. " +
                    "An optional slope is laid along the run. Returns the pipes, the fittings placed and the joins to the start and end elements.",
                    false, false, InsertPipesSchema()),
                Entry("insert_ducts",
                    "Draws a duct run along points, one duct per span, with an elbow where it turns (from the duct type's routing preferences), sized by diameter (round) or width/height. " +
                    "It can start and end at an element's connector, continue a duct or tee into one. Returns the ducts, the fittings and the joins.",
                    false, false, InsertDuctsSchema()),
                Entry("set_ducts",
                    "Changes existing ducts in one undo step: re-types (ductTypeId, systemTypeId), resizes (diameter, or width/height) keeping the fittings at their joined ends, " +
                    "and raises or lowers them (offsetFromLevel). A size that does not fit the type's shape is refused before anything changes. " + MepSetReturns("duct", false),
                    false, false, SetDuctsSchema()),
                Entry("convert_pipe_placeholders",
                    "Turns pipe placeholders into real pipes (pipeIds, or all=true), with the fittings the pipe type's routing preferences give at each joint.",
                    false, false, ConvertPlaceholdersSchema("pipeIds", "pipe")),
                Entry("convert_duct_placeholders",
                    "Turns duct placeholders into real ducts (ductIds, or all=true), with the fittings the duct type's routing preferences give at each joint.",
                    false, false, ConvertPlaceholdersSchema("ductIds", "duct")),
                Entry("insert_flex_pipe",
                    "A flexible pipe through points, joined at its ends to the given elements' connectors. The system type comes from a connector when not given; the diameter is given or taken from the connector.",
                    false, false, InsertFlexSchema(false)),
                Entry("insert_flex_duct",
                    "A flexible duct through points, joined at its ends to the given elements' connectors. A round flex duct type takes a diameter, a rectangular one a width and height (else the connector's size).",
                    false, false, InsertFlexSchema(true)),
                Entry("insert_inline_accessory",
                    "Inserts an inline accessory (a valve, a strainer, a damper...) into an existing pipe or duct: places it at the point, lines it up with the run and faces its inlet upstream, " +
                    "breaks the run there and joins both pieces to its two ports. All in one undo step; rolled back if any step fails.",
                    false, false, InlineAccessorySchema()),
                Entry("insert_air_terminal_on_duct",
                    "Places an air terminal on the bottom (default), top, left or right face of a horizontal duct, at a point along it (or a distance from its start), and joins it to the duct. " +
                    "A level-based terminal goes on the bottom face only; a host-based one is refused.",
                    false, false, AirTerminalOnDuctSchema()),
                Entry("connect_runs",
                    "Joins an open end of a pipe or duct (elementId) to a target: another run at its end (an elbow, union or transition) or into its middle (a tee or tap), or a connector of a fitting, fixture or equipment. " +
                    "reachBy says how the end gets there when it is not in line.",
                    false, false, ConnectRunsSchema()),
                Entry("resize_fittings",
                    "Places fittings again so they match the sizes of the runs they join: the given fittings, or every fitting at the ends of the given runs. Returns the new fitting ids and the ones skipped, with why.",
                    false, true, ResizeFittingsSchema()),
                Entry("split_run",
                    "Splits a pipe or duct in two at a point (or a distance from its start) and joins the two pieces again, so the run stays connected. Returns both pieces in order from the run's start.",
                    false, false, SplitRunSchema()),
                Entry("cap_open_ends",
                    "Puts a cap on every open end of the given pipes, ducts, fittings or accessories, or of every member of the given MEP systems. A pipe cap comes from the pipe type's routing preferences (fittings.caps); " +
                    "a duct cap from the duct type's, or capTypeId. Ends that can't be capped are listed in skipped with the reason.",
                    false, false, CapOpenEndsSchema()),

                // MEP systems, types and settings

                // Pipe sizing

                // Views, sheets, schedules and annotation

                // Elements, parameters, families and model geometry

                // Energy model and loads

                // Dialogs and the ribbon
            };
            return list;
        }

        // Output schema pieces of the pipe-sizing results.
        private static JObject OutIds(string d = "") => OutInts(d);

        private static JObject OutSize(string d = "") => OutVal(d);

        private static JObject OutFixtures(string d = "") => OutArr(Out(new JObject
        {
            ["family"] = OutNullable(OutStr()),
            ["type"] = OutNullable(OutStr()),
            ["count"] = OutInt(),
            ["elementIds"] = OutInts("The first 20."),
        }), d);

        private static JObject OutKeptSizes() => OutArr(Out(new JObject
        {
            ["pipeId"] = OutInt(),
            ["size"] = OutVal(),
        }), "");

        // A breaker setting: a number or a keyword (the electrical product's breaker-curve schema).
        private static JObject bng(string description) => NumOrStr(description);
    }
}
