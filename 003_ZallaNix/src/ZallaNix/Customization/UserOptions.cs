using ZallaNix.RenewablePower.Common;

namespace ZallaNix.Customization
{
    /// <summary>
    /// This add-in's settings, persisted in the Windows registry
    /// (via <see cref="Utils.RegGetBool"/> / <see cref="Utils.RegPut"/>).
    /// </summary>
    internal class UserOptions
    {
        /// <summary>
        /// When true, the MCP endpoint refuses the verbs that change the model.
        /// </summary>
        public static bool McpReadOnly
        {
            // A missing registry value reads as false, so the endpoint allows changes unless
            // read-only is set.
            get => Utils.RegGetBool("bMcpReadOnly", false);
            set => Utils.RegPut("bMcpReadOnly", value);
        }

        /// <summary>
        /// Whether the assistant asks for feedback on its answers. On by default.
        /// </summary>
        public static bool McpFeedback
        {
            // A missing registry value reads as true, so feedback prompts stay on until someone
            // turns them off.
            get => Utils.RegGetBool("McpFeedbackPrompt", true);
            set => Utils.RegPut("McpFeedbackPrompt", value);
        }

        /// <summary>
        /// When true, the MCP endpoint also offers its dangerous tools. Off by default; read-only here,
        /// set in the registry directly.
        /// </summary>
        public static bool McpDangerousTools => Utils.RegGetBool("bMcpDangerousTools", false);
        /// <summary>
        /// Gets the add-in's Customization folder, creating it the first time.
        /// </summary>
        /// <returns>The Customization folder path.</returns>
        public static string CustomizationPath()
        {
            string cp = Utils.RegGetStr("sCustomizationPath");
            // An empty registry value means no folder is recorded yet, and only then is the folder
            // created.
            if (cp == "")
            {
                cp = Utils.CreateCustomizationFolder("ZentaNo");
            }
            return cp;
        }
    }
}
