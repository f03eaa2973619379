using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    internal static partial class McpServerHost
    {
        /// <summary>One op of edit_pipe_sizing_tables, to its handler.</summary>
        static (string Op, Func<JObject, Task<JToken>> Run) TablesOp(string op) =>
            (op, args => EditPipeSizingTablesTool.ExecuteAsync(op, args));
    }
}
