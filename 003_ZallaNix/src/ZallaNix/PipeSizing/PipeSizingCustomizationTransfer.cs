using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// A file carrying settings from one project to another.
    ///
    /// One section for now: the schedule's appearance. The container carries neither a
    /// name, an author nor a creation date. Sections the file lists are read when this
    /// release knows them; anything else in the file is ignored.
    /// </summary>
    public static class CustomizationTransfer
    {
        /// <summary>What an ABIM customization file identifies its container as.</summary>
        public const string Kind = "abimCustomization";

        public const string ProjectOptionsSection = "projectOptions";

        /// <summary>
        /// The filter for <see cref="Autodesk.Revit.UI.FileOpenDialog"/> and
        /// <see cref="Autodesk.Revit.UI.FileSaveDialog"/>.
        /// </summary>
        public const string FileFilter = "ABIM Customization (*.abimc)|*.abimc|All files (*.*)|*.*";

        public const string DefaultFileName = "abim-customization-export.abimc";

        /// <summary>
        /// The container's own format version, independent of the project options' version.
        /// </summary>
        public static int CurrentVersion => PipeSizingJson.CurrentVersion(Upgrades);
        public static readonly PipeSizingJson.UpgradeStep[] Upgrades = { };

        /// <summary>
        /// Writes <paramref name="projectOptions"/> under <see cref="ProjectOptionsSection"/>
        /// when it is not null. Including no sections is a valid file: it transfers nothing.
        /// </summary>
        public static void Write(string path, PipeSizingProjectOptions projectOptions)
        {
            // The root holds this same array, so a section name added after construction still
            // lands in the file.
            var include = new JArray();
            var root = new JObject
            {
                ["kind"] = Kind,
                ["version"] = CurrentVersion,
                ["writtenBy"] = "ZentaNo",
                ["include"] = include,
            };
            if (projectOptions is not null)
            {
                include.Add(ProjectOptionsSection);
                // Parsed into a JObject so the section nests as an object rather than an escaped
                // string; Read imports the section only when it is an object.
                root[ProjectOptionsSection] = JObject.Parse(projectOptions.ToJson());
            }
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Parses a file written by <see cref="Write"/>. A file that is not a customization
        /// file, or was written by a newer version, is refused; a listed section that is
        /// missing or not an object is left out of the result.
        /// </summary>
        public static Contents Read(string path)
        {
            JObject root;
            try { root = PipeSizingJson.ParseObject(File.ReadAllText(path)); }
            catch (JsonException ex)
            {
                // Wrapping the parse error gives callers one exception type for every refused
                // file.
                throw new InvalidOperationException($"\"{Path.GetFileName(path)}\" is not a customization file: {ex.Message}", ex);
            }
            if (root is null || root.Value<string>("kind") != Kind)
                throw new InvalidOperationException($"\"{Path.GetFileName(path)}\" is not a customization file written by Export in {"ZentaNo"}.");

            // A file with no "version" counts as version 1, so it passes whenever CurrentVersion
            // is at least 1.
            var fileVersion = root.Value<int?>("version") ?? 1;
            if (fileVersion > CurrentVersion)
                throw new InvalidOperationException($"\"{Path.GetFileName(path)}\" was written by a newer version of {"ZentaNo"}. Update to import it.");

            var contents = new Contents();
            // A missing or non-array "include" yields an empty list, so nothing is imported; null
            // entries are dropped.
            var included = (root["include"] as JArray)?.Select(t => (string)t).Where(s => s is not null).ToList() ?? new List<string>();

            // Both conditions are needed: a section is imported only when it is listed and present
            // as an object, and Include records only what was imported.
            if (included.Contains(ProjectOptionsSection) && root[ProjectOptionsSection] is JObject options)
            {
                contents.ProjectOptions = PipeSizingProjectOptions.FromJson(options.ToString(Formatting.None));
                contents.Include.Add(ProjectOptionsSection);
            }
            return contents;
        }

        public sealed class Contents
        {
            /// <summary>Null when the file carries no Schedule Settings section.</summary>
            public PipeSizingProjectOptions ProjectOptions;

            /// <summary>The sections the file actually carried, by their section keys.</summary>
            public List<string> Include = new List<string>();
        }
    }
}
