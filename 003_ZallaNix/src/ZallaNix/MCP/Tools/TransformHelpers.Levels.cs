using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class TransformHelpers
    {
        /// <summary>
        /// The level a selection is copied FROM: the one named by <paramref name="sourceLevelId"/>, else the one level
        /// the elements sit on. Elements on several levels, or on none, need sourceLevelId.
        /// </summary>
        public static Level ResolveSourceLevel(Document doc, List<ElementId> sourceIds, long? sourceLevelId)
        {
            // An explicit sourceLevelId always wins, and it is not checked against the levels the
            // elements actually sit on.
            if (sourceLevelId.HasValue)
            {
                return ResolveLevel(doc, sourceLevelId.Value)
                    ?? throw new McpException(-32602, $"sourceLevelId {sourceLevelId.Value} is not a Level in this document (list_levels).",
                        new JObject { ["kind"] = "NotALevel" });
            }
            // Collects the distinct levels the elements sit on. Elements with no level, or whose
            // LevelId is not a Level, are skipped, and grouping by Id means ten walls on one level
            // count as one level.
            var levels = sourceIds
                .Select(id => doc.GetElement(id)?.LevelId)
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Select(id => doc.GetElement(id) as Level)
                .Where(l => l != null)
                .GroupBy(l => l.Id)
                .Select(g => g.First())
                .ToList();
            if (levels.Count == 1) return levels[0];
            if (levels.Count == 0)
                throw new McpException(-32602,
                    "None of the elements is associated with a level, so there is no source level to measure the offset from; pass sourceLevelId.",
                    new JObject { ["kind"] = "NoSourceLevel" });
            // Reached only with two or more distinct levels. Their ids are listed so the caller
            // can pick one and retry.
            throw new McpException(-32602,
                $"The elements sit on {levels.Count} levels ({string.Join(", ", levels.Select(l => "'" + l.Name + "' " + l.Id.GetIdValue()))}); pass sourceLevelId to say which one the offsets are measured from.",
                new JObject { ["kind"] = "SourceLevelAmbiguous", ["levelIds"] = new JArray(levels.Select(l => (object)l.Id.GetIdValue()).ToArray()) });
        }
    }
}
