using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Creates a new family type (row) in the family's type catalog. The new type is made current and, by default, COPIES its values from another type: Revit's created type INHERITS the current type's parameter values until they are set, so without this a placed instance of the new type would silently use someone else's width/height. Nothing here is saved or reloaded — the open .rfa is the working copy, and op close(save=true) or load_into_project carries the change on.</summary>
    internal static class CreateFamilyTypeTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            var name = args.Value<string>("name");
            if (string.IsNullOrWhiteSpace(name)) throw new McpException(-32602, "name is required (the new family type's name).");
            // The trimmed name is the one compared and the one given to the new type.
            name = name.Trim();
            var copyFromArg = args.Value<string>("copyFrom");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                FamilyManager mgr = famDoc.FamilyManager;

                var existing = FamilyManagerCommon.TypeList(famDoc);
                // Names are compared case-insensitively, so "Type A" and "type a" count as the
                // same type.
                if (existing.Any(t => string.Equals(FamilyManagerCommon.NameOf(t), name, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(-32602, $"'{famDoc.Title}' already has a family type named '{name}'. Revit requires type names to be unique.", new JObject { ["kind"] = "FamilyTypeExists" });
                // A family whose ONLY type is named after the family is the state Revit reports as an unnamed type.
                var familyName = EditFamilyShared.ResolveFamilyName(famDoc);
                // This only applies to the first type. Once a type exists, a later type may share
                // the family's name.
                if (existing.Count == 0 && !string.IsNullOrEmpty(familyName)
                    && string.Equals(name, familyName, StringComparison.OrdinalIgnoreCase))
                    throw new McpException(-32602, "'" + name + "' is the family's own name, and a family whose ONLY type is named after the family is the state Revit reports as an unnamed type (and where per-type settings are eventually lost). Give the first type a different name.", new JObject { ["kind"] = "FamilyTypeNameMatchesFamily" });

                FamilyType source = null;
                // The source is chosen in this order: the explicit copyFrom, then the current
                // type, then the first type. A family with no types gets no source, and nothing is
                // copied.
                if (!string.IsNullOrWhiteSpace(copyFromArg))
                    source = FamilyManagerCommon.RequireType(famDoc, copyFromArg, "copyFrom");
                else if (existing.Count > 0)
                {
                    try { source = mgr.CurrentType; } catch { /* no current type — fall back to the first */ }
                    if (source == null) source = existing[0];
                }
                string copiedFromName = source == null ? null : FamilyManagerCommon.NameOf(source);

                // What the source holds, captured before the new type exists.
                var snapshot = Snapshot(famDoc, source);

                JObject result;
                int copiedParameters, rewrittenParameters;
                bool madeCurrent;
                string lenientWarning;
                FamilyType created;
                JArray copyWarnings;

                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Create family type (MCP)"))
                {
                    group.Start();
                    try
                    {
                        EditFamilyShared.AddFamilyType(famDoc, name, source, out madeCurrent, out lenientWarning);

                        // The check above rejected any name that differs only in case, so an
                        // ordinal match can only be the type just created.
                        created = FamilyManagerCommon.TypeList(famDoc).FirstOrDefault(t => string.Equals(FamilyManagerCommon.NameOf(t), name, StringComparison.Ordinal));
                        if (created == null)
                            throw new McpException(-32000, "Revit reported no family type named '" + name + "' after creating it.", new JObject { ["kind"] = "RevitReturnedNothing" });

                        copyWarnings = new JArray();
                        copiedParameters = ApplySnapshot(famDoc, created, snapshot, copyWarnings, out rewrittenParameters);

                        // Assimilate folds the type creation and the value copy into one undo
                        // entry, so an undo removes the new type and its copied values together.
                        group.Assimilate();

                        result = FamilyManagerCommon.Header(famDoc);
                        result["familyType"] = name;
                        result["created"] = true;
                        result["copiedFrom"] = copiedFromName;
                        result["copiedParameterCount"] = copiedParameters;
                        result["rewrittenParameterCount"] = rewrittenParameters;
                        if (copyWarnings.Count > 0) result["parameterCopyWarnings"] = copyWarnings;
                        result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                        result["note"] = "The new type exists in the FAMILY only. Push it into a project with manage_families op load_into_project, or save the .rfa with manage_families op close(save=true).";
                        scope.AttachWarnings(result);
                    }
                    catch (McpException)
                    {
                        // Rolling back the group also removes the type AddFamilyType created, so a
                        // failed copy leaves no half-made type behind.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Could not create family type '" + name + "': " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                return (JToken)result;
            });
        }

        /// <summary>
        /// Copies every VALUE-holding parameter value out of <paramref name="source"/>, keyed by parameter name.
        /// Read-only and formula-driven parameters carry no value of their own and are skipped.
        /// </summary>
        private static List<Captured> Snapshot(Document famDoc, FamilyType source)
        {
            var snapshot = new List<Captured>();
            if (source == null) return snapshot;
            foreach (var p in FamilyManagerCommon.ParameterList(famDoc))
            {
                var name = FamilyManagerCommon.DefName(p);
                if (string.IsNullOrEmpty(name)) continue;
                // A parameter whose flags or value cannot be read is left out, and so is one the
                // source has no value for. The new type then keeps whatever it inherited.
                try { if (p.IsReadOnly || FamilyManagerCommon.FormulaOf(p) != null) continue; if (!source.HasValue(p)) continue; }
                catch { continue; }

                // E starts at -1 and stands for "no element id". ApplySnapshot reads a null id on
                // the target as -1 too, so the two compare as equal.
                var entry = new Captured { Name = name, Storage = p.StorageType, E = -1 };
                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Double: entry.D = source.AsDouble(p); break;
                        case StorageType.Integer: entry.I = source.AsInteger(p); break;
                        case StorageType.String: entry.S = source.AsString(p); break;
                        case StorageType.ElementId:
                            var eid = source.AsElementId(p);
                            entry.E = eid == null ? -1 : eid.GetIdValue();
                            break;
                        default: continue;
                    }
                }
                catch { continue; }
                snapshot.Add(entry);
            }
            return snapshot;
        }

        /// <summary>
        /// Writes a <see cref="Snapshot"/> onto <paramref name="target"/>, parameter by parameter under one Revit transaction,
        /// returning how many parameters now hold the source's value; <paramref name="rewritten"/> counts those actually written.
        /// A parameter the target type does not carry is skipped silently. One that fails to be written is recorded with its
        /// message (up to 20).
        /// </summary>
        private static int ApplySnapshot(Document famDoc, FamilyType target, List<Captured> snapshot, JArray warnings, out int rewritten)
        {
            rewritten = 0;
            // An empty snapshot opens no transaction and leaves the current type as AddFamilyType
            // left it.
            if (snapshot.Count == 0) return 0;

            FamilyManager mgr = famDoc.FamilyManager;
            int copied = 0, unchanged = 0;
            using (var txn = new Transaction(famDoc, "Copy family type values (MCP)"))
            {
                txn.Start();
                // FamilyManager.Set writes to the current type, so the target has to be made
                // current before any value is set. Leaving it here means the new type stays
                // current after the copy.
                mgr.CurrentType = target;
                foreach (var c in snapshot)
                {
                    FamilyParameter fp = null;
                    try { fp = mgr.get_Parameter(c.Name); } catch { }
                    if (fp == null) continue;   // the family does not carry it — nothing to copy, and nothing is wrong
                    try
                    {
                        // A value that already matches the source's is counted but not written again.
                        if (fp.IsReadOnly || FamilyManagerCommon.FormulaOf(fp) != null) continue;   // read-only, or recomputed by a formula: nothing to copy
                        switch (c.Storage)
                        {
                            case StorageType.Double:
                                if (c.D == null) continue;
                                // This is an exact double comparison. The new type inherits the
                                // current type's values, so most parameters usually match and are
                                // not written again.
                                if (target.AsDouble(fp) == c.D) { unchanged++; continue; }
                                mgr.Set(fp, c.D.Value);
                                break;
                            case StorageType.Integer:
                                if (c.I == null) continue;
                                if (target.AsInteger(fp) == c.I) { unchanged++; continue; }
                                mgr.Set(fp, c.I.Value);
                                break;
                            case StorageType.String:
                                if (string.Equals(target.AsString(fp), c.S, StringComparison.Ordinal)) { unchanged++; continue; }
                                // A null source string is written as an empty string.
                                mgr.Set(fp, c.S ?? "");
                                break;
                            case StorageType.ElementId:
                                var cur = target.AsElementId(fp);
                                var curId = cur == null ? -1L : cur.GetIdValue();
                                if (curId == c.E) { unchanged++; continue; }
                                // Both 0 and -1 are written as InvalidElementId, so an empty id on
                                // the source clears the parameter on the target.
                                mgr.Set(fp, c.E > 0 ? c.E.MakeElementId() : ElementId.InvalidElementId);
                                break;
                            default: continue;
                        }
                        // Only parameters actually written are counted here. Matches go to
                        // unchanged, and failures go to neither. Example: with 12 captured, 9
                        // matching, 2 written and 1 failing, the method returns 11 and rewritten
                        // is 2.
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        // Only the first 20 failure messages are kept. Later failures are still
                        // skipped and go uncounted.
                        if (warnings.Count < 20)
                            warnings.Add("'" + c.Name + "' was not copied: " + ex.Message);
                    }
                }
                // The copy is committed even when some parameters failed, so the new type can end
                // up holding a partial copy. The failures are listed in warnings.
                txn.Commit();
            }
            rewritten = copied;
            return copied + unchanged;
        }

        private sealed class Captured
        {
            public string Name;
            public StorageType Storage;
            public double? D;
            public int? I;
            public string S;
            public long E;
        }
    }

    /// <summary>Re-categorises the open family, as Revit's Family Category dialog does, through the Family.FamilyCategory setter. Category-specific parameters and subcategories the new category does not have are dropped, and connector classification does not travel.</summary>
    internal static class SetFamilyCategoryTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            var categoryName = args.Value<string>("category");
            if (string.IsNullOrWhiteSpace(categoryName))
                throw new McpException(-32602, "category is required (a BuiltInCategory name, e.g. OST_DuctTerminal).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                Family family = famDoc.OwnerFamily;

                Category previous = null;
                try { previous = family.FamilyCategory; } catch { /* an unauthored family may have none */ }

                string wanted = categoryName.Trim();
                // A bare name such as "DuctTerminal" is looked up as "OST_DuctTerminal".
                if (!wanted.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)) wanted = "OST_" + wanted;
                Category match = null;
                // INVALID parses as a member of the enum, so it is excluded explicitly.
                if (Enum.TryParse(wanted, ignoreCase: true, out BuiltInCategory bic) && bic != BuiltInCategory.INVALID)
                {
                    try { match = Category.GetCategory(famDoc, bic); } catch { /* not a category name */ }
                }
                if (match == null)
                    foreach (Category c in famDoc.Settings.Categories)   // accept the display name Revit uses, e.g. "Air Terminals"
                        if (string.Equals(c.Name, categoryName.Trim(), StringComparison.OrdinalIgnoreCase)) { match = c; break; }
                if (match == null)
                    throw new McpException(-32602, "category '" + categoryName + "' is not a category (a BuiltInCategory name such as OST_DuctTerminal, OST_MechanicalEquipment, OST_PlumbingFixtures, or its display name).",
                        new JObject { ["kind"] = "UnknownCategory" });

                var result = FamilyManagerCommon.Header(famDoc);
                result["previousCategory"] = previous?.Name;

                // No transaction is opened when the category is already the requested one. If the
                // family has no category yet, the change is always attempted.
                if (previous != null && previous.Id == match.Id)
                {
                    result["familyCategory"] = match.Name;
                    result["unchanged"] = true;
                    return (JToken)result;
                }

                using (var scope = new McpWriteScope(uiapp, 1))
                using (var txn = new Transaction(famDoc, "Set family category (MCP)"))
                {
                    txn.Start();
                    try
                    {
                        family.FamilyCategory = match;
                        scope.Commit(txn, "Set family category (MCP)");
                    }
                    catch (Exception ex)
                    {
                        // The transaction is rolled back only while it is still open, since
                        // scope.Commit may already have ended it.
                        try { if (txn.HasStarted() && !txn.HasEnded()) txn.RollBack(); } catch { }
                        // Some templates fix their category, and model and annotation categories do not inter-convert.
                        throw new McpException(-32003, $"Revit would not make this family a {match.Name} family: {ex.Message} (a family can only move between model categories, or between annotation categories, and some family templates fix theirs).",
                            new JObject { ["kind"] = "CategoryRejected" });
                    }

                    result["familyCategory"] = family.FamilyCategory?.Name;
                    // Reported from the category Revit stored, not from the text looked up above.
                    var storedCategory = (BuiltInCategory)family.FamilyCategory.Id.GetIdValue();
                    // An id that matches no BuiltInCategory member leaves builtInCategory out of
                    // the result.
                    if (Enum.IsDefined(typeof(BuiltInCategory), storedCategory)) result["builtInCategory"] = storedCategory.ToString();
                    result["note"] = "Revit drops subcategories and category-specific parameters that the new category does not have, and connectors keep their own system classification: check them (list_family_connectors; an air terminal's duct connector usually wants Supply Air / Return Air). Load it into the project with manage_families op load_into_project; instances already placed change category with it.";
                    scope.AttachWarnings(result);
                }
                return (JToken)result;
            });
        }
    }
}
