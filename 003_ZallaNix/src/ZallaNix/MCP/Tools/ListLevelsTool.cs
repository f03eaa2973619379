/*
 * Lists the levels of the resolved document as JSON, running on the Revit thread. LinkScope.Open
 * decides whether the host or a linked document is read. Levels are sorted by elevation and then
 * by name, and each one becomes an entry. When a link was asked for, the result also carries its
 * title and a note that its ids are not host ids.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// list_levels — every Level, ordered by elevation and then by name, with its id, name, elevation,
    /// the elevation as the document formats it, and whether it is a building story.
    /// 
    /// Read-only. A linkInstanceId lists the levels of that linked document instead; those ids are
    /// valid only for reading the link.
    /// </summary>
    internal static class ListLevelsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // When args is null, the null-conditional leaves this null, so no link is opened.
            long? linkInstanceId = args?.Value<long?>("linkInstanceId");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                LinkScope ls = LinkScope.Open(doc, linkInstanceId);
                Document scope = ls.Doc;
                string? linkTitle = ls.IsLink ? scope.Title : null;

                List<Level> levels;
                // The comparer only breaks ties between levels at equal elevation. ToList runs the
                // sort inside the using block, before the comparer is disposed.
                using (var sc = McpSort.New())
                    levels = new FilteredElementCollector(scope)
                        .OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .ThenBy(l => l.SafeName(), sc)
                        .ToList();

                var arr = new JArray();
                foreach (Level l in levels)
                {
                    // A level without this parameter counts as a story. A stored 0 means it is not
                    // a story; any other integer means it is.
                    bool building = true;
                    Parameter? p = l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                    if (p != null) building = p.AsInteger() != 0;

                    string? formatted = null;
                    // A failure here is swallowed so one level cannot break the listing. The
                    // formatted value then becomes an empty string.
                    try
                    {
                        formatted = l.get_Parameter(BuiltInParameter.LEVEL_ELEV)?.AsValueString();
                    }
                    catch { }

                    arr.Add(new JObject
                    {
                        ["id"] = l.Id.GetIdValue(),
                        ["name"] = l.SafeName(),
                        ["elevation"] = McpGeom.Len(l.Elevation),
                        ["elevationFormatted"] = formatted ?? "",
                        ["isBuildingStory"] = building,
                    });
                }

                var main = new JObject
                {
                    ["count"] = arr.Count,
                };
                // These fields appear only when linkInstanceId was passed. The title falls back to
                // an empty string.
                if (linkInstanceId.HasValue)
                {
                    main["linkInstanceId"] = linkInstanceId.Value;
                    main["linkedDocumentTitle"] = linkTitle ?? "";
                    main["note"] = "These are the LINKED document's levels. Their ids are valid only for reading that link (e.g. query_model with the same linkInstanceId); tools that place into this project (insert_family_instance, create_panel, transform_elements op copy_to_levels) need a HOST levelId — call list_levels without linkInstanceId for those, and match by name or elevation.";
                }
                main["levels"] = arr;
                return (JToken)main;
            });
        }

        /// <summary>
        /// A null element, a null name or a throwing Name read all yield an empty string, so
        /// sorting and output carry on.
        /// </summary>
        private static string SafeName(this Element e) { try { return e?.Name ?? ""; } catch { return ""; } }
    }
}
