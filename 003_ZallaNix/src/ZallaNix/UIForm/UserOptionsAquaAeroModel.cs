/*
 * Snapshot of user options. The constructor reads the current customization path and the MCP
 * read-only flag, Save writes both back, and HasChanges compares the edited values with the stored
 * ones.
 */
using ZallaNix.Customization;

namespace ZallaNix.UIForm
{
    public class UserOptionsAquaAeroModel
    {
        public UserOptionsAquaAeroModel()
        {
            CustomizationPath = UserOptions.CustomizationPath();
            McpReadOnly = UserOptions.McpReadOnly;
        }

        public void Save()
        {
            // The path is saved under the registry value name "sCustomizationPath".
            DMUtil.RegPut("sCustomizationPath", CustomizationPath);
            UserOptions.McpReadOnly = McpReadOnly;
        }

        public bool HasChanges => CustomizationPath != UserOptions.CustomizationPath() || McpReadOnly != UserOptions.McpReadOnly;

        public string CustomizationPath { get; set; }
        public bool McpReadOnly { get; set; }
    }
}
