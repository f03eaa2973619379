/*
 * Shared keynote helpers for the MCP tools: load the document's keynote table, index its entries
 * by key, report where the keynote file lives, read a tag's key and key source, and collect
 * keynote tags and tag types. Describe combines them. It counts which keys the tags show and which
 * element types and materials carry each key, orders the table entries depth-first by parent,
 * filters and caps them, and appends the tag types and notes on what the API cannot do. Because
 * Table throws error -32003 when no table is loaded, Describe fails in that case instead of
 * returning an empty result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class KeynoteShared
    {
        public const string CannotPlaceKeynotes =
            "Revit's API cannot place keynote tags: a keynote tag made through the API has no key source and draws '?'. " +
            "Assign the keys instead (set_parameter, parameter 'Keynote', on the element's TYPE for an element keynote or on the MATERIAL for a material keynote; describe_project_settings sections ['keynotes'] lists the keys), " +
            "then place the keynotes in Revit with Annotate > Keynote; create_schedule category OST_KeynoteTags makes the keynote legend.";

        /// <summary>The loaded keynote table, or an exception (-32003 NoKeynoteTable).</summary>
        public static KeynoteTable Table(Document doc)
        {
            KeynoteTable kt = null;
            // A failure inside GetKeynoteTable is swallowed, so it ends in the same NoKeynoteTable
            // error as a null table.
            try { kt = KeynoteTable.GetKeynoteTable(doc); } catch { }
            if (kt == null)
                throw new McpException(-32003, "This document has no keynote table.", new JObject { ["kind"] = "NoKeynoteTable" });
            return kt;
        }

        /// <summary>Every leaf in the tree keyed by key. These ARE the entries a keynote tag's Key Value parameter stores.</summary>
        public static Dictionary<string, KeynoteEntry> Entries(KeynoteTable kt)
        {
            // With an ordinal comparer, keys that differ only in case are kept as separate
            // entries.
            var byKey = new Dictionary<string, KeynoteEntry>(StringComparer.Ordinal);
            foreach (KeyBasedTreeEntry e in ((KeyBasedTreeEntryTable)kt).GetKeyBasedTreeEntries())
            {
                // Entries that are not KeynoteEntry, entries with blank keys, and repeated keys
                // are skipped, so the first entry with a given key is the one kept.
                if (!(e is KeynoteEntry ke) || string.IsNullOrEmpty(e.Key) || byKey.ContainsKey(e.Key)) continue;
                byKey[e.Key] = ke;
            }
            return byKey;
        }

        /// <summary>The keynote file location. GetAbsolutePath resolves a project/server-data-relative link to the full disk path.</summary>
        public static JObject FileInfo(KeynoteTable kt)
        {
            var o = new JObject();
            string session = null;
            // The in-session path is read on its own so it can serve as a fallback when the file
            // reference paths cannot be converted.
            try { session = kt.GetExternalResourceReference(ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable)?.InSessionPath; } catch { }
            try
            {
                if (kt.IsExternalFileReference())
                {
                    var efr = kt.GetExternalFileReference();
                    string absolute = null, saved = null;
                    try { absolute = ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.GetAbsolutePath()); } catch { }
                    try { saved = ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.GetPath()); } catch { }
                    // The path is chosen in this order: the resolved absolute path, then the
                    // in-session path, then the path as saved.
                    o["path"] = absolute ?? session ?? saved;
                    // savedPath is reported only when it differs from the chosen path, ignoring
                    // case, for example a relative saved link that resolves to a full disk path.
                    if (!string.IsNullOrEmpty(saved) && !string.Equals(saved, (string)o["path"], StringComparison.OrdinalIgnoreCase))
                        o["savedPath"] = saved;
                    o["pathType"] = efr.PathType.ToString();
                    o["status"] = efr.GetLinkedFileStatus().ToString();
                }
            }
            catch { }
            // This covers a table that is not an external file reference, and a failure inside the
            // try that occurs before path is set.
            if (o["path"] == null && !string.IsNullOrEmpty(session)) o["path"] = session;
            // An object that is still empty means no path, path type or status could be found.
            if (!o.HasValues) o["note"] = "No keynote file is loaded.";
            return o;
        }

        public static string Text(Element e, BuiltInParameter b)
        {
            // AsString is tried first, then the formatted value for parameters that do not store a
            // string; a missing parameter or any failure gives null.
            try { var p = e.get_Parameter(b); return p?.AsString() ?? p?.AsValueString(); } catch { return null; }
        }

        /// <summary>The tag's key source, or "none" when blank.</summary>
        public static string Source(Element tag)
        {
            try
            {
                var p = tag.get_Parameter(BuiltInParameter.KEY_SOURCE_PARAM);
                // The display string is preferred; without one, an integer value is written with
                // invariant culture and anything else is read as a string.
                string s = p == null ? null : p.AsValueString() ?? (p.StorageType == StorageType.Integer ? p.AsInteger().ToString(CultureInfo.InvariantCulture) : p.AsString());
                return string.IsNullOrWhiteSpace(s) ? "none" : s;
            }
            catch { return "none"; }
        }

        public static bool IsKeynoteTag(Element e)
        {
            var cat = e?.Category;
            // The category is matched by comparing its id value with the built-in category number.
            return cat != null && cat.Id.GetIdValue() == (long)BuiltInCategory.OST_KeynoteTags;
        }

        public static List<IndependentTag> Tags(Document doc, View view = null)
        {
            // Passing a view limits the collector to that view's elements; Describe passes no
            // view, so it counts tags in the whole document.
            var col = view == null
                ? new FilteredElementCollector(doc)
                : new FilteredElementCollector(doc, view.Id);
            return col.OfCategory(BuiltInCategory.OST_KeynoteTags).WhereElementIsNotElementType()
                .OfType<IndependentTag>().ToList();
        }

        /// <summary>
        /// The types are sorted by the label "Family: Type", the same form used to name a tag type.
        /// </summary>
        public static List<FamilySymbol> TagTypes(Document doc) =>
            McpSort.ByName(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_KeynoteTags).Cast<FamilySymbol>(),
                           s => s.FamilyName + ": " + s.Name).ToList();

        /// <summary>Shared output for describe_keynotes and inspect keynotes - the same data either way.</summary>
        public static JObject Describe(Document doc, JObject args)
        {
            var kt = Table(doc);
            var byKey = Entries(kt);
            string search = args.Value<string>("keynoteSearch")?.Trim();
            // At most 100 entry rows are returned unless the arguments set another limit.
            int max = ArgParse.ReadMaxResults(args, 100);

            // Which keys the model uses and how.
            var tags = Tags(doc);
            var usedKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            var bySource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            JArray unknown = new JArray();
            int unknownCount = 0, noKey = 0;
            foreach (var tag in tags)
            {
                string src = Source(tag);
                // Every tag is counted under its source, including tags that have no key.
                bySource[src] = bySource.TryGetValue(src, out int c) ? c + 1 : 1;
                string key = Text(tag, BuiltInParameter.KEY_VALUE);
                // Tags with a blank key count toward keynoteTagsWithNoKey and are left out of
                // usedKeys.
                if (string.IsNullOrEmpty(key)) { noKey++; continue; }
                usedKeys[key] = usedKeys.TryGetValue(key, out int u) ? u + 1 : 1;
                if (!byKey.ContainsKey(key))
                {
                    unknownCount++;
                    // unknownCount counts every tag whose key is not in the table, but only the
                    // first 20 of those tags are listed.
                    if (unknown.Count < 20) unknown.Add(new JObject { ["tagId"] = tag.Id.GetIdValue(), ["key"] = key, ["source"] = src });
                }
            }

            // Element types and materials carrying a keynote assignment (Type Parameters > Keynote).
            var typeKeynotes = new Dictionary<string, int>(StringComparer.Ordinal);
            // This scans every element type in the document, not only the types of tagged
            // elements.
            foreach (Element t in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                string k = Text(t, BuiltInParameter.KEYNOTE_PARAM);
                if (!string.IsNullOrEmpty(k)) typeKeynotes[k] = typeKeynotes.TryGetValue(k, out int u) ? u + 1 : 1;
            }
            var materialKeynotes = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Element m in new FilteredElementCollector(doc).OfClass(typeof(Material)))
            {
                string k = Text(m, BuiltInParameter.KEYNOTE_PARAM);
                if (!string.IsNullOrEmpty(k)) materialKeynotes[k] = materialKeynotes.TryGetValue(k, out int u) ? u + 1 : 1;
            }

            // Entries in the table's folder order (depth-first from the top).
            var children = byKey.Values.GroupBy(e => e.ParentKey ?? "")
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.Ordinal);
            var ordered = new List<(KeynoteEntry e, int depth)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Walk adds each child at the given depth, followed at once by that child's own
            // subtree, so the list reads like a folder tree.
            void Walk(string parent, int depth)
            {
                if (!children.TryGetValue(parent, out var list))
                {
                    return;
                }
                foreach (var e in list)
                {
                    // A cyclic ParentKeymap (a child's ParentKey naming an ancestor) must not recurse without end.
                    if (!seen.Add(e.Key)) continue;
                    ordered.Add((e, depth));
                    Walk(e.Key, depth + 1);
                }
            }
            Walk("", 0);
            // Entries that the root walk never reached, because their parent key names a missing
            // entry or they sit in a cycle, are appended at depth 0 with their subtrees, in key
            // order. For example, "A.1" whose parent "A" is absent shows up here.
            foreach (var e in byKey.Values.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                if (seen.Add(e.Key)) { ordered.Add((e, 0)); Walk(e.Key, 1); }

            var arr = new JArray();
            int matched = 0;
            foreach (var (e, depth) in ordered)
            {
                // A search matches either the key or the keynote text, as a substring and ignoring
                // case.
                if (!string.IsNullOrEmpty(search) &&
                    e.Key.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (e.KeynoteText ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                matched++;
                // matched keeps counting past the cap, so the truncation info can report the full
                // number of matches.
                if (arr.Count >= max) continue;
                var row = new JObject { ["key"] = e.Key, ["text"] = e.KeynoteText ?? "" };
                if (!string.IsNullOrEmpty(e.ParentKey)) row["parentKey"] = e.ParentKey;
                row["depth"] = depth;
                // childCount counts the entry's direct children in the table, including children
                // that the search filters out.
                if (children.TryGetValue(e.Key, out var kids) && kids.Count > 0) row["childCount"] = kids.Count;
                if (usedKeys.TryGetValue(e.Key, out int tc)) row["tagCount"] = tc;
                if (typeKeynotes.TryGetValue(e.Key, out int typeCount)) row["typeCount"] = typeCount;
                if (materialKeynotes.TryGetValue(e.Key, out int matCount)) row["materialCount"] = matCount;
                arr.Add(row);
            }

            // The tag TYPES available, for naming a placement: create_tag category OST_KeynoteTags type "Family: Type".
            var def = ElementId.InvalidElementId;
            // If the default type cannot be read, def stays invalid and no tag type is marked
            // isDefault.
            try { def = doc.GetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_KeynoteTags)); } catch { }
            var typesOut = new JArray(TagTypes(doc).Select(s =>
            {
                var row = new JObject { ["tagTypeId"] = s.Id.GetIdValue(), ["family"] = s.FamilyName, ["name"] = s.Name };
                if (s.Id == def) row["isDefault"] = true;
                return (JToken)row;
            }).ToArray());

            var result = new JObject { ["file"] = FileInfo(kt), ["entryCount"] = byKey.Count };
            if (!string.IsNullOrEmpty(search)) { result["keynoteSearch"] = search; result["matchedCount"] = matched; }
            result["entries"] = arr;
            result["keynoteTagCount"] = tags.Count;
            if (bySource.Count > 0)
                result["keynoteTagsBySource"] = new JObject(bySource.OrderBy(kv => kv.Key).Select(kv => new JProperty(kv.Key, (object)kv.Value)).ToArray());
            if (noKey > 0) result["keynoteTagsWithNoKey"] = noKey;
            // "none" is the placeholder that Source returns for a blank key source; because
            // bySource ignores case, a literal source "none" is counted here too.
            if (bySource.TryGetValue("none", out int none))
                result["keynoteTagsWithNoSourceNote"] = $"{none} keynote tag(s) have no key source and draw '?' (keynote tags made through Revit's API come out this way). Replace them in Revit with Annotate > Keynote.";
            if (unknownCount > 0)
            {
                result["keynoteTagsWithUnknownKeyCount"] = unknownCount;
                result["keynoteTagsWithUnknownKey"] = unknown;
            }
            result["tagTypes"] = typesOut;
            if (typesOut.Count == 0)
                result["tagTypesNote"] = "No keynote tag family is loaded; Revit's Annotate > Keynote needs one (manage_families op load_file, e.g. 'Keynote Tag.rfa' from Revit's Annotations library).";
            // The full number of matches and the number of rows returned are passed on so the
            // result can say whether the entries were cut off.
            ArgParse.AttachTruncation(result, matched, arr.Count, "keynoteSearch narrows the entries.");
            result["note"] = "tagCount: keynote tags showing the key; typeCount / materialCount: element types / materials whose Keynote parameter is the key (set_parameter writes it). " +
                             "Not in Revit's API: placing keynote tags, and Keynoting Settings' numbering method.";
            return result;
        }
    }
}
