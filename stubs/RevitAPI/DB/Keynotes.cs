// Stand-in for Revit's keynote table and external resources (KeynoteTable, KeyBasedTreeEntry, KeynoteEntry,
// ExternalFileReference, ModelPath): the table holds the entries of the keynote file it was loaded from.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum PathType { Relative = 0, Absolute = 1, Server = 2, Content = 3 }
    public enum LinkedFileStatus { Invalid = 0, Loaded = 1, Unloaded = 2, NotFound = 3, LocallyUnloaded = 4, InClosedWorkset = 5 }
    public enum ExternalResourceLoadStatus { Uninitialized = 0, Success = 1, Failure = 2, ResourceAlreadyCurrent = 3, Cancelled = 4 }

    public partial class ModelPath
    {
        internal ModelPath(string path) { Path = path ?? ""; }
        internal string Path;
        public bool Empty => Path.Length == 0;
    }

    public partial class FilePath : ModelPath { public FilePath(string path) : base(path) { } }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
    }

    public partial class ExternalFileReference
    {
        internal ExternalFileReference(string path, PathType type) { Path = path; PathType = type; }
        internal string Path;
        public PathType PathType { get; internal set; }
        public ModelPath GetAbsolutePath() => new ModelPath(System.IO.Path.GetFullPath(Path));
        public ModelPath GetPath() => new ModelPath(Path);
        public LinkedFileStatus GetLinkedFileStatus() => System.IO.File.Exists(Path) ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
    }

    public partial class ExternalResourceType
    {
        internal ExternalResourceType(string name) { Name = name; }
        internal string Name;
        public override bool Equals(object obj) => obj is ExternalResourceType t && t.Name == Name;
        public override int GetHashCode() => Name.GetHashCode();
    }

    public static partial class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType KeynoteTable { get; } = new ExternalResourceType("KeynoteTable");
            public static ExternalResourceType AssemblyCodeTable { get; } = new ExternalResourceType("AssemblyCodeTable");
        }
    }

    public partial class ExternalResourceReference
    {
        internal ExternalResourceReference(string path) { InSessionPath = path; }
        public string InSessionPath { get; }
        /// <summary>
        /// doc, resourceType and pathType are ignored here, and a null path fails with a
        /// NullReferenceException, whereas Revit checks its arguments and throws
        /// ArgumentNullException.
        /// </summary>
        public static ExternalResourceReference CreateLocalResource(Document doc, ExternalResourceType resourceType, ModelPath path, PathType pathType) =>
            new ExternalResourceReference(path.Path);
    }

    public partial class Element
    {
        internal ExternalFileReference ExternalFile;
        public bool IsExternalFileReference() => ExternalFile != null;
        public ExternalFileReference GetExternalFileReference() =>
            ExternalFile ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element is not an external file reference.");
        public ExternalResourceReference GetExternalResourceReference(ExternalResourceType resourceType) =>
            ExternalFile == null ? null : new ExternalResourceReference(ExternalFile.Path);
    }

    public partial class KeyBasedTreeEntry
    {
        internal KeyBasedTreeEntry(string key, string parentKey) { Key = key; ParentKey = parentKey; }
        public string Key { get; }
        public string ParentKey { get; }
    }

    public partial class KeynoteEntry : KeyBasedTreeEntry
    {
        public KeynoteEntry(string key, string parentKey, string keynoteText) : base(key, parentKey) { KeynoteText = keynoteText; }
        public KeynoteEntry(string key, string keynoteText) : this(key, "", keynoteText) { }
        public string KeynoteText { get; }
    }

    public partial class KeyBasedTreeEntries : IEnumerable<KeyBasedTreeEntry>
    {
        readonly List<KeyBasedTreeEntry> _list;
        internal KeyBasedTreeEntries(IEnumerable<KeyBasedTreeEntry> list) { _list = list.ToList(); }
        public int Count => _list.Count;
        public IEnumerator<KeyBasedTreeEntry> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public partial class KeyBasedTreeEntryTable : Element
    {
        internal readonly List<KeyBasedTreeEntry> Entries = new();
        protected KeyBasedTreeEntryTable() { }
        public KeyBasedTreeEntries GetKeyBasedTreeEntries() => new KeyBasedTreeEntries(Entries);
        public int GetNumberOfEntries() => Entries.Count;

        // Reads a tab-separated keynote file: key, text, parent key.
        internal void LoadFrom(string path)
        {
            var old = Entries.ToList(); var oldFile = ExternalFile;
            Document?.Changed(this, () => { Entries.Clear(); Entries.AddRange(old); ExternalFile = oldFile; });
            Entries.Clear();
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] cols = line.Split('\t');
                Entries.Add(new KeynoteEntry(cols[0].Trim(), cols.Length > 2 ? cols[2].Trim() : "", cols.Length > 1 ? cols[1].Trim() : ""));
            }
            ExternalFile = new ExternalFileReference(path, PathType.Absolute);
        }
    }

    public partial class KeynoteTable : KeyBasedTreeEntryTable
    {
        internal KeynoteTable() { }
        public static KeynoteTable GetKeynoteTable(Document document) => document.Elements.Values.OfType<KeynoteTable>().FirstOrDefault();
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public partial class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }
}
