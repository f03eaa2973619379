/*
 * Re-points stored references from a replaced element to its replacement and reports what changed
 * as JSON. Candidate holders come from two sources: the index entry for oldId, and every created
 * element carrying one of the known schemas. Each candidate's entity is rewritten and saved back,
 * and its index entry moves from oldId to newId. Selection filters containing oldId get newId
 * instead. WirePost only holds per-wire data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static partial class RehostElementsTool
    {
        private sealed partial class ReferenceIndex
        {
            /// <summary>Re-points every recognised Entity field holding oldId onto newId.</summary>
            public JObject Repoint(ElementId oldId, ElementId newId, JArray lost)
            {
                int elements = 0, fields = 0;
                var names = new HashSet<string>();
                // As a set, a holder/schema pair found both in the index and among created
                // elements is processed once.
                var cand = new HashSet<(ElementId, Guid)>();
                if (_byTarget.TryGetValue(oldId, out var indexed)) cand.UnionWith(indexed);
                foreach (var cid in _created)
                {
                    var c = _doc.GetElement(cid);
                    if (c == null) continue;
                    foreach (var g in c.GetEntitySchemaGuids())
                        if (_schemas.Any(s => s.Item1.GUID == g)) cand.Add((cid, g));
                }
                foreach (var (holder, g) in cand)
                {
                    // Skips the element being replaced, so its own storage is never rewritten.
                    if (holder == oldId) continue;
                    var el = _doc.GetElement(holder);
                    if (el == null) continue;
                    var pair = _schemas.FirstOrDefault(s => s.Item1.GUID == g);
                    // FirstOrDefault yields a tuple with a null Item1 when the GUID matches no
                    // known schema.
                    if (pair.Item1 == null) continue;
                    // Any exception while reading or rewriting skips this pair silently, without
                    // an entry in lost.
                    try
                    {
                        var entity = el.GetEntity(pair.Item1);
                        if (!entity.IsValid()) continue;
                        int n = Rewrite(entity, pair.Item2, oldId, newId);
                        // Zero rewritten fields means the entity held no reference to oldId, so
                        // nothing is written back.
                        if (n == 0) continue;
                        try
                        {
                            el.SetEntity(entity);
                            elements++;
                            fields += n;
                            names.Add(pair.Item1.SchemaName);
                            // Moves the index entry from oldId to newId, so a later repoint of
                            // newId finds this holder.
                            indexed?.Remove((holder, g));
                            Add(newId, holder, g);
                        }
                        catch (Exception x)
                        {
                            // When saving fails, the counters and index stay unchanged and the
                            // holder is reported in lost.
                            lost.Add(new JObject
                            {
                                ["kind"] = "reference",
                                ["id"] = holder.GetIdValue(),
                                ["schema"] = pair.Item1.SchemaName,
                                ["detail"] = "This element's stored link to the old element could not be re-pointed (" + x.Message + "); it will read as unlinked.",
                            });
                        }
                    }
                    catch { }
                }

                int selSets = 0;
                foreach (var sel in new FilteredElementCollector(_doc).OfClass(typeof(SelectionFilterElement)).Cast<SelectionFilterElement>())
                {
                    try
                    {
                        if (!sel.Contains(oldId)) continue;
                        // Removing before adding swaps membership, so the filter's size does not
                        // change.
                        sel.RemoveSingle(oldId);
                        sel.AddSingle(newId);
                        selSets++;
                    }
                    catch { }
                }

                var r = new JObject { ["elements"] = elements, ["fields"] = fields, ["selectionSets"] = selSets };
                // The schemas key appears only when at least one entity was saved.
                if (names.Count > 0) r["schemas"] = new JArray(names.Cast<object>().ToArray());
                return r;
            }
        }

        private sealed class WirePost
        {
            public ElementId WireId;
            public long OldWireId;
            public string Mark;
            public Dictionary<BuiltInParameter, int> Counts = new Dictionary<BuiltInParameter, int>();
        }
    }
}
