using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    internal static partial class McpServerHost
    {
        /// <summary>The dispatch table: each tool of the manifest to its handler.</summary>
        static readonly Dictionary<string, Func<JObject, Task<JToken>>> Handlers = new Dictionary<string, Func<JObject, Task<JToken>>>(StringComparer.Ordinal)
        {
            // Session and documents
            ["get_running_revit_instances"] = args => GetRunningRevitInstancesTool.ExecuteAsync(),
            ["list_documents"] = args => ListDocumentsTool.ExecuteAsync(),
            ["list_levels"] = ListLevelsTool.ExecuteAsync,

            // MEP runs
            ["insert_pipes"] = InsertPipesTool.ExecuteAsync,
            ["insert_ducts"] = InsertDuctsTool.ExecuteAsync,
            ["set_ducts"] = SetDuctsTool.ExecuteAsync,
            ["convert_pipe_placeholders"] = ConvertPipePlaceholdersTool.ExecuteAsync,
            ["convert_duct_placeholders"] = ConvertDuctPlaceholdersTool.ExecuteAsync,
            ["insert_flex_pipe"] = InsertFlexPipeTool.ExecuteAsync,
            ["insert_flex_duct"] = InsertFlexDuctTool.ExecuteAsync,
            ["insert_inline_accessory"] = InsertInlineAccessoryTool.ExecuteAsync,
            ["insert_air_terminal_on_duct"] = InsertAirTerminalOnDuctTool.ExecuteAsync,
            ["connect_runs"] = ConnectRunsTool.ExecuteAsync,
            ["resize_fittings"] = ResizeFittingsTool.ExecuteAsync,
            ["split_run"] = SplitRunTool.ExecuteAsync,
            ["cap_open_ends"] = args => CapOpenEndsTool.ExecuteAsync(args),
            ["set_pipes"] = SetPipesTool.ExecuteAsync,
            ["get_connectors"] = GetConnectorsTool.ExecuteAsync,

            // MEP systems, types and settings
            ["list_mep_systems"] = ListMepSystemsTool.ExecuteAsync,
            ["describe_mep_system"] = DescribeMepSystemTool.ExecuteAsync,
            ["create_mep_system"] = CreateMepSystemTool.ExecuteAsync,
            ["edit_mep_system"] = EditMepSystemTool.ExecuteAsync,
            ["move_to_mep_system"] = MoveToMepSystemTool.ExecuteAsync,
            ["list_piping_types"] = ListPipingTypesTool.ExecuteAsync,
            ["list_duct_types"] = ListDuctTypesTool.ExecuteAsync,
            ["list_pipe_segments"] = ListPipeSegmentsTool.ExecuteAsync,
            ["list_fluid_types"] = ListFluidTypesTool.ExecuteAsync,
            ["list_insulation_types"] = ListInsulationTypesTool.ExecuteAsync,
            ["describe_routing_preferences"] = DescribeRoutingPreferencesTool.ExecuteAsync,
            ["edit_mep_settings"] = Ops("edit_mep_settings",
                ("routing_preferences", EditRoutingPreferencesTool.ExecuteAsync),
                ("pipe_segment", EditPipeSegmentTool.ExecuteAsync),
                ("fluid_type", EditFluidTypeTool.ExecuteAsync),
                ("system_type", EditSystemTypeTool.ExecuteAsync),
                ("duct_sizes", EditDuctSizesTool.ExecuteAsync),
                ("gas_preset", GasPresetTool.ExecuteAsync)),

            // Pipe sizing
            ["size_pipes"] = SizePipesTool.ExecuteAsync,
            ["list_pipe_sizing_tables"] = ListPipeSizingTablesTool.ExecuteAsync,
            ["check_linked_fixtures"] = async args => await CheckLinkedFixturesTool.ExecuteAsync(args),
            ["edit_linked_fixtures"] = Ops("edit_linked_fixtures", ("place", args => EditLinkedFixturesTool.ExecuteAsync("place", args)),
                ("adopt", args => EditLinkedFixturesTool.ExecuteAsync("adopt", args)), ("follow", args => EditLinkedFixturesTool.ExecuteAsync("follow", args)),
                ("accept", args => EditLinkedFixturesTool.ExecuteAsync("accept", args)), ("unlink", args => EditLinkedFixturesTool.ExecuteAsync("unlink", args))),
            ["edit_pipe_sizing_tables"] = Ops("edit_pipe_sizing_tables", TablesOp("create_table"), TablesOp("edit_table"), TablesOp("copy_table"),
                TablesOp("delete_table"), TablesOp("set_categories"), TablesOp("set_fixture_mappings"), TablesOp("delete_orphaned_categories"),
                TablesOp("set_demand_curve"), TablesOp("delete_demand_curve"), TablesOp("import_settings"), TablesOp("insert_schedule"), TablesOp("save_settings")),
            ["describe_project_options"] = PipeSizingProjectOptionsTool.DescribeAsync,
            ["set_project_options"] = PipeSizingProjectOptionsTool.SetAsync,
            ["describe_connector_loads"] = DescribeConnectorLoadsTool.ExecuteAsync,
            ["edit_connector_loads"] = EditConnectorLoadsTool.ExecuteAsync,

            // Views, sheets, schedules and annotation
            ["edit_views"] = Ops("edit_views", ("edit", EditViewTool.ExecuteAsync), ("duplicate", DuplicateViewTool.ExecuteAsync),
                ("create", CreateViewTool.ExecuteAsync), ("create_template", CreateViewTemplateTool.ExecuteAsync)),
            ["describe_view"] = DescribeViewTool.ExecuteAsync,
            ["list_revisions"] = ListRevisionsTool.ExecuteAsync,
            ["edit_sheets"] = Ops("edit_sheets", ("place", PlaceOnSheetTool.ExecuteAsync), ("viewports", EditViewportsTool.ExecuteAsync)),
            ["export_sheets"] = args => ExportSheetsTool.ExecuteAsync(args),
            ["create_schedule"] = args => CreateScheduleTool.ExecuteAsync(args),
            ["list_schedule_fields"] = args => ListScheduleFieldsTool.ExecuteAsync(args),
            ["read_schedule"] = ReadScheduleTool.ExecuteAsync,
            ["edit_revit_schedule"] = EditRevitScheduleTool.ExecuteAsync,
            ["annotate"] = Ops("annotate",
                ("add_text", args => AddTextNoteTool.ExecuteAsync(args)),
                ("edit_text", args => EditTextNotesTool.ExecuteAsync(args)),
                ("replace_text", ReplaceTextTool.ExecuteAsync),
                ("tag", TagElementsTool.ExecuteAsync),
                ("reference_plane", args => CreateReferencePlaneTool.ExecuteAsync(args)),
                ("filled_region", args => CreateFilledRegionTool.ExecuteAsync(args)),
                ("keynote_legend", args => KeynoteLegend.CreateAsync(args, args.Value<string>("name"), args.Value<bool?>("filterBySheet"), ArgParse.ReadMaxResults(args, 50))),
                ("place_images", PlaceImagesTool.ExecuteAsync),
                ("edit_images", EditImagesTool.ExecuteAsync)),

            // Elements, parameters, families and model geometry
            ["edit_model_geometry"] = args => EditModelGeometryTool.ExecuteAsync(args.Value<string>("op"), args),
            ["set_parameter"] = SetParameterTool.ExecuteAsync,
            ["delete_elements"] = DeleteElementsTool.ExecuteAsync,
            ["undo"] = UndoTool.ExecuteAsync,
            ["rename_type"] = RenameTypeTool.ExecuteAsync,
            ["get_face_references"] = GetFaceReferencesTool.ExecuteAsync,
            ["insert_family_instances_batch"] = InsertFamilyInstancesBatchTool.ExecuteAsync,
            ["list_family_symbols"] = ListFamilySymbolsTool.ExecuteAsync,
            ["transform_elements"] = Ops("transform_elements",
                ("rotate", RotateElementsTool.ExecuteAsync),
                ("flip", FlipElementsTool.ExecuteAsync),
                ("mirror", MirrorElementsTool.ExecuteAsync),
                ("copy_to_levels", CopyToLevelsTool.ExecuteAsync),
                ("rehost", RehostElementsTool.ExecuteAsync),
                ("copy", args => args["targetViewId"] != null ? ViewToViewCopy.ExecuteAsync(args, false) : TranslateElementsTool.ExecuteAsync(args, true)),
                ("move", args => args["targetViewId"] != null ? ViewToViewCopy.ExecuteAsync(args, true) : TranslateElementsTool.ExecuteAsync(args, false))),
            ["edit_family"] = Ops("edit_family",
                ("create_type", CreateFamilyTypeTool.ExecuteAsync),
                ("rename_type", RenameFamilyTypeTool.ExecuteAsync),
                ("delete_type", DeleteFamilyTypeTool.ExecuteAsync),
                ("category", SetFamilyCategoryTool.ExecuteAsync)),
            ["manage_parameters"] = Ops("manage_parameters",
                ("bind", BindProjectParameterTool.ExecuteAsync),
                ("unbind", UnbindProjectParameterTool.ExecuteAsync),
                ("set_shared_file", SetSharedParameterFileTool.ExecuteAsync)),
            ["edit_project_settings"] = Ops("edit_project_settings",
                ("area_volume", EditAreaVolumeTool.ExecuteAsync),
                ("location", EditLocationTool.ExecuteAsync),
                ("keynote_file", EditKeynoteFileTool.ExecuteAsync),
                ("text_type", EditTextTypeTool.ExecuteAsync)),

            // Energy model and loads
            ["describe_energy_model"] = DescribeEnergyModelTool.ExecuteAsync,
            ["describe_load_settings"] = DescribeLoadSettingsTool.ExecuteAsync,
            ["edit_load_settings"] = Ops("edit_load_settings",
                ("energy_settings", EditEnergySettingsTool.ExecuteAsync),
                ("space_type", EditLoadTypeTool.SpaceAsync),
                ("building_type", EditLoadTypeTool.BuildingAsync),
                ("building_construction", EditBuildingConstructionTool.ExecuteAsync),
                ("analytical_system", EditAnalyticalSystemTool.ExecuteAsync),
                ("zone_equipment", EditZoneEquipmentTool.ExecuteAsync)),
            ["list_zones"] = ListZonesTool.ExecuteAsync,
            ["create_zone"] = CreateZoneTool.ExecuteAsync,
            ["edit_zone"] = EditZoneTool.ExecuteAsync,
            ["run_load_analysis"] = RunLoadAnalysisTool.ExecuteAsync,
            ["read_load_report"] = ReadLoadReportTool.ExecuteAsync,

            // Dialogs and the ribbon
            ["capture_dialog"] = DialogCaptureTools.CaptureAsync,
            ["dialog_layout"] = DialogCaptureTools.LayoutAsync,
            ["capture_ribbon"] = DialogCaptureTools.CaptureRibbonAsync,
            ["edit_label"] = Ops("edit_label", ("read", EditLabelTool.ReadAsync), ("set", EditLabelTool.SetAsync)),
        };
    }
}
