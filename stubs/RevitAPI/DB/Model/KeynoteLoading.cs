// Stand-in for loading a keynote table from its file (KeyBasedTreeEntryTable.LoadFrom / Reload,
// KeyBasedTreeEntriesLoadResults, KeyBasedTreeEntryError): Revit reads tab-separated lines with Windows line
// ends; a line it cannot read is a syntax error and the table keeps what it had.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum KeyBasedTreeEntryErrorType { DuplicateKey = 0, ParentKeyNotFound = 1, CircularReference = 2, EmptyKey = 3 }

    public partial class KeyBasedTreeEntryError : IDisposable
    {
        readonly KeyBasedTreeEntry _entry;
        internal KeyBasedTreeEntryError(KeyBasedTreeEntryErrorType type, KeyBasedTreeEntry entry) { ErrorType = type; _entry = entry; }
        public KeyBasedTreeEntryErrorType ErrorType { get; }
        public KeyBasedTreeEntry GetEntry() => _entry;
        /// <summary>
        /// Disposing does nothing in this stub, so the error stays usable afterwards, unlike Revit,
        /// where Dispose releases the native object and later use throws.
        /// </summary>
        public void Dispose() { }
    }

    public partial class KeyBasedTreeEntriesLoadResults : IDisposable
    {
        internal readonly List<string> SyntaxErrors = new(), ReadErrors = new();
        internal readonly List<KeyBasedTreeEntryError> EntryErrors = new();
        internal readonly List<FailureMessage> Failures = new();
        public KeyBasedTreeEntriesLoadResults() { }
        public IList<string> GetFileSyntaxErrors() => SyntaxErrors.ToList();
        public IList<string> GetFileReadErrors() => ReadErrors.ToList();
        public IList<KeyBasedTreeEntryError> GetKeyBasedTreeEntryErrors() => EntryErrors.ToList();
        public IList<FailureMessage> GetFailureMessages() => Failures.ToList();
        /// <summary>
        /// Disposing does nothing in this stub, so the results stay readable afterwards, unlike
        /// Revit, where Dispose releases the native object and later use throws.
        /// </summary>
        public void Dispose() { }
    }

    public partial class KeyBasedTreeEntryTable
    {
        public ExternalResourceLoadStatus LoadFrom(ExternalResourceReference resourceReference, KeyBasedTreeEntriesLoadResults loadResults)
        {
            Document.RequireModifiable();
            return Load(resourceReference.InSessionPath, loadResults);
        }

        public ExternalResourceLoadStatus Reload(KeyBasedTreeEntriesLoadResults loadResults)
        {
            Document.RequireModifiable();
            if (ExternalFile == null) return ExternalResourceLoadStatus.Failure;
            return Load(ExternalFile.Path, loadResults);
        }

        ExternalResourceLoadStatus Load(string path, KeyBasedTreeEntriesLoadResults results)
        {
            results ??= new KeyBasedTreeEntriesLoadResults();
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception ex)
            {
                results.ReadErrors.Add(path + ": " + ex.Message);
                return ExternalResourceLoadStatus.Failure;
            }
            var entries = new List<KeynoteEntry>();
            int start = 0;
            while (start < text.Length)
            {
                int nl = text.IndexOf('\n', start);
                string raw = nl < 0 ? text.Substring(start) : text.Substring(start, nl - start + 1);
                start = nl < 0 ? text.Length : nl + 1;
                string line = raw.TrimEnd('\r', '\n');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] cols = line.Split('\t');
                if ((raw.EndsWith("\n") && !raw.EndsWith("\r\n")) || cols.Length < 2)
                {
                    results.SyntaxErrors.Add(raw);
                    continue;
                }
                entries.Add(new KeynoteEntry(cols[0].Trim(), cols.Length > 2 ? cols[2].Trim() : "", cols[1].Trim()));
            }
            if (results.SyntaxErrors.Count > 0) return ExternalResourceLoadStatus.Failure;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in entries)
            {
                if (e.Key.Length == 0) results.EntryErrors.Add(new KeyBasedTreeEntryError(KeyBasedTreeEntryErrorType.EmptyKey, e));
                else if (!keys.Add(e.Key)) results.EntryErrors.Add(new KeyBasedTreeEntryError(KeyBasedTreeEntryErrorType.DuplicateKey, e));
            }
            foreach (var e in entries.Where(e => e.ParentKey.Length > 0 && !keys.Contains(e.ParentKey)))
                results.EntryErrors.Add(new KeyBasedTreeEntryError(KeyBasedTreeEntryErrorType.ParentKeyNotFound, e));
            LoadFrom(path);
            return ExternalResourceLoadStatus.Success;
        }
    }
}
