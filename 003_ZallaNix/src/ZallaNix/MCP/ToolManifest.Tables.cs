/*
 * Holds per-tool lookup tables and shared JSON Schema fragments for the tool manifest. Each Lazy
 * table walks BuildList() once, on first access, and indexes one manifest field by tool name. The
 * key comparer is ordinal, so names are case-sensitive, and a later tool with the same name
 * overwrites an earlier one. Fixed name sets mark tools that write outside the model or that are
 * safe to re-dispatch, and a word map fixes casing in titles. The schema helpers build input and
 * output fragments from Schema, WithDesc and the Out builders so several tools can share one
 * shape.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP;

internal static partial class ToolManifest
{
    /// <summary>
    /// Normal is an alias for None, so both compare equal and a gate of 0 reads as either.
    /// </summary>
    internal enum ToolGate
    {
        None = 0,
        Normal = None,
        Dangerous = 1,
    }

    /// <summary>
    /// Only tools that carry a _gate field get an entry, so lookups must allow a missing key. The
    /// integer is cast straight to ToolGate, so a value such as 2 is kept even though no member
    /// names it.
    /// </summary>
    private static readonly Lazy<Dictionary<string, ToolGate>> _gateByName = new(() =>
    {
        Dictionary<string, ToolGate> dictionary = new(System.StringComparer.Ordinal);
        foreach (JObject tool in BuildList())
        {
            if (tool["_gate"] != null) dictionary[(string)tool["name"]] = (ToolGate)(int)tool["_gate"];
        }
        return dictionary;
    });

    /// <summary>
    /// Built like the gate table: tools without a _feature field have no entry, and the stored
    /// integer is cast directly to FeatureFlag.
    /// </summary>
    private static readonly Lazy<Dictionary<string, FeatureFlag>> _featureByName = new(() =>
    {
        Dictionary<string, FeatureFlag> dictionary = new(System.StringComparer.Ordinal);
        foreach (JObject tool in BuildList())
        {
            if (tool["_feature"] != null) dictionary[(string)tool["name"]] = (FeatureFlag)(int)tool["_feature"];
        }
        return dictionary;
    });

    /// <summary>
    /// Unlike the gate and feature tables, every tool gets an entry here, read from its readOnly
    /// field as a bool.
    /// </summary>
    private static readonly Lazy<Dictionary<string, bool>> _readOnlyByName = new(() =>
    {
        Dictionary<string, bool> dictionary = new(System.StringComparer.Ordinal);
        foreach (JObject tool in BuildList())
        {
            dictionary[(string)tool["name"]] = (bool)tool["readOnly"];
        }
        return dictionary;
    });

    private static readonly HashSet<string> _writesOutsideModel = new(System.StringComparer.Ordinal)
    {
        // Exports, or UI a person is watching, not an edit.
        "export_sheets", "get_view_image", "open_project", "revit_ui", "capture_dialog", "dialog_layout", "capture_ribbon",
    };

    /// <summary>
    /// Every tool gets a timeout. A tool with timeoutSeconds 120 maps to 120.0, and one without the
    /// field maps to DefaultTimeoutSeconds.
    /// </summary>
    private static readonly Lazy<Dictionary<string, double>> _timeoutByName = new(() =>
    {
        Dictionary<string, double> dictionary = new(System.StringComparer.Ordinal);
        foreach (JObject tool in BuildList())
        {
            JToken timeout = tool["timeoutSeconds"];
            dictionary[(string)tool["name"]] = timeout != null ? (double)timeout : DefaultTimeoutSeconds;
        }
        return dictionary;
    });

    // Writes that are safe to re-dispatch as-is.
    private static readonly HashSet<string> _idempotentWriteTools = new(System.StringComparer.Ordinal)
    {
        "set_parameter", "set_electrical_panel", "set_fire_panel", "set_data_panel", "set_circuit", "set_instance", "set_family_type", "edit_family.set_parameter",
        "set_riser_graphics", "set_project_options", "set_breaker_curve", "edit_family.rename_type", "rename_type", "manage_families.rename",
        "edit_family.add_image",
        "manage_parameters.set_shared_file", "manage_parameters.create_shared", "manage_parameters.bind",
        "set_single_line_graphics",
        "edit_wire_settings.ampacity_standard",
        "edit_circuits.move", "edit_circuits.move_devices", "edit_circuits.add", "edit_circuits.remove",
        "delete_elements",
        "edit_panel_loads.delete",
        "edit_wire_settings.delete_ampacity",
        "edit_panel_loads.edit", "edit_panel_loads.reorder",
        "edit_calc_schedules.edit", "edit_calc_schedules.redraw",
        "edit_panel_schedules.insert", "edit_panel_schedules.update", "edit_panel_schedules.apply_revit_template",
        "edit_wire_settings.edit_ampacity", "edit_wire_settings.wire_sizes", "edit_wire_settings.conduit_sizes",
        "edit_customization.customization_folder", "edit_customization.import_dmc",
        "edit_wire_settings.sizing_options", "edit_wire_settings.cable_types", "edit_wire_settings.circuit_types",
        "edit_riser.edit_circuit", "edit_riser.redraw_circuit",
        "edit_one_line.swap_graphic", "edit_one_line.redraw_feeders", "edit_one_line.refresh", "edit_one_line.match_labels",
        "edit_feeder_graphics.swap", "edit_feeder_graphics.move",
        "edit_one_line.insert_feeder_schedule",
        "edit_views.edit", "edit_views.graphics", "edit_sheets.edit", "edit_views.filters", "edit_views.hide_isolate",
        "edit_mep_settings.cable_tray_sizes", "edit_mep_settings.duct_sizes", "edit_mep_settings.electrical_general",
        "edit_pipe_sizing_tables.edit_table", "edit_pipe_sizing_tables.set_categories", "edit_pipe_sizing_tables.set_fixture_mappings",
        "edit_pipe_sizing_tables.delete_orphaned_categories", "edit_pipe_sizing_tables.set_demand_curve", "edit_pipe_sizing_tables.delete_demand_curve",
        "edit_linked_fixtures.adopt", "edit_linked_fixtures.follow", "edit_linked_fixtures.accept", "edit_linked_fixtures.unlink",
        "edit_project_settings.project_info", "edit_project_settings.units", "edit_project_settings.object_style", "edit_project_settings.line_style",
            "edit_project_settings.line_pattern", "edit_project_settings.text_type", "edit_project_settings.area_volume", "edit_project_settings.location",
            "edit_load_settings.energy_settings", "edit_project_settings.keynote_file",
        "recalculate", "initialize_project",
        "manage_families.load_file", "manage_families.load_into_project",
        "set_workset",
        "manage_links.link", "manage_links.reload", "manage_links.reload_from", "manage_links.unload",
        "revit_ui.activate_view", "revit_ui.close_views", "revit_ui.select",
        "get_view_image", "capture_dialog", "dialog_layout", "capture_ribbon",
        "open_project", "manage_families.open_from_disk", "manage_families.open_from_project",
        "save_project", "close_project", "manage_families.close", "close_revit",
    };

    /// <summary>
    /// Keys are lowercase words and lookups are ordinal, so a word matches only once it is
    /// lowercased. For example, "kva" gives "kVA", but "KVA" finds nothing.
    /// </summary>
    private static readonly Dictionary<string, string> _titleCasing = new(System.StringComparer.Ordinal)
    {
        // Acronyms and other proper nouns the algorithmic form would get wrong.
        ["mcp"] = "MCP",
        ["ocp"] = "OCP",
        ["aic"] = "AIC",
        ["kva"] = "kVA",
        ["ig"] = "IG",
        ["revit"] = "Revit",
        ["rvt"] = "RVT",
        ["id"] = "ID",
        ["ids"] = "IDs",
        ["url"] = "URL",
        ["xyz"] = "XYZ",
        ["3d"] = "3D",
    };

    /// <summary>
    /// Only tools whose inputSchema is a JSON object are indexed. The cached JObject is the tool's
    /// own token, so editing a schema taken from this table alters it for every later caller.
    /// </summary>
    private static readonly Lazy<Dictionary<string, JObject>> _inputSchemaByName = new(() =>
    {
        Dictionary<string, JObject> dictionary = new(System.StringComparer.Ordinal);
        foreach (JObject tool in BuildList())
        {
            if (tool["inputSchema"] is JObject inputSchema) dictionary[(string)tool["name"]] = inputSchema;
        }
        return dictionary;
    });

    /// <summary>
    /// Each _ops element is cast to JObject, so an element that is not an object throws while the
    /// table is first built. A tool with an empty _ops array gets an empty list, not a missing key.
    /// </summary>
    private static readonly Lazy<Dictionary<string, List<JObject>>> _opsByName = new(() =>
    {
        Dictionary<string, List<JObject>> dictionary = new(System.StringComparer.Ordinal);
        foreach (JObject tool in BuildList())
        {
            if (tool["_ops"] is JArray ops)
            {
                List<JObject> tops = new();
                foreach (JToken op in ops) tops.Add((JObject)op);
                dictionary[(string)tool["name"]] = tops;
            }
        }
        return dictionary;
    });

    // Schema fragments shared by several tools.
    internal static JObject PointSchema() => Schema(new JObject
    {
        ["x"] = new JObject {["type"] = "number"},
        ["y"] = new JObject {["type"] = "number"},
        ["z"] = new JObject {["type"] = "number"},
    }, "x", "y");

    /// <summary>
    /// Builds a box from two PointSchema corners, passes both corner names to Schema, and puts the
    /// caller's text on the whole box through WithDesc.
    /// </summary>
    internal static JObject BoundedBoxSchema(string what) => WithDesc(
        Schema(new JObject
        {
            ["minXYZ"] = WithDesc(PointSchema(), "One corner {x, y, z?}, in the document's length unit (ft or m)."),
            ["maxXYZ"] = WithDesc(PointSchema(), "The opposite corner."),
        }, "minXYZ", "maxXYZ"),
        what);

    /// <summary>
    /// The caller's target key is the only name passed to Schema after the property set; the
    /// override fields beside it are left out of that list.
    /// </summary>
    internal static JObject GraphicsOverrideProps(string targetKey, JObject target) => Schema(new JObject
    {
        [targetKey] = target,
        ["lineColor"] = Str("\"#RRGGBB\" or \"r,g,b\"."),
        ["lineWeight"] = Int("1..16."),
        ["fillColor"] = Str("Solid fill colour for surfaces and cut faces, \"#RRGGBB\" or \"r,g,b\"."),
        ["halftone"] = Bool("Halftone on / off."),
        ["transparency"] = Int("Surface transparency 0..100."),
        ["reset"] = Bool("Start from no overrides. Alone, clears this target's overrides."),
    }, targetKey);

    /// <summary>
    /// Starts from GraphicsOverrideProps with filterId as the target, then reaches into the
    /// "properties" object to add visible and enabled. This relies on Schema storing the property
    /// set under that key.
    /// </summary>
    internal static JObject GraphicsOverrideSchema()
    {
        JObject schema = GraphicsOverrideProps("filterId", Int("The view filter."));
        JObject properties = (JObject)schema["properties"];
        properties["visible"] = Bool("Show (true) or hide (false) the elements the filter catches.");
        properties["enabled"] = Bool("Turn the filter on or off in the view (off: it stays in the list but does nothing).");
        return schema;
    }

    /// <summary>
    /// Describes an output array of integers, with an empty description by default.
    /// </summary>
    internal static JObject OutInts(string d = "") => OutArr(new JObject {["type"] = "integer"}, d);

    /// <summary>
    /// A value and unit pair. The description key is written only when d is non-empty, so calling
    /// OutVal() with its default leaves it off.
    /// </summary>
    internal static JObject OutVal(string d = "")
    {
        JObject result = Out(new JObject
        {
            ["value"] = OutNum(""),
            ["unit"] = OutStr(""),
        });
        if (d.Length > 0) result["description"] = d;
        return result;
    }

    /// <summary>
    /// Each entry groups elements by nullable family and type, with a count, up to twenty element
    /// ids and the connector names as strings.
    /// </summary>
    internal static JObject OutName(string d) => OutArr(Out(new JObject
    {
        ["family"] = OutNullable(OutStr("")),
        ["type"] = OutNullable(OutStr("")),
        ["count"] = OutInt(""),
        ["elementIds"] = OutInts("The first 20."),
        ["connectors"] = OutArr(new JObject {["type"] = "string"}, ""),
    }), d);

    /// <summary>
    /// Each entry gives a pipe's kept and wanted sizes as OutVal value-unit pairs, a flag for
    /// undersizing, and its length in both feet and metres.
    /// </summary>
    internal static JObject OutSizing() => OutArr(Out(new JObject
    {
        ["pipeId"]       = OutInt(""),
        ["sizeKept"]     = OutVal(""),
        ["sizeWanted"]   = OutVal(""),
        ["undersized"]   = OutBool("Kept a size SMALLER than the table gives."),
        ["lengthFeet"]   = OutNum(""),
        ["lengthMeters"] = OutNum(""),
    }), "");

    /// <summary>
    /// The type is a JSON array, the JSON Schema form that accepts either a number or a string. The
    /// description appends the fixed rule text to what, so ModePick("Trip") begins "Trip: a list
    /// option's label".
    /// </summary>
    internal static JObject ModePick(string what)
    {
        JObject schema = new();
        schema["type"] = new JArray("number", "string");
        schema["description"] = what + ": a list option's label (or id), a number in the range on its increment, or 'None'. Omit to keep (same breaker) or default (new breaker).";
        return schema;
    }
}
