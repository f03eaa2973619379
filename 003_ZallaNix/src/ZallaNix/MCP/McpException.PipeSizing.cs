namespace ZallaNix.MCP
{
    internal sealed partial class McpException
    {
        /// <summary>A bad argument (JSON-RPC invalid params).</summary>
        public const int ErrorInvalidParams = McpErrorCodes.InvalidParams;

        /// <summary>A named thing that is not there.</summary>
        public const int ErrorResourceNotFound = McpErrorCodes.ErrParamNotFound;

        /// <summary>A refusal in the current state, or the tool's own failure.</summary>
        public const int ErrorApplicationError = McpErrorCodes.Refused;
    }
}
