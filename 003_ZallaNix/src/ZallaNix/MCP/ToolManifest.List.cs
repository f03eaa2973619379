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
