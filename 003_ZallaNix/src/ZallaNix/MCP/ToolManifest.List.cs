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
