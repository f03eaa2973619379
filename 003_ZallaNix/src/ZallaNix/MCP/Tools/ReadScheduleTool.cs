using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Read one schedule of the open project or family document: its definition and the rows
    /// Revit computes for it. scheduleId is the Id list_views returns for viewType "Schedule".
    /// </summary>
    internal static class ReadScheduleTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var scheduleId = args.Value<long?>("scheduleId")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "scheduleId is required (list_views viewType='Schedule' lists them).");
            int maxRows = ArgParse.ReadMaxResults(args, defaultValue: 200);
            // The arguments are checked before the Revit call, so a missing request or scheduleId
            // fails without touching a document. The document and the schedule are looked up
            // inside the call.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                return (JToken)RevitScheduleShared.Read(RevitScheduleShared.RequireSchedule(doc, scheduleId), maxRows);
            });
        }
    }
}
