namespace ZallaNix.AI
{
    /// <summary>The outcome of attaching or detaching an assistant host: a headline and its detail.</summary>
    public class McpConfigureResult
    {
        public bool Success;

        /// <summary>
        /// Both factories turn a null detail into an empty string, so Detail is never null on a
        /// result built through them.
        /// </summary>
        public static McpConfigureResult Ok(string headline, string detail) =>
            new McpConfigureResult { Success = true, Headline = headline, Detail = detail ?? "" };

        public static McpConfigureResult Fail(string headline, string detail) =>
            new McpConfigureResult { Success = false, Headline = headline, Detail = detail ?? "" };

        public string Headline = "";
        public string Detail = "";
    }

    /// <summary>An assistant host's state, with the text shown for it.</summary>
    public class McpHostStatus
    {
        /// <summary>
        /// Label and Detail start empty rather than null.
        /// </summary>
        public McpHost Host;
        public McpHostState State;
        public string Label = "";
        public string Detail = "";
    }
}
