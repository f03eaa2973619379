using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using static ZallaNix.MCP.Tools.McpGeom;

namespace ZallaNix.MCP.Tools
{
    internal static partial class EditModelGeometryTool
    {
        /// <summary>A bounding box as {min, max} in the document's length unit, or null.</summary>
        private static JObject Bbox(BoundingBoxXYZ box) =>
            box == null ? null : new JObject { ["min"] = Point(box.Min), ["max"] = Point(box.Max) };

        /// <summary>
        /// The level an instance stands on: its own level, else its host's, else the highest level at or below its
        /// point; null in a document without levels.
        /// </summary>
        private static Level LevelOf(Document doc, FamilyInstance fi)
        {
            // The instance's own level comes first, then its host's level; only after both does
            // the elevation search run.
            if (doc.GetElement(fi.LevelId) is Level own) return own;
            if (fi.Host != null && doc.GetElement(fi.Host.LevelId) is Level hostLevel) return hostLevel;
            // An instance without a point location is treated as standing at z = 0.
            double z = (fi.Location as LocationPoint)?.Point.Z ?? 0;
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            // The 1e-6 ft tolerance lets a level at exactly the instance's height count as below
            // it. When every level is higher, the lowest one is used.
            return levels.LastOrDefault(l => l.ProjectElevation <= z + 1e-6) ?? levels.FirstOrDefault();
        }
    }
}
