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
                OpEntry("edit_views",
                    "Views: op create makes floor, ceiling and structural plans, sections, elevations, callouts and 3D views; " +
                    "op duplicate duplicates each of viewIds (duplicate, withDetailing or asDependent) and optionally names each copy; " +
                    "op edit changes the controls of EXISTING views (crop region, scope box, view range, section box, 3D orientation " +
                    "and lock, name, view template, phase, phase filter, scale, detail level, display style, discipline, underlay), " +
                    "a setting Revit refuses being reported per view; op create_template (named after CreateViewTemplateTool, as its " +
                    "neighbours are) makes a view template from a view and optionally assigns it.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("edit", "Change settings of existing views; at least one setting.", EditViewSchema()),
                    Op("duplicate", "Duplicate views.", DuplicateViewSchema()),
                    Op("create", "Create views of one kind.", CreateViewSchema()),
                    Op("create_template", "Make a view template from a view.", CreateViewTemplateSchema())),
                Entry("describe_view",
                    "The read tool for a view: what it IS. Identity and type, template, detail level and display style, " +
                    "discipline and phase, crop, scope box, view range, 3D orientation and section box, where it is placed, its " +
                    "primary and dependent views, and with includeGraphics its hidden categories and filters. Without viewIds, the active view.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["viewIds"] = Arr("integer", "The views, at most 50; default the active view."),
                        ["includeGraphics"] = Bool("Also list hidden categories and view filters."),
                        ["document"] = Str(DocDesc),
                    })),
                Entry("list_revisions",
                    "The project's revisions in sequence order, each with its number, date, description and issue state, the sheets " +
                    "it shows on (includeSheets, default true) and its revision clouds (includeClouds).",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["includeSheets"] = Bool("List the sheet numbers each revision shows on (default true)."),
                        ["includeClouds"] = Bool("List each revision's clouds with their views and sheets (default false)."),
                        ["document"] = Str(DocDesc),
                    })),
                OpEntry("edit_sheets",
                    "Sheets: op place puts views, schedules and panel schedules on a sheet in one call (each item checked first, " +
                    "nothing placed if one fails; items without a center laid out first-fit clear of what is on the sheet); " +
                    "op viewports changes what is already on a sheet: re-center or nudge, viewport type, detail number, rotation, " +
                    "label, another sheet, or remove.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("place", "Place views and schedules on a sheet.", PlaceOnSheetSchema()),
                    Op("viewports", "Edit viewports and schedules on sheets.", EditViewportsSchema())),
                Entry("export_sheets",
                    "Exports sheets and/or views, given by ElementId, to PDF or DWG. PDF writes one file per view, or with " +
                    "combine:true a single file named fileName (default the document title) holding all of them in the order passed. " +
                    "DWG writes one file per view with merged views, using the named export setup when dwgSetupName is given. folder " +
                    "defaults to Documents\\Revit Exports\\<document title> and is created first. A view whose export fails, or whose " +
                    "file exists while overwrite is false, is reported in failures; files lists what this call wrote.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["sheetIds"] = Arr("integer", "The sheets, in output order."),
                        ["viewIds"] = Arr("integer", "Views to export as well, after the sheets."),
                        ["format"] = StrEnum("File format.", new[] { "pdf", "dwg" }, "pdf"),
                        ["combine"] = Bool("PDF: one file holding every sheet (default false)."),
                        ["fileName"] = Str("Combined PDF: the file name (default the document title)."),
                        ["colorDepth"] = StrEnum("PDF colour.", new[] { "color", "grayscale", "blackLine" }, "color"),
                        ["dwgSetupName"] = Str("DWG: a saved export setup."),
                        ["folder"] = Str("Absolute folder to write to (default Documents\\Revit Exports\\<title>)."),
                        ["overwrite"] = Bool("Replace files that exist (default false)."),
                        ["document"] = Str(DocDesc),
                    }), 300),
                Entry("create_schedule",
                    "Builds a whole schedule definition in one call: which fields, how they're totaled, sorted/grouped and filtered, " +
                    "whether it filters by sheet and how its columns are sized, and returns rows in the same shape as read_schedule. " +
                    "Leaving `fields` out takes off a default set of candidate fields that the category has, sorted by the non-total " +
                    "ones and not itemized. A wrong request (a category Revit can't schedule, an unknown field, a field that can't be " +
                    "totaled) is refused and rolled back. Category OST_KeynoteTags makes a keynote legend (name, filterBySheet, maxResults only).",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["category"] = ScheduleCategoryArg(),
                        ["name"] = Str("The schedule's name (unique)."),
                        ["fields"] = Arr("string", "Columns, in order: field names as list_schedule_fields gives them (or BuiltInParameter names). Omit for a takeoff."),
                        ["areaScheme"] = Str("Areas schedules: the area scheme, by name or id."),
                        ["sortBy"] = Arr("string", "Fields to sort and group by, ascending (added hidden when not a column)."),
                        ["itemize"] = Bool("A row per element (default true with fields, false for a takeoff)."),
                        ["totalFields"] = Arr("string", "Fields to total (default Length, Count, Area, Volume where present)."),
                        ["showGrandTotal"] = Bool("Show a grand total row (default true)."),
                        ["filters"] = ScheduleFiltersArg("Up to 8 filters, all of which an element must pass."),
                        ["filterBySheet"] = Bool("List only what the sheet it is placed on shows."),
                        ["columns"] = ScheduleColumnsArg(),
                        ["autoWidth"] = Bool("Fit the column widths to their content (default true)."),
                        ["maxResults"] = Int("Most rows returned (default 50)."),
                        ["document"] = Str(DocDesc),
                    }, "category")),
                Entry("list_schedule_fields",
                    "What you can schedule in a category or an existing schedule: every schedulable field name and type, " +
                    "complementing create_schedule and edit_revit_schedule. Pass exactly one of category or scheduleId.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["category"] = ScheduleCategoryArg(),
                        ["scheduleId"] = Int("An existing schedule."),
                        ["nameFilter"] = Str("Only fields whose name contains this."),
                        ["document"] = Str(DocDesc),
                    })),
                Entry("read_schedule",
                    "Read one schedule of the open project or family document: its definition (fields, filters, sorting) and the " +
                    "rows Revit computes for it.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["scheduleId"] = Int("The schedule."),
                        ["maxResults"] = Int("Most rows returned (default 200)."),
                        ["document"] = Str(DocDesc),
                    }, "scheduleId")),
                Entry("edit_revit_schedule",
                    "Changes one schedule: its visible columns (fields, or addFields / removeFields), their order, filters, sort " +
                    "order, column settings, itemize, the grand-total row, filter-by-sheet and the name. A field is found by its name " +
                    "or column heading; one the schedule does not hold yet is added. Removing a field a filter or the sort uses hides " +
                    "it instead. Returns the schedule as read_schedule does, the changes included.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["scheduleId"] = Int("The schedule."),
                        ["fields"] = Arr("string", "The whole column list, in order. Not with addFields / removeFields."),
                        ["addFields"] = Arr("string", "Columns to add after the last visible one."),
                        ["removeFields"] = Arr("string", "Columns to remove."),
                        ["sortBy"] = Arr("string", "Replaces the sort: fields, ascending."),
                        ["totalFields"] = Arr("string", "The visible fields that total (the others stop totaling)."),
                        ["filters"] = ScheduleFiltersArg("Replaces the filters: up to 8."),
                        ["columns"] = ScheduleColumnsArg(),
                        ["autoWidth"] = Bool("Fit the column widths to their content."),
                        ["itemize"] = Bool("A row per element."),
                        ["showGrandTotal"] = Bool("Show a grand total row."),
                        ["filterBySheet"] = Bool("List only what the sheet it is placed on shows."),
                        ["name"] = Str("New name."),
                        ["maxResults"] = Int("Most rows returned (default 20)."),
                        ["document"] = Str(DocDesc),
                    }, "scheduleId")),
                OpEntry("annotate",
                    "Annotation in a view: op add_text places a text note; op edit_text edits notes (the whole text, or find + " +
                    "replace inside it, type, alignment, leaders, width, background, location); op replace_text renames a span in " +
                    "every text note at once (dryRun shows each change first; tags are counted, not changed); op reference_plane " +
                    "draws reference planes; op filled_region draws a filled (or masking) region; op keynote_legend makes the keynote " +
                    "legend schedule; op place_images places images and PDF pages on a sheet or in a view; op edit_images resizes, " +
                    "moves, re-pages or reloads them. The ops add_text, filled_region, keynote_legend, place_images and edit_images " +
                    "are named after their handlers (AddTextNoteTool, CreateFilledRegionTool, KeynoteLegend, PlaceImagesTool, " +
                    "EditImagesTool) as their neighbours are.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("add_text", "Place a text note at a point of a view.", TextNoteAddSchema()),
                    Op("edit_text", "Edit text notes (and move or retype labels).", TextNoteEditSchema()),
                    Op("replace_text", "Replace a span in every text note.", ReplaceTextSchema()),
                    Op("reference_plane", "Draw reference planes.", ReferencePlaneSchema()),
                    Op("filled_region", "Draw a filled or masking region.", FilledRegionSchema()),
                    Op("keynote_legend", "Make the keynote legend.", KeynoteLegendSchema()),
                    Op("place_images", "Place images or PDF pages.", PlaceImagesSchema()),
                    Op("edit_images", "Edit placed images.", EditImagesSchema())),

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
