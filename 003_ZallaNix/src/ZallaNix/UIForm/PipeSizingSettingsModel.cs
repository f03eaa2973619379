/*
 * Builds the editable state behind the pipe sizing settings window. Load keeps the data's JSON as
 * the baseline for spotting edits and works on a clone. It gathers the piping system types and
 * pipe segments, sorted by name without regard to case, and flags segments named in any pipe
 * type's routing preferences. It then maps each table to the unique ids of its resolved system
 * type and segment, and collects the table ids that pipes reference. CategoriesFor matches stored
 * category data to a picked system type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.MCP.Tools;
using ZallaNix.PipeSizing;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// PipeSizingSettings's data end of it: the project's sizing settings and the piping system
    /// types and pipe segments to pick from.
    /// </summary>
    public class PipeSizingSettingsModel
    {
        public PipeSizingProjectData Data;
        public List<PipeSizingSystemTypeItem> SystemTypes = new List<PipeSizingSystemTypeItem>();
        public List<PipeSizingSegmentItem> Segments = new List<PipeSizingSegmentItem>();
        /// <summary>
        /// Has an entry only when both the table's system type and its segment resolve; a table id
        /// seen twice keeps the later pair.
        /// </summary>
        public Dictionary<string, (string systemType, string segment)> TableKeys = new Dictionary<string, (string, string)>();
        public HashSet<string> TablesInUse = new HashSet<string>();
        public string OriginalJson;
        public PipeSizingUnits Units;
        public Document Doc;
        public PipeSizingSettingsLock Lock;

        public static PipeSizingSettingsModel Load(Document doc) => Load(doc, ProjectData.ReadPipeSizing(doc), null);

        /// <summary>
        /// <paramref name="originalJson"/> is the JSON to compare edits against (null: that of
        /// <paramref name="data"/>); the model edits a clone of <paramref name="data"/>.
        /// </summary>
        public static PipeSizingSettingsModel Load(Document doc, PipeSizingProjectData data, string originalJson)
        {
            var m = new PipeSizingSettingsModel { Units = new PipeSizingUnits(doc), Doc = doc };
            // The baseline comes from the data before cloning, so later edits to Data never alter
            // it.
            m.OriginalJson = originalJson ?? data.ToJson();
            m.Data = data.Clone();
            m.SystemTypes = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .Select(t => new PipeSizingSystemTypeItem
                {
                    Key = t.UniqueId, Name = t.Name,
                    Classification = PipeSizingShared.Classification(t),
                    Ref = PipeSizingShared.ToRef(t),
                })
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // SizesFt holds each segment's nominal diameters in feet, in ascending order.
            m.Segments = new FilteredElementCollector(doc).OfClass(typeof(PipeSegment))
                .Cast<PipeSegment>()
                .Select(s => new PipeSizingSegmentItem
                {
                    Key = s.UniqueId, Name = s.Name, Ref = PipeSizingShared.ToRef(s),
                    SizesFt = s.GetSizes().Select(z => z.NominalDiameter).OrderBy(z => z).ToList(),
                })
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            // the segments the project's pipe types route with; a type without a routing manager is skipped
            HashSet<ElementId> routed = new HashSet<ElementId>();
            foreach (PipeType type in new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>())
            {
                RoutingPreferenceManager rpm = type.RoutingPreferenceManager;
                if (rpm == null) continue;
                for (int n = 0; n < rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments); n++)
                    routed.Add(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, n).MEPPartId);
            }
            // The segment's UniqueId is turned back into an element id to compare with the rules'
            // part ids. A key that no longer resolves becomes InvalidElementId.
            foreach (PipeSizingSegmentItem s in m.Segments)
                s.Routed = routed.Contains(doc.GetElement(s.Key)?.Id ?? ElementId.InvalidElementId);

            foreach (SizingTableData table in m.Data.Tables)
            {
                PipingSystemType st = PipeSizingShared.Find<PipingSystemType>(doc, table.SystemType, out _);
                PipeSegment seg = PipeSizingShared.Find<PipeSegment>(doc, table.Segment, out _);
                if (st != null && seg != null) m.TableKeys[table.Id] = (st.UniqueId, seg.UniqueId);
            }
            foreach (Pipe pipe in InfoStorage.ElementsWithInfo<Pipe>(doc))
            {
                try
                {
                    // A pipe whose sizing has no string table id adds nothing. Only
                    // InvalidOperationException is caught, so any other error ends Load.
                    if (PipeInfo.ReadSizing(pipe).SizingTableId is string id) m.TablesInUse.Add(id);
                }
                catch (InvalidOperationException) { /* a damaged pipe: nothing to count */ }
            }
            return m;
        }

        /// <summary>
        /// Matches by UniqueId first. Failing that, it matches by name, but only an entry whose own
        /// type is no longer among SystemTypes, so an entry whose type is gone can be claimed by a
        /// current type of the same name without taking another type's entry. Returns null when
        /// neither matches.
        /// </summary>
        public SystemCategoriesData CategoriesFor(PipeSizingSystemTypeItem systemType) =>
            Data.Categories.FirstOrDefault(c => c.SystemType?.UniqueId == systemType.Key)
            ?? Data.Categories.FirstOrDefault(c => c.SystemType != null && c.SystemType.Name == systemType.Name &&
                !SystemTypes.Any(t => t.Key == c.SystemType.UniqueId));
    }
}
