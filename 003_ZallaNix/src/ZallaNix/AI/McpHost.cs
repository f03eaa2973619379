namespace ZallaNix.AI
{
    /// <summary>The AI agents the Configure AI Agent command sets up.</summary>
    public enum McpHost
    {
        ClaudeDesktop,
        ClaudeCode,
        Codex,
    }

    /// <summary>Where an agent stands with AeroAquaBIM's MCP server.</summary>
    public enum McpHostState
    {
        /// <summary>The agent's configuration folder isn't on this computer.</summary>
        NotInstalled,
        NotConfigured,
        Configured,
    }
}
