using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.AI;

namespace ZallaNix.MCP.DialogCapture
{
    /// <summary>
    /// One capturable window. <see cref="Launch"/> opens the dialog with the
    /// element context. <see cref="NeedsDmProject"/> means a project is
    /// required before the dialog can be opened.
    /// </summary>
    internal sealed class DialogEntry
    {
        /// <summary>
        /// Optional. When it is null, IdsUsed returns the caller's ids unchanged.
        /// </summary>
        private readonly Func<Document, List<ElementId>, List<ElementId>> _idsUsed;

        public string Key { get; }
        public string Title { get; }
        public string WindowType { get; }
        public string ElementHint { get; }

        /// <summary>
        /// Opens the dialog for the given document and element ids.
        /// </summary>
        public Action<UIDocument, List<ElementId>> Launch { get; }
        /// <summary>
        /// The constructor defaults this to true, so an entry that needs no project has to opt out
        /// explicitly.
        /// </summary>
        public bool NeedsDmProject { get; }

        /// <summary>Optional interactive step run against the opened window
        /// with the element ids.</summary>
        public Action<Window, List<ElementId>> Choose { get; }
        public string ChooseHint { get; }

        public DialogEntry(string key, string title, string windowType,
            string elementHint,
            Action<UIDocument, List<ElementId>> launch,
            bool needsDmProject = true,
            Action<Window, List<ElementId>> choose = null,
            string chooseHint = null,
            Func<Document, List<ElementId>, List<ElementId>> idsUsed = null)
        {
            Key = key;
            Title = title;
            WindowType = windowType;
            ElementHint = elementHint;
            Launch = launch;
            NeedsDmProject = needsDmProject;
            Choose = choose;
            ChooseHint = chooseHint;
            // IdsUsed always returns a fresh empty list when ElementHint is null, even if an
            // idsUsed selector was supplied.
            _idsUsed = idsUsed;
        }

        /// <summary>The element ids a capture of this dialog operates on.</summary>
        public List<ElementId> IdsUsed(Document doc, List<ElementId> ids) =>
            ElementHint == null ? new List<ElementId>() : _idsUsed?.Invoke(doc, ids) ?? ids;
    }

    /// <summary>
    /// Registry of dialogs the MCP capture tools know how to open.
    /// </summary>
    internal static class DialogCatalog
    {
        /// <summary>
        /// The list is built once during static initialisation. If Build throws, every later access
        /// to DialogCatalog fails with a type-initialisation error.
        /// </summary>
        private static readonly List<DialogEntry> _entries = Build();

        public static IReadOnlyList<DialogEntry> All => _entries;

        public static DialogEntry Find(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // The key is trimmed and compared case-insensitively. A null or blank key returns
            // null, and if two entries share a key the first registered one wins.
            return _entries.FirstOrDefault(e => string.Equals(e.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keys are listed in registration order, joined by ", ".
        /// </summary>
        public static string KeyList => string.Join(", ", _entries.Select(e => e.Key));

        private static List<DialogEntry> Build()
        {
            var list = new List<DialogEntry>();

            // AI Agent configuration dialog; needs no element and no project.
            list.Add(new DialogEntry("ConfigureAiAgent", "Configure AI Agent", "AIConfigureAgentDialog", null,
                (_, _) => new AIConfigureAgentDialog().ShowDialog(),
                needsDmProject: false));

            return list;
        }
    }
}
