namespace ZallaNix
{
    /// <summary>The product whose dialogs the layout presets belong to: its HKCU key holds the dialogs'
    /// window and grid placements, and a preset names it.</summary>
    internal static class DialogLayoutCatalog
    {
        /// <summary>
        /// Read from the MCP server host, so the catalog and the server always name the same
        /// product.
        /// </summary>
        public static string Product => MCP.McpServerHost.Product;
    }
}
