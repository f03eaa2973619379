/*
 * Two tool entry points validate their JSON arguments on the calling thread, then do all document
 * work inside one RevitDispatcher.RunAsync callback. The mirror tool reflects the found elements
 * across a plane in a single transaction inside a TransactionGroup. The copy tool shifts the found
 * elements vertically to each target level, using one transaction per level inside one shared
 * group. Both split the requested ids into found and not-found, register the write through an
 * McpWriteScope, and return a JObject whose shape depends on the parsed detail value. The scope's
 * warnings are attached to the result once the scope has been disposed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// mirror_elements and copy_to_levels. EXECUTION LANE: Revit write transaction — ALL inside one
/// RevitDispatcher.RunAsync (Document-bound members only on the Revit thread). Both resolve the
/// target document through DocumentTarget.
///
///   mirror_elements(planeOrigin, planeNormal, elementIds, mirrorCopies?)
///       ElementTransformUtils.MirrorElements across a Revit Plane. By default the originals
///       MOVE to their mirrored position; set mirrorCopies=true to keep the originals and create
///       reflected copies instead. All-or-nothing: a failure rolls the whole group back.
///
///   copy_to_levels(elementIds, targetLevels, sourceLevelId?, stopOnError?,
///                  allowOffHostTranslation?)
///       Copies the selection to each target Level, once per level: offset =
///       (targetLevel.Elevation - sourceLevel.Elevation) along Z. When any face-hosted element
///       would be moved off its host face by the offset, the whole call is rejected with kind
///       OffHostTranslation (nothing copied) unless allowOffHostTranslation=true.
///       stopOnError=true (default) = all-or-nothing: the first target level that fails rolls
///       back EVERY level created in the call (one TransactionGroup — no copies remain) and the
///       tool reports rolledBack. stopOnError=false = create on the levels that can and report
///       failures per level.
/// </summary>
internal static class MirrorElementsTool
{
    /// <summary>
    /// The method is not async, so argument errors thrown before RunAsync escape synchronously to
    /// the caller rather than as a faulted Task, and nothing is queued on the Revit thread.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args is null) throw new McpException(-32602, "request is required.");

        // Distinct drops repeated ids, so requestedCount counts each id once and MirrorElements
        // never receives the same element twice.
        var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
        var planeOrigin = ArgParse.ReadPoint(args["planeOrigin"] as JObject, "planeOrigin", required: true);
        var planeNormal = ArgParse.ReadVector(args["planeNormal"] as JObject, "planeNormal", required: true);
        // Rejecting lengths under 1e-9 means Normalize only ever runs on a vector with a usable
        // direction.
        if (planeNormal.GetLength() < 1e-9)
            throw new McpException(-32602, "planeNormal must be a non-zero vector.");
        planeNormal = planeNormal.Normalize(); // Plane.CreateByNormalAndOrigin needs a unit normal
        bool mirrorCopies = args.Value<bool?>("mirrorCopies") ?? false;
        string detail = TransformHelpers.ParseCopyDetail(args);

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            UIDocument uidoc = DocumentTarget.ResolveAny(uiapp, args);
            Document doc = uidoc.Document;
            // Ids missing from the document are reported in notFoundElementIds rather than failing
            // the call; only an entirely empty found set is an error.
            TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var sourceIds, out var notFoundIds);
            if (sourceIds.Count == 0)
                throw new McpException(-32602,
                    "None of the requested elementIds resolved in the target document; nothing to mirror.",
                    new JObject { ["kind"] = "NoElements" });

            List<ElementId> createdIds;
            // The snapshot is taken before any write, so the call near the end has the pre-mirror
            // family parameter state to compare with.
            var familyParamSnapshot = TransformHelpers.FamilyParameterSnapshot(doc);
            // Declared outside the using so AttachWarnings can run after the scope is disposed;
            // the null-forgiving use later relies on the assignment just below always happening
            // first.
            McpWriteScope? elevated = null;
            using (var scope = new McpWriteScope(uiapp))
            {
                elevated = scope;
                // The group lets the catch blocks undo work that the inner transaction already
                // committed, for example if Assimilate itself throws.
                using var tg = new TransactionGroup(doc, "Mirror elements");
                tg.Start();
                try
                {
                    using (var t = new Transaction(doc, "Mirror elements"))
                    {
                        t.Start();
                        var plane = Plane.CreateByNormalAndOrigin(planeNormal, planeOrigin);
                        var mirrored = ElementTransformUtils.MirrorElements(doc, sourceIds, plane, mirrorCopies);
                        // A null return from MirrorElements is treated as no created elements, so
                        // the later Count and Select never see null.
                        createdIds = mirrored != null ? mirrored.ToList() : new List<ElementId>();
                        // Regenerating before commit means the locations read after the
                        // transaction reflect the mirrored geometry.
                        doc.Regenerate();
                        scope.Commit(t, "Mirror elements");
                    }
                    tg.Assimilate();
                }
                catch (McpException)
                {
                    // Rollback errors are swallowed so the exception that caused the failure is
                    // the one reported.
                    try { tg.RollBack(); } catch {}
                    throw;
                }
                catch (Exception ex)
                {
                    try { tg.RollBack(); } catch {}
                    throw new McpException(-32000,
                        $"Mirror failed; no elements were mirrored (rolled back). " +
                        $"Attempted {sourceIds.Count} element(s): {ex.Message}",
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }

            var result = new JObject
            {
                ["requestedCount"] = requestedIds.Count,
                ["sourceCount"] = sourceIds.Count,
                ["mirrorCopies"] = mirrorCopies,
                ["planeOrigin"] = TransformHelpers.Pt(planeOrigin),
                ["planeNormal"] = McpGeom.Direction(planeNormal),
                ["notFoundElementIds"] = TransformHelpers.ToArray(notFoundIds)
            };
            if (mirrorCopies)
            {
                // mirrorCopies=true pairs source→created copies (same transform).
                result["createdCount"] = createdIds.Count;
                result["detail"] = detail;
                // The same plane gives the reflection that maps each source onto its copy, which
                // the pairing helpers use to match sources to created ids.
                var xform = Transform.CreateReflection(
                    Plane.CreateByNormalAndOrigin(planeNormal, planeOrigin));
                // For example, detail "standard" yields copies, paired and newElementIds;
                // "summary" yields only paired; any other value yields paired and newElementIds.
                if (detail == "standard")
                {
                    result["copies"] = TransformHelpers.PairCopies(doc, sourceIds, createdIds,
                        xform, out var paired);
                    result["paired"] = paired;
                }
                else
                {
                    result["paired"] = TransformHelpers.AllPaired(doc, sourceIds, createdIds, xform);
                }
                if (detail != "summary")
                    result["newElementIds"] = TransformHelpers.ToArray(createdIds.Select(i => i.GetIdValue()));
            }
            else if (detail == "standard")
            {
                // mirrorCopies=false MOVED the originals to their mirrored spots, so each current
                // location IS the mirrored position.
                var movedTo = new JArray();
                foreach (var id in sourceIds)
                {
                    var moved = new JObject { ["elementId"] = id.GetIdValue() };
                    // The element is fetched again after the write, so its described location is
                    // the post-mirror one.
                    moved.Merge(TransformHelpers.DescribeLocation(doc.GetElement(id)));
                    movedTo.Add(moved);
                }
                result["elements"] = movedTo;
            }
            else
            {
                // a non-standard detail with mirrorCopies=false reports no per-element locations.
                result["detail"] = detail;
            }
            // Runs after the transaction group has been assimilated, so the comparison sees the
            // committed document.
            TransformHelpers.AttachFamilyParameterChanges(result, familyParamSnapshot, doc);
            elevated!.AttachWarnings(result);
            return result;
        });
    }
}

/// <summary>copy_to_levels — see the lane doc on <see cref="MirrorElementsTool"/>.</summary>
internal static class CopyToLevelsTool
{
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args is null) throw new McpException(-32602, "request is required.");

        var requestedIds = ArgParse.RequireElementIds(args, "elementIds").Distinct().ToList();
        // A missing targetLevels or a non-array value fails here with -32602 before any entry is
        // examined.
        var levelsToken = args["targetLevels"] as JArray
            ?? throw new McpException(-32602, "targetLevels is required (a list of Level ElementIds, Int64).");
        var targetLevelIds = new List<long>();
        foreach (var lt in levelsToken)
        {
            // Entries may be JSON longs, ints or any token whose text parses as a long, so [311,
            // "312"] becomes [311, 312]; anything else, such as "Level 1", fails with kind
            // NotALevel. Repeated level ids are kept, so a level listed twice receives two sets of
            // copies.
            if (lt is JValue { Value: long raw }) { targetLevelIds.Add(raw); continue; }
            if (lt is JValue { Value: int rawInt }) { targetLevelIds.Add(rawInt); continue; }
            if (long.TryParse(lt?.ToString(), out long parsed))
            {
                targetLevelIds.Add(parsed);
                continue;
            }
            throw new McpException(-32002,
                $"targetLevels entry '{lt}' is not a Level ElementId (Int64).",
                new JObject { ["kind"] = "NotALevel" });
        }
        if (targetLevelIds.Count == 0)
            throw new McpException(-32602, "targetLevels must contain at least one Level ElementId.");
        // When absent, the source level is left for ResolveSourceLevel to determine from the
        // source elements.
        long? sourceLevelId = args.Value<long?>("sourceLevelId");
        bool stopOnError = args.Value<bool?>("stopOnError") ?? true; // all-or-nothing by default
        // Off-host translation gate: the level offset is along Z, which moves face-hosted
        // geometry off its host's elevation (a ceiling is the common case). Rejected unless
        // the caller explicitly accepts the off-host copy.
        bool allowOffHost = args.Value<bool?>("allowOffHostTranslation") ?? false;
        string detail = TransformHelpers.ParseCopyDetail(args);

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
            Document doc = uidoc.Document;
            TransformHelpers.SplitFoundNotFound(doc, requestedIds, out var sourceIds, out var notFoundIds);
            if (sourceIds.Count == 0)
                throw new McpException(-32602,
                    "None of the requested elementIds resolved in the target document; nothing to copy.",
                    new JObject { ["kind"] = "NoElements" });

            // The source elevation is read once, and every level's offset is measured from it. For
            // example, a source at 0.0 and a target at 10.0 give dz = 10.0 in Revit internal
            // units.
            var sourceLevel = TransformHelpers.ResolveSourceLevel(doc, sourceIds, sourceLevelId);
            double sourceElevation = sourceLevel.Elevation;

            // The gate runs before any transaction starts, so a rejection leaves the document
            // unchanged. Target ids that do not resolve to a Level are dropped from the offset
            // list here and fail later inside the per-level loop.
            if (!allowOffHost)
            {
                // A level moves the copy only along Z (0,0,dz). The worst off-host distance per
                // host across the target levels is reported per constrained element below.
                var constrained = TransformHelpers.OffHostElements(doc, sourceIds, targetLevelIds
                    .Select(id => TransformHelpers.ResolveLevel(doc, id))
                    .Where(l => l != null)
                    .Select(l => new XYZ(0, 0, l!.Elevation - sourceElevation))
                    .ToList());
                // A single constrained element is enough to reject the whole call; the elements
                // array carries the per-element details.
                if (constrained.Count > 0)
                {
                    throw new McpException(-32602,
                        $"{constrained.Count} of {sourceIds.Count} element(s) are FACE-HOSTED on a face " +
                        "the level offset leaves (a floor or ceiling, " +
                        "not a wall): each copy would stay hosted to the source level's face with its " +
                        "geometry on the target level, which then has to be repaired by hand. " +
                        "NOTHING was copied. Leave them out of elementIds and place them on the " +
                        "target levels' hosts with insert_family_instance, or pass " +
                        "allowOffHostTranslation=true to copy them anyway.",
                        new JObject
                        {
                            ["kind"] = "OffHostTranslation",
                            ["elements"] = constrained
                        });
                }
            }

            var results = new JArray();
            // Records whether the group was rolled back, so Assimilate is skipped and the output
            // is flagged.
            bool rolledBack = false;
            McpWriteScope? elevated = null;
            using (var scope = new McpWriteScope(uiapp))
            {
                elevated = scope;
                using var tg = new TransactionGroup(doc, "Copy to levels");
                tg.Start();
                // Levels are processed in request order. Each iteration has its own try, so with
                // stopOnError=false a failing level only adds an error entry, and the transactions
                // already committed for earlier levels stay in the group and are assimilated.
                for (int i = 0; i < targetLevelIds.Count; i++)
                {
                    long levelIdValue = targetLevelIds[i];
                    try
                    {
                        Level? targetLevel = TransformHelpers.ResolveLevel(doc, levelIdValue);
                        // Throwing here routes an unknown level through the same catch as a Revit
                        // failure, so it becomes a per-level error entry.
                        if (targetLevel == null)
                        {
                            throw new McpException(-32602,
                                $"targetLevels[{i}] {levelIdValue} is not a Level in this document.");
                        }
                        double dz = targetLevel.Elevation - sourceElevation;
                        // One group, one transaction per level (atomic create+regenerate);
                        // with stopOnError=true a failure here rolls back the whole group.
                        List<ElementId> createdIds;
                        using (var t = new Transaction(doc, "Copy to level"))
                        {
                            t.Start();
                            // If the target is the source level, dz is 0 and the copies land
                            // exactly on the originals.
                            createdIds = ElementTransformUtils.CopyElements(
                                doc, sourceIds, new XYZ(0, 0, dz)).ToList();
                            doc.Regenerate();
                            scope.Commit(t, "Copy to level");
                        }
                        var one = new JObject
                        {
                            ["levelId"] = targetLevel.Id.GetIdValue(),
                            ["levelName"] = targetLevel.Name,
                            ["elevation"] = McpGeom.Len(targetLevel.Elevation),
                            ["zOffset"] = McpGeom.Len(dz),
                            ["createdCount"] = createdIds.Count
                        };
                        // This is the same translation used for the copy, so pairing checks each
                        // created element against the source shifted by dz.
                        var xform = Transform.CreateTranslation(new XYZ(0, 0, dz));
                        if (detail == "standard")
                        {
                            one["copies"] = TransformHelpers.PairCopies(doc, sourceIds, createdIds,
                                xform, out var paired);
                            one["paired"] = paired;
                        }
                        else
                        {
                            // summary/minimal build no per-copy JSON.
                            one["paired"] = TransformHelpers.AllPaired(doc, sourceIds, createdIds, xform);
                        }
                        if (detail != "summary")
                            one["newElementIds"] = TransformHelpers.ToArray(createdIds.Select(x => x.GetIdValue()));
                        results.Add(one);
                    }
                    catch (Exception ex)
                    {
                        // The failing level always gets an error entry, whichever stopOnError
                        // setting applies.
                        results.Add(new JObject
                        {
                            ["levelId"] = levelIdValue,
                            ["error"] = ex.Message,
                            ["errorKind"] = McpServerHost.ErrorKindOf(ex)
                        });
                        if (stopOnError)
                        {
                            // All-or-nothing policy: undo the group AND record that it no longer
                            // exists. Earlier-level results that claimed created copies are
                            // presented as what they became: rolled back.
                            try { tg.RollBack(); } catch {}
                            rolledBack = true;
                            // Only successful entries carry paired, which is set on both detail
                            // branches; error entries lack it and are left untouched.
                            foreach (var prior in results.OfType<JObject>())
                            {
                                if (prior["paired"] == null) continue;
                                prior.Remove("newElementIds");
                                prior.Remove("copies");
                                prior.Remove("paired");
                                prior["createdCount"] = 0;
                                prior["rolledBack"] = true;
                                prior["note"] =
                                    "The copies to this level were created successfully, then " +
                                    "DESTROYED when a later target level failed and stopOnError=true " +
                                    "rolled the whole operation back. Nothing was created; the ids " +
                                    "they were given no longer exist.";
                            }
                            // The remaining levels get Skipped entries, so results holds one entry
                            // per requested level. For example, with four levels and a failure at
                            // index 1, index 0 is marked rolledBack, index 1 holds the error, and
                            // indexes 2 and 3 are Skipped.
                            for (int j = i + 1; j < targetLevelIds.Count; j++)
                            {
                                results.Add(new JObject
                                {
                                    ["levelId"] = targetLevelIds[j],
                                    ["error"] = "Skipped: a prior target level failed and stopOnError=true; entire operation rolled back.",
                                    ["errorKind"] = "Skipped"
                                });
                            }
                            // The group is already rolled back, so no further level may attempt a
                            // transaction in it.
                            break;
                        }
                    }
                }
                // Assimilate only on the clean path — a stopped run has already rolled back.
                if (!rolledBack) tg.Assimilate();
            }

            var output = new JObject
            {
                ["requestedCount"] = requestedIds.Count,
                ["sourceCount"] = sourceIds.Count,
                ["sourceLevelId"] = sourceLevel.Id.GetIdValue(),
                ["sourceLevelName"] = sourceLevel.Name,
                ["stopOnError"] = stopOnError,
                ["detail"] = detail,
                ["results"] = results,
                ["notFoundElementIds"] = TransformHelpers.ToArray(notFoundIds)
            };
            // The top-level flag lets a client detect the all-or-nothing outcome without scanning
            // every result entry.
            if (rolledBack)
            {
                output["rolledBack"] = true;
                output["note"] =
                    "A target level failed and stopOnError=true, so the ENTIRE operation was " +
                    "rolled back — no copies exist on any level.";
            }
            // Warnings collected by the scope during every per-level commit are attached,
            // including in the rolled-back case.
            elevated!.AttachWarnings(output);
            return output;
        });
    }
}
