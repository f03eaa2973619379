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

            // MEP systems, types and settings

            // Pipe sizing

            // Views, sheets, schedules and annotation

            // Elements, parameters, families and model geometry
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
                ("copy", args => ViewToViewCopy.ExecuteAsync(args, false)),
                ("move", args => ViewToViewCopy.ExecuteAsync(args, true))),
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

            // Dialogs and the ribbon
        };
    }
}
