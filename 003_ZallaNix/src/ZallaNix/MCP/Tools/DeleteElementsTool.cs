/*
 * Deletes a list of Revit elements and reports what went with them. ExecuteAsync first sorts the
 * requested ids into missing, refused (nested family instances) and deletable ones. It then runs
 * Document.Delete inside a transaction that is rolled back, and DescribeCascade turns the extra
 * ids it returned into a dependents report. With dryRun, that report is the answer. Otherwise
 * CircuitsCarrying snapshots the affected circuits and the real delete runs inside a transaction
 * group. IsEmptySurvivor then picks out the circuits left empty, and the result merges the
 * deletion ids, the trimmed dependents report, the orphaned circuits and the write scope's
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Deletes the Revit elements you list; their dependents go with them.
    ///   • Before anything is removed, the delete is probed inside a transaction that is always
    ///     rolled back. The probe shows which dependents a real delete also removes (listed under
    ///     alsoDeleted, up to 100 entries, always counted by category) and whether Revit refuses it.
    ///   • dryRun returns that probe and deletes nothing.
    ///   • A family instance nested in another family's instance is refused with guidance.
    ///   • After a real delete, circuits left with no loads are reported as orphanedCircuits;
    ///     with deleteOrphanedCircuits they are deleted too, in a second transaction of the
    ///     same transaction group.
    /// </summary>
    internal static class DeleteElementsTool
    {
        /// <summary>
        /// Arguments are parsed before dispatch, so malformed parameters fail without touching
        /// Revit; all document access happens inside the lambda given to RevitDispatcher.RunAsync.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.", null);
            var requestedIds = ArgParse.RequireElementIds(args, "elementIds");
            // A missing or null flag counts as false, for deleteOrphanedCircuits and dryRun alike.
            bool deleteOrphanedCircuits = args.Value<bool?>("deleteOrphanedCircuits") ?? false;
            bool dryRun = args.Value<bool?>("dryRun") ?? false;

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.ResolveAny(uiapp, args).Document;

                var toDelete = new List<ElementId>();
                var notFound = new List<long>();
                var cannotDelete = new JArray();
                // Each requested id ends up in exactly one of notFound, cannotDelete or toDelete,
                // in request order.
                foreach (var rid in requestedIds)
                {
                    var el = doc.GetElement(rid.MakeElementId());
                    if (el == null) { notFound.Add(rid); continue; }
                    // a shared family nested inside another family's instance is refused up front
                    if (el is FamilyInstance nested && nested.SuperComponent != null)
                    {
                        // parentFamily falls back to the parent's Name when the parent is not a
                        // FamilyInstance or has no symbol.
                        var parent = nested.SuperComponent;
                        cannotDelete.Add(new JObject
                        {
                            ["elementId"] = rid,
                            ["kind"] = "NestedComponent",
                            ["parentId"] = parent.Id.GetIdValue(),
                            ["parentFamily"] = (parent as FamilyInstance)?.Symbol?.FamilyName ?? parent.Name,
                            ["reason"] = "a shared family nested in another family's instance is part of it: delete the parent, or "
                                       + "remove the nested family from the parent family (edit_family_geometry) and reload it"
                        });
                        continue;
                    }
                    toDelete.Add(el.Id);
                }

                var deleted = new JArray();
                int deletedCount = 0;
                var orphaned = new JArray();       // circuits that a real delete left empty
                var removedOrphans = new JArray(); // ...of those, the ones deleteOrphanedCircuits removed
                McpWriteScope scope = null;        // the real delete's write scope, whose warnings go into the result
                // The probe's returned ids are filtered against this set so that only unrequested
                // dependents are described. Example: request 10 and 11, probe returns 10, 11, 12
                // and 13, so DescribeCascade sees 12 and 13.
                var requestedSet = new HashSet<long>(toDelete.Select(i => i.GetIdValue()));
                JObject cascade = null;            // dependents a real Document.Delete(ids) also takes
                string probeError = null;          // the API's refusal text, if any

                if (toDelete.Count > 0)
                {
                    // Document.Delete runs inside a transaction that is always rolled back — the
                    // returned ids are what the real call would remove, including dependents the
                    // caller never named.
                    List<ElementId> cascadeIds = null;
                    // This probe scope is not stored in scope, so only the real delete's scope
                    // later attaches warnings to the result.
                    using (new McpWriteScope(uiapp, 1))
                    using (var tx = new Transaction(doc, "Delete elements (probe)"))
                    {
                        tx.Start();
                        try
                        {
                            // If Delete throws, cascadeIds stays null and probeError keeps the
                            // message; no cascade is described and wouldDeleteCount reports 0.
                            cascadeIds = doc.Delete(toDelete)?.ToList();
                        }
                        catch (Exception e)
                        {
                            probeError = e.Message;
                        }
                        // The rollback is what keeps the probe from changing the document; a
                        // failure of the rollback itself is swallowed.
                        try { tx.RollBack(); } catch { }
                    }
                    if (cascadeIds != null)
                        cascade = DescribeCascade(doc, cascadeIds.Where(i => !requestedSet.Contains(i.GetIdValue())).ToList());
                    // dryRun returns here, before any circuit snapshot or real transaction is
                    // made.
                    if (dryRun)
                    {
                        var probe = new JObject
                        {
                            ["dryRun"] = true,
                            ["requestedCount"] = requestedIds.Count,
                            ["wouldDeleteCount"] = cascadeIds?.Count ?? 0,
                            ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray())
                        };
                        if (cannotDelete.Count > 0) probe["cannotDelete"] = cannotDelete;
                        // The cascade keys (alsoDeletedCount, alsoDeletedByCategory, alsoDeleted,
                        // alsoDeletedTruncated) are merged flat into the probe object.
                        if (cascade != null) foreach (var kv in cascade) probe[kv.Key] = kv.Value;
                        if (probeError != null) probe["refused"] = $"Revit would refuse this delete: {probeError}";
                        probe["note"] = "Nothing was deleted (dryRun). The same call without dryRun deletes the elements listed plus alsoDeleted.";
                        return probe;
                    }
                }
                else if (dryRun)
                {
                    // Reached when every id was missing or nested, so there is nothing to probe.
                    var emptyProbe = new JObject
                    {
                        ["dryRun"] = true,
                        ["requestedCount"] = requestedIds.Count,
                        ["wouldDeleteCount"] = 0,
                        ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray())
                    };
                    if (cannotDelete.Count > 0) emptyProbe["cannotDelete"] = cannotDelete;
                    return emptyProbe;
                }

                // When nothing is deletable and dryRun is off, this block is skipped and the
                // result reports deletedCount 0 with scope still null.
                if (toDelete.Count > 0)
                {
                    // the circuits are measured before the delete; afterwards those left with no
                    // loads are reported, and deleted on request in a second transaction
                    var circuits = CircuitsCarrying(doc, toDelete);
                    // Assigning scope here is what lets AttachWarnings at the end read this
                    // delete's warnings.
                    using (scope = new McpWriteScope(uiapp, 1))
                    using (var tg = new TransactionGroup(doc, "Delete elements"))
                    {
                        tg.Start();
                        try
                        {
                            using (var tx = new Transaction(doc, "Delete elements"))
                            {
                                tx.Start();
                                // deletes the requested elements plus every dependent Revit removes
                                var deletedIds = doc.Delete(toDelete);
                                // The transaction is handed to the write scope rather than
                                // committed directly on tx.
                                scope.Commit(tx, "Delete elements");
                                if (deletedIds != null)
                                {
                                    // Revit's returned set includes the dependents, so
                                    // deletedCount is usually larger than toDelete.Count.
                                    deletedCount = deletedIds.Count;
                                    foreach (var did in deletedIds) deleted.Add(did.GetIdValue());
                                }
                            }
                            // which of the measured circuits are now empty
                            var emptySurvivors = circuits.Where(c => IsEmptySurvivor(doc, c.CircuitId)).ToList();
                            foreach (var c in emptySurvivors) orphaned.Add(c.ToJson());
                            if (deleteOrphanedCircuits && emptySurvivors.Count > 0)
                            {
                                // IsEmptySurvivor already rejects vanished circuits; the
                                // GetElement check is a second guard that keeps Delete from
                                // receiving ids that no longer resolve.
                                var ids = emptySurvivors
                                    .Select(c => c.CircuitId.MakeElementId()).Where(id => doc.GetElement(id) != null).ToList();
                                if (ids.Count > 0)
                                {
                                    using (var tx = new Transaction(doc, "Delete orphaned circuits"))
                                    {
                                        tx.Start();
                                        // The orphan delete is a separate transaction inside the
                                        // same group, so the group's rollback still covers it.
                                        var gone = doc.Delete(ids);
                                        scope.Commit(tx, "Delete orphaned circuits");
                                        if (gone != null)
                                            foreach (var did in gone)
                                            {
                                                removedOrphans.Add(did.GetIdValue());
                                                deleted.Add(did.GetIdValue());
                                                // deleted and deletedCount grow with the orphan
                                                // removals, so the final counts cover both
                                                // transactions.
                                                deletedCount++;
                                            }
                                    }
                                }
                            }
                            // Assimilate merges both inner transactions into one undo entry named
                            // after the group.
                            tg.Assimilate();
                        }
                        catch (McpException)
                        {
                            // McpExceptions are rethrown unchanged after the rollback, keeping
                            // their own code and data; only other exceptions are wrapped below.
                            try { tg.RollBack(); } catch { }
                            throw;
                        }
                        catch (Exception e)
                        {
                            // Rolling back the group undoes inner transactions that were already
                            // committed, which is why the message states that no elements were
                            // deleted.
                            try { tg.RollBack(); } catch { }
                            throw new McpException(-32000,
                                $"Delete failed; no elements were deleted (rolled back). " +
                                $"Attempted {toDelete.Count} element(s): {e.Message}",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                var result = new JObject
                {
                    ["requestedCount"] = requestedIds.Count,
                    ["deletedCount"] = deletedCount,
                    ["deletedElementIds"] = deleted,
                    ["notFoundElementIds"] = new JArray(notFound.Cast<object>().ToArray()),
                    ["orphanedCircuits"] = orphaned
                };
                if (cannotDelete.Count > 0) result["cannotDelete"] = cannotDelete;
                if (cascade != null)
                {
                    // the probe's listing keeps only the elements the real delete actually removed
                    var goneIds = new HashSet<long>(deleted.Select(d => (long)d));
                    if (cascade["alsoDeleted"] is JArray rec)
                        foreach (var row in rec.Where(r => !goneIds.Contains((long)r["elementId"])).ToList())
                            row.Remove();
                    foreach (var kv in cascade) result[kv.Key] = kv.Value;
                }
                // deletedOrphanedCircuitIds is present whenever the flag is set, even as an empty
                // array.
                if (deleteOrphanedCircuits) result["deletedOrphanedCircuitIds"] = removedOrphans;
                if (orphaned.Count > 0)
                    result["orphanedCircuitNote"] = deleteOrphanedCircuits
                        ? $"{removedOrphans.Count} circuit(s) were left with no loads by this delete and were " +
                          "deleted too (deleteOrphanedCircuits=true), freeing their panel slots. Any listed in " +
                          "orphanedCircuits but not in deletedOrphanedCircuitIds could not be removed."
                        : $"{orphaned.Count} circuit(s) were left with no loads by this delete and were KEPT as " +
                          "spares, still occupying their panel slots — that is what Revit's suppressed \"preserve " +
                          "the spare\" prompt decided. Their ids are in orphanedCircuits; pass " +
                          "deleteOrphanedCircuits=true (or delete_elements on those ids) to free the slots.";

                // scope is null when nothing was deletable, and then no warnings are attached.
                scope?.AttachWarnings(result);

                return result;
            });
        }

        // ---- circuit survival after a real delete ----------------------------------------

        private sealed class CircuitSnapshot
        {
            /// <summary>
            /// Values are copied out of the circuit before the delete so they stay readable even if
            /// the circuit changes or disappears.
            /// </summary>
            public long CircuitId;
            public string CircuitNumber;
            public long PanelId;
            public string PanelName;
            public int StartSlot;
            public int Poles;

            /// <summary>
            /// Zero PanelId or StartSlot becomes JSON null. becameSpare is always true because
            /// ToJson is only called for circuits judged empty survivors.
            /// </summary>
            public JObject ToJson() => new JObject
            {
                ["circuitId"] = CircuitId,
                ["circuitNumber"] = CircuitNumber ?? "",
                ["panelId"] = PanelId > 0 ? (JToken)PanelId : JValue.CreateNull(),
                ["panelName"] = PanelName ?? "",
                ["startSlot"] = StartSlot > 0 ? (JToken)StartSlot : JValue.CreateNull(),
                ["poles"] = Poles,
                ["becameSpare"] = true
            };
        }

        // The circuits the elements about to be deleted belong to, read before the delete from
        // MEPModel.GetElectricalSystems(); only circuits with a panel are kept.
        private static List<CircuitSnapshot> CircuitsCarrying(Document doc, List<ElementId> ids)
        {
            // Keyed by circuit id, so a circuit shared by several deleted elements is snapshotted
            // once.
            var found = new Dictionary<long, CircuitSnapshot>();
            foreach (var id in ids)
            {
                FamilyInstance instance = null;
                // Elements that are not FamilyInstance, or that fail to load, are skipped here.
                try { instance = doc.GetElement(id) as FamilyInstance; } catch { }
                var mep = instance?.MEPModel;
                if (mep == null) continue;

                IEnumerable<ElectricalSystem> circuits;
                // An element whose circuits cannot be read is skipped rather than failing the
                // whole delete.
                try { circuits = mep.GetElectricalSystems(); } catch { continue; }
                if (circuits == null) continue;

                foreach (var c in circuits)
                {
                    if (c == null || !c.IsValidObject) continue;
                    long circuitId;
                    try { circuitId = c.Id.GetIdValue(); } catch { continue; }
                    if (found.ContainsKey(circuitId)) continue;
                    Element baseEquipment = null;
                    try { baseEquipment = c.BaseEquipment; } catch { }
                    // Circuits without base equipment are dropped, so they are never reported as
                    // orphaned.
                    if (baseEquipment == null) continue;

                    var snap = new CircuitSnapshot { CircuitId = circuitId };
                    try { snap.CircuitNumber = c.CircuitNumber; } catch { }
                    try { snap.PanelId = baseEquipment.Id.GetIdValue(); } catch { }
                    try { snap.PanelName = c.PanelName; } catch { }
                    try { snap.StartSlot = c.StartSlot; } catch { }
                    // Poles is at least 1: a PolesNumber of 0 gives 1, and a read failure also
                    // gives 1.
                    try { snap.Poles = System.Math.Max(1, c.PolesNumber); } catch { snap.Poles = 1; }
                    found[circuitId] = snap;
                }
            }
            return found.Values.ToList();
        }

        // What a real delete also removes beyond the requested ids: counts by category always,
        // per-item listing (family/type/name, tagged elements, owner view) capped at 100.
        private static JObject DescribeCascade(Document doc, List<ElementId> extra)
        {
            // A null return tells the caller there are no dependents, so no cascade keys are
            // added.
            if (extra.Count == 0) return null;
            // Category names are grouped case-insensitively and emitted in ordinal alphabetical
            // order.
            var byCategory = new SortedDictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var items = new JArray();
            foreach (var eid in extra)
            {
                Element el = null;
                try { el = doc.GetElement(eid); } catch { }
                string cat = "(unknown)";
                // The probe has been rolled back, so these elements still exist; the category
                // falls back to the element's CLR type name, then to "(unknown)".
                try { cat = el?.Category?.Name ?? el?.GetType().Name ?? "(unknown)"; } catch { }
                // Counting happens before the cap check, so the category totals cover every extra
                // id.
                byCategory[cat] = byCategory.TryGetValue(cat, out var c) ? c + 1 : 1;
                // Example: with 130 extra ids, 100 entries are listed, all 130 are counted, and
                // the truncation note says 30 more.
                if (items.Count >= 100) continue;
                var entry = new JObject { ["elementId"] = eid.GetIdValue(), ["category"] = cat };
                try
                {
                    if (el is FamilyInstance fi)
                    {
                        entry["family"] = fi.Symbol?.FamilyName;
                        entry["type"] = fi.Symbol?.Name;
                    }
                    else
                    {
                        var tid = el?.GetTypeId();
                        // For elements that are not family instances, family and type come from
                        // their ElementType if they have one; otherwise the element's own name is
                        // used.
                        var et = tid != null && tid != ElementId.InvalidElementId ? doc.GetElement(tid) as ElementType : null;
                        if (et != null) { entry["family"] = et.FamilyName; entry["type"] = et.Name; }
                        else if (!string.IsNullOrEmpty(el?.Name)) entry["name"] = el.Name;
                    }
                    if (el is IndependentTag itag)
                    {
                        // For tags, the ids of the local elements they point at are listed, which
                        // shows why a tag went with the deletion.
                        var tagged = itag.GetTaggedLocalElementIds();
                        if (tagged != null && tagged.Count > 0)
                            entry["taggedElementIds"] = new JArray(tagged.Select(t => (object)t.GetIdValue()).ToArray());
                    }
                    // View-specific elements carry the id and name of their owner view.
                    if (el != null && el.OwnerViewId != ElementId.InvalidElementId)
                    {
                        entry["ownerViewId"] = el.OwnerViewId.GetIdValue();
                        entry["ownerViewName"] = (doc.GetElement(el.OwnerViewId) as View)?.Name;
                    }
                }
                catch { }
                // An exception while filling details is swallowed, and the entry is still added
                // with the fields set so far.
                items.Add(entry);
            }
            var result = new JObject
            {
                ["alsoDeletedCount"] = extra.Count,
                ["alsoDeletedByCategory"] = JObject.FromObject(byCategory),
                ["alsoDeleted"] = items
            };
            if (extra.Count > 100)
                result["alsoDeletedTruncated"] = $"{extra.Count - 100} more not listed; alsoDeletedByCategory counts them all.";
            return result;
        }

        // Measured after the delete: the circuit still exists and has no loads — or is a space
        // or spare circuit.
        private static bool IsEmptySurvivor(Document doc, long circuitId)
        {
            // Returns false when the circuit no longer exists or is invalid, so circuits deleted
            // along with the elements are not reported as orphaned. Space and Spare circuits count
            // as empty whatever their Elements hold.
            ElectricalSystem circuit;
            try { circuit = doc.GetElement(circuitId.MakeElementId()) as ElectricalSystem; }
            catch { return false; }
            if (circuit == null || !circuit.IsValidObject) return false;
            try
            {
                if (circuit.CircuitType == CircuitType.Space || circuit.CircuitType == CircuitType.Spare)
                    return true;
            }
            catch { }
            try
            {
                // A circuit whose element set is null, empty or unreadable counts as empty.
                var elements = circuit.Elements;
                return elements == null || elements.Size == 0;
            }
            catch { return true; }
        }
    }
}
