using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Shows and changes the text in a view's TEXT NOTES. A text note's text is almost always a span written in many
/// places at once (`"JE37 BREAKER"`, `"BREAKER NUMBER JE37"`), and rewriting those one at a time is how panel text
/// gets mistyped - replaceText is ONE consistent rename (`JE37` becomes `JE371`) done by Revit itself.
///
/// dryRun is the review step: every note that would change, how many times, its text before/after, and where it
/// is placed. Rerun with dryRun:false after the user has seen it.
///
/// Tags are not changed by this - the response reports how many tags contain the text, because a tag's text is the
/// parameters it displays (change those with set_parameter).
/// </summary>
internal static class ReplaceTextTool
{
    /// <summary>
    /// JSON-RPC's invalid-params error code, used for every argument error this tool raises.
    /// </summary>
    private const int InvalidParams = -32602;

    /// <summary>A new FormattedText based on the note's, with every find replaced.</summary>
    private static FormattedText Replaced(TextNote note, string find, string replace, bool matchCase,
        bool wholeWord)
    {
        var ft = note.GetFormattedText();
        const int limit = 10000; // a note's text cannot be anywhere near this; this only stops a runaway loop
        var start = 0;
        var n = 0;
        // Caps the number of replacements in one note at 10000; hitting the cap ends the loop with
        // what has been replaced so far.
        while (n++ < limit)
        {
            var hit = ft.Find(find, start, matchCase, wholeWord);
            // A hit of zero length counts as no hit, because starting the next search from the
            // same place would never advance.
            if (hit == null || hit.Length == 0) break;
            ft.SetPlainText(hit, replace);
            // The text after the hit can itself contain `find` (renaming `A` to `AAA`), and Find would then run
            // on forever from the same place - so it moves past the text that was just put in.
            start = hit.Start + replace.Length;
        }
        return ft;
    }

    private static int CountIn(FormattedText ft, string find, bool matchCase, bool wholeWord)
    {
        var count = 0;
        var start = 0;
        while (count < 10000)
        {
            TextRange hit;
            // If Find throws, the count stops and keeps the hits found so far.
            try { hit = ft.Find(find, start, matchCase, wholeWord); }
            catch { break; }
            if (hit == null || hit.Length == 0) break;
            count++;
            // Counts without overlaps: "AAA" holds "AA" once, because the search resumes after the
            // whole hit.
            start = hit.Start + hit.Length;
        }
        return count;
    }

    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(InvalidParams, "request is required.");
        var find = args.Value<string>("find");
        var replace = args.Value<string>("replace");
        if (string.IsNullOrEmpty(find)) throw new McpException(InvalidParams, "find is required (non-empty).");
        // "" is allowed and deletes each hit; only a missing value is rejected.
        if (replace == null)
            throw new McpException(InvalidParams, "replace is required (\"\" deletes the found text).");
        // When the flags are left out, case must match, part-word hits count, and the change is
        // written straight away.
        var matchCase = args.Value<bool?>("matchCase") ?? true;
        var wholeWord = args.Value<bool?>("wholeWord") ?? false;
        var dryRun = args.Value<bool?>("dryRun") ?? false;
        var viewIds = ArgParse.ReadIdList(args["viewIds"]);
        var maxResults = ArgParse.ReadMaxResults(args, 100);

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // Every id must name a view, or RequireView rejects it. An empty list leaves the set
            // empty, which means the whole document.
            var views = new HashSet<ElementId>(viewIds.Select(id => ViewToolsShared.RequireView(doc, id, "viewIds entry", false).Id));
            var map = ViewToolsShared.PlacementMap(doc);

            // ---- the text notes with at least one hit (views in the list when given) ----
            var hits = new List<(TextNote note, int replacements)>();
            foreach (TextNote n in new FilteredElementCollector(doc).OfClass(typeof(TextNote)))
            {
                if (views.Count > 0 && !views.Contains(n.OwnerViewId)) continue;
                // A cheap plain-string check that skips notes with no occurrence at all. It
                // ignores wholeWord, so the count kept is CountIn's.
                if (TextSearchShared.Count(n.Text, find, matchCase) == 0) continue;
                var count = CountIn(n.GetFormattedText(), find, matchCase, wholeWord);
                if (count > 0) hits.Add((n, count));
            }

            // Tags show this text when the text is a PARAMETER of the element they annotate, so count those too.
            var tagHits = TextSearchShared.TextElements(doc)
                .Where(e => !(e is TextNote) && (views.Count == 0 || views.Contains(e.OwnerViewId))
                            && TextSearchShared.Count(TextSearchShared.TextOf(e), find, matchCase) > 0)
                .Select(e => e.Id.GetIdValue()).ToList();

            // ---- "before" for every candidate, so the dry run shows what would change ----
            var beforeText = hits.ToDictionary(h => h.note.Id, h => h.note.Text);

            // "before" comes from the dictionary filled before any write, because after the write
            // n.Text already holds the new text.
            JObject Result(bool applied, Func<TextNote, string> after)
            {
                var notesArr = new JArray();
                // Sorting by id keeps the shortened list the same between the dry run and the real
                // run.
                foreach (var (note, count) in hits.OrderBy(h => h.note.Id.GetIdValue()))
                {
                    // maxResults shortens only the listed notes; the counts below cover every hit.
                    if (notesArr.Count >= maxResults) break;
                    var o = new JObject
                    {
                        ["textNoteId"] = note.Id.GetIdValue(),
                        ["replacements"] = count
                    };
                    TextSearchShared.AddLocation(doc, note, map, o);
                    o["before"] = beforeText[note.Id];
                    if (after != null) o["after"] = after(note);
                    notesArr.Add(o);
                }

                var result = new JObject
                {
                    ["dryRun"] = !applied,
                    ["matchedNoteCount"] = hits.Count,
                    ["replacedNoteCount"] = applied ? hits.Count : 0,
                    ["replacementCount"] = hits.Sum(h => h.replacements),
                    ["notes"] = notesArr
                };
                ArgParse.AttachTruncation(result, hits.Count, notesArr.Count,
                    applied ? "Every note was still changed; only the list is shortened." : "Narrow with viewIds, or raise maxResults.");
                if (tagHits.Count > 0)
                {
                    // Only 100 tag ids are listed, while tagNote gives the full count.
                    result["tagsContainingFind"] = McpJson.Ids(tagHits.Take(100));
                    result["tagNote"] =
                        $"{tagHits.Count} tag(s) also show '{find}'. A tag's text is the parameters it displays, so change those with set_parameter (get_element_data on a tag gives taggedElementIds).";
                }

                if (hits.Count == 0)
                    result["note"] =
                        $"No text note contains '{find}'{(matchCase ? " (matching case; matchCase:false ignores it)" : "")}{(views.Count > 0 ? " in the views given" : "")}.";
                return result;
            }

            // With no hits, no transaction is opened. "after" is built on a new FormattedText that
            // is never set on the note.
            if (dryRun || hits.Count == 0)
                return Result(false, n => Replaced(n, find, replace, matchCase, wholeWord).GetPlainText());

            return McpWriteScope.Write(uiapp, doc, "Replace text", () =>
            {
                foreach (var (note, _) in hits)
                    note.SetFormattedText(Replaced(note, find, replace, matchCase, wholeWord));
                // The document is regenerated before n.Text is read for "after".
                doc.Regenerate();
                return Result(true, n => n.Text);
            });
        });
    }
}
