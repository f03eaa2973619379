/*
 * Copies or moves elements that are drawn in a specific view into one target view, and returns a
 * JSON report for a tool call. Arguments are checked before the Revit work is queued through
 * RevitDispatcher.RunAsync. There, the target view is resolved, the requested ids are split into
 * found and missing, and model elements or a set wholly in the target are rejected. The rest are
 * grouped by owner view and copied batch by batch in one transaction; for a move, the sources that
 * got a paired copy are then deleted in a second transaction. Both transactions sit in one
 * transaction group that is assimilated on success or rolled back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Copies or moves view-specific elements (annotation) from their owner views into another view.</summary>
    internal static class ViewToViewCopy
    {
        /// <summary>
        /// JSON-RPC error codes: -32602 is the standard invalid-params code, and -32000 lies in the
        /// server-error range.
        /// </summary>
        private const int InvalidParams = -32602;
        private const int ServerError = -32000;

        /// <summary>
        /// The method is not async, so a validation failure before RunAsync is thrown straight to
        /// the caller rather than returned as a faulted task; move switches between copy and move
        /// behaviour throughout.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args, bool move)
        {
            string op = move ? "move" : "copy";
            // Duplicates collapse here, so requestedCount counts distinct ids: [5, 5, 7] gives 2.
            List<long> requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();

            long? targetViewIdArg = args.Value<long?>("targetViewId");
            // A missing or null targetViewId leaves no value and is rejected before any Revit
            // work.
            if (!targetViewIdArg.HasValue)
                throw new McpException(InvalidParams, "targetViewId must be an integer view id.", null);
            long targetViewIdValue = targetViewIdArg.GetValueOrDefault();

            // Translation is optional; without it copies land at the same coordinates as their
            // sources.
            XYZ translation = ArgParse.ReadVector(args["translation"] as JObject, "translation", false, true) ?? XYZ.Zero;

            // An absent count reads as 1, so only an explicit value other than 1 is refused, and
            // only for a copy.
            if (!move && args.Value<long?>("count").GetValueOrDefault(1L) != 1L)
            {
                throw new McpException(InvalidParams,
                    "count does not combine with targetViewId: a copy to another view makes one copy of the set.",
                    new JObject
                    {
                        ["kind"] = "ConflictingFields",
                        ["fields"] = new JArray("count", "targetViewId")
                    });
            }

            // Any presence of the key is refused for a move, since a JSON null still yields a
            // non-null token.
            if (move && args["allowOffHostTranslation"] != null)
            {
                throw new McpException(InvalidParams,
                    "allowOffHostTranslation does not apply with targetViewId: only view-specific elements (annotation) move to another view.",
                    new JObject
                    {
                        ["kind"] = "ConflictingFields",
                        ["fields"] = new JArray("allowOffHostTranslation", "targetViewId")
                    });
            }

            // Detail is read once; later code treats "standard" and "summary" specially and any
            // other value as a middle level.
            string detail = TransformHelpers.ParseCopyDetail(args);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
                Document doc = uidoc.Document;

                // The cast yields null both for an unknown id and for an element that is not a
                // view; both report NotAView.
                View target = doc.GetElement(DmExtensions.MakeElementId(targetViewIdValue)) as View;
                if (target == null)
                    throw new McpException(InvalidParams,
                        $"targetViewId {targetViewIdValue} is not a view in this document (list_views lists them).",
                        new JObject { ["kind"] = "NotAView" });
                if (target.IsTemplate)
                    throw new McpException(InvalidParams,
                        $"targetViewId {targetViewIdValue} ('{target.Name}') is a view template; elements cannot be placed in it.",
                        new JObject { ["kind"] = "ViewIsTemplate" });

                // Missing ids are only an error when none resolve; otherwise they are reported in
                // notFoundElementIds.
                TransformHelpers.SplitFoundNotFound(doc, requestedIds, out List<ElementId> found, out List<long> notFound);
                if (found.Count == 0)
                    throw new McpException(InvalidParams,
                        "None of the requested elementIds resolved in the target document; nothing to " + op + ".",
                        new JObject { ["kind"] = "NoElements" });

                // An invalid OwnerViewId marks a model element; one such element rejects the whole
                // request before anything changes.
                List<ElementId> modelElements = found
                    .Where(id => doc.GetElement(id).OwnerViewId == ElementId.InvalidElementId)
                    .ToList();
                if (modelElements.Count > 0)
                {
                    throw new McpException(InvalidParams,
                        $"{modelElements.Count} of the elements are model elements, not view-specific ones ({string.Join(", ", modelElements.Take(10).Select(i => DmExtensions.GetIdValue(i)))}{(modelElements.Count > 10 ? ", …" : "")}): targetViewId {(move ? "moves" : "copies")} annotation (text, tags, detail lines and components, regions, dimensions) "
                        + $"from the view it is drawn in to another view. Nothing was {(move ? "moved" : "copied")}. A model element shows in every view already; "
                        + $"op {op} without targetViewId {(move ? "moves" : "copies")} it by a translation.",
                        new JObject
                        {
                            ["kind"] = "NotViewSpecific",
                            ["elementIds"] = TransformHelpers.ToArray(modelElements.Select(i => DmExtensions.GetIdValue(i)))
                        });
                }

                // Elements already owned by the target are skipped with a warning; if all of them
                // are, the call fails. For example, 3 found with 1 in the target copies 2.
                List<ElementId> inTarget = found
                    .Where(id => doc.GetElement(id).OwnerViewId == target.Id)
                    .ToList();
                if (inTarget.Count == found.Count)
                    throw new McpException(InvalidParams,
                        $"Every element is already in view '{target.Name}'. Use op {op} without targetViewId to {op} within a view.",
                        new JObject { ["kind"] = "SameView" });

                // The view-to-view CopyElements call takes one source view, so ids are batched by
                // owner view: a and b in view 10 plus c in view 20 make two batches.
                List<IGrouping<ElementId, ElementId>> bySourceView = found
                    .Where(id => !inTarget.Contains(id))
                    .GroupBy(id => doc.GetElement(id).OwnerViewId)
                    .ToList();

                // The same transform is applied to every batch and is passed again to PairCopies
                // to match copies to sources.
                Transform transform = Transform.CreateTranslation(translation);

                var warnings = new List<string>();
                if (inTarget.Count > 0)
                {
                    warnings.Add($"{inTarget.Count} element(s) are already in view '{target.Name}' and were skipped ({string.Join(", ", inTarget.Take(10).Select(i => DmExtensions.GetIdValue(i)))}).");
                }

                var sourceIds = new List<ElementId>();
                var createdIds = new List<ElementId>();
                var copies = new JArray();
                var notCopied = new List<long>();
                var deletedSources = new List<long>();
                // Starts true and is ANDed per batch, so a single unmatched batch makes the result
                // report false.
                bool paired = true;
                var sourceViews = new JArray();

                // Declared outside the using so AttachWarnings can still reach it after the scope
                // is disposed.
                McpWriteScope writeScope;
                using (writeScope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(doc, move ? "Move elements to view" : "Copy elements to view"))
                {
                    // The group holds the copy and delete transactions so they can be undone
                    // together or rolled back as one.
                    group.Start();
                    try
                    {
                        var copiedBatches = new List<(List<ElementId> Sources, List<ElementId> Copies)>();
                        using (var copyTransaction = new Transaction(doc, "Copy elements to view"))
                        {
                            copyTransaction.Start();
                            var options = new CopyPasteOptions();
                            foreach (IGrouping<ElementId, ElementId> batch in bySourceView)
                            {
                                var sourceView = (View)doc.GetElement(batch.Key);
                                List<ElementId> batchIds = batch.ToList();
                                List<ElementId> batchCopies = ElementTransformUtils
                                    .CopyElements(sourceView, batchIds, target, transform, options)
                                    .ToList();
                                copiedBatches.Add((batchIds, batchCopies));
                                sourceViews.Add(new JObject
                                {
                                    ["viewId"] = DmExtensions.GetIdValue(sourceView.Id),
                                    ["name"] = sourceView.Name,
                                    ["elementCount"] = batchIds.Count
                                });
                            }
                            // Regenerates the document so that the pairing step after the commit
                            // reads copies in their updated state.
                            doc.Regenerate();
                            writeScope.Commit(copyTransaction, "Copy elements to view");
                        }

                        var copiedSources = new List<ElementId>();
                        foreach (var (batchSources, batchCopies) in copiedBatches)
                        {
                            // Ids returned by CopyElements may no longer resolve after the commit;
                            // only live copies are counted and paired.
                            List<ElementId> liveCopies = batchCopies.Where(i =>
                            {
                                Element element = doc.GetElement(i);
                                return element != null && element.IsValidObject;
                            }).ToList();

                            sourceIds.AddRange(batchSources);
                            createdIds.AddRange(liveCopies);

                            // Sources and their live copies are paired; allPaired reports whether
                            // every element in the batch found a partner.
                            JArray pairs = TransformHelpers.PairCopies(doc, batchSources, liveCopies, transform, out bool allPaired);
                            paired &= allPaired;

                            // Pairs without a sourceElementId are copies that matched no source,
                            // so they are excluded from this set.
                            var pairedSourceIds = new HashSet<long>(pairs
                                .OfType<JObject>()
                                .Where(o => o["sourceElementId"] != null)
                                .Select(o => o.Value<long>("sourceElementId")));

                            // Only sources with a paired copy count as copied; a move deletes just
                            // these, so an unmatched source stays in place.
                            foreach (ElementId source in batchSources)
                            {
                                if (pairedSourceIds.Contains(DmExtensions.GetIdValue(source)))
                                    copiedSources.Add(source);
                                else
                                    notCopied.Add(DmExtensions.GetIdValue(source));
                            }

                            // The per-pair objects are gathered only at standard detail.
                            if (detail == "standard")
                            {
                                foreach (JToken pair in pairs)
                                    copies.Add(pair);
                            }
                        }

                        if (move && copiedSources.Count > 0)
                        {
                            using (var deleteTransaction = new Transaction(doc, "Delete moved elements"))
                            {
                                deleteTransaction.Start();
                                // Delete returns every removed id, including elements that
                                // depended on the sources; the ids beyond the sources are reported
                                // as dependents.
                                ICollection<ElementId> deleted = doc.Delete(copiedSources);
                                deletedSources.AddRange(copiedSources.Select(i => DmExtensions.GetIdValue(i)));
                                List<long> dependents = deleted
                                    .Where(i => !copiedSources.Contains(i))
                                    .Select(i => DmExtensions.GetIdValue(i))
                                    .ToList();
                                if (dependents.Count > 0)
                                {
                                    warnings.Add($"Deleting the sources also deleted {dependents.Count} element(s) that depended on them ({string.Join(", ", dependents.Take(10))}{(dependents.Count > 10 ? ", …" : "")}).");
                                }
                                writeScope.Commit(deleteTransaction, "Delete moved elements");
                            }
                        }

                        // Assimilate merges the committed transactions into a single undo step.
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(ServerError,
                            $"{(move ? "Move" : "Copy")} to view '{target.Name}' failed; nothing changed (rolled back). Attempted {found.Count} element(s): {ex.Message}",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                // Not-copied sources are reported after the group completes, because the changes
                // that were paired still stand.
                if (notCopied.Count > 0)
                {
                    warnings.Add(string.Concat(
                        $"{notCopied.Count} source element(s) have no copy in view '{target.Name}' ({string.Join(", ", notCopied.Take(10))}{(notCopied.Count > 10 ? ", …" : "")})",
                        move ? " and were left in place. " : ". ",
                        "Revit drops a tag whose tagged element the target view does not show, and an element its view type cannot hold (a detail item into a 3D view). A copy that landed somewhere else than expected is listed in copies without a sourceElementId."));
                }

                // sourceCount counts every source in the attempted batches, including uncopied
                // ones, while createdCount counts only live copies.
                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["sourceCount"] = sourceIds.Count,
                    ["targetViewId"] = DmExtensions.GetIdValue(target.Id),
                    ["targetViewName"] = target.Name,
                    ["sourceViews"] = sourceViews,
                    ["createdCount"] = createdIds.Count,
                    ["translation"] = TransformHelpers.Pt(translation),
                    ["detail"] = detail,
                    ["paired"] = paired
                };
                if (detail == "standard")
                    result["copies"] = copies;
                // New ids are listed at every detail level except summary.
                if (detail != "summary")
                    result["newElementIds"] = TransformHelpers.ToArray(createdIds.Select(i => DmExtensions.GetIdValue(i)));
                if (move)
                    result["deletedSourceIds"] = TransformHelpers.ToArray(deletedSources);
                if (notCopied.Count > 0)
                    result["notCopiedElementIds"] = TransformHelpers.ToArray(notCopied);
                // This array is always present, even when it is empty.
                result["notFoundElementIds"] = TransformHelpers.ToArray(notFound);
                if (warnings.Count > 0)
                    result["warnings"] = new JArray(warnings.Cast<object>().ToArray());

                // Warnings collected by the write scope during its transactions are added to the
                // result after the scope is disposed.
                writeScope.AttachWarnings(result);
                return result;
            });
        }
    }
}
