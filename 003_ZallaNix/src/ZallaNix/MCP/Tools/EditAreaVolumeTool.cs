/*
 * Reads and changes the document's AreaVolumeSettings, which hold whether volumes are computed and
 * where the room boundary is measured. Row reads the current settings into a JSON object.
 * ExecuteAsync checks and parses its arguments before reaching Revit. On the Revit thread it takes
 * a "before" row, applies only the given settings inside one named write, regenerates, and returns
 * that row with an "after" row.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The project's Area and Volume Computations and the room boundary setting beside it: whether
    /// volumes are computed, and where the room boundary is measured. Revit's heating and cooling loads
    /// need rooms and spaces to have volumes.
    /// </summary>
    internal static class EditAreaVolumeTool
    {
        /// <summary>
        /// The current settings as a small row.
        /// </summary>
        public static JObject Row(Document doc)
        {
            AreaVolumeSettings s = AreaVolumeSettings.GetAreaVolumeSettings(doc);
            var row = new JObject { ["computeVolumes"] = s.ComputeVolumes };
            try
            {
                // A failing boundary lookup leaves this key out, and the row still reports
                // computeVolumes.
                row["roomBoundaryLocation"] =
                    s.GetSpatialElementBoundaryLocation(SpatialElementType.Room).ToString();
            }
            catch { }
            if (!s.ComputeVolumes)
                row["note"] = "Areas only: rooms and spaces have no volume, and Revit's heating and cooling "
                            + "loads need volumes.";
            return row;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            bool? vol = args?.Value<bool?>("computeVolumes");
            string where = args?.Value<string>("roomBoundaryLocation");
            // At least one setting must be given; a blank or whitespace roomBoundaryLocation
            // counts as absent.
            if (vol == null && string.IsNullOrWhiteSpace(where))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Nothing to change: pass computeVolumes and/or roomBoundaryLocation.");
            SpatialElementBoundaryLocation? boundary = null;
            if (!string.IsNullOrWhiteSpace(where))
            {
                // Parsing ignores case and surrounding spaces, so " finish " gives Finish, and a
                // bad value throws before any write opens.
                if (!Enum.TryParse(where.Trim(), true, out SpatialElementBoundaryLocation b))
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "roomBoundaryLocation: Finish (wall finish), Center (wall center), CoreBoundary or CoreCenter.");
                boundary = b;
            }

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Taken before the write opens, so it records the settings as they were.
                JObject before = Row(doc);
                return McpWriteScope.Write(uiapp, doc, "Area and volume computations", () =>
                {
                    AreaVolumeSettings s = AreaVolumeSettings.GetAreaVolumeSettings(doc);
                    if (vol != null) s.ComputeVolumes = vol.Value;
                    if (boundary != null)
                        s.SetSpatialElementBoundaryLocation(boundary.Value, SpatialElementType.Room);
                    // Regenerated so the "after" row reads the applied values.
                    doc.Regenerate();
                    return new JObject { ["before"] = before, ["after"] = Row(doc) };
                });
            });
        }
    }
}
