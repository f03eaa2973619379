/*
 * Renames one type in a project, found either by element id or by family name plus type name. The
 * arguments are checked before `RevitDispatcher.RunAsync`. The document check, lookup, clash check
 * and write all run inside it. The name change and the move of per-type DorleRa settings share one
 * `McpWriteScope.Write` call. The reply is built by `Common()` and then gets the instance count,
 * the family's types and a note.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

internal static class RenameTypeTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

        var typeIdArg = args.Value<long?>("typeId");
        var familyNameArg = args.Value<string>("familyName");
        var typeNameArg = args.Value<string>("typeName");

        // Set when either name is given, so passing only one of them gets past the first two
        // checks and fails at the "required together" check.
        var byName = !string.IsNullOrWhiteSpace(familyNameArg) || !string.IsNullOrWhiteSpace(typeNameArg);
        if (!typeIdArg.HasValue && !byName)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Identify the type to rename: pass typeId, or familyName + typeName.");
        // For example, `typeId` 123 together with `familyName` "Door" is refused here, even if
        // both point at the same type.
        if (typeIdArg.HasValue && byName)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Identify the type with EITHER typeId OR familyName + typeName, not both.");
        if (byName && (string.IsNullOrWhiteSpace(familyNameArg) || string.IsNullOrWhiteSpace(typeNameArg)))
            throw new McpException(McpErrorCodes.InvalidParams, "familyName and typeName are required together.");

        // Validated and trimmed before dispatch, so `" Door A "` becomes `"Door A"`, and every
        // later comparison uses the trimmed value.
        var newName = ProjectRenameCommon.ValidateNewName(args);

        return RevitDispatcher.RunAsync(uiapp =>
        {
            // Refuses family and read-only documents; a family document is pointed at `edit_family
            // op rename_type`.
            var doc = ProjectRenameCommon.ResolveProject(uiapp, args, "edit_family op rename_type");

            ElementType type;
            if (typeIdArg.HasValue)
            {
                var element = doc.GetElement(typeIdArg.Value.MakeElementId());
                // A missing id gets code -32002 with kind `NotFound`, while an element that is not
                // a type gets `InvalidParams`.
                if (element == null)
                    throw new McpException(-32002,
                        $"No element with id {typeIdArg.Value} in '{doc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                if (element is not ElementType t)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Element {typeIdArg.Value} is not a type (it is a {element.GetType().Name}). " +
                        "Pass the TYPE's id — get_element_data on an instance reports it as its type id — or familyName + typeName.",
                        new JObject { ["kind"] = "NotAType" });
                type = t;
            }
            else
            {
                var family = LoadFamilyTool.FindFamilyByName(doc, familyNameArg!.Trim());
                if (family == null)
                    throw new McpException(-32002,
                        $"No family named '{familyNameArg}' is loaded in '{doc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });

                // Listed before the search so a failed match can report every available name in
                // the error.
                var types = ProjectRenameCommon.TypesJson(family);
                // The match is trimmed and ignores case, and the first hit in symbol-id order
                // wins.
                var wanted = family.GetFamilySymbolIds()
                    .Select(id => doc.GetElement(id) as FamilySymbol)
                    .FirstOrDefault(fs => fs != null && string.Equals(
                        ProjectRenameCommon.SafeName(fs).Trim(), typeNameArg!.Trim(), StringComparison.OrdinalIgnoreCase));

                if (wanted == null)
                    throw new McpException(-32002,
                        $"Family '{family.Name}' has no type named '{typeNameArg}'. " +
                        $"Available: {string.Join(", ", types.Select(t => "'" + (string)t["name"]! + "'"))}.",
                        new JObject { ["kind"] = "TypeNotFound", ["availableTypes"] = types });
                type = wanted;
            }

            // Only a `FamilySymbol` has a family to list siblings of, check for clashes or remap
            // settings for; the other steps skip those parts when this is null.
            var symbol = type as FamilySymbol; // null for a system family type
            // Captured before the write, so `previousName` in the reply keeps the old name after
            // the rename.
            var oldName = ProjectRenameCommon.SafeName(type);

            string? familyName = null;
            // If reading the family name throws, it stays null and `Common()` leaves `familyName`
            // out.
            try { familyName = symbol?.Family?.Name ?? type.FamilyName; } catch { }

            JObject Common()
            {
                // `typeName` is read again on each call, so after the rename it shows the new name
                // next to `previousName`.
                var has = new JObject
                {
                    ["document"] = doc.Title,
                    ["typeId"] = ((Element)type).Id.GetIdValue(),
                    ["typeName"] = ProjectRenameCommon.SafeName(type),
                    ["previousName"] = oldName,
                };
                if (!string.IsNullOrEmpty(familyName)) has["familyName"] = familyName;
                if (symbol?.Family != null) has["familyId"] = ((Element)symbol.Family).Id.GetIdValue();
                var category = ProjectRenameCommon.CategoryName(type);
                if (category != null) has["category"] = category;
                return has;
            }

            // The comparison is ordinal, so a case-only change such as "door" to "Door" counts as
            // a rename and goes on.
            if (string.Equals(oldName, newName, StringComparison.Ordinal))
            {
                var unchanged = Common();
                unchanged["renamed"] = false;
                unchanged["unchanged"] = true;
                return (JToken)unchanged;
            }

            if (symbol?.Family != null)
            {
                // Trimmed sibling names are compared to `newName` ignoring case, and the type's
                // own id is excluded, so a case-only rename of itself is not a clash. System types
                // never reach this check.
                var clash = symbol.Family.GetFamilySymbolIds()
                    .Where(id => id != ((Element)symbol).Id)
                    .Select(id => doc.GetElement(id))
                    .FirstOrDefault(e => e != null && string.Equals(
                        ProjectRenameCommon.SafeName(e).Trim(), newName, StringComparison.OrdinalIgnoreCase));
                if (clash != null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        $"Family '{familyName}' already has a type named '{ProjectRenameCommon.SafeName(clash)}' (id {clash.Id.GetIdValue()}).",
                        new JObject { ["kind"] = "TypeNameExists", ["existingTypeId"] = clash.Id.GetIdValue() });
            }

            // These flags are set inside the write lambda and read there after the remap.
            var dmMoved = false;
            var dmHad = false;
            JObject outcome;
            try
            {
                outcome = McpWriteScope.Write(uiapp, doc, "Rename type (MCP)", () =>
                {
                    ((Element)type).Name = newName;

                    // Per-type DorleRa settings follow the new name; if there are some and they cannot move,
                    // the rename is refused.
                    if (symbol != null)
                        dmMoved = EditFamilyShared.RemapProjectTypeName(
                            symbol, oldName, ProjectRenameCommon.SafeName(symbol), out dmHad);

                    // Thrown from inside the write after `Name` has already been assigned, only
                    // when settings existed (`dmHad`) but could not be moved.
                    if (dmHad && !dmMoved)
                        throw new McpException(McpErrorCodes.Refused,
                            $"'{oldName}' has DorleRa per-type settings, but family '{familyName}' cannot be edited here " +
                            $"(in a workshared model it is probably owned by another user), so the settings could not follow the new name. " +
                            $"Nothing was renamed. Get the family element relinquished, then retry.",
                            new JObject { ["kind"] = "FamilyNotEditable", ["familyId"] = symbol!.Family.Id.GetIdValue() });

                    return new JObject();
                });
            }
            catch
            {
                throw;
            }

            var renamed = Common();
            renamed["renamed"] = true;

            // Renaming in the PROJECT follows every element, so nothing reloads and nothing is left orphaned. The .rfa
            // on disk is a separate matter, and the reason a fresh load would bring the old name back.
            var instances = ProjectRenameCommon.InstanceCount(doc, symbol);
            if (instances >= 0) renamed["instanceCount"] = instances;

            if (symbol != null)
            {
                // Listed after the write, so the renamed type appears under its new name.
                renamed["types"] = ProjectRenameCommon.TypesJson(symbol.Family);
            }

            renamed["note"] = symbol != null
                ? "Renamed in the PROJECT: every placed instance follows, and nothing is left behind to purge. " +
                  "The family's .rfa on disk is unchanged — reloading it from disk would bring the OLD name back as an " +
                  "additional type."
                : "Renamed in the PROJECT: every element of this type follows.";

            // Whatever `McpWriteScope.Write` returned is copied in last, so its keys overwrite any
            // keys with the same name set above.
            foreach (var p in outcome.Properties()) renamed[p.Name] = p.Value;
            return (JToken)renamed;
        });
    }
}
