/*
 * Renames and deletes family types in an open family document. Each ExecuteAsync checks its string
 * arguments before dispatching to Revit. It then resolves the family document, requires it to be
 * writable and looks up the named type. The change runs inside a TransactionGroup under an
 * McpWriteScope; on success the group is assimilated and the response lists the family's types
 * with any attached warnings. Any exception rolls the group back: an McpException is rethrown as
 * is, and any other becomes a -32000 error of kind RevitApiFailed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Renames an existing family type. Type names must be unique within a family.</summary>
    internal static class RenameFamilyTypeTool
    {
        /// <summary>
        /// Only newName is trimmed here; familyType goes to RequireType as given.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            var typeName = args.Value<string>("familyType");
            if (string.IsNullOrWhiteSpace(typeName)) throw new McpException(-32602, "familyType is required (the family type to rename).");
            var newName = args.Value<string>("newName");
            if (string.IsNullOrWhiteSpace(newName)) throw new McpException(-32602, "newName is required.");
            newName = newName.Trim();

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                var type = FamilyManagerCommon.RequireType(famDoc, typeName, "familyType");
                JObject result;
                // The name is captured before the rename, because NameOf(type) reads the type's
                // current name and would return the new one afterwards.
                var oldName = FamilyManagerCommon.NameOf(type);

                // The comparison is ordinal, so an identical name returns "unchanged" without
                // opening a transaction. A case-only change such as "type a" to "Type A" differs
                // here and carries on.
                if (string.Equals(oldName, newName, StringComparison.Ordinal))
                {
                    result = FamilyManagerCommon.Header(famDoc);
                    result["familyType"] = newName;
                    result["previousName"] = oldName;
                    result["renamed"] = false;
                    result["unchanged"] = true;
                    result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                    return (JToken)result;
                }
                // The duplicate check ignores case but skips the type being renamed, which is what
                // lets a case-only rename through.
                if (FamilyManagerCommon.TypeList(famDoc).Any(t => !ReferenceEquals(t, type) && string.Equals(FamilyManagerCommon.NameOf(t), newName, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(-32602, $"'{famDoc.Title}' already has a family type named '{newName}'.", new JObject { ["kind"] = "FamilyTypeExists" });

                // Assimilate merges the transactions made inside the group into one undo entry,
                // and RollBack discards them all.
                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Rename family type (MCP)"))
                {
                    group.Start();
                    try
                    {
                        EditFamilyShared.RenameFamilyType(famDoc, type, newName);
                        // If the new name did not take, roll back and say so rather than commit a rename Revit discarded.
                        if (!string.Equals(FamilyManagerCommon.NameOf(type), newName, StringComparison.Ordinal))
                        {
                            // The warnings Revit raised are attached to the error data, since no
                            // result object is returned on this path.
                            var failure = new JObject { ["kind"] = "RenameRolledBack" };
                            scope.AttachWarnings(failure);
                            throw new McpException(-32000, "Revit rolled the rename of '" + oldName + "' back: making that type current did not regenerate — usually over-constrained reference planes (any warnings Revit gave are attached).", failure);
                        }
                        // The group is assimilated only after the new name has been read back and
                        // confirmed.
                        group.Assimilate();

                        result = FamilyManagerCommon.Header(famDoc);
                        result["familyType"] = newName;
                        result["previousName"] = oldName;
                        result["renamed"] = true;
                        result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                        result["note"] = "Revit matches family types by NAME when a family is reloaded, so this rename does not follow through to instances ALREADY PLACED in a project: after manage_families op load_into_project the project keeps the old type for those instances and gains the new name as an additional type. Check the project if the type was already in use.";
                        scope.AttachWarnings(result);
                    }
                    catch (McpException)
                    {
                        // Rollback failures are swallowed so they cannot replace the exception
                        // being rethrown.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Non-MCP exceptions are wrapped with their message so the caller still
                        // sees Revit's reason.
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Could not rename family type '" + oldName + "': " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                // result is always set here, because every path through the try either assigns it
                // or throws.
                return (JToken)result;
            });
        }
    }

    /// <summary>Deletes a family type. A family must keep at least one type.</summary>
    internal static class DeleteFamilyTypeTool
    {
        /// <summary>
        /// familyType is passed to RequireType untrimmed, the same as in the rename tool.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");
            var typeName = args.Value<string>("familyType");
            if (string.IsNullOrWhiteSpace(typeName)) throw new McpException(-32602, "familyType is required (the family type to delete).");

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var famDoc = FamilyManagerCommon.Resolve(uiapp, args);
                FamilyManagerCommon.RequireWritable(famDoc);
                var type = FamilyManagerCommon.RequireType(famDoc, typeName, "familyType");
                // The name is captured before deletion, so the error message and the response can
                // still use it after the type is removed.
                var typeNameOld = FamilyManagerCommon.NameOf(type);

                // A count of zero cannot occur here, because RequireType has already found a type.
                // The check runs before any transaction is opened, so rejecting the request needs
                // no rollback.
                if (FamilyManagerCommon.TypeList(famDoc).Count <= 1)
                    throw new McpException(-32003, $"'{typeNameOld}' is the only family type in '{famDoc.Title}' and Revit will not delete a family's last type. Create the replacement type first (edit_family op create_type), then delete this one.", new JObject { ["kind"] = "LastFamilyType" });

                using (var scope = new McpWriteScope(uiapp, 1))
                using (var group = new TransactionGroup(famDoc, "Delete family type (MCP)"))
                {
                    group.Start();
                    try
                    {
                        EditFamilyShared.DeleteFamilyType(famDoc, type);
                        // The response is built only after the group is assimilated, so the type
                        // list it reports no longer includes the deleted type.
                        group.Assimilate();

                        var result = FamilyManagerCommon.Header(famDoc);
                        result["deleted"] = true;
                        result["familyType"] = typeNameOld;
                        result["familyTypes"] = FamilyManagerCommon.TypesJson(famDoc);
                        result["note"] = "Deleted in the FAMILY only. Instances of this type already placed in a project are NOT removed by manage_families op load_into_project — Revit leaves them on the now-orphaned type. Retype or delete those instances in the project.";
                        scope.AttachWarnings(result);
                        // Returning inside the using blocks disposes the group only after
                        // Assimilate has ended it, so disposal does not undo the deletion.
                        return (JToken)result;
                    }
                    catch (McpException)
                    {
                        // Rollback failures are swallowed here too, keeping the original
                        // McpException as the one thrown.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure rolls back the deletion and surfaces Revit's message
                        // under the RevitApiFailed kind.
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Could not delete family type '" + typeNameOld + "': " + ex.Message, new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            });
        }
    }
}
