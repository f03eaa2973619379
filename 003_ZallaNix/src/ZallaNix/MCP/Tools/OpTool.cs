using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared by the consolidated tools' op switches.
    /// </summary>
    internal static class OpTool
    {
        /// <summary>The error for an op the tool's switch does not handle, pointing at op 'help'.</summary>
        public static McpException Unhandled(string tool, string op) =>
            new McpException(McpErrorCodes.InvalidParams,
                $"{tool}: op '{op}' is not one of its operations (op 'help' lists them).",
                new JObject { ["kind"] = "UnknownOp", ["tool"] = tool, ["op"] = op });
    }
}
