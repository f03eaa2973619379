using System.Linq;

namespace ZallaNix.MCP;

// Read-only MCP mode, taken from the user's options.
internal static class McpReadOnly
{
    /// <summary>
    /// Nothing is cached here; each call reads the option again.
    /// </summary>
    public static bool IsReadOnly()
    {
        return ZallaNix.Customization.UserOptions.McpReadOnly;
    }
}
