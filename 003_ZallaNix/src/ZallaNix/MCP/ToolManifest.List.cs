/*
 * Builds the catalog of tools the server answers: BuildList returns a freshly assembled list of
 * JSON entries, one per tool, each pairing a name and description with flags and an input schema.
 * Simple tools go through Entry, while tools with several operations go through OpEntry, which
 * takes the keys all its ops share and then one Op per operation. EditModelGeometryEntry assembles
 * one such op entry from local helpers that reuse a single wall property set.
 * PlacementRequestSchema narrows the insert request schema for batch placements. The small Out
 * helpers describe the shape of the pipe-sizing results.
 */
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
            // The list follows a few steady conventions. Entry takes a name, a description, two
            // flags and a schema, and sometimes a timeout in seconds: 300 for export_sheets,
            // size_pipes and insert_family_instances_batch. Read tools pass true as the first
            // flag. The second flag is true only for resize_fittings, delete_elements, undo and
            // edit_load_settings. OpEntry takes a shared JObject of keys common to its ops, often
            // only `document`, and then the Op calls. edit_label is the only entry that passes a
            // ToolGate, through the overload that records it under GateKey. size_pipes reads a
            // feature flag for its output schema, so that schema can change between builds.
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
                Entry("set_pipes",
                    "Changes existing pipes in one undo step: resizes (diameter) keeping the fittings at their joined ends, sets the slope (the high end stays put), " +
                    "raises or lowers them (offsetFromLevel), re-types them (pipeTypeId, systemTypeId), and sets their pipe sizing settings: their own sizing table " +
                    "(sizingTableId, null for Same as Previous), sizeLocked and recirculation. " + MepSetReturns("pipe", true),
                    false, false, SetPipesSchema()),
                Entry("get_connectors",
                    "The connectors of pipes, ducts, fittings, fixtures, equipment and electrical elements (elementIds, or every element of categories / a system / a level): " +
                    "each connector's id, domain, type, system type, shape and size, flow and flow direction, position and direction, what it is joined to, its MEP system, " +
                    "a fixture's resolved connector loads, and an electrical connector's circuit. Read-only.",
                    true, false, GetConnectorsSchema()),

                // MEP systems, types and settings
                Entry("list_mep_systems",
                    "The piping and duct systems of the document, piping and duct together by default, each with its classification, type, base equipment, " +
                    "member count and flow, and a roll-up by classification over the whole list.",
                    true, false, ListMepSystemsSchema()),
                Entry("describe_mep_system",
                    "One system in full: its members, the open ends that keep it from closing, the members' flows against Revit's (flowCheck), and Revit's " +
                    "section analysis with the critical path. For deciding whether a system is complete, sized or overrun.",
                    true, false, DescribeMepSystemSchema()),
                Entry("create_mep_system",
                    "Makes a piping or duct system of a system type from elements (fixtures, terminals, equipment, or runs), optionally with base equipment and a name. " +
                    "A system needs at least one member besides its base equipment. Returns the system's summary.",
                    false, false, CreateMepSystemSchema()),
                Entry("edit_mep_system",
                    "Changes a system's membership (add / remove elements), its base (source) equipment and its name. Revit's rules are checked before anything is written: " +
                    "a member still piped into the network, or a change that would empty the system, is refused with the way out. Returns {before, after}.",
                    false, false, EditMepSystemSchema()),
                Entry("move_to_mep_system",
                    "Moves part of a piping or duct system onto another system type: the part beyond a joint (startElementId + boundaryElementId) or an explicit set " +
                    "(elementIds). Its joints to the rest are cut, the source system is divided, and the part's runs take the target type (systemTypeId: a system of its own; " +
                    "systemId: that system's type). dryRun (the default) only reports what would move and which joints would be cut.",
                    false, false, MoveToMepSystemSchema()),
                Entry("list_piping_types",
                    "The pipe types (with their sizes, routing preference segments and fittings, and which is the default), the flex pipe types and the piping system types.",
                    true, false, DocOnly()),
                Entry("list_duct_types",
                    "The duct types with their shape, default flag, preferred junction and routing fittings; the flex duct types; the mechanical system types; " +
                    "and, with includeSizes, the project's duct sizes by shape.",
                    true, false, ListDuctTypesSchema()),
                Entry("list_pipe_segments",
                    "The pipe segments (material, schedule, roughness, and with includeSizes each nominal, inside and outside diameter) and the pipe schedule types, ids included.",
                    true, false, ListPipeSegmentsSchema()),
                Entry("list_fluid_types",
                    "The fluid types, each with whether a system type uses it and its temperature rows with viscosity and density.",
                    true, false, ListFluidTypesSchema()),
                Entry("list_insulation_types",
                    "The pipe insulation, duct insulation and duct lining types, each sorted by name with its type id.",
                    true, false, DocOnly()),
                Entry("describe_routing_preferences",
                    "A pipe or duct type's routing preferences: the preferred junction and, per group (segments, elbows, junctions, crosses, transitions, unions, " +
                    "mechanical joints, caps), its rules in order with their part and size range.",
                    true, false, CurveTypeSchema("The pipe or duct type (list_piping_types / list_duct_types).")),
                OpEntry("edit_mep_settings",
                    "MEP settings: routing_preferences (a pipe or duct type's rules: add, remove, clear, preferred junction, optionally on a copy), pipe_segment (a segment's " +
                    "sizes and roughness, or a new segment), fluid_type (a fluid's temperature rows, or a new fluid), system_type (a system type's abbreviation, fluid, " +
                    "graphics, material and calculation level, or a new one), duct_sizes (the project's duct sizes of a shape), gas_preset (a natural gas system type and " +
                    "pipe type; the op name is derived from GasPresetTool, no string in the code names it). Each is one undo step.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("routing_preferences", "Change a pipe or duct type's routing preference rules and preferred junction; newTypeName changes a copy.", RoutingPreferencesOpSchema()),
                    Op("pipe_segment", "Add or remove a segment's sizes and set its roughness; without segmentId, make a new segment from a material and schedule. " +
                        "A new segment is used once a pipe type's routing preferences list it.", PipeSegmentOpSchema()),
                    Op("fluid_type", "Add or remove a fluid's temperature rows (viscosity and density), rename it, or make a new fluid (optionally a copy). " +
                        "A row a system type rides on is not removed unless addTemperatures replaces it.", FluidTypeOpSchema()),
                    Op("system_type", "Change a piping or duct system type (abbreviation, fluid and fluid temperature, line color, weight and pattern, material, " +
                        "calculation level, name), or make one: a copy of duplicateFromSystemTypeId, or a new one of a classification.", SystemTypeOpSchema()),
                    Op("duct_sizes", "Add or remove the project's duct sizes of one shape.", DuctSizesOpSchema()),
                    Op("gas_preset", "A natural gas system type and a pipe type for it (a copy of the most steel-like pipe type, or fromPipeTypeId), reusing either " +
                        "when it exists; the project's gas fluid if it has one.", GasPresetOpSchema())),


                // Pipe sizing
                Entry("size_pipes",
                    "Sizes a run of pipes from one of its pipes: the run is read from its source (or, for a drain, its outlet), every pipe gets its loads, its sizing table " +
                    "and the size the table gives, and the summary and notes say what was left out and why. With apply the pipes are resized and their loads and flow " +
                    "parameters saved, in one undo entry. Set the tables up first (edit_pipe_sizing_tables) and the fixtures' loads (edit_connector_loads).",
                    false, false, SizePipesSchema(), timeoutSeconds: 300,
                    outputSchema: SizePipesOut(FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator))),
                Entry("list_pipe_sizing_tables",
                    "The project's pipe sizing tables, each with its system type, segment, active flag, vertical angle, rows and the rule it breaks if any, the schedule labels " +
                    "it is drawn with, and the sizes of its segment it has no row for; every piping system type's load categories and base load unit; the fixture mappings " +
                    "and the demand curves. Read-only.",
                    true, false, ListPipeSizingTablesSchema()),
                Entry("check_linked_fixtures",
                    "Compares every engineer's fixture stand-in with the architect's fixture in the linked model, and lists every architect's fixture that has no stand-in: " +
                    "moved, rotated, typeChanged (op follow), replaced (op adopt, then follow), deleted (op unlink), standInMoved, linkMissing. Read-only.",
                    true, false, CheckLinkedFixturesSchema()),
                OpEntry("edit_linked_fixtures",
                    "Keeps the sizing stand-ins in this model tied to the architect's fixtures in linked models: op place makes a stand-in, of the family and type the " +
                    "fixture mappings name, for every linked fixture that has none yet; op adopt links stand-ins already placed, without moving them; op follow moves (and, " +
                    "when the mapping names another type, retypes) linked stand-ins to their fixture; op accept restamps stand-ins against their fixture where they are now; " +
                    "op unlink removes the stamp.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("place", "Place a stand-in for each linked fixture that has none.", LinkedFixturesPlaceSchema()),
                    Op("adopt", "Link stand-ins already placed to their linked fixtures.", LinkedFixturesAdoptSchema()),
                    Op("follow", "Move (and retype) stand-ins to their linked fixture.", StandInIdsSchema("The linked stand-ins to move")),
                    Op("accept", "Restamp stand-ins where they stand now.", StandInIdsSchema("The linked stand-ins to restamp")),
                    Op("unlink", "Remove the link stamp from stand-ins.", StandInIdsSchema("The stand-ins to unlink"))),
                // These handlers name the ribbon commands (their undo names) and PipeSizingCommandShared, which come
                // into the build with DMCommand.CheckProjectDocument's licence check (DMLicense and Main).
                OpEntry("edit_pipe_sizing_tables",
                    "Creates, copies, edits and deletes the project's pipe sizing tables, load categories, demand curves and fixture mappings, draws a table in a view, " +
                    "and saves or loads the settings as a file. A table belongs to a piping system type and a pipe segment: a row per nominal size, with the most a " +
                    "horizontal and a vertical pipe of that size may carry in the system type's base load unit. A table that breaks a sizing rule is refused with the rule " +
                    "named. Every drawn table follows its table. Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("create_table", "Make a sizing table for a system type and segment.", CreateTableSchema()),
                    Op("edit_table", "Change a table's settings, rows and schedule labels.", EditTableSchema()),
                    Op("copy_table", "Copy a table, to another system type or segment too.", CopyTableSchema()),
                    Op("delete_table", "Delete a table (not the last of its system type and segment).", TableIdSchema("The table to delete.")),
                    Op("set_categories", "Set a system type's load categories.", SetCategoriesSchema()),
                    Op("set_fixture_mappings", "Set the fixture mapping table.", SetFixtureMappingsSchema()),
                    Op("delete_orphaned_categories", "Delete the load categories of system types the project no longer has.",
                        Schema(new JObject { ["systemTypeName"] = Str("Only those of this system type name.") })),
                    Op("set_demand_curve", "Make or replace a demand curve.", SetDemandCurveSchema()),
                    Op("delete_demand_curve", "Delete a demand curve no category uses.", Schema(new JObject { ["name"] = Str("The curve.") }, "name")),
                    Op("import_settings", "Load the settings from a file.", SettingsFileSchema(true)),
                    Op("insert_schedule", "Draw a table in a view with detail lines and text.", InsertScheduleSchema()),
                    Op("save_settings", "Save the settings to a file.", SettingsFileSchema(false))),
                Entry("describe_project_options",
                    "The Pipe Sizing Tables project options: the text types, line styles and column widths the sizing tables are drawn with, each with its value and default; " +
                    "options asked for by name come with the project's choices. Read-only.",
                    true, false, DescribeProjectOptionsSchema()),
                Entry("set_project_options",
                    "Sets Pipe Sizing Tables project options and redraws the drawn tables straight away. Every name and value is checked first, so a bad one sets nothing.",
                    false, false, SetProjectOptionsSchema()),
                Entry("describe_connector_loads",
                    "The connector loads of a family: of placed fixtures (instanceIds: each fixture's resolved values, its overrides and the family's), of a project family " +
                    "(familyId or typeId: each connector and type's values, its settings and the systems it allows), or of an open family document. Read-only.",
                    true, false, DescribeConnectorLoadsSchema()),
                Entry("edit_connector_loads",
                    "What load values a pipe connector gives size_pipes, by the project's load category names: on a family (familyId or typeId; opened, edited and loaded " +
                    "back in one undo entry) its types' values per connector and totals, connector names, systems, directions and sizes; on placed fixtures (instanceIds) " +
                    "overrides of their values and flush valve flag; or in an open family document.",
                    false, false, EditConnectorLoadsSchema()),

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
                    "every text note at once (dryRun shows each change first; tags are counted, not changed); op tag tags elements " +
                    "in a view (by id or by category); op reference_plane " +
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
                    Op("tag", "Tag elements in a view.", TagElementsSchema()),
                    Op("reference_plane", "Draw reference planes.", ReferencePlaneSchema()),
                    Op("filled_region", "Draw a filled or masking region.", FilledRegionSchema()),
                    Op("keynote_legend", "Make the keynote legend.", KeynoteLegendSchema()),
                    Op("place_images", "Place images or PDF pages.", PlaceImagesSchema()),
                    Op("edit_images", "Edit placed images.", EditImagesSchema())),

                // Elements, parameters, families and model geometry
                EditModelGeometryEntry(),
                Entry("set_parameter",
                    "Write one parameter of one element, or the same parameter on several elements in one call. The write runs on " +
                    "Revit's main thread inside a transaction group that is assimilated on success and rolled back on failure (one " +
                    "undo entry). `parameter` is a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name. " +
                    "A length, area, angle… takes a number in the reporting unit (ft or m for lengths) or text with its unit " +
                    "('300 mm', '2 ft'); the answer echoes the value read back ({value, unit, display}) and unitApplied. A type " +
                    "parameter is set on the TYPE's id; an ElementId parameter takes an id or a type's name. A parameter that already " +
                    "has the value is not written (unchanged:true). Read-only parameters are refused (-32602 kind ReadOnly), as are " +
                    "parameters the product computes or owns (-32010). " + SetParamListNote,
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["elementId"] = Int("The element to write (an instance, or a TYPE's id for a type parameter)."),
                        ["elementIds"] = SetParamIdsArg(),
                        ["edits"] = SetParamEditsArg(),
                        ["parameter"] = Str("BuiltInParameter name (ALL_MODEL_MARK), shared-parameter GUID, or display name ('Comments')."),
                        ["value"] = new JObject { ["type"] = new JArray("string", "number", "boolean", "null"), ["description"] = "The value: text, a number (in the reporting unit), a value with its unit, true/false for Yes/No, an id or a type name for an ElementId parameter." },
                        ["stopOnError"] = StopOnErrorArg("element"),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    })),
                Entry("delete_elements",
                    "Deletes the Revit elements you list; their dependents go with them. Before anything is removed, the delete is " +
                    "probed inside a transaction that is always rolled back: the probe shows which dependents a real delete also " +
                    "removes (alsoDeleted, up to 100 entries, always counted by category in alsoDeletedByCategory) and whether Revit " +
                    "refuses it. dryRun returns that probe and deletes nothing. A family instance nested in another family's instance " +
                    "is refused with guidance (cannotDelete). After a real delete, circuits left with no loads are reported as " +
                    "orphanedCircuits; with deleteOrphanedCircuits they are deleted too. One undo entry (undo brings it all back). " +
                    "Returns {requestedCount, deletedCount, deletedElementIds, notFoundElementIds, orphanedCircuits, alsoDeleted…}.",
                    false, true, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["elementIds"] = Arr("integer", "The elements to delete."),
                        ["dryRun"] = Bool("true: report what a delete would remove (the requested elements and their dependents) and change nothing."),
                        ["deleteOrphanedCircuits"] = Bool("Also delete circuits this delete leaves with no loads. Default false: they stay as spares and are listed."),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    }, "elementIds")),
                Entry("undo",
                    "Undoes the last change in the ACTIVE document, as Revit's Undo does (each MCP write is one undo entry). Revit's " +
                    "Undo is posted and the tool waits up to 10 s for the document to report the undone change: transactionNames is what " +
                    "it reverted, removedElementIds the elements undo deleted (the undone step had made them), restoredElements the ones " +
                    "it brought back. undone:false means nothing was undone in time (nothing to undo, or Revit busy in an edit mode or a " +
                    "dialog): check before calling it again.",
                    false, true, Schema(new JObject { ["revitInstanceId"] = Int(PidDesc) })),
                Entry("rename_type",
                    "Renames a type in a PROJECT: a family type (FamilySymbol) or a system family type (wall, floor, pipe type…). " +
                    "Identify it by typeId, or by familyName + typeName. Every placed element follows the new name and nothing is left " +
                    "behind; the family's .rfa on disk is unchanged. Names Revit refuses (\\ : { } [ ] | ; < > ? ` ~) are refused first. " +
                    "Inside an open family document use edit_family op rename_type instead.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["typeId"] = Int("The TYPE's id (get_element_data on an instance reports it)."),
                        ["familyName"] = Str("With typeName, instead of typeId: the loaded family."),
                        ["typeName"] = Str("With familyName: the type's current name."),
                        ["newName"] = Str("The new name."),
                        ["document"] = Str(DocDesc),
                    }, "newName")),
                Entry("get_face_references",
                    "The faces of one element (optionally one inside a Revit link, with linkInstanceId), or a reference plane's own " +
                    "description. Each face has a faceId (its stable Reference, valid in the host document) plus its normal, area, UV " +
                    "center, center point and bbox, in the document's length unit. nearPoint sorts the faces by distance to it (and " +
                    "maxDistance drops the far ones); verticalOnly keeps wall-like faces. Read-only.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["elementId"] = Int("The element (a wall, floor, ceiling, family instance…) or a reference plane."),
                        ["linkInstanceId"] = Int("A RevitLinkInstance: elementId is then an id in that linked document; faceIds and points come back in host terms."),
                        ["verticalOnly"] = Bool("Only faces whose normal is mostly horizontal (wall faces)."),
                        ["nearPoint"] = WithDesc(XyzSchema(), "Order the faces by distance to this point (document length unit); faces it does not project onto are left out."),
                        ["maxDistance"] = NumOrStr("With nearPoint: leave out faces farther than this (document length unit, or with its unit)."),
                        ["document"] = Str(DocDesc),
                    }, "elementId")),
                Entry("insert_family_instances_batch",
                    "Places many family instances in one transaction group and one round-trip. Each requests[] item is one placement: " +
                    "a type (symbolId, from list_family_symbols) at a location on a level, optionally hosted on a wall (hostElementId; " +
                    "doors and windows need one), turned by rotationZDegrees, with initial parameter values written and read back " +
                    "(appliedParameters). stopOnError defaults to true: when an item fails, every placement made so far is rolled back, " +
                    "the rest are reported as skipped and insertedCount is 0. With stopOnError=false the batch goes on and each failed " +
                    "item carries its own {error, errorKind}. At most 500 requests per call. " + InsertParamCheck,
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["requests"] = ArrObj(PlacementRequestSchema(), "The placements, one object each."),
                        ["stopOnError"] = Bool("Default true: the first failure rolls the whole batch back. false keeps the placements that work."),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    }, "requests"), 300),
                Entry("list_family_symbols",
                    "Catalogs the placeable family types (FamilySymbols) with their ids for insert_family_instances_batch. Filters narrow " +
                    "by category (a BuiltInCategory name), family name and type name (substrings). detail 'families' gives one entry per " +
                    "FAMILY with its type count (the cheapest way to see what is loaded); 'ids' symbolId + family/type name only; " +
                    "'standard' (default) adds category, isActive and placementType. Read-only.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["category"] = Str("A BuiltInCategory name, e.g. OST_GenericModel, OST_Furniture, OST_Doors, OST_PlumbingFixtures."),
                        ["familyNameFilter"] = Str("Only families whose name contains this (case-insensitive)."),
                        ["typeNameFilter"] = Str("Only types whose name contains this (case-insensitive)."),
                        ["detail"] = StrEnum("How much to return per entry.", new[] { "families", "ids", "standard" }, "standard"),
                        ["maxResults"] = Int("Most entries to return (default 50)."),
                        ["document"] = Str(DocDesc),
                        ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                    })),
                OpEntry("transform_elements",
                    "Turns, flips, mirrors and copies placed elements. rotate turns them about a line (each about its own position by " +
                    "default); flip works the family's flip controls (facing / hand / work plane) and a wall's orientation; mirror " +
                    "reflects them across a plane (moving them, or making mirrored copies); copy_to_levels copies them to other levels " +
                    "by the levels' elevation difference; rehost (experimental) rebuilds hosted family instances on another host; copy " +
                    "and move copy or move them by a translation, or take view-specific elements (annotation) from their view into another view. Each call is one undo entry " +
                    "and reports where every element ended up.",
                    false, false,
                    new JObject
                    {
                        ["elementIds"] = Arr("integer", "The elements to act on."),
                        ["document"] = Str(DocDesc),
                    },
                    Op("rotate",
                        "Turn the elements by angleDegrees (or angleRadians) about axisDirection (default vertical). Without axisPoint each " +
                        "element turns about its own position (a face-hosted one about its host face normal); with axisPoint all turn " +
                        "about that one line. A bare `angle` is refused.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to turn."),
                            ["angleDegrees"] = Num("The angle in degrees; positive is counter-clockwise looking down the axis."),
                            ["angleRadians"] = Num("The angle in radians (instead of angleDegrees)."),
                            ["axisPoint"] = WithDesc(XyzSchema(), "Optional: a point on the axis (document length unit). Omit to turn each element about itself."),
                            ["axisDirection"] = WithDesc(XyzSchema(), "Optional: the axis direction (default {0,0,1})."),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds"),
                        @"{""op"":""rotate"",""elementIds"":[123],""angleDegrees"":90}"),
                    Op("flip",
                        "Work the flip controls: flip 'facing', 'hand', 'both' or 'workPlane' on family instances that have them, or " +
                        "faceToward (a point) to make each element face it. A wall flips its orientation (flip 'facing' or faceToward).",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to flip."),
                            ["flip"] = StrEnum("Which control.", new[] { "facing", "hand", "both", "workPlane" }),
                            ["faceToward"] = WithDesc(XyzSchema(), "A point the elements should face; flips the facing of those facing away. Combines only with flip 'hand'."),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds")),
                    Op("mirror",
                        "Reflect the elements across the plane through planeOrigin with normal planeNormal. By default the originals MOVE " +
                        "to their mirrored position; mirrorCopies:true keeps them and makes reflected copies (paired with their sources). " +
                        "All-or-nothing.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to mirror."),
                            ["planeOrigin"] = WithDesc(XyzSchema(), "A point on the mirror plane (document length unit)."),
                            ["planeNormal"] = WithDesc(XyzSchema(), "The mirror plane's normal (unitless), e.g. {1,0,0} mirrors across a plane parallel to YZ."),
                            ["mirrorCopies"] = Bool("true: keep the originals and create mirrored copies. Default false."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds", "planeOrigin", "planeNormal")),
                    Op("copy_to_levels",
                        "Copy the elements to each target level, once per level, offset by (target level elevation - source level " +
                        "elevation) along Z. The source level is the elements' own level (or sourceLevelId). Face-hosted elements the " +
                        "offset would take off their host face are refused (kind OffHostTranslation) unless allowOffHostTranslation. " +
                        "stopOnError (default true) rolls every level back on the first failure.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to copy."),
                            ["targetLevels"] = Arr("integer", "The Level ids to copy to (list_levels)."),
                            ["sourceLevelId"] = Int("The level the offsets are measured from; default the elements' own level."),
                            ["stopOnError"] = Bool("Default true: all-or-nothing. false: copy to the levels that can, report the others."),
                            ["allowOffHostTranslation"] = Bool("Copy face-hosted elements anyway (their copies stay hosted to the source face)."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                        }, "elementIds", "targetLevels"),
                        @"{""op"":""copy_to_levels"",""elementIds"":[123],""targetLevels"":[456]}"),
                    Op("rehost",
                        "EXPERIMENTAL: put hosted family instances (devices, fixtures, doors; face- or work-plane-based families) on " +
                        "another host: hostElementId (a wall, floor, ceiling, roof or reference plane of this document; with " +
                        "hostLinkInstanceId, an element inside that link) or hostFaceId (a faceId from get_face_references). Revit has " +
                        "no API for it, so each element is deleted and rebuilt on the new host with what is attached to it (parameters, " +
                        "stored data, tags, dimensions, wires, circuits and their paths, connections, system base, view graphics, a " +
                        "panel's circuits and schedules, the elements hosted on it): its ELEMENT ID CHANGES (idMap old -> new) and what " +
                        "could not be rebuilt is listed in each element's lost[]. Each keeps its point, projected onto the new host, " +
                        "unless location is given (one element only). Keynote tags stop it unless keynoteTags is 'drop'. dryRun carries " +
                        "it out and rolls it back. Pass reviewRequired on to the user.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The hosted family instances to put on the new host."),
                            ["hostElementId"] = Int("The new host: a wall, floor, ceiling, roof or reference plane of this document; with hostLinkInstanceId, the element's id inside that link."),
                            ["hostLinkInstanceId"] = Int("The RevitLinkInstance holding hostElementId; a face-based family goes onto its face nearest each element."),
                            ["hostFaceId"] = Str("Instead of hostElementId: the face to host on, a faceId from get_face_references (face-based families)."),
                            ["location"] = WithDesc(XyzSchema(), "One element only: where it goes (document length unit), projected onto the new host. Default: its own point."),
                            ["levelId"] = Int("The level the new instance takes (list_levels). Default: its host's level."),
                            ["keynoteTags"] = StrEnum("Keynote tags on the elements, which Revit's API cannot place: 'refuse' stops the call; 'drop' goes ahead and lists each in lost[] to re-place by hand.", new[] { "refuse", "drop" }, "refuse"),
                            ["dryRun"] = Bool("true: carry the rehost out and roll it back, reporting what it would restore and lose."),
                            ["document"] = Str(DocDesc),
                        }, "elementIds"),
                        @"{""op"":""rehost"",""elementIds"":[123],""hostElementId"":456}"),
                    Op("copy",
                        "Copy the elements (model or view-specific, in a project or the familyDocument) by translation, count times: " +
                        "the k-th copy is k × translation away. With targetViewId, copy view-specific elements (annotation) into another view.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to copy."),
                            ["targetViewId"] = Int(TargetViewIdDesc("Copies")),
                            ["translation"] = WithDesc(XyzSchema(), "The shift of each copy (document length unit); required without targetViewId."),
                            ["count"] = Int("How many copies (default 1), the k-th shifted by k × translation. Not with targetViewId."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds"),
                        @"{""op"":""copy"",""elementIds"":[123],""translation"":{""x"":5,""y"":0,""z"":0},""count"":2}"),
                    Op("move",
                        "Move the elements (model or view-specific, in a project or the familyDocument) by translation. A face-hosted element " +
                        "the translation takes off its host face is refused (kind OffHostTranslation) unless allowOffHostTranslation. " +
                        "With targetViewId, move view-specific elements (annotation) into another view: the sources are deleted once copied, so their ids change.",
                        Schema(new JObject
                        {
                            ["elementIds"] = Arr("integer", "The elements to move."),
                            ["targetViewId"] = Int(TargetViewIdDesc("Moves")),
                            ["translation"] = WithDesc(XyzSchema(), "The shift (document length unit); required without targetViewId."),
                            ["allowOffHostTranslation"] = Bool("Without targetViewId: move face-hosted elements off their host face anyway (they stay hosted to it)."),
                            ["detail"] = CopyDetailArg(),
                            ["document"] = Str(DocDesc),
                            ["familyDocument"] = Str(FamilyDocOnGenericDesc),
                        }, "elementIds"),
                        @"{""op"":""move"",""elementIds"":[123],""translation"":{""x"":5,""y"":0,""z"":0}}")),
                OpEntry("edit_family",
                    "Edits the types of a family: create_type adds a type (copying another type's values), rename_type renames one, " +
                    "delete_type deletes one, category re-categorises the family. familyDocument names the family: an open family " +
                    "document, or a family loaded in the project, which is then opened from it in the background. The change is made " +
                    "in the FAMILY document; the project's types follow only when the family is loaded back into it.",
                    false, false,
                    new JObject
                    {
                        ["familyDocument"] = Str(FamilyDocDesc + " A family loaded in the project may be named too: it is opened from the project."),
                        ["document"] = Str("The project to open the family from, when familyDocument names a loaded family and several projects are open."),
                    },
                    Op("create_type",
                        "Create a new family type; it becomes current and COPIES its values from copyFrom (default the current type), " +
                        "so a placed instance of it does not silently inherit someone else's sizes.",
                        Schema(new JObject
                        {
                            ["name"] = Str("The new type's name (unique in the family)."),
                            ["copyFrom"] = Str("The type whose values the new one takes (default the current type)."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "name"),
                        @"{""op"":""create_type"",""familyDocument"":""Box"",""name"":""3' x 3'"",""copyFrom"":""2' x 2'""}"),
                    Op("rename_type",
                        "Rename a family type. Type names are unique within a family; a project that already has the family keeps the " +
                        "old name for placed instances when the family is loaded back.",
                        Schema(new JObject
                        {
                            ["familyType"] = Str("The type to rename."),
                            ["newName"] = Str("Its new name."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "familyType", "newName")),
                    Op("delete_type",
                        "Delete a family type. A family keeps at least one type.",
                        Schema(new JObject
                        {
                            ["familyType"] = Str("The type to delete."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "familyType")),
                    Op("category",
                        "Re-categorise the family, as Revit's Family Category dialog does: model categories inter-convert, annotation " +
                        "categories inter-convert, not across.",
                        Schema(new JObject
                        {
                            ["category"] = Str("A BuiltInCategory name (OST_GenericModel, OST_Furniture…) or the category's display name."),
                            ["familyDocument"] = Str(FamilyDocDesc),
                        }, "category"))),
                OpEntry("manage_parameters",
                    "Project parameters and the shared-parameter file: bind binds a SHARED parameter to categories as a project " +
                    "parameter (instance or type); unbind removes a project parameter's binding (and every value it held); " +
                    "set_shared_file points Revit at a shared-parameter file (an application-wide setting).",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("bind",
                        "Bind a shared parameter (by name or GUID, from the shared-parameter file) to categories as a project parameter. " +
                        "bindingType is required ('Instance' or 'Type'); it cannot be changed later without losing every value. " +
                        "categoryMode 'add' (default) adds to an existing binding's categories, 'replace' sets them. Every element of " +
                        "those categories then carries the parameter (set it with set_parameter).",
                        Schema(new JObject
                        {
                            ["sharedParameterName"] = Str("The definition's name or GUID in the shared-parameter file."),
                            ["sharedParameterGroup"] = Str("The file's group the definition is in, when its name is in several."),
                            ["sharedParameterFile"] = Str(SharedFileArgDesc),
                            ["bindingType"] = StrEnum("Instance: each element carries its own value. Type: one value per type.", new[] { "Instance", "Type" }),
                            ["categories"] = Arr("string", "BuiltInCategory names (OST_PipeCurves, OST_PlumbingFixtures…) or category names."),
                            ["categoryMode"] = StrEnum("add (default) or replace an existing binding's categories.", new[] { "add", "replace" }, "add"),
                            ["group"] = Str("The parameter group it shows under (a GroupTypeId name: Data, IdentityData, Mechanical, Plumbing…). Default Data, or the existing binding's group."),
                            ["document"] = Str(DocDesc),
                        }, "sharedParameterName", "bindingType", "categories"),
                        @"{""op"":""bind"",""sharedParameterName"":""Insulation Code"",""bindingType"":""Instance"",""categories"":[""OST_PipeCurves""]}"),
                    Op("unbind",
                        "Remove a project parameter's binding: the parameter and every value it held on its categories are deleted from " +
                        "this project. The product's own shared parameters are refused.",
                        Schema(new JObject
                        {
                            ["parameter"] = Str("The project parameter's name, or a shared-parameter GUID."),
                            ["document"] = Str(DocDesc),
                        }, "parameter")),
                    Op("set_shared_file",
                        "Point Revit at a shared-parameter file (Manage > Shared Parameters): an absolute path, 'DorleRa' for the product's " +
                        "own file, or \"\" for none. create:true starts a new empty file; restore:true puts back a previousFilePath. " +
                        "Reports the file's groups and parameter count.",
                        Schema(new JObject
                        {
                            ["filePath"] = Str("Absolute path of a shared-parameter .txt, 'DorleRa', or \"\"."),
                            ["create"] = Bool("Create the file (empty) when it does not exist."),
                            ["restore"] = Bool("Set filePath back as it was (a previousFilePath), touching no file."),
                        }, "filePath"))),
                OpEntry("edit_project_settings",
                    "Project-wide settings: area_volume (Area and Volume Computations: whether volumes are computed and where the room " +
                    "boundary is measured), location (the geographic location: place, latitude, longitude, time zone, angle to true " +
                    "north), keynote_file (load the keynote table from a file, or reload it), text_type (a text type's format, or a new " +
                    "text type). Each returns {before, after}; one undo entry.",
                    false, false,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("area_volume",
                        "Whether volumes are computed (Revit's heating and cooling loads need rooms and spaces to have volumes), and where " +
                        "the room boundary is measured.",
                        Schema(new JObject
                        {
                            ["computeVolumes"] = Bool("true: areas and volumes; false: areas only."),
                            ["roomBoundaryLocation"] = StrEnum("Where the room boundary is measured.", new[] { "Finish", "Center", "CoreBoundary", "CoreCenter" }),
                            ["document"] = Str(DocDesc),
                        })),
                    Op("location",
                        "The geographic location (Manage > Location). Weather design temperatures cannot be read or set through Revit's API.",
                        Schema(new JObject
                        {
                            ["placeName"] = Str("The place name."),
                            ["latitudeDegrees"] = Num("Latitude, -90 to 90 (north positive)."),
                            ["longitudeDegrees"] = Num("Longitude, -180 to 180 (east positive)."),
                            ["timeZoneHours"] = Num("UTC offset in hours, -12 to 14."),
                            ["angleToTrueNorthDegrees"] = Num("The project's angle to true north, degrees."),
                            ["document"] = Str(DocDesc),
                        })),
                    Op("keynote_file",
                        "Load the keynote table from a file (path, absolute or relative to the saved project) or read the current file " +
                        "again (reload:true). A keynote file is tab-separated text with Windows (CRLF) line ends: key, text, parent key. " +
                        "A file Revit cannot read, or one with no entries, changes nothing and says why.",
                        Schema(new JObject
                        {
                            ["path"] = Str("The keynote file (a full path on the Revit machine)."),
                            ["reload"] = Bool("true: read the current keynote file again (instead of path)."),
                            ["pathType"] = StrEnum("How the path is stored.", new[] { "absolute", "relative" }, "absolute"),
                            ["document"] = Str(DocDesc),
                        })),
                    Op("text_type",
                        "Change one text type's format, or create a text type of a given name (copying duplicateFromTextTypeId, else " +
                        "the default text type): font, size, bold, italic, underline, width factor, color, line weight, background, " +
                        "border, leader/border offset, tab size and leader arrowhead. Sizes are on paper, in inches or millimetres.",
                        Schema(new JObject
                        {
                            ["textTypeId"] = Int("The text type to change."),
                            ["name"] = Str("Instead of textTypeId: the text type of this name, made when there is none."),
                            ["newName"] = Str("Rename it (or name the new one)."),
                            ["duplicateFromTextTypeId"] = Int("A new type copies this one (default the project's default text type)."),
                            ["font"] = Str("The font name."),
                            ["sizeInches"] = Num("Text size on paper, inches."),
                            ["sizeMm"] = Num("Text size on paper, millimetres."),
                            ["bold"] = Bool("Bold."),
                            ["italic"] = Bool("Italic."),
                            ["underline"] = Bool("Underline."),
                            ["widthFactor"] = Num("Width factor (1 = normal)."),
                            ["color"] = Str("'#RRGGBB', 'R,G,B' or a color name."),
                            ["lineWeight"] = Int("Line weight, 1 to 16."),
                            ["background"] = StrEnum("The text's background.", new[] { "opaque", "transparent" }),
                            ["showBorder"] = Bool("Draw a border around the text."),
                            ["leaderBorderOffsetInches"] = Num("Leader/border offset on paper, inches."),
                            ["leaderBorderOffsetMm"] = Num("Leader/border offset on paper, millimetres."),
                            ["tabSizeInches"] = Num("Tab size on paper, inches."),
                            ["tabSizeMm"] = Num("Tab size on paper, millimetres."),
                            ["leaderArrowhead"] = Str("An arrowhead type by name or id, or 'none'."),
                            ["makeDefault"] = Bool("Make it the project's default text type."),
                            ["document"] = Str(DocDesc),
                        }))),

                // Energy model and loads
                Entry("describe_energy_model",
                    "The energy model (analytical spaces, surfaces and openings) that run_load_analysis and Systems Analysis read. " +
                    "The point of the tool is the per-space problem list: a space with no usable floor surface gets floor area 0, so its lights and " +
                    "equipment are dropped. Per analytical space: its MEP space, area and volume, surfaces and openings by type with their areas, " +
                    "exterior wall area by orientation, and problems; a summary counts spaces, surfaces and openings and names MEP spaces without an " +
                    "analytical space. rebuild 'analysisMode' / 'spaces' / 'buildingElements' first (re)creates the energy model (one undo entry); " +
                    "'no' (default) only reads it. includeSurfaces lists each surface (type, area, azimuth, tilt, adjacent space, openings).",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["rebuild"] = StrEnum("Recreate the energy model first: 'analysisMode' (as Energy Settings' analysis mode says), 'spaces' (from rooms or spaces), 'buildingElements'. Default 'no'.",
                            new[] { "no", "analysisMode", "spaces", "buildingElements" }, "no"),
                        ["simplifyCurtainSystems"] = Bool("With rebuild: simplify curtain systems to one opening."),
                        ["includeShadingSurfaces"] = Bool("With rebuild: include shading surfaces."),
                        ["includeSurfaces"] = Bool("List each space's surfaces and openings. Default false."),
                        ["nameFilter"] = Str("Only analytical spaces whose name, number or space name contains this (case-insensitive)."),
                        ["spaceIds"] = Arr("integer", "Only the analytical spaces of these MEP spaces."),
                        ["maxResults"] = Int("Most spaces to return (default 50)."),
                        ["document"] = Str(DocDesc),
                    })),
                Entry("describe_load_settings",
                    "Read-only description of the document's energy-analysis configuration: checks (what a load calculation would hit: volume " +
                    "computation, unenclosed or unplaced spaces, space types without schedules, a missing building type), energy_settings, " +
                    "constructions (the building's construction set and the space construction sets), building_types, space_types (with the " +
                    "schedules in use), zone_equipment, analytical_systems and systems_analysis (workflows and report views). sections picks them " +
                    "(default ['checks','energy_settings']). Names only by default; names:['Office'] or detail 'complete' trade that for depth " +
                    "(set points, occupancy, loads, outdoor air, schedules).",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["sections"] = new JObject
                        {
                            ["type"] = "array", ["description"] = "The sections to describe. Default ['checks','energy_settings'].",
                            ["items"] = new JObject { ["type"] = "string", ["enum"] = new JArray(ZallaNix.MCP.Tools.DescribeLoadSettingsTool.Sections) },
                        },
                        ["names"] = Arr("string", "Only the building / space types with these names or ids, described completely."),
                        ["detail"] = StrEnum("'standard' (names, default) or 'complete'.", new[] { "standard", "complete" }, "standard"),
                        ["includeOptions"] = Bool("constructions: list each construction type's available constructions with U-values."),
                        ["constructionTypes"] = new JObject
                        {
                            ["type"] = "array", ["description"] = "constructions: only these construction types.",
                            ["items"] = StrEnumOf<Autodesk.Revit.DB.Analysis.ConstructionType>("A construction type."),
                        },
                        ["maxResults"] = Int("Most types / zone equipment to list per section (default 100)."),
                        ["document"] = Str(DocDesc),
                    })),
                OpEntry("edit_load_settings",
                    "Edits the project's load settings: op energy_settings writes Energy Settings fields (each value read before and after); " +
                    "space_type and building_type create, edit or delete a space or building type; building_construction creates, edits or deletes a " +
                    "construction set and points spaces at one; analytical_system creates, edits or deletes an air system or water loop; " +
                    "zone_equipment creates, edits or deletes zone equipment and says which spaces it serves. Each call is one transaction " +
                    "(one undo entry). describe_load_settings reads all of it.",
                    false, true,
                    new JObject { ["document"] = Str(DocDesc) },
                    Op("energy_settings",
                        "Writes the Energy Settings fields passed; the result says what each one was and is ({changedCount, changes:[{field, before, after}]}). " +
                        "Lengths, airflows and airflow densities are a number in the reporting unit or text with its unit; …Percent fields are percentages 0–100.",
                        Schema(new JObject
                        {
                            ["analysisMode"] = StrEnumOf<Autodesk.Revit.DB.Analysis.AnalysisMode>("The energy model's analysis mode."),
                            ["buildingType"] = NumOrStr("The building type (name or id)."),
                            ["buildingService"] = StrEnumOf<Autodesk.Revit.DB.Analysis.gbXMLServiceType>("Building service."),
                            ["buildingHvacSystem"] = StrEnumOf<Autodesk.Revit.DB.Analysis.gbXMLBuildingHVACSystem>("Building HVAC system."),
                            ["buildingOperatingSchedule"] = StrEnumOf<Autodesk.Revit.DB.Analysis.gbXMLBuildingOperatingSchedule>("Building operating schedule."),
                            ["buildingInfiltrationClass"] = StrEnumOf<Autodesk.Revit.DB.Analysis.HVACLoadConstructionClass>("Building infiltration class."),
                            ["reportType"] = StrEnumOf<Autodesk.Revit.DB.Analysis.HVACLoadLoadsReportType>("Loads report type."),
                            ["useLoadCredits"] = Bool("Use load credits (heating credits)."),
                            ["groundPlane"] = NumOrStr("The ground plane level (name or id)."),
                            ["projectPhase"] = NumOrStr("The project phase (name or id)."),
                            ["exportCategory"] = StrEnum("Export category.", new[] { "rooms", "spaces" }),
                            ["exportComplexity"] = StrEnumOf<Autodesk.Revit.DB.Analysis.gbXMLExportComplexity>("Export complexity."),
                            ["buildingEnvelope"] = StrEnumOf<Autodesk.Revit.DB.Analysis.gbXMLExportBuildingEnvelope>("How the building envelope is determined."),
                            ["includeThermalProperties"] = Bool("Include thermal properties."),
                            ["exportDefaults"] = Bool("Export default values."),
                            ["useCurrentViewOnly"] = Bool("Use the current view only."),
                            ["sliverSpaceTolerance"] = NumOrStr("Sliver space tolerance (length)."),
                            ["analyticalGridCellSize"] = NumOrStr("Analytical grid cell size (length)."),
                            ["useOutdoorAirPerPerson"] = Bool("Use outdoor air per person."),
                            ["outdoorAirPerPerson"] = NumOrStr("Outdoor air per person (airflow)."),
                            ["useOutdoorAirPerArea"] = Bool("Use outdoor air per area."),
                            ["outdoorAirPerArea"] = NumOrStr("Outdoor air per area (airflow density)."),
                            ["useAirChangesPerHour"] = Bool("Use air changes per hour."),
                            ["airChangesPerHour"] = Num("Outdoor air changes per hour."),
                            ["glazingPercent"] = NumOrStr("Target glazing percentage 0–95."),
                            ["sillHeight"] = NumOrStr("Target sill height (length)."),
                            ["isGlazingShaded"] = Bool("Glazing is shaded."),
                            ["shadeDepth"] = NumOrStr("Shade depth (length)."),
                            ["skylightPercent"] = NumOrStr("Target skylight percentage 0–95."),
                            ["skylightWidth"] = NumOrStr("Skylight width and depth (length)."),
                            ["dividePerimeter"] = Bool("Divide perimeter zones."),
                            ["coreOffset"] = NumOrStr("Core offset (length)."),
                        })),
                    TypeOp("space_type", "Creates, edits or deletes a space type (the loads of the spaces that use it); assignSpaceIds gives spaces this type.", true),
                    TypeOp("building_type", "Creates, edits or deletes a building type (the loads of spaces with no space type, and the building's hours).", false),
                    Op("building_construction",
                        "Creates, edits or deletes a construction set and (re)points spaces at one. action 'create' (name; duplicateFrom copies a set) and " +
                        "'delete' need one existing space to reach the sets through; 'edit' (constructionSetId or name; default the building's set) needs none. " +
                        "constructions picks per construction type one of the constructions offered (describe_load_settings sections ['constructions'] " +
                        "includeOptions:true lists them), overrides sets whether the type overrides the building's. Returns {created?|before, after, assignedSpaceIds?} or {deleted}.",
                        Schema(new JObject
                        {
                            ["action"] = StrEnum("What to do.", new[] { "create", "edit", "delete" }),
                            ["constructionSetId"] = NumOrStr("edit / delete: the set (id or name)."),
                            ["name"] = Str("create: the new set's name. Otherwise the set, by name."),
                            ["duplicateFrom"] = NumOrStr("create: copy this set (id or name)."),
                            ["constructions"] = Dict("Map of { constructionType: construction name or id }, e.g. {\"ExteriorWall\": \"Lightweight Construction - High Insulation\"}."),
                            ["overrides"] = new JObject
                            {
                                ["type"] = "object", ["description"] = "Map of { constructionType: true|false }: whether the set overrides the building's construction of that type.",
                                ["additionalProperties"] = new JObject { ["type"] = "boolean" },
                            },
                            ["assignSpaceIds"] = Arr("integer", "Spaces to give this construction set."),
                        }, "action")),
                    Op("analytical_system",
                        "Creates, edits or deletes an analytical system (an air system or a water loop), which zone equipment can reference. " +
                        "Returns {created?|before, after, warning?} or {deleted}.",
                        Schema(new JObject
                        {
                            ["action"] = StrEnum("What to do.", new[] { "create", "edit", "delete" }),
                            ["analyticalSystemId"] = NumOrStr("edit / delete: the system (id or name)."),
                            ["name"] = Str("create: the new system's name. Otherwise the system, by name."),
                            ["newName"] = Str("edit: rename."),
                            ["domain"] = StrEnum("create: AirSystem or WaterLoop.", new[] { "AirSystem", "WaterLoop" }),
                            ["fanType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirFanType>("Air system: fan type."),
                            ["coolingCoilType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirCoolingCoilType>("Air system: cooling coil type."),
                            ["heatingCoilType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirHeatingCoilType>("Air system: heating coil type."),
                            ["preheatCoilType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirHeatingCoilType>("Air system: preheat coil type."),
                            ["heatExchangerType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirHeatExchangerType>("Air system: heat exchanger type."),
                            ["chilledWaterLoopId"] = Int("Air system: its chilled water loop (0 clears)."),
                            ["heatingHotWaterLoopId"] = Int("Air system: its heating hot water loop (0 clears)."),
                            ["preheatHotWaterLoopId"] = Int("Air system: its preheat hot water loop (0 clears)."),
                            ["loopType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.WaterLoopType>("Water loop: loop type."),
                            ["chillerType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.WaterChillerType>("Water loop: chiller type."),
                            ["condenserWaterLoopId"] = Int("Water loop: its condenser water loop (0 clears)."),
                        }, "action")),
                    Op("zone_equipment",
                        "Creates, edits or deletes zone equipment, and says which spaces it serves: assignSpaceIds moves spaces into it (the energy " +
                        "model is rebuilt first when a space has no analytical space). Returns {created?|before, move?, after} or {deleted}.",
                        Schema(new JObject
                        {
                            ["action"] = StrEnum("What to do.", new[] { "create", "edit", "delete" }),
                            ["zoneEquipmentId"] = NumOrStr("edit / delete: the equipment (id or name)."),
                            ["name"] = Str("create: the new equipment's name. Otherwise the equipment, by name."),
                            ["newName"] = Str("edit: rename."),
                            ["equipmentType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.ZoneEquipmentHvacType>("Equipment type (setting it resets the other fields)."),
                            ["behavior"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.ZoneEquipmentBehavior>("One per space, or grouping its spaces."),
                            ["heatingCoilType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirHeatingCoilType>("Heating coil type."),
                            ["coolingCoilType"] = StrEnumOf<Autodesk.Revit.DB.Mechanical.AirCoolingCoilType>("Cooling coil type."),
                            ["airSystemId"] = Int("Its analytical air system (0 clears)."),
                            ["hotWaterLoopId"] = Int("Its hot water loop (0 clears)."),
                            ["chilledWaterLoopId"] = Int("Its chilled water loop (0 clears)."),
                            ["condenserWaterLoopId"] = Int("Its condenser water loop (0 clears)."),
                            ["vrfLoopId"] = Int("Its VRF loop (0 clears)."),
                            ["assignSpaceIds"] = Arr("integer", "Spaces the equipment serves from now on."),
                        }, "action"))),
                Entry("list_zones",
                    "HVAC zones other than the per-level default zone, ordered by name: id, name, level, space count and area, calculated loads " +
                    "where Revit holds them, and the spaces' ids. includeDefault adds the per-level catch-all zone; zoneIds, levelId and nameFilter " +
                    "narrow the view; detail 'complete' adds volumes, phase, service type, set points and each space's id, name and number.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["includeDefault"] = Bool("Also list each level's default zone. Default false."),
                        ["detail"] = StrEnum("'standard' (default) or 'complete'.", new[] { "standard", "complete" }, "standard"),
                        ["levelId"] = Int("Only zones on this level."),
                        ["nameFilter"] = Str("Only zones whose name contains this (case-insensitive)."),
                        ["zoneIds"] = Arr("integer", "Only these zones (default zones included)."),
                        ["maxResults"] = Int("Most zones to return (default 50)."),
                        ["document"] = Str(DocDesc),
                    })),
                Entry("create_zone",
                    "Groups the given spaces into one new HVAC zone (they leave the zone they were in). Level and phase follow the first space; " +
                    "name names the zone. Returns the zone as list_zones detail 'complete' shows it. One undo entry.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["spaceIds"] = Arr("integer", "The spaces of the zone (at least one)."),
                        ["name"] = Str("The zone's name."),
                        ["document"] = Str(DocDesc),
                    }, "spaceIds")),
                Entry("edit_zone",
                    "Adds spaces to an HVAC zone, removes spaces from it (they go back to their level's default zone) and/or renames it, in one " +
                    "transaction. Returns {before, after} as list_zones detail 'complete' shows the zone.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["zoneId"] = Int("The zone (list_zones)."),
                        ["addSpaceIds"] = Arr("integer", "Spaces to put in the zone."),
                        ["removeSpaceIds"] = Arr("integer", "Spaces to take out of the zone."),
                        ["name"] = Str("The zone's new name."),
                        ["document"] = Str(DocDesc),
                    }, "zoneId")),
                Entry("run_load_analysis",
                    "Runs one of Revit's load analyses and returns the report view's id; the results are on that view, read back by read_load_report. " +
                    "engine 'systems' requests Systems Analysis (ViewSystemsAnalysisReport.RequestSystemsAnalysis), which runs in the background, so " +
                    "the tool returns at once; engine 'loads' runs the Heating and Cooling Loads report (Revit 2027+). The energy model is rebuilt first " +
                    "(rebuildEnergyModel, default true; always when there is none). A model that fails the readiness checks (no volumes computed, no " +
                    "enclosed space) is refused unless ignoreChecks is true; the checks come back either way. Without outputFolder each Systems Analysis " +
                    "run writes into its own temporary folder.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["engine"] = StrEnum("'systems' (Systems Analysis) or 'loads' (the Heating and Cooling Loads report, Revit 2027+).", new[] { "systems", "loads" }),
                        ["reportName"] = Str("The report view's name. Default 'Systems Analysis <date time>' / 'Loads Report <date time>'."),
                        ["weatherFile"] = Str("systems: an EnergyPlus .epw weather file. Default: the project location's weather."),
                        ["workflow"] = Str("systems: a workflow .osw file, or the name of one of Revit's Systems Analysis workflows (describe_load_settings sections ['systems_analysis'])."),
                        ["outputFolder"] = Str("systems: where the run writes. Default: a new temporary folder."),
                        ["reportStyle"] = StrEnumOf<Autodesk.Revit.DB.Analysis.SystemsAnalysisReportStyle>("systems: the report style."),
                        ["ignoreChecks"] = Bool("Run even when the readiness checks fail. Default false."),
                        ["rebuildEnergyModel"] = Bool("Rebuild the energy model first. Default true."),
                        ["document"] = Str(DocDesc),
                    }, "engine")),
                Entry("read_load_report",
                    "A cooling/heating analysis report's content: building-level peaks, each zone's (and with includeSpaces each space's) loads " +
                    "(includeComponents adds the per-item components), the run's status (failed steps, EnergyPlus errors) and the generated report " +
                    "as text (format 'text', default) or HTML, paged with offset / maxChars or searched with find. reportViewId picks the report " +
                    "(default the newest); run_load_analysis makes one.",
                    true, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["reportViewId"] = Int("The report view (run_load_analysis returns it). Default: the newest report."),
                        ["format"] = StrEnum("'text' (default) strips the HTML to lines; 'html' is the document as Revit wrote it.", new[] { "text", "html" }, "text"),
                        ["offset"] = Int("Where the content page starts (characters). Default 0."),
                        ["maxChars"] = Int("Most characters of content to return (default 20000)."),
                        ["find"] = Str("Return the lines around each match of this text instead of a page."),
                        ["includeSpaces"] = Bool("Also list the spaces with their loads."),
                        ["includeComponents"] = Bool("Add each load's components (people, lights, equipment…)."),
                        ["nameFilter"] = Str("Only zones / spaces whose name contains this."),
                        ["maxResults"] = Int("Most zones / spaces to return (default 20)."),
                        ["document"] = Str(DocDesc),
                    })),

                // Dialogs and the ribbon
                Entry("capture_dialog",
                    "An image of one of AeroAquaBIM's own dialogs, captured for real: the dialog is opened in Revit on the project, " +
                    "prepared, captured and closed, and whatever it changed in the model is rolled back. `dialog` names it " +
                    "(dialog_layout op list lists them). Before the capture it can be sized (window), its divided grids set " +
                    "(grids), sections expanded (expand) or one isolated (isolateSection), texts scrolled to the top of their " +
                    "area (scrollTo), and elements handed to it (elementIds) or chosen in it (select); a request it cannot " +
                    "carry out is a warning, or with strictMatch a failure. presetPath applies a saved layout for this capture " +
                    "only; the user's own layout is put back afterward. Returns {dialog, windowType, window{width,height}, " +
                    "layout, grids, visibleLabels, scrolledTo?, isolatedSection?, expanded?, displayScale?, otherWindowsOpened?, " +
                    "warnings?} and the PNG as imageBase64 (mimeType image/png), also written to outputPath when given. " +
                    "dryRun:true opens and measures the dialog without making an image.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["document"] = Str(DocDesc),
                        ["dialog"] = Str("The dialog's key, from dialog_layout op list."),
                        ["elementIds"] = Arr("integer", "Elements the dialog opens on. Ids of a kind it does not take are ignored with a warning (strictMatch refuses them)."),
                        ["select"] = Arr("integer", "Elements to choose in the open dialog; only dialogs that take a selection (dialog_layout op list says which)."),
                        ["presetPath"] = Str("Full path of a layout preset (dialog_layout op save) to capture the dialog with; the user's own layout is put back afterward."),
                        ["window"] = WithDesc(Schema(new JObject
                        {
                            ["width"] = Int("Width in pixels, 200..4000."),
                            ["height"] = Int("Height in pixels, 150..4000."),
                        }), "The size of the captured picture, in pixels."),
                        ["grids"] = new JObject
                        {
                            ["type"] = "object",
                            ["description"] = "Per named grid of the dialog, its column widths and row heights for the capture: " +
                                "{\"<grid name>\": {columns?: [\"Auto\", \"250\", \"*\", \"2*\"], rows?: [...]}}. The result's grids lists the grids with dividers.",
                            ["additionalProperties"] = Schema(new JObject
                            {
                                ["columns"] = Arr("string", "Column widths: Auto, a number of pixels, * or n*."),
                                ["rows"] = Arr("string", "Row heights: Auto, a number of pixels, * or n*."),
                            }),
                        },
                        ["expand"] = Arr("string", "Texts of expanders or tree nodes to open before the capture."),
                        ["scrollTo"] = new JObject
                        {
                            ["type"] = new JArray("string", "object", "array"),
                            ["description"] = "Texts to scroll to the top of their scrolling area: a text, {in?, to} (in names the scrolling area), or an array of them.",
                        },
                        ["isolateSection"] = Str("A section header of a list of section rows (Project Options): only that section's rows keep their text."),
                        ["strictMatch"] = Bool("Default false. True: a request that cannot be carried out exactly (an ignored elementId, a text matched only in part) fails the capture instead of warning."),
                        ["frameBorder"] = Bool("Default true: draw the window's one-pixel frame."),
                        ["cornerMask"] = Int("Radius of the rounded corners made transparent, 0..30 pixels at 100% display scaling. Default 5."),
                        ["dryRun"] = Bool("Default false. True: open, prepare and measure the dialog, and make no image."),
                        ["outputPath"] = Str("Full path of a .png to write the image to as well. Not with dryRun."),
                    }, "dialog")),
                OpEntry("dialog_layout",
                    "The saved layouts of AeroAquaBIM's dialogs (window size and divider positions, as the product keeps them " +
                    "for the user) as preset files: list the dialogs, save a dialog's layout to a file, apply a file as the " +
                    "dialog's own layout. capture_dialog takes a preset itself (presetPath) and needs no apply.",
                    false, false, new JObject(),
                    Op("list", "Every dialog capture_dialog can open: {product, count, dialogs:[{dialog, title, windowType, " +
                        "elementIds, select, currentLayout}]}.", Schema(new JObject())),
                    Op("save", "Writes the dialog's current saved layout to presetPath as a JSON preset. A dialog never opened " +
                        "and closed has none (NoSavedLayout).", Schema(new JObject
                        {
                            ["dialog"] = Str("The dialog's key, from op list."),
                            ["presetPath"] = Str("Full path of the preset file to write."),
                        }, "dialog", "presetPath")),
                    Op("apply", "Makes the preset the dialog's own layout: it opens that way from now on, until the user " +
                        "resizes it. The preset must come from a dialog with the same window.", Schema(new JObject
                        {
                            ["dialog"] = Str("The dialog's key, from op list."),
                            ["presetPath"] = Str("Full path of a preset saved with op save."),
                        }, "dialog", "presetPath"))),
                Entry("capture_ribbon",
                    "An image of Revit's ribbon reduced to one tab (AeroAquaBIM's by default): the other products' tabs are " +
                    "removed, other tab headers and the buttons right of the tab row blanked. With command or keep only those " +
                    "items show; openDropdown opens a dropdown into the image; half keeps the part left or right of the kept " +
                    "tabs' headers. inspect reports an item's controls in the result. Every change to the ribbon is undone " +
                    "afterward. Returns {tab, hidden, tabs, crop, items, inspect?, dropdownOpenedBy?, notFoundOnScreen?, " +
                    "warnings?} and image{width,height} with imageBase64 (mimeType image/png), also written to outputPath. " +
                    "dryRun:true resolves and measures without an image.",
                    false, false, Schema(new JObject
                    {
                        ["revitInstanceId"] = Int(PidDesc),
                        ["tab"] = Str("The tab, by title or id. Default: the AeroAquaBIM tab holding command, else the first AeroAquaBIM tab."),
                        ["command"] = Str("An item to keep: its id, or its text optionally after what holds it ('Panel > Dropdown > Item')."),
                        ["keep"] = Arr("string", "More items to keep, named as command is."),
                        ["openDropdown"] = Str("A dropdown to show open with all its entries, named as command is."),
                        ["keepTabs"] = Arr("string", "Tab titles or ids whose headers stay shown. Default: the AeroAquaBIM tabs."),
                        ["hideFileText"] = Bool("Default true: blank the application button's 'File' text."),
                        ["half"] = StrEnum("The part of the tab to keep.", new[] { "whole", "left", "right" }, "whole"),
                        ["inspect"] = Str("An item, named as command is, whose controls to report (inspect in the result)."),
                        ["dryRun"] = Bool("Default false. True: resolve and measure, and make no image."),
                        ["outputPath"] = Str("Full path of a .png to write the image to as well. Not with dryRun."),
                    })),
                OpEntry("edit_label",
                    "A family label's rows through Revit's own Edit Label dialog: which parameter each row prints, in what " +
                    "order, with what prefix, sample value, suffix and line break. The family (an annotation family open in " +
                    "Revit) is made the active document, the label selected and the dialog opened and driven on the user's " +
                    "screen; a change is verified by reading the grid back and by the label's text after OK, and is one undo " +
                    "entry. One of the dangerous tools: it is off unless the user allows them.",
                    false, false, gate: ToolGate.Dangerous, new JObject
                    {
                        ["familyDocument"] = Str(FamilyDocDesc),
                        ["labelId"] = Int("The label. Optional when the family has only one."),
                    },
                    Op("read", "The label's rows as the dialog shows them: {familyDocument, labelId, method, rows:[{parameter, " +
                        "parameterId, prefix, sampleValue, suffix, breakAfter}], wrapBetweenParametersOnly, renderedText}. The " +
                        "dialog is cancelled.", Schema(new JObject
                        {
                            ["familyDocument"] = Str(FamilyDocDesc),
                            ["labelId"] = Int("The label. Optional when the family has only one."),
                        })),
                    Op("set", "Makes the label's rows exactly `rows`, in order, and presses OK. Returns before and after " +
                        "{rows, wrapBetweenParametersOnly, renderedText}, sharedParametersAdded?, verified and warnings?. " +
                        "A failed step cancels the dialog and leaves the label unchanged.", Schema(new JObject
                        {
                            ["familyDocument"] = Str(FamilyDocDesc),
                            ["labelId"] = Int("The label. Optional when the family has only one."),
                            ["rows"] = ArrObj(Schema(new JObject
                            {
                                ["parameter"] = new JObject
                                {
                                    ["type"] = new JArray("string", "integer"),
                                    ["description"] = "A parameter name, an ElementId (a shared parameter's, or a negative built-in one), a shared parameter's GUID, or a BuiltInParameter name.",
                                },
                                ["prefix"] = Str("Text before the value; one line."),
                                ["sampleValue"] = Str("The sample value the family editor shows; one line."),
                                ["suffix"] = Str("Text after the value; one line."),
                                ["breakAfter"] = Bool("A line break after this row; not on the last row."),
                            }, "parameter"), "The label's parameters in order. Properties left out keep what the row has."),
                            ["wrapBetweenParametersOnly"] = Bool("Set the dialog's 'Wrap between parameters only' box."),
                            ["sharedParameterFile"] = Str("A shared-parameter file to use for this call only, for rows naming shared parameters the family lacks (added through the dialog)."),
                        }, "rows"), timeoutSeconds: 120)),
            };
            // The list keeps the entries in the order written, grouped by the section comments.
            // Because BuildList creates every entry again on each call, a caller can strip or
            // change the objects it receives without affecting the next build. Ops inside one
            // OpEntry also keep the order of their Op arguments.
            return list;
        }

        // edit_model_geometry: its entry.
        private static JObject EditModelGeometryEntry()
        {
            // Pt2 attaches a caller's description to the schema returned by XyStartSchema. It
            // supplies the start and end points of edit_wall and the point of split_wall. Each
            // call builds a fresh schema, so every use carries its own description.
            JObject Pt2(string d) => WithDesc(XyStartSchema(), d);
            // Len makes a number-or-text length argument and appends one fixed sentence about
            // units to the given text. For example, Len("Base offset from the level.") produces a
            // description that reads "Base offset from the level. In the document's length unit
            // (ft or m), or with its unit." It serves heights, offsets and split distances across
            // the wall, floor and ceiling ops.
            JObject Len(string d) => NumOrStr(d + " In the document's length unit (ft or m), or with its unit.");
            // wallProps is the single source of the wall keys. It becomes the per-item schema of
            // the wall op. A subset of it is copied to the wall op's top level as defaults for
            // every item: no points, closed, flip or roomBounding at that level. edit_wall reuses
            // it along with roomBounding and flip. Each wallProps["key"] token already has
            // wallProps as its parent, so Newtonsoft clones it when it is assigned into another
            // JObject. Each op therefore holds its own copy.
            var wallProps = new JObject
            {
                ["points"] = ArrObj(XyStartSchema(), "The wall's location line, {x, y} in the document's length unit: 2 points for one wall, more for a chain."),
                ["closed"] = Bool("Close the chain back to its first point."),
                ["levelId"] = Int("The base level (default the active plan's level)."),
                ["wallTypeId"] = Int("The wall type (default the project's default wall type)."),
                ["wallType"] = Str("Instead of wallTypeId: the wall type's name."),
                ["height"] = Len("Unconnected height (not with topLevelId)."),
                ["topLevelId"] = Int("The top constraint level (not with height)."),
                ["topOffset"] = Len("Top offset from topLevelId."),
                ["baseOffset"] = Len("Base offset from the level."),
                ["locationLine"] = StrEnum("Which line of the wall the points are.", new[] { "WallCenterline", "CoreCenterline", "FinishFaceExterior", "FinishFaceInterior", "CoreFaceExterior", "CoreFaceInterior" }),
                ["structural"] = Bool("A structural wall."),
                ["flip"] = Bool("Flip the wall's orientation."),
                ["roomBounding"] = Bool("Room bounding (default the type's)."),
            };
            // Slab builds one floor or ceiling item schema, so one shape serves both the floor and
            // ceiling ops. The ceiling flag switches the type keys between
            // ceilingTypeId/ceilingType and floorTypeId/floorType, and it switches the
            // heightOffset description. For example, Slab(true) gives ceilingTypeId, ceilingType
            // and "Height above the level." plus the unit sentence. Each call returns new objects,
            // so the two ops do not share tokens. "boundary" is passed after the properties, as
            // the callers pass their key names.
            JObject Slab(bool ceiling) => Schema(new JObject
            {
                ["boundary"] = ArrObj(XyStartSchema(), "The outline, {x, y} corners in the document's length unit (closed automatically)."),
                ["openings"] = Arr("array", "Holes: each an outline like boundary."),
                ["levelId"] = Int("The level (default the active plan's level)."),
                [ceiling ? "ceilingTypeId" : "floorTypeId"] = Int("The type (default the project's default)."),
                [ceiling ? "ceilingType" : "floorType"] = Str("Instead of the id: the type's name."),
                ["heightOffset"] = Len(ceiling ? "Height above the level." : "Top of the floor relative to the level."),
                ["structural"] = Bool("Floors: structural."),
            }, "boundary");
            // edit_model_geometry has nine ops: wall, floor, ceiling, edit_wall, split_wall,
            // solid, pad, sleeve and opening. Its only shared key is `document`. The wall and
            // split_wall ops pass a fourth argument that holds a JSON example call. Measurements
            // in the pad, sleeve and opening ops come in inch and millimetre pairs, such as
            // thicknessInches and thicknessMm. The sleeve and opening properties go through
            // PenetrationScope before Schema, which wraps the keys of those two ops.
            return OpEntry("edit_model_geometry",
                "Model geometry edits: DirectShape solids, housekeeping pads under equipment, sleeves and openings where a straight " +
                "pipe, duct, conduit or cable tray crosses a wall, floor or roof (measured on the run's centre line against the host's " +
                "solids, in this model and in loaded links), and the architectural wall / floor / ceiling operations: draw walls, " +
                "floors and ceilings, edit a wall (its ends, levels, heights, type, location line, flip), split a straight wall. " +
                "Each call is one undo entry.",
                false, false,
                new JObject { ["document"] = Str(DocDesc) },
                Op("wall", "Draw walls: each walls[] item is a chain of points on a level; walls drawn head to tail join as Revit's Wall tool joins them. " +
                    "Keys given beside walls[] are the defaults of every item.",
                    Schema(new JObject
                    {
                        ["walls"] = ArrObj(Schema(wallProps, "points"), "The walls to draw."),
                        ["levelId"] = wallProps["levelId"], ["wallTypeId"] = wallProps["wallTypeId"], ["wallType"] = wallProps["wallType"],
                        ["height"] = wallProps["height"], ["topLevelId"] = wallProps["topLevelId"], ["topOffset"] = wallProps["topOffset"],
                        ["baseOffset"] = wallProps["baseOffset"], ["locationLine"] = wallProps["locationLine"], ["structural"] = wallProps["structural"],
                        ["document"] = Str(DocDesc),
                    }, "walls"),
                    @"{""op"":""wall"",""walls"":[{""points"":[{""x"":0,""y"":0},{""x"":20,""y"":0}]}],""height"":10}"),
                Op("floor", "Draw floors from their outlines (with holes).",
                    Schema(new JObject { ["floors"] = ArrObj(Slab(false), "The floors."), ["levelId"] = Int("Default level."), ["heightOffset"] = Len("Default height offset."), ["document"] = Str(DocDesc) }, "floors")),
                Op("ceiling", "Draw ceilings from their outlines (with holes).",
                    Schema(new JObject { ["ceilings"] = ArrObj(Slab(true), "The ceilings."), ["levelId"] = Int("Default level."), ["heightOffset"] = Len("Default height offset."), ["document"] = Str(DocDesc) }, "ceilings")),
                Op("edit_wall", "Change existing walls: move a straight wall's ends, its levels, offsets, height, type, location line, room bounding, or flip it.",
                    Schema(new JObject
                    {
                        ["edits"] = ArrObj(Schema(new JObject
                        {
                            ["wallId"] = Int("The wall."), ["start"] = Pt2("New start point."), ["end"] = Pt2("New end point."),
                            ["levelId"] = wallProps["levelId"], ["wallTypeId"] = wallProps["wallTypeId"], ["wallType"] = wallProps["wallType"],
                            ["height"] = wallProps["height"], ["topLevelId"] = wallProps["topLevelId"], ["topOffset"] = wallProps["topOffset"],
                            ["baseOffset"] = wallProps["baseOffset"], ["locationLine"] = wallProps["locationLine"],
                            ["roomBounding"] = wallProps["roomBounding"], ["flip"] = wallProps["flip"],
                        }, "wallId"), "One entry per wall."),
                        ["document"] = Str(DocDesc),
                    }, "edits")),
                Op("split_wall", "Split one straight wall at a point (projected onto it) or at distanceFromStart: the original keeps the start, a new wall " +
                    "the rest; doors and windows past the split move to the new wall (new ids reported).",
                    Schema(new JObject
                    {
                        ["wallId"] = Int("The wall to split."),
                        ["point"] = Pt2("Where to split (projected onto the wall)."),
                        ["distanceFromStart"] = Len("Instead of point: how far from the wall's start."),
                        ["document"] = Str(DocDesc),
                    }, "wallId"),
                    @"{""op"":""split_wall"",""wallId"":12345,""distanceFromStart"":8}"),
                Op("solid", "DirectShape solids: fixed masses with no type and no parameters.",
                    Schema(new JObject
                    {
                        ["solids"] = ArrObj(Schema(ShapeProps(new JObject { ["name"] = Str("A name for the shape.") }, false)), "Each a box, cylinder or prism."),
                        ["category"] = Str("The model category (default OST_GenericModel)."),
                        ["document"] = Str(DocDesc),
                    }, "solids")),
                Op("pad", "Housekeeping pads: a floor under each equipment instance, sized from its footprint plus a margin; the instance is raised onto it unless raiseEquipment is false.",
                    Schema(new JObject
                    {
                        ["equipmentIds"] = Arr("integer", "The equipment instances."),
                        ["thicknessInches"] = Num("Pad thickness, inches."), ["thicknessMm"] = Num("Pad thickness, millimetres."),
                        ["marginInches"] = Num("Margin around the footprint, inches."), ["marginMm"] = Num("Margin, millimetres."),
                        ["raiseEquipment"] = Bool("Raise the equipment onto the pad (default true)."),
                        ["ignoreSubcategories"] = Arr("string", "Solids of these subcategories are not footprint (default Clearance)."),
                        ["floorTypeId"] = Int("The pad's floor type (default a 'Housekeeping Pad' type made for it)."),
                        ["document"] = Str(DocDesc),
                    }, "equipmentIds")),
                Op("sleeve", "Sleeves around round runs where they cross walls, floors or roofs: a DirectShape cylinder, or familyTypeId's work-plane-based family.",
                    Schema(PenetrationScope(new JObject
                    {
                        ["clearanceInches"] = Num("Clearance around the run, inches."), ["clearanceMm"] = Num("Clearance, millimetres."),
                        ["extendInches"] = Num("How far the sleeve sticks out each side, inches."), ["extendMm"] = Num("…millimetres."),
                        ["roundUpToInches"] = Num("Round the sleeve diameter up to a multiple of this, inches."), ["roundUpToMm"] = Num("…millimetres."),
                        ["familyTypeId"] = Int("A sleeve family type to place instead of a DirectShape."),
                        ["category"] = Str("The DirectShape's category (default OST_GenericModel)."),
                        ["diameterParameter"] = Str("The sleeve family's diameter parameter (default Diameter)."),
                        ["lengthParameter"] = Str("The sleeve family's length parameter (default Length)."),
                    }))),
                Op("opening", "Openings where runs cross walls, floors and roofs of this model: a rectangle in a straight wall, a profile through a floor or roof.",
                    Schema(PenetrationScope(new JObject
                    {
                        ["clearanceInches"] = Num("Clearance around the run, inches."), ["clearanceMm"] = Num("Clearance, millimetres."),
                    }))));
        }

        // One placement of insert_family_instances_batch: the insert request's fields this placement takes.
        private static JObject PlacementRequestSchema()
        {
            // The placement schema starts from the full insert request schema and removes the keys
            // a batch placement does not accept. That way the rest of the request stays in step
            // with InsertRequestSchema.
            var schema = InsertRequestSchema();
            // The cast assumes the schema keeps its properties as a JObject under "properties". If
            // that key were missing, props would be null and the Remove calls would throw.
            var props = (JObject)schema["properties"];
            // Six keys are removed: the face and link hosting fields, workPlaneNormal, faceToward
            // and viewId. This leaves a batch item with a type, a level location, an optional wall
            // host and a rotation, as the tool's description says. JObject.Remove returns false
            // for a key that is not present instead of throwing. A key missing from
            // InsertRequestSchema is therefore simply skipped.
            foreach (var key in new[] { "hostFaceId", "hostLinkInstanceId", "hostFaceHint", "workPlaneNormal", "faceToward", "viewId" })
                props.Remove(key);
            return schema;
        }

        // Output schema pieces of the pipe-sizing results.
        private static JObject OutIds(string d = "") => OutInts(d);

        /// <summary>
        /// OutSize forwards to OutVal and OutIds forwards to OutInts. The size and id fields of the
        /// pipe-sizing output therefore use the same shapes as other values and integer lists. The
        /// description is empty by default.
        /// </summary>
        private static JObject OutSize(string d = "") => OutVal(d);

        /// <summary>
        /// Each fixture row holds a family and type that may be null, a count, and at most the
        /// first 20 element ids, as the nested description says. The caller's description d goes on
        /// the array, not on the row.
        /// </summary>
        private static JObject OutFixtures(string d = "") => OutArr(Out(new JObject
        {
            ["family"] = OutNullable(OutStr()),
            ["type"] = OutNullable(OutStr()),
            ["count"] = OutInt(),
            ["elementIds"] = OutInts("The first 20."),
        }), d);

        /// <summary>
        /// OutKeptSizes describes a list of pipe id and size pairs with an empty description. The
        /// size uses the same OutVal shape that OutSize gives elsewhere.
        /// </summary>
        private static JObject OutKeptSizes() => OutArr(Out(new JObject
        {
            ["pipeId"] = OutInt(),
            ["size"] = OutVal(),
        }), "");

        // A breaker setting: a number or a keyword (the electrical product's breaker-curve schema).
        private static JObject BreakerSetting(string description) => NumOrStr(description);
    }
}
