using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Marks family documents the agent opened from the open project, keyed by
    /// the document. Only an explicit <c>MarkFromProject</c> on that concrete
    /// family doc counts; <c>MarkFromDisk</c> clears the mark.
    /// </summary>
    internal static class FamilyDocOrigin
    {
        private sealed class Entry
        {
            public Document Doc;
            public bool FromProject;
            public string FamilyName;
        }

        /// <summary>
        /// Entries hold Document references. Closed documents are pruned on every Mark and Find, so
        /// they never linger or match a later lookup.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();

        public static void MarkFromProject(Document famDoc, string familyName)
        {
            Mark(new Entry { Doc = famDoc, FromProject = true, FamilyName = familyName });
        }

        public static void MarkFromDisk(Document famDoc)
        {
            Mark(new Entry { Doc = famDoc, FromProject = false });
        }

        /// <summary>True when this exact family document came from the open project.</summary>
        public static bool IsFromProject(Document? famDoc)
        {
            return Find(famDoc)?.FromProject ?? false;
        }

        public static string? ProjectFamilyName(Document? famDoc)
        {
            var e = Find(famDoc);
            // Only project-origin entries report a family name. Disk entries carry none.
            return e != null && e.FromProject ? e.FamilyName : null;
        }

        private static void Mark(Entry entry)
        {
            // Removing any entry for the same document before adding keeps one entry per document.
            // A later MarkFromDisk therefore overrides an earlier MarkFromProject.
            _entries.RemoveAll(e => !IsAlive(e.Doc) || e.Doc.Equals(entry.Doc));
            _entries.Add(entry);
        }

        private static Entry? Find(Document? famDoc)
        {
            if (famDoc == null) return null;
            _entries.RemoveAll(e => !IsAlive(e.Doc));
            return _entries.FirstOrDefault(e => e.Doc.Equals(famDoc));
        }

        private static bool IsAlive(Document? d)
        {
            // Any exception while probing counts as not alive, so pruning inside Mark and Find
            // never throws.
            try { return d != null && d.IsValidObject; } catch { return false; }
        }
    }
}
