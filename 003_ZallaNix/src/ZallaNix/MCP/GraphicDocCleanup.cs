/*
 * Closes, without saving, family documents under a cache folder that were opened during a wrapped
 * block. The constructor records the paths of open documents that have a path. Dispose closes only
 * cache documents whose path is not in that record, so it belongs in a using block around the
 * call.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Closes cache family docs that were opened during the wrapped call and
    /// left open, without saving.
    /// Only touches docs that were NOT open before the wrapped call.
    /// </summary>
    internal sealed class GraphicDocCleanup : IDisposable
    {
        private readonly Application _app;
        /// <summary>
        /// Paths compared case-insensitively; documents with an empty PathName never enter it.
        /// </summary>
        private readonly HashSet<string> _before;

        public GraphicDocCleanup(Application app)
        {
            _app = app;
            _before = Snapshot(app);
        }

        private static HashSet<string> Snapshot(Application app)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If enumeration fails, the snapshot is partial or empty, so more cache documents
            // count as new at Dispose.
            try
            {
                foreach (Document d in app.Documents)
                    if (d != null && d.IsValidObject && !string.IsNullOrEmpty(d.PathName))
                        set.Add(d.PathName);
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Both folder segments must appear somewhere in the path, in any case; an empty path never
        /// qualifies.
        /// </summary>
        internal static bool IsCacheDoc(string path) =>
            !string.IsNullOrEmpty(path) &&
            path.IndexOf(@"\DorleRa Software\", StringComparison.OrdinalIgnoreCase) >= 0 &&
            path.IndexOf(@"\Cache\", StringComparison.OrdinalIgnoreCase) >= 0;

        public void Dispose()
        {
            try
            {
                var docs = _app.Documents;
                // Candidates are gathered first and closed afterwards, so the document collection
                // is not changed while it is being enumerated.
                var extras = new List<Document>();
                foreach (Document d in docs)
                {
                    if (d == null || !d.IsValidObject) continue;
                    string p = d.PathName;
                    if (!IsCacheDoc(p)) continue;
                    if (_before.Contains(p)) continue;   // was already open before
                    extras.Add(d);
                }
                foreach (Document d in extras)
                {
                    // Passing false discards changes, and one failed close does not stop the rest.
                    try { d.Close(false); } catch { /* keep going */ }
                }
            }
            catch { }
        }
    }
}
