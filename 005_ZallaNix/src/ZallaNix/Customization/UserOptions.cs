/*
 * Per-user settings read and written through DMUtil's Reg helpers, with a default for any unset
 * value. Nothing is cached, so each property access goes to the store.
 */
using System;
using Microsoft.Win32;
using ZallaNix;

namespace ZallaNix.Customization
{
    class UserOptions
    {
        public static bool McpReadOnly // read-only MCP mode
        {
            get => DMUtil.RegGetBool("bMcpReadOnly", false);
            set => DMUtil.RegPut("bMcpReadOnly", value);
        }

        public static bool McpFeedback // offer the feedback prompt
        {
            get => DMUtil.RegGetBool("McpFeedbackPrompt", true);
            set => DMUtil.RegPut("McpFeedbackPrompt", value);
        }

        /// <summary>
        /// Has no setter and reads as false when the value is absent.
        /// </summary>
        public static bool McpDangerousTools => DMUtil.RegGetBool("bMcpDangerousTools", false);

        public static string CustomizationPath()
        {
            String sCustomizationPath;

            sCustomizationPath = DMUtil.RegGetStr("sCustomizationPath");
            // An empty stored path means none was saved, so a folder is created and returned. This
            // method doesn't store the new path.
            if (sCustomizationPath == "")
            {
                sCustomizationPath = DMUtil.CreateCustomizationFolder("ZentaNo");
            }

            return sCustomizationPath;

        }
    }
}
