/*
 * Moves or copies Revit elements by one vector and reports what happened. Arguments are checked
 * before the work is handed to RevitDispatcher, so bad input fails before the document is touched.
 * On the Revit side, requested ids are split into found and not found, and face-hosted elements a
 * move would pull off their face are refused. One transaction inside a transaction group then does
 * the move or the copy rounds; a failure rolls the group back. The result carries copy counts and
 * pairings, or, for a move, each element's landing checked against where the translation should
 * put it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// transform_elements op move / op copy without targetViewId — translate the elements
    /// (model or view-specific, in a project or a family document) by a vector.
    ///
    ///   move(elementIds, translation, allowOffHostTranslation?)
    ///       ElementTransformUtils.MoveElements. Each element's position is read back and
    ///       reported as verified when it landed within OffHostTolerance of where the
    ///       translation puts it (a curve-driven element re-trimmed at its joins: on its moved
    ///       line). A face-hosted element the translation would take off its host face is
    ///       refused (kind OffHostTranslation, nothing moved) unless allowOffHostTranslation.
    ///
    ///   copy(elementIds, translation, count?)
    ///       ElementTransformUtils.CopyElements, count times (default 1): the k-th copy is
    ///       shifted by k × translation. Copies are paired with their sources as the other
    ///       copying ops pair them. All-or-nothing: a failure rolls the whole group back.
    /// </summary>
    internal static class TranslateElementsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args, bool copy)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            string op = copy ? "copy" : "move";
            // Distinct means an id given twice is handled once, and requestedCount later counts
            // this deduplicated list.
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
            XYZ translation = ArgParse.ReadVector(args["translation"] as JObject, "translation", required: true);
            // The count check also runs for a move, so a move with count 0 is refused even though
            // only copy uses count.
            long count = args.Value<long?>("count") ?? 1L;
            if (count < 1)
                throw new McpException(McpErrorCodes.InvalidParams, $"count must be 1 or more (got {count}).",
                    new JObject { ["kind"] = "BadCount" });
            bool allowOffHost = args.Value<bool?>("allowOffHostTranslation") ?? false;
            string detail = TransformHelpers.ParseCopyDetail(args);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                // Ids that do not resolve are reported in notFoundElementIds rather than failing
                // the call; only an all-missing request is an error.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var foundIds, out var notFound);
                if (foundIds.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to " + op + ".",
                        new JObject { ["kind"] = "NoElements" });

                // Only a move is checked here; copies are never checked against their host faces.
                if (!copy && !allowOffHost)
                {
                    // A face-hosted element stays on its face: only the part of the translation
                    // along the face keeps it there.
                    var constrained = TransformHelpers.OffHostElements(doc, foundIds, new[] { translation });
                    // The refusal happens before any transaction starts, so nothing in the
                    // document changes.
                    if (constrained.Count > 0)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"{constrained.Count} of {foundIds.Count} element(s) are FACE-HOSTED and the translation leaves their host face: " +
                            "each would stay hosted to that face with its geometry off it. NOTHING was moved. Give a translation along the face, " +
                            "leave them out of elementIds, or pass allowOffHostTranslation=true to move them anyway.",
                            new JObject { ["kind"] = "OffHostTranslation", ["elements"] = constrained });
                }

                // Where each element is before a move, to check where it lands.
                var before = copy ? null : foundIds.ToDictionary(id => id, id => TransformHelpers.ProbePosition(doc.GetElement(id)));
                // The snapshot is taken before the transaction so AttachFamilyParameterChanges can
                // compare against it afterwards.
                var familyParamsBefore = TransformHelpers.FamilyParameterSnapshot(doc);
                var createdIds = new List<ElementId>();
                var copies = new JArray();
                // This flag is ANDed across every copy round, so a single round with an unpaired
                // copy makes the whole result false.
                bool paired = true;
                McpWriteScope rescue;
                // rescue is declared outside the using so it can still attach warnings to the
                // result after it is disposed.
                using (rescue = new McpWriteScope(uiapp, 1))
                using (var tg = new TransactionGroup(doc, copy ? "Copy elements" : "Move elements"))
                {
                    // The group wraps the transaction; Assimilate merges it into one undo step,
                    // and RollBack undoes it entirely.
                    tg.Start();
                    try
                    {
                        using (var t = new Transaction(doc, copy ? "Copy elements" : "Move elements"))
                        {
                            t.Start();
                            if (!copy)
                            {
                                ElementTransformUtils.MoveElements(doc, foundIds, translation);
                            }
                            else
                            {
                                for (long k = 1; k <= count; k++)
                                {
                                    // Each round copies the original elements, not the previous
                                    // copies. For example, translation (10,0,0) with count 3 gives
                                    // copies at 10, 20 and 30 ft.
                                    var created = ElementTransformUtils.CopyElements(doc, foundIds, translation * k).ToList();
                                    // Regenerating first lets the new copies report current
                                    // positions before they are paired with their sources.
                                    doc.Regenerate();
                                    copies.Merge(TransformHelpers.PairCopies(doc, foundIds, created,
                                        Transform.CreateTranslation(translation * k), out bool all));
                                    paired &= all;
                                    createdIds.AddRange(created);
                                }
                            }
                            doc.Regenerate();
                            rescue.Commit(t, copy ? "Copy elements" : "Move elements");
                        }
                        tg.Assimilate();
                    }
                    catch (McpException)
                    {
                        // A rollback error is swallowed so that the original McpException is
                        // rethrown with its own code and kind intact.
                        try { tg.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { tg.RollBack(); } catch { }
                        // Any other failure is wrapped as -32000 with kind RevitApiFailed, after
                        // the rollback has already run.
                        throw new McpException(-32000,
                            $"{(copy ? "Copy" : "Move")} failed; nothing changed (rolled back). Attempted {foundIds.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["sourceCount"] = foundIds.Count,
                    ["translation"] = TransformHelpers.Pt(translation),
                    ["detail"] = detail,
                };
                var warnings = new List<string>();
                if (copy)
                {
                    result["count"] = count;
                    result["createdCount"] = createdIds.Count;
                    result["paired"] = paired;
                    // With "standard" detail the result gets both the pairings and the new ids;
                    // any other detail except "summary" gets the ids only.
                    if (detail == "standard")
                        result["copies"] = copies;
                    if (detail != "summary")
                        result["newElementIds"] = TransformHelpers.ToArray(createdIds.Select(i => i.GetIdValue()));
                }
                else
                {
                    // Where each element is now, against where the translation puts it.
                    var elements = new JArray();
                    var notMoved = new List<long>();
                    foreach (var id in foundIds)
                    {
                        Element e = doc.GetElement(id);
                        // When either position probe found nothing, verified is null: the landing
                        // is unknown and is not counted as a failure.
                        XYZ expected = before[id] != null ? before[id] + translation : null;
                        XYZ now = TransformHelpers.ProbePosition(e);
                        Curve line = TransformHelpers.ProbeLine(e);
                        // The move is accepted if the element's point lies within tolerance of the
                        // expected spot, or if its location line passes within tolerance of it.
                        // The second case covers a curve-driven element whose ends were re-trimmed
                        // at its joins.
                        bool? verified = expected == null || now == null ? (bool?)null
                            : now.DistanceTo(expected) <= TransformHelpers.OffHostTolerance
                              || (line != null && line.Distance(expected) <= TransformHelpers.OffHostTolerance);
                        if (verified == false) notMoved.Add(id.GetIdValue());
                        // Failures are counted at every detail level, but per-element rows are
                        // only built for "standard".
                        if (detail != "standard") continue;
                        var row = new JObject { ["elementId"] = id.GetIdValue(), ["verified"] = verified };
                        row.Merge(TransformHelpers.DescribeLocation(e));
                        elements.Add(row);
                    }
                    // Elements with a null verified count as moved, so only a definite false
                    // lowers this number.
                    result["movedCount"] = foundIds.Count - notMoved.Count;
                    if (detail == "standard")
                        result["elements"] = elements;
                    // At most ten ids are listed in the warning. With 12 failures, the first ten
                    // are shown followed by ", …".
                    if (notMoved.Count > 0)
                        warnings.Add($"{notMoved.Count} element(s) did not land where the translation puts them ({string.Join(", ", notMoved.Take(10))}" +
                            (notMoved.Count > 10 ? ", …" : "") + "): Revit keeps a hosted element in its host (a door or window moves only along its wall). Check them in Revit.");
                }
                result["notFoundElementIds"] = TransformHelpers.ToArray(notFound);
                if (warnings.Count > 0) result["warnings"] = new JArray(warnings.Cast<object>().ToArray());
                // This runs after the group has closed, so it compares the committed family
                // parameters against the snapshot taken before.
                TransformHelpers.AttachFamilyParameterChanges(result, familyParamsBefore, doc);
                rescue.AttachWarnings(result);
                return result;
            });
        }
    }
}
