using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.PipeSizing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix
{
    /// <summary>
    /// The project's AQUA|AERO data
    /// </summary>
    public static class ProjectData
    {
        // The four sections of the project data
        private const string PipeSizing = "pipeSizing";
        private const string ProjectOptions = "projectOptions";
        private const string CustomizationFile = "customizationFile";
        private const string DrawnTables = "drawnTables";

        /// <summary>
        /// The pipe sizing settings
        /// </summary>
        public static PipeSizingProjectData ReadPipeSizing(Document doc)
        {
            // Publishing gaps can leave more than one storage; their sections are merged.
            List<string> sections = InfoStorage.ReadProjectSections(doc, PipeSizing);
            // Merging happens only when more than one storage holds the section. With none,
            // FromJson receives null.
            return sections.Count > 1
                ? PipeSizingProjectData.Merge(sections.Select(PipeSizingProjectData.FromJson).ToList())
                : PipeSizingProjectData.FromJson(sections.FirstOrDefault());
        }

        /// <summary>
        /// Write the pipe sizing settings
        /// </summary>
        public static void WritePipeSizing(Document doc, PipeSizingProjectData data)
        {
            // Before saving, each unique id is resolved to its piping system type's classification
            // and name. Null means the id is not such a type or its classification can't be read.
            data.SaveImplicitCategories(uniqueId =>
            {
                if (!(doc.GetElement(uniqueId) is PipingSystemType type)) return null;
                string classification;
                // Any failure while reading the classification counts as unknown.
                try { classification = type.SystemClassification.ToString(); }
                catch { return null; }
                return (classification, type.Name);
            });
            InfoStorage.WriteProjectSection(doc, PipeSizing, data.ToJson());
        }

        /// <summary>
        /// Borrow the project data storages; the result lists those that stay locked
        /// </summary>
        public static List<PipeSizingBorrow.Locked> BorrowPipeSizing(Document doc)
        {
            // Only storages that stay locked are returned; an empty list means every storage was
            // borrowed, or that there was none.
            return PipeSizingBorrow.Borrow(doc, InfoStorage.ProjectStorageIds(doc)).Values.ToList();
        }

        /// <summary>
        /// The last customization file, from the project data
        /// </summary>
        public static string ReadCustomizationFile(Document doc)
        {
            string json = InfoStorage.ReadProjectSection(doc, CustomizationFile);
            if (json is null)
            {
                return null;
            }
            try
            {
                // Value returns null when "path" is missing. Bad JSON in this section also reads
                // as null, while an unreadable stored object still throws from InfoStorage.
                return JObject.Parse(json).Value<string>("path");
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Remember a customization file in the project data
        /// </summary>
        public static void WriteCustomizationFile(Document doc, string path)
        {
            // The path is written with a version number beside it.
            JObject info = new JObject { ["version"] = 1, ["path"] = path };
            InfoStorage.WriteProjectSection(doc, CustomizationFile, info.ToString(Formatting.None));
        }

        /// <summary>
        /// The AQUA|AERO project options
        /// </summary>
        public static PipeSizingProjectOptions ReadProjectOptions(Document doc) => PipeSizingProjectOptions.FromJson(InfoStorage.ReadProjectSection(doc, ProjectOptions));

        /// <summary>
        /// Write the AQUA|AERO project options
        /// </summary>
        public static void WriteProjectOptions(Document doc, PipeSizingProjectOptions options) => InfoStorage.WriteProjectSection(doc, ProjectOptions, options.ToJson());

        /// <summary>
        /// Did the drawn schedules miss their last mend?
        /// </summary>
        public static bool DrawnTablesPending(Document doc)
        {
            string json = InfoStorage.ReadProjectSection(doc, DrawnTables);
            if (json is null)
            {
                return false;
            }
            try
            {
                // Only an explicit true counts. A missing, null or false mark is not pending.
                return JObject.Parse(json).Value<bool?>("pending") == true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Record or clear the pending mark of the drawn schedules
        /// </summary>
        public static void WriteDrawnTablesPending(Document doc, bool pending)
        {
            // Clearing removes the section instead of storing false, which reads back as not
            // pending.
            InfoStorage.WriteProjectSection(doc, DrawnTables, pending ? "{\"version\":1,\"pending\":true}" : null);
        }
    }
}
