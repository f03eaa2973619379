namespace ZallaNix
{
    /// <summary>
    /// JSON-RPC error codes of the MCP tools: -32602 a bad argument, -32002 a named thing that is not there,
    /// -32003 a refusal in the current state, -32001 no active document or view, -32000 Revit failed.
    /// </summary>
    internal static class McpErrorCodes
    {
        public const int InvalidParams = -32602;
        public const int InvalidParamsCode = InvalidParams;
        public const int ErrInvalidParams = InvalidParams;
        public const int InvalidFieldValue = InvalidParams;
        public const int InternalError = -32603;
        public const int MethodNotFound = -32601;
        public const int ErrParamNotFound = -32002;
        // The tool refused in this state (gate closed, blocked, read-only document, managed parameter).
        public const int Refused = -32003;
        public const int InvalidState = Refused;
        public const int ErrDocumentReadOnly = Refused;
        public const int ErrProjectParameterManaged = Refused;
        public const int NoActiveView = -32001;
        public const int ErrRevitApi = -32000;
        public const int ParameterNotSet = ErrRevitApi;
        public const int ReadOnly = -32011;
    }
}
