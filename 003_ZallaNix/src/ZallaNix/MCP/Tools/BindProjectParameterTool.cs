/*
 * Checks a bind request, then runs on the Revit thread. There it resolves the target document and
 * categories, opens the shared-parameter file through one scope, and finds the named definition
 * along with any binding the document already holds for its GUID. It then either inserts a new
 * binding or re-inserts the existing one with a merged or replaced category set. A requested
 * Instance/Type kind that differs from an existing binding is refused, not converted. When neither
 * the category set nor the group would change, no transaction runs and the result reports
 * alreadyBound, together with the binding read back from the document.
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
    /// <summary>
    /// Binds a SHARED parameter to categories as a PROJECT parameter.
    /// </summary>
    internal static class BindProjectParameterTool
    {
        /// <summary>
        /// Every argument check runs before RevitDispatcher.RunAsync is called, so a malformed
        /// request fails without reaching the document.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.ErrInvalidParams, "request is required.");

            var sharedName = args.Value<string>("sharedParameterName");
            if (string.IsNullOrWhiteSpace(sharedName))
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    "sharedParameterName is required (the name or GUID of a definition in the shared-parameter file). Only SHARED " +
                    "parameters can be bound through the API.");

            var bindingTypeText = args.Value<string>("bindingType");
            if (string.IsNullOrWhiteSpace(bindingTypeText))
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    "bindingType is required — 'Instance' (each placed element carries its own value) or 'Type' (one value per element type). " +
                    "Deliberately not defaulted: it cannot be changed later without Revit discarding every value already entered.");

            // Trimmed and case-insensitive, so " type " counts as Type and "INSTANCE" as Instance.
            // Any other word is rejected on the next line.
            var instance = bindingTypeText.Trim().Equals("Instance", StringComparison.OrdinalIgnoreCase);
            if (!instance && !bindingTypeText.Trim().Equals("Type", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.ErrInvalidParams, "Unknown bindingType '" + bindingTypeText + "'. Use 'Instance' or 'Type'.");

            // A missing categoryMode means add. Only add and replace pass, in any letter case.
            var modeText = (args.Value<string>("categoryMode") ?? "add").Trim();
            if (!modeText.Equals("add", StringComparison.OrdinalIgnoreCase)
                && !modeText.Equals("replace", StringComparison.OrdinalIgnoreCase))
                throw new McpException(McpErrorCodes.ErrInvalidParams, "Unknown categoryMode '" + modeText + "'. Use 'add' or 'replace'.");
            var replace = modeText.Equals("replace", StringComparison.OrdinalIgnoreCase);

            var sharedGroup = args.Value<string>("sharedParameterGroup");
            var sharedFile = args.Value<string>("sharedParameterFile");
            // Optional. When absent, an existing binding's group is kept, or else the default from
            // ResolveGroup(null, null) is used.
            var groupName = args.Value<string>("group");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // A read-only document is refused before the categories are resolved or the
                // shared-parameter file is opened.
                if (doc.IsReadOnly)
                    throw new McpException(McpErrorCodes.ErrDocumentReadOnly, "'" + doc.Title + "' is read-only.",
                        new JObject { ["kind"] = "DocumentReadOnly" });

                var categories = ProjectParameterCommon.ResolveCategories(doc, args["categories"]);

                // Keep the shared-parameter file open for the whole operation: ONE scope covers both the
                // lookup and the Insert/ReInsert, so the definition stays live as long as anything uses it.
                using (var scope = new SharedParameterFileScope(uiapp.Application, sharedFile))
                {
                    var definition = scope.RequireDefinition(sharedName, sharedGroup);

                    // If reading the GUID throws, guid stays Guid.Empty, and the guid field is
                    // then left out of the result.
                    var guid = Guid.Empty;
                    try { guid = definition.GUID; } catch { }
                    InternalDefinition id = null;
                    Binding existing = null;
                    // Any failure in this lookup is swallowed and leaves id and existing null. The
                    // request is then treated as new and goes to Insert.
                    try
                    {
                        var spe = SharedParameterElement.Lookup(doc, guid);
                        if (spe != null)
                        {
                            id = spe.GetDefinition();
                            // existing is set only when the document's bindings contain this
                            // internal definition. A shared parameter element with no binding
                            // still yields id but uses Insert.
                            if (id != null && doc.ParameterBindings.Contains(id))
                                existing = doc.ParameterBindings[id];
                        }
                    }
                    catch { }

                    // Preserve an existing binding's group unless asked to move it — silently regrouping a
                    // parameter that other schedules reference is a quiet way to break someone's work.
                    ForgeTypeId preservedGroup = null;
                    try
                    {
                        // The current group is read from the document's own definition, not from
                        // the shared-parameter file. Empty or unreadable groups are treated as
                        // none.
                        ForgeTypeId existingGroup = id != null ? id.GetGroupTypeId() : null;
                        if (existingGroup != null && !existingGroup.Empty()) preservedGroup = existingGroup;
                    }
                    catch { }

                    // Precedence: an explicit group name, then the existing group, then the
                    // default group.
                    ForgeTypeId desiredGroup;
                    if (!string.IsNullOrWhiteSpace(groupName))
                        desiredGroup = FamilyManagerCommon.ResolveGroup(groupName, null);
                    else
                        desiredGroup = preservedGroup ?? FamilyManagerCommon.ResolveGroup(null, null);

                    var existingCats = ProjectParameterCommon.CategoriesOf(existing);
                    if (existing != null)
                    {
                        // The binding TYPE cannot be changed in place, and switching it costs every
                        // value already entered — so a mismatch is refused, loudly, not reinterpreted.
                        var existingKind = ProjectParameterCommon.BindingKind(existing);
                        var existingInstance = existingKind == "Instance";
                        if (existingInstance != instance)
                            throw new McpException(McpErrorCodes.ErrDocumentReadOnly,
                                $"'{SharedParameterFileScope.SafeDefName(definition)}' is already bound in '{doc.Title}' as a {existingKind} parameter, and " +
                                "switching between Instance and Type is not an edit — Revit drops every value already entered for it. " +
                                "Unbind it first (manage_parameters op unbind), accepting that data loss deliberately, then bind it the other way.",
                                new JObject { ["kind"] = "BindingTypeChange", ["existingBindingType"] = existingKind, ["requestedBindingType"] = instance ? "Instance" : "Type" });
                    }

                    // In add mode the union starts with the existing categories, and requested
                    // ones are appended unless their id is already present. Example: existing
                    // {Walls, Doors} with request {Doors, Windows} gives {Walls, Doors, Windows}
                    // in add mode and {Doors, Windows} in replace mode.
                    var union = new List<Category>();
                    if (existing != null && !replace) union.AddRange(existingCats);
                    foreach (var c in categories)
                    {
                        if (!union.Any(x => x.Id.GetIdValue() == c.Id.GetIdValue())) union.Add(c);
                    }
                    // Both id lists are sorted, so the SequenceEqual below ignores the order in
                    // which categories were given.
                    var existingIds = existingCats.Select(c => c.Id.GetIdValue()).OrderBy(v => v).ToList();
                    var unionIds = union.Select(c => c.Id.GetIdValue()).OrderBy(v => v).ToList();

                    // A move counts only when a group name was passed and it differs from the
                    // existing group. Naming the group the parameter already sits in is not a
                    // move.
                    var movingGroup = !string.IsNullOrWhiteSpace(groupName)
                        && (preservedGroup == null || !preservedGroup.Equals(desiredGroup));
                    // A first-time bind is never unchanged. A rebind is unchanged only when the
                    // sorted ids match exactly and no move is requested.
                    var unchanged = existing != null && existingIds.SequenceEqual(unionIds) && !movingGroup;

                    // The write scope spans the result building too, so its warnings are attached
                    // even when no transaction ran.
                    using (var guard = new McpWriteScope(uiapp, 1))
                    {
                        if (!unchanged)
                        {
                            using (var tx = new Transaction(doc, "Bind project parameter (MCP)"))
                            {
                                tx.Start();
                                // The new binding carries the full union, not a delta, because the
                                // binding passed to ReInsert replaces the document's current one.
                                var catSet = ProjectParameterCommon.ToSet(uiapp, union);
                                var binding = instance ? (Binding)uiapp.Application.Create.NewInstanceBinding(catSet)
                                                       : (Binding)uiapp.Application.Create.NewTypeBinding(catSet);

                                bool ok;
                                try
                                {
                                    // Insert for a new binding, ReInsert to update an existing one (and to move its group).
                                    ok = existing != null
                                        ? doc.ParameterBindings.ReInsert(id, binding, desiredGroup)
                                        : doc.ParameterBindings.Insert(definition, binding, desiredGroup);
                                }
                                catch (Exception ex)
                                {
                                    // A failing rollback is swallowed so the reported error is
                                    // Revit's original exception message.
                                    try { tx.RollBack(); } catch { }
                                    throw new McpException(McpErrorCodes.ErrRevitApi,
                                        "Revit failed binding '" + SharedParameterFileScope.SafeDefName(definition) + "' in '" + doc.Title + "': " + ex.Message,
                                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "BindFailed" }));
                                }
                                if (!ok)
                                {
                                    // Insert returns false, rather than throwing, when it refuses.
                                    try { tx.RollBack(); } catch { }
                                    throw new McpException(McpErrorCodes.ErrRevitApi,
                                        "Revit refused to bind '" + SharedParameterFileScope.SafeDefName(definition) + "' in '" + doc.Title +
                                        "' (Insert returned false and nothing was changed). Common causes: the parameter is already bound under a " +
                                        "different definition of the same name, or none of the requested categories accepts it.",
                                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "BindRefused" }));
                                }

                                // The transaction is committed through the write scope, which also
                                // collects the warnings attached later.
                                guard.Commit(tx, "Bind project parameter (MCP)");
                            }
                        }

                        // Exactly one of bound, updated and alreadyBound is true. bound means no
                        // earlier binding, updated means one was changed, and alreadyBound means
                        // nothing was written.
                        var data = new JObject
                        {
                            ["document"] = doc.Title,
                            ["parameter"] = SharedParameterFileScope.SafeDefName(definition) ?? "",
                            ["sharedParameterFile"] = scope.FilePath,
                            ["bindingType"] = instance ? "Instance" : "Type",
                            ["bound"] = existing == null,
                            ["updated"] = existing != null && !unchanged,
                            ["alreadyBound"] = existing != null && unchanged,
                            ["categoryMode"] = replace ? "replace" : "add",
                        };
                        if (guid != Guid.Empty) data["guid"] = guid.ToString();

                        // The binding is read back from the document after commit and matched by
                        // GUID, so it shows the categories and group that actually took effect.
                        var refreshed = ProjectParameterCommon.All(doc).FirstOrDefault(e => e.IsShared && e.Guid == guid);
                        if (refreshed != null) data["binding"] = ProjectParameterCommon.BoundJson(refreshed, true);

                        // Only replace mode can drop categories, because add mode keeps every
                        // existing one. In the Walls/Doors example, replace reports
                        // categoriesRemoved 1.
                        var removed = existingIds.Except(unionIds).ToList();
                        if (removed.Count > 0) data["categoriesRemoved"] = removed.Count;

                        data["note"] = "A project parameter exists only in THIS document — it is not stored in the shared-parameter file and does " +
                                       "not travel with a family. Values live on the elements of the bound categories.";
                        guard.AttachWarnings(data);
                        return data;
                    }
                }
            });
        }
    }
}
