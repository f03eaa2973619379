using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Families loaded in a project, by name.
    /// </summary>
    internal static partial class LoadFamilyTool
    {
        /// <summary>The loaded family of that name (exact, else ignoring case), or null.</summary>
        public static Family FindFamilyByName(Document doc, string name)
        {
            var families = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().ToList();
            return families.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal))
                ?? families.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
