/*
 * Checks the arguments first, then on the Revit dispatcher finds the target document and source
 * view and, inside one write scope, creates a view template from that view, names it and
 * optionally assigns it back to the view. Returns a JSON summary of the new template.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class CreateViewTemplateTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Argument errors use -32602, the JSON-RPC invalid-params code, and are thrown before
            // any Revit work is queued.
            if (args == null)
                throw new McpException(-32602, "request is required.");
            long? viewId = args.Value<long?>("viewId");
            if (viewId == null)
                throw new McpException(-32602, "viewId is required.");
            string name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException(-32602, "name is required.");
            // A missing or null assign counts as false.
            bool assign = args.Value<bool?>("assign") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                View view = ViewToolsShared.RequireView(doc, viewId.Value, "viewId", false);
                return McpWriteScope.Write(uiapp, doc, "Create view template", () =>
                {
                    View templateView = view.CreateViewTemplate();
                    ViewToolsShared.SetName(templateView, name);
                    // When assign is false, the source view keeps whatever template it already
                    // had.
                    if (assign)
                        view.ViewTemplateId = templateView.Id;
                    return new JObject
                    {
                        ["templateId"] = templateView.Id.GetIdValue(),
                        ["templateName"] = templateView.Name,
                        ["viewType"] = templateView.ViewType.ToString(),
                        ["sourceViewId"] = view.Id.GetIdValue(),
                        ["assigned"] = assign,
                    };
                });
            });
        }
    }
}
