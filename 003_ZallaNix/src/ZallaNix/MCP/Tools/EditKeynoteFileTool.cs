/*
 * Loads or reloads a Revit keynote table from a tab-separated text file for a tool call, and
 * reports the table's file info and entry count before and after. ExecuteAsync checks its
 * arguments before touching Revit, then runs the load through RevitDispatcher inside
 * McpWriteScope.Write. It aborts with an McpException carrying a "kind" when Revit reports a
 * failing status or the table ends up with no entries. ResultsJson turns the
 * KeyBasedTreeEntriesLoadResults into JSON error lists, which go into failure payloads and are
 * also copied onto a successful answer. The results object is disposed in a finally block.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class EditKeynoteFileTool
    {
        /// <summary>
        /// Fallback explanation for a failed or empty load, used when there are no readErrors or no
        /// lineEndingHint to give instead.
        /// </summary>
        private const string FormatHint = "A keynote file is tab-separated text with Windows (CRLF) line ends, one entry per line: key, text, and the parent's key (empty for a top-level entry).";

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            args = args ?? new JObject();
            // Trims whitespace and then surrounding double quotes, so a pasted quoted path still
            // works; a blank path becomes empty and counts as not given.
            var path = args.Value<string>("path")?.Trim().Trim('"');
            bool reload = args.Value<bool?>("reload") == true;

            // Equality of the two tests enforces exactly one: no path and no reload gives true ==
            // true, and a path plus reload:true gives false == false, so both throw.
            if (string.IsNullOrEmpty(path) == !reload)
                throw new McpException(-32602, "Pass exactly one of path (load the keynote table from this file) or reload:true (read the current file again).",
                    new JObject { ["kind"] = "PathOrReload" });

            // pathType is parsed, defaulting to absolute, even on reload, so an unknown value is
            // rejected first; any valid pathType sent with reload is then refused below.
            var pathTypeArg = (args.Value<string>("pathType") ?? "absolute").Trim();
            PathType pathType;
            if (string.Equals(pathTypeArg, "absolute", System.StringComparison.OrdinalIgnoreCase)) pathType = PathType.Absolute;
            else if (string.Equals(pathTypeArg, "relative", System.StringComparison.OrdinalIgnoreCase)) pathType = PathType.Relative;
            else throw new McpException(-32602, $"pathType '{pathTypeArg}': use absolute or relative.", null);
            if (reload && args["pathType"] != null)
                throw new McpException(-32602, "pathType goes with path; reload keeps the file's own.",
                    new JObject { ["kind"] = "FieldNotForReload" });

            if (!reload)
            {
                // Only for loads from a path: the path must be rooted even when pathType is
                // relative, and it must exist where this code runs.
                if (!Path.IsPathRooted(path))
                    throw new McpException(-32602, $"path '{path}' must be a full path (C:\\…\\keynotes.txt or \\\\server\\…).",
                        new JObject { ["kind"] = "PathNotRooted" });
                if (!File.Exists(path))
                    throw new McpException(-32602, $"path '{path}' does not exist (as seen from the Revit machine).",
                        new JObject { ["kind"] = "FileNotFound" });
            }

            // All document work happens inside the dispatcher callback; "before" is captured ahead
            // of the load so the answer can compare it with "after".
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var kt = KeynoteShared.Table(doc);
                var before = KeynoteShared.FileInfo(kt);
                before["entryCount"] = KeynoteShared.Entries(kt).Count;

                // A missing path in the table's file info is taken to mean no keynote file is
                // loaded, so there is nothing to reload.
                if (reload && before["path"] == null)
                    throw new McpException(-32003, "No keynote file is loaded, so there is nothing to reload; pass path.",
                        new JObject { ["kind"] = "NoKeynoteFile" });
                // A relative resource is resolved against the project file, so an unsaved project
                // (empty PathName) is refused up front.
                if (!reload && pathType == PathType.Relative && string.IsNullOrEmpty(doc.PathName))
                    throw new McpException(-32003, "A relative path is relative to the project file, and this project has not been saved; save it first or use pathType absolute.",
                        new JObject { ["kind"] = "ProjectNotSaved" });

                // Filled by Reload or LoadFrom and read again after the write scope returns; the
                // finally block disposes it on every path.
                var results = new KeyBasedTreeEntriesLoadResults();
                try
                {
                    // Assigned inside the write callback and read afterwards for the answer's
                    // loadStatus.
                    ExternalResourceLoadStatus status = ExternalResourceLoadStatus.Uninitialized;
                    var data = McpWriteScope.Write(uiapp, doc, reload ? "Reload keynotes" : "Load keynote file", () =>
                    {
                        if (reload)
                            status = kt.Reload(results);
                        else
                        {
                            // The user path becomes a ModelPath wrapped as a local keynote-table
                            // resource with the chosen pathType.
                            var model = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
                            var erref = ExternalResourceReference.CreateLocalResource(doc,
                                ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable, model, pathType);
                            status = kt.LoadFrom(erref, results);
                        }
                        // ResourceAlreadyCurrent means the file loaded is already the current one
                        if (status != ExternalResourceLoadStatus.Success
                            && status != ExternalResourceLoadStatus.ResourceAlreadyCurrent)
                        {
                            // The failure payload carries the parsed error lists; whether
                            // readErrors is present picks between the "file could not be opened"
                            // text and the format hint.
                            var fail = ResultsJson(results);
                            fail["kind"] = "KeynoteLoadFailed";
                            fail["loadStatus"] = status.ToString();
                            bool unreadable = fail["readErrors"] != null;
                            throw new McpException(-32003,
                                $"Revit could not {(reload ? "reload the keynote file" : $"load '{path}'")} (status {status}); nothing was changed. " +
                                (unreadable
                                    ? "The file could not be opened: it is missing, moved or locked (readErrors). Load it from where it is now with path."
                                    : FormatHint), fail);
                        }
                        // A load that read no entries would quietly empty the table
                        if (KeynoteShared.Entries(kt).Count == 0)
                        {
                            // The message prefers the Unix line-end hint from ResultsJson over the
                            // general format hint, because LF files are a common cause of zero
                            // entries.
                            var fail = ResultsJson(results);
                            fail["kind"] = "KeynoteFileEmpty";
                            fail["loadStatus"] = status.ToString();
                            throw new McpException(-32003,
                                $"Revit read no keynote entries from {(reload ? "the keynote file" : $"'{path}'")}, which would empty the keynote table; nothing was changed. {(string)fail["lineEndingHint"] ?? FormatHint}", fail);
                        }
                        // The write scope's data starts empty; load details are added after it
                        // returns.
                        return new JObject();
                    });
                    var after = KeynoteShared.FileInfo(kt);
                    after["entryCount"] = KeynoteShared.Entries(kt).Count;
                    data["loadStatus"] = status.ToString();
                    data["before"] = before;
                    data["after"] = after;
                    // Error lists are copied onto a successful answer too, so a load that
                    // succeeded while skipping bad lines still reports them.
                    foreach (var p in ResultsJson(results).Properties()) data[p.Name] = p.Value;
                    return data;
                }
                finally
                {
                    results?.Dispose();
                }
            });
        }

        /// <summary>
        /// Drops blank strings, keeps at most 50, and adds the property only when something
        /// remains, so an empty list never appears as an empty array.
        /// </summary>
        private static void AttachErrors(string name, System.Collections.Generic.IEnumerable<string> list, ref JObject o)
        {
            var items = list?.Where(x => !string.IsNullOrWhiteSpace(x)).Take(50).ToList();
            if (items != null && items.Count > 0) o[name] = new JArray(items.Select(x => (JToken)x).ToArray());
        }

        /// <summary>
        /// Each results getter sits in its own empty catch, so one accessor that throws does not
        /// lose the lists gathered by the others.
        /// </summary>
        private static JObject ResultsJson(KeyBasedTreeEntriesLoadResults results)
        {
            var o = new JObject();
            // Trailing CR/LF is trimmed only for display; the untrimmed lines are read again below
            // to detect Unix line ends.
            try { AttachErrors("syntaxErrors", results.GetFileSyntaxErrors()?.Select(x => x.TrimEnd('\r', '\n')), ref o); } catch { }
            try { AttachErrors("readErrors", results.GetFileReadErrors(), ref o); } catch { }
            try
            {
                var entryErrors = results.GetKeyBasedTreeEntryErrors();
                if (entryErrors != null && entryErrors.Count > 0)
                {
                    // entryErrorCount gives the full count, while entryErrors lists at most the
                    // first 50.
                    o["entryErrorCount"] = entryErrors.Count;
                    o["entryErrors"] = new JArray(entryErrors.Take(50).Select(e =>
                    {
                        var j = new JObject { ["error"] = e.ErrorType.ToString() };
                        try
                        {
                            var en = e.GetEntry();
                            j["key"] = en?.Key;
                            if (!string.IsNullOrEmpty(en?.ParentKey)) j["parentKey"] = en.ParentKey;
                        }
                        catch { }
                        return (JToken)j;
                    }).ToArray());
                }
            }
            catch { }
            // Failure messages are a fallback, added only when no syntax, read or entry errors
            // were found.
            if (!o.HasValues)
                try { AttachErrors("failureMessages", results.GetFailureMessages()?.Select(f => f.GetDescriptionText()), ref o); } catch { }

            // Syntax errors on lines with Unix (LF) ends get a hint, otherwise the error
            // message sends you looking for a problem with the text itself
            try
            {
                var syn = results.GetFileSyntaxErrors();
                // A line ending in "\n" but not "\r\n" has a Unix end: "K1\tText\n" matches,
                // "K1\tText\r\n" does not.
                bool unixEndings = syn != null && syn.Any(x => x.EndsWith("\n") && !x.EndsWith("\r\n"));
                if (unixEndings)
                    o["lineEndingHint"] = "Revit could not read these lines because the file has Unix (LF) line ends; Revit only reads keynote files with Windows (CRLF) line ends. Save the file with CRLF line ends and load it again.";
            }
            catch { }
            return o;
        }
    }
}
