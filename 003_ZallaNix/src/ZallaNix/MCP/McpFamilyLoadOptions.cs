using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Family-load options for MCP family edits: always loads the family,
    /// overwrites parameter values as configured, and takes shared families
    /// from the project.
    /// </summary>
    internal sealed class McpFamilyLoadOptions : IFamilyLoadOptions
    {
        private readonly bool _overwriteParameterValues;

        public McpFamilyLoadOptions(bool overwriteParameterValues)
        {
            _overwriteParameterValues = overwriteParameterValues;
        }

        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = _overwriteParameterValues;
            // Returning true loads the family even when it is in use. The out flag decides whether
            // parameter values in the project are overwritten.
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
            out FamilySource source, out bool overwriteParameterValues)
        {
            // Shared nested families keep the project's copy rather than the one inside the loaded
            // family.
            source = FamilySource.Project;
            overwriteParameterValues = _overwriteParameterValues;
            return true;
        }
    }
}
