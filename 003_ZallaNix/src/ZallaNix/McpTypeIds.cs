using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>Forge type ids as the tools key them.</summary>
    internal static partial class McpTypeIds
    {
        /// <summary>The id without its version: "autodesk.spec.aec.piping:pipeSize".</summary>
        public static string Bare(ForgeTypeId id) => MCP.Tools.McpUnits.Bare(id);
    }
}
