/*
 * Builds, at construction, a reverse index from element ids to the elements whose
 * extensible-storage entities hold them. The index covers only schemas the add-in may both read
 * and write, and only their ElementId fields: simple fields, arrays, and maps keyed by string or
 * int. IdsIn reads those fields to fill the index, Track records ids of newly created elements,
 * and Rewrite replaces one id with another inside a single entity and counts the replacements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix.MCP.Tools
{
    internal static partial class RehostElementsTool
    {
        // A field whose value holds an old element's ElementId loses that link when the element
        // is deleted. The index finds every ElementId-valued field on every readable and writable
        // schema by type introspection and records, before the sweep, which holders reference
        // which ids, so a recreated element's references can be rewritten.
        private sealed partial class ReferenceIndex
        {
            /// <summary>
            /// The document whose schemas and elements were scanned.
            /// </summary>
            private readonly Document _doc;
            /// <summary>(schema, its ElementId-valued fields) — captured before the sweep.</summary>
            private readonly List<(Schema schema, List<Field> idFields)> _schemas
                = new List<(Schema, List<Field>)>();
            /// <summary>old target id → (holder, schema guid) pairs whose entity held it.</summary>
            private readonly Dictionary<ElementId, HashSet<(ElementId holder, Guid schema)>> _byTarget
                = new Dictionary<ElementId, HashSet<(ElementId, Guid)>>();
            /// <summary>
            /// A set, so tracking the same id twice keeps one entry.
            /// </summary>
            private readonly HashSet<ElementId> _created = new HashSet<ElementId>();

            /// <summary>
            /// Counts holder elements per schema, so an element carrying two scanned schemas counts
            /// twice. Holders whose entity could not be read or was invalid are counted too.
            /// </summary>
            public int ElementsSwept { get; private set; }
            /// <summary>
            /// The number of distinct ids referenced, not the number of holder pairs.
            /// </summary>
            public int ReferencedIds => _byTarget.Count;

            public ReferenceIndex(Document doc)
            {
                _doc = doc;
                foreach (var schema in Schema.ListSchemas())
                {
                    // Each schema has its own try, so one unreadable schema doesn't stop the scan
                    // of the rest.
                    try
                    {
                        // Only schemas we can both read and write back.
                        if (!schema.IsValidObject || !schema.ReadAccessGranted()
                            || !schema.WriteAccessGranted()) continue;
                        // Maps are kept only with string or int keys, because IdsIn and Rewrite
                        // read just those two dictionary types. Simple and array fields are always
                        // kept.
                        var idFields = schema.ListFields()
                            .Where(f => f.ValueType == typeof(ElementId)
                                && (f.ContainerType != ContainerType.Map
                                    || f.KeyType == typeof(string) || f.KeyType == typeof(int)))
                            .ToList();
                        if (idFields.Count == 0) continue;
                        _schemas.Add((schema, idFields));
                        // The filter returns only elements carrying an entity of this schema.
                        foreach (Element holder in new FilteredElementCollector(doc)
                                     .WherePasses(new ExtensibleStorageFilter(schema.GUID)).ToElements())
                        {
                            ElementsSwept++;
                            Entity ent;
                            try { ent = holder.GetEntity(schema); } catch { continue; }
                            if (!ent.IsValid()) continue;
                            // Because the index stores a set, a holder that references the same id
                            // in several fields adds one pair.
                            foreach (ElementId id in IdsIn(ent, idFields)) Add(id, holder.Id, schema.GUID);
                        }
                    }
                    catch { /* a schema whose field types can't be read at all — skip it */ }
                }
            }

            /// <summary>Records an element this sweep created.</summary>
            public void Track(ElementId created)
            {
                if (created != null && created != ElementId.InvalidElementId) _created.Add(created);
            }

            private void Add(ElementId target, ElementId holder, Guid schema)
            {
                // Unset or invalid ids are never indexed, so an empty field is not a reference.
                if (target == null || target == ElementId.InvalidElementId) return;
                if (!_byTarget.TryGetValue(target, out var set)) _byTarget[target] = set = new HashSet<(ElementId, Guid)>();
                set.Add((holder, schema));
            }

            /// <summary>Every ElementId in the entity under the captured id-valued fields.</summary>
            private static IEnumerable<ElementId> IdsIn(Entity ent, List<Field> idFields)
            {
                // Each field is read in its own try, so a failing field is skipped while the
                // others are still read. The method is an iterator, so reading happens only as the
                // caller enumerates.
                foreach (var f in idFields)
                {
                    IEnumerable<ElementId> ids = null;
                    try
                    {
                        switch (f.ContainerType)
                        {
                            case ContainerType.Simple:
                                // A simple field yields its value even when invalid; Add filters
                                // those out.
                                ids = new[] { ent.Get<ElementId>(f) };
                                break;
                            case ContainerType.Array:
                                ids = ent.Get<IList<ElementId>>(f);
                                break;
                            case ContainerType.Map:
                                // Only map values are ids; the keys are ignored here.
                                ids = f.KeyType == typeof(string)
                                    ? ent.Get<IDictionary<string, ElementId>>(f)?.Values
                                    : ent.Get<IDictionary<int, ElementId>>(f)?.Values;
                                break;
                        }
                    }
                    catch { /* field isn't on this entity — fine */ }
                    // ids is null when the container is null, the read failed, or the container
                    // type matched no case.
                    if (ids == null) continue;
                    foreach (ElementId id in ids) yield return id;
                }
            }

            /// <summary>Rewrite every ElementId occurrence of <paramref name="oldId"/> to
            /// <paramref name="newId"/> in the entity under the captured id-valued fields;
            /// returns the count.</summary>
            private static int Rewrite(Entity ent, List<Field> idFields, ElementId oldId, ElementId newId)
            {
                // Counting differs by container. A simple field counts 1. An array counts 1 per
                // field however many entries change, so [A,B,A] with A→C becomes [C,B,C] with n=1.
                // A map counts each key, so {"x":A,"y":A} gives n=2.
                int n = 0;
                foreach (var f in idFields)
                {
                    // Unlike IdsIn, there is no try here, so a failing read or write propagates to
                    // the caller.
                    switch (f.ContainerType)
                    {
                        case ContainerType.Simple:
                            if (ent.Get<ElementId>(f) == oldId)
                            {
                                // This changes only the Entity object; the element keeps its old
                                // value until the entity is stored back with SetEntity.
                                ent.Set(f, newId);
                                n++;
                            }
                            break;
                        case ContainerType.Array:
                            var lst = ent.Get<IList<ElementId>>(f);
                            if (lst == null || !lst.Contains(oldId)) break;
                            // A replaced copy of the list is written back rather than editing the
                            // list in place.
                            ent.Set<IList<ElementId>>(f, lst.Select(x => x == oldId ? newId : x).ToList());
                            n++;
                            break;
                        case ContainerType.Map:
                            if (f.KeyType == typeof(string))
                            {
                                var d = ent.Get<IDictionary<string, ElementId>>(f);
                                // Matching keys are collected first so the dictionary is not
                                // modified while it is being enumerated.
                                var keys = d?.Where(kv => kv.Value == oldId).Select(kv => kv.Key).ToList();
                                if (keys == null || keys.Count == 0) break;
                                foreach (var k in keys) d[k] = newId;
                                ent.Set<IDictionary<string, ElementId>>(f, d);
                                n += keys.Count;
                            }
                            else
                            {
                                var d = ent.Get<IDictionary<int, ElementId>>(f);
                                var keys = d?.Where(kv => kv.Value == oldId).Select(kv => kv.Key).ToList();
                                if (keys == null || keys.Count == 0) break;
                                foreach (var k in keys) d[k] = newId;
                                ent.Set<IDictionary<int, ElementId>>(f, d);
                                n += keys.Count;
                            }
                            break;
                    }
                }
                return n;
            }
        }
    }
}
