using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>list_documents</c> — one <c>{ documents: [...] }</c> object covering the
    /// open Revit documents.
    /// </summary>
    internal static class ListDocumentsTool
    {
        /// <summary>
        /// The cast types the lambda as returning JToken, so RunAsync yields Task&lt;JToken&gt;,
        /// not Task&lt;JObject&gt;.
        /// </summary>
        public static Task<JToken> ExecuteAsync() => RevitDispatcher.RunAsync(uiapp => (JToken)new JObject
        {
            ["documents"] = DocumentTarget.ListDocuments(uiapp),
        });
    }
}
