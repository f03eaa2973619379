/*
 * Two plain data holders for MCP setup results and host status. Results are built through the Ok
 * and Fail factories, which set Success for you.
 */
using Autodesk.Revit.UI;
using ZallaNix.Architectural;
using ZallaNix.Customization;
using ZallaNix.MCP;
using Newtonsoft.Json.Linq;

namespace ZallaNix.AI
{
    public class McpConfigureResult
    {
        public bool Success;

        public static McpConfigureResult Ok(string headline, string detail)
        {
            // A null detail is stored as an empty string, so Detail is never null when built
            // through Ok or Fail.
            return new McpConfigureResult { Success = true, Headline = headline, Detail = detail ?? "" };
        }

        public static McpConfigureResult Fail(string headline, string detail)
        {
            return new McpConfigureResult { Success = false, Headline = headline, Detail = detail ?? "" };
        }

        public string Headline = "";
        public string Detail = "";
    }

    public class McpHostStatus
    {
        public McpHost Host;
        public McpHostState State;
        public string Label = "";
        public string Detail = "";
    }
}
