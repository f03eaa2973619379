namespace ZallaNix
{
    /// <summary>
    /// JSON-RPC error codes of the MCP tools.
    /// </summary>
    internal static class McpErrorCodes
    {
        public const int InvalidParams = -32602;
        public const int InvalidFieldValue = -32602;
        public const int InternalError = -32603;
        public const int MethodNotFound = -32601;
        // The tool refused in this state (gate closed, blocked, timed out).
        public const int Refused = -32003;
        public const int ReadOnly = -32011;
    }
}
