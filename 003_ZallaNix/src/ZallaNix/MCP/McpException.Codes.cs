namespace ZallaNix.MCP
{
    internal sealed partial class McpException
    {
        /// <summary>A bad argument (JSON-RPC invalid params).</summary>
        public const int InvalidParams = McpErrorCodes.InvalidParams;
    }
}
