/*
 * Handles one MCP tool call that creates, edits or deletes an MEP building construction set,
 * running the Revit work through RevitDispatcher inside a single McpWriteScope. Arguments are
 * checked before dispatch, and the spaces in assignSpaceIds are resolved before the write begins,
 * so a bad id fails before anything changes. Create and delete reach the sets through the model's
 * first space, and FindSet looks a set up among the building's construction plus the sets listed
 * on that space. Create and edit then apply the construction choices and override flags, point the
 * chosen spaces at the set, regenerate, and report the affected construction types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Create / edit / delete an MEP building construction set and (re)point spaces at one.
    /// `create` and `delete` need one existing space to reach the sets through (Revit's API hands them
    /// through `MEPSpaceConstruction`); `edit` needs no space. All changes of a call run in one write scope.
    /// </summary>
    internal static class EditBuildingConstructionTool
    {
        public static Task<JToken> ExecuteAsync(JObject? args)
        {
            args ??= new JObject();
            // A missing action becomes an empty string and is rejected below; " Edit " normalises
            // to "edit".
            string action = (args.Value<string>("action") ?? "").Trim().ToLowerInvariant();
            if (action != "create" && action != "edit" && action != "delete")
                throw new McpException(McpErrorCodes.InvalidParams, "action is required: 'create', 'edit' or 'delete'.");

            JObject? cons = args["constructions"] as JObject;
            JObject? ovs = args["overrides"] as JObject;
            // A non-array assignSpaceIds counts as empty; each entry is read as a long.
            List<long> assign = (args["assignSpaceIds"] is JArray a ? a : new JArray()).Select(x => x.Value<long>()).ToList();

            // Which set: an id or a name — for create, name is instead the name of the new one.
            JToken? pick = args["constructionSetId"] ?? (action == "create" ? null : args["name"]);
            // The name is trimmed, so a whitespace-only name fails the create check on the next
            // line.
            string? createName = action == "create" ? args.Value<string>("name")?.Trim() : null;
            if (action == "create" && string.IsNullOrEmpty(createName)) throw new McpException(McpErrorCodes.InvalidParams, "name is required to create a space construction set.");
            if (action == "create" && args["constructionSetId"] != null) throw new McpException(McpErrorCodes.InvalidParams, "create takes name (and duplicateFrom to copy a set), not constructionSetId.");
            // Only delete insists on a pick: edit without one works on the building's
            // construction.
            if (action == "delete" && pick == null) throw new McpException(McpErrorCodes.InvalidParams, "delete needs constructionSetId or name (a space construction set; the building's cannot be deleted).");
            // Create may run with nothing to change, since making the set is the change.
            if (action == "edit" && cons == null && ovs == null && assign.Count == 0) throw new McpException(McpErrorCodes.InvalidParams, "Nothing to change: pass constructions, overrides and/or assignSpaceIds.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                MEPBuildingConstruction building = LoadShared.BuildingConstruction(doc);
                // May be null; only create and delete demand a space, and FindSet then sees only
                // the building's construction.
                Space? anySpace = LoadShared.AllSpaces(doc).FirstOrDefault();

                // The spaces to (re)point, resolved before anything changes.
                List<Space> spaces = assign.Distinct().Select(id => LoadShared.RequireSpace(doc, id, "assignSpaceIds entry")).ToList();

                return McpWriteScope.Write(uiapp, doc, "Edit building construction", () =>
                {
                    var result = new JObject();
                    MEPBuildingConstruction target = building;
                    // For create, pick is always null, so target stays the building until the new
                    // set replaces it; the label names the argument in lookup errors.
                    if (pick != null) target = FindSet(doc, building, anySpace, pick, args["constructionSetId"] != null ? "constructionSetId" : "name");

                    if (action == "create")
                    {
                        if (anySpace == null) throw new McpException(-32003, "Revit makes space construction sets through a space; the model has none. create_spaces first.", new JObject { ["kind"] = "NoSpaces" });
                        MEPSpaceConstruction sc = anySpace.SpaceConstruction;
                        // duplicateFrom goes through FindSet, so it may name the building's
                        // construction or any space set, by id or name.
                        target = args["duplicateFrom"] != null
                            ? sc.DuplicateConstruction(FindSet(doc, building, anySpace, args["duplicateFrom"]!, "duplicateFrom"), createName!)
                            : sc.NewConstruction(createName!);
                        result["created"] = true;
                    }
                    if (action == "delete")
                    {
                        // Compared by element id, so the building's construction is refused
                        // however it was picked.
                        if (target.Id == building.Id) throw new McpException(McpErrorCodes.InvalidParams, "The building's construction cannot be deleted.");
                        // Refuse while spaces still point at it.
                        if (anySpace == null) throw new McpException(-32003, "No space to reach the construction sets through.", new JObject { ["kind"] = "NoSpaces" });
                        // A space whose construction cannot be read is counted as not using the
                        // set, so it does not block the delete.
                        var users = LoadShared.AllSpaces(doc).Where(s => { try { return s.SpaceConstruction.CurrentConstruction?.Id == target.Id; } catch { return false; } }).ToList();
                        // The message gives the full count but lists at most 20 ids.
                        if (users.Count > 0)
                            throw new McpException(-32003, $"{users.Count} space(s) use this construction set (ids {string.Join(", ", users.Take(20).Select(s => s.Id.GetIdValue()))}); give them another first (action 'edit' with assignSpaceIds, and another constructionSetId or none for the building's).",
                                new JObject { ["kind"] = "InUse" });
                        // Id and name are captured first because the element is gone after
                        // DeleteConstruction.
                        var was = new JObject { ["constructionSetId"] = target.Id.GetIdValue(), ["name"] = target.Name };
                        anySpace.SpaceConstruction.DeleteConstruction(target);
                        result["deleted"] = was;
                        // Delete returns early, with no before or after snapshot.
                        return result;
                    }

                    // The construction types to report: the union of the names in `constructions` and `overrides`.
                    List<ConstructionType> writeTypes = new List<ConstructionType>();
                    if (cons != null) writeTypes.AddRange(cons.Properties().Select(p => LoadShared.ParseConstructionType(p.Name, "constructions")));
                    if (ovs != null) writeTypes.AddRange(ovs.Properties().Select(p => LoadShared.ParseConstructionType(p.Name, "overrides")));
                    // Distinct keeps a type named in both constructions and overrides from being
                    // reported twice; with no types, null is passed instead of an empty list.
                    List<ConstructionType>? wt = writeTypes.Count > 0 ? writeTypes.Distinct().ToList() : null;
                    // Taken before any setter runs, so it shows the state prior to this call.
                    JObject before = LoadShared.ConstructionSetJson(doc, target, false, wt);

                    if (cons != null)
                        foreach (JProperty p in cons.Properties())
                        {
                            ConstructionType t = LoadShared.ParseConstructionType(p.Name, "constructions");
                            Construction c = LoadShared.FindConstruction(target, t, p.Value.ToString());
                            // The override is switched on before the construction is set; because
                            // the overrides loop runs afterwards, an overrides entry for the same
                            // type can switch it back off.
                            target.SetBuildingConstructionOverride(t, true);
                            target.SetBuildingConstruction(t, c);
                        }
                    if (ovs != null)
                        foreach (JProperty p in ovs.Properties())
                            target.SetBuildingConstructionOverride(LoadShared.ParseConstructionType(p.Name, "overrides"), LoadShared.Bool(p.Value, "overrides." + p.Name));
                    // With edit and no pick, the spaces are pointed at the building's
                    // construction.
                    foreach (Space s in spaces) s.SpaceConstruction.CurrentConstruction = target;

                    // Regenerate so the after snapshot reads the updated model.
                    doc.Regenerate();
                    // A newly created set has no meaningful before state, so none is reported.
                    if (action != "create") result["before"] = before;
                    result["after"] = LoadShared.ConstructionSetJson(doc, target, false, wt);
                    if (spaces.Count > 0) result["assignedSpaceIds"] = new JArray(spaces.Select(s => s.Id.GetIdValue()).ToArray());
                    return result;
                });
            });
        }

        /// <summary>Finds the building construction or a space construction set by id or name.</summary>
        private static MEPBuildingConstruction FindSet(Document doc, MEPBuildingConstruction building, Space? anySpace, JToken tok, string what)
        {
            // The building's construction comes first, and space sets sharing its id are dropped,
            // so a name shared with it resolves to the building's.
            var all = new List<MEPBuildingConstruction> { building };
            if (anySpace != null)
                try { all.AddRange(anySpace.SpaceConstruction.SpaceConstructions.Cast<MEPBuildingConstruction>().Where(c => c.Id != building.Id)); } catch { /* no sets */ }
            string s = tok.ToString().Trim();
            bool isInteger = tok.Type == JTokenType.Integer;
            bool numeric = long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id);
            // Any element id in the document is tried, not just those in the list, but only an
            // MEPBuildingConstruction counts.
            MEPBuildingConstruction? ById() => numeric ? doc.GetElement(id.MakeElementId()) as MEPBuildingConstruction : null;
            MEPBuildingConstruction? ByName() => all.FirstOrDefault(c => string.Equals(c.Name, s, StringComparison.OrdinalIgnoreCase));
            // A JSON integer tries id first, then name; a string tries name first, so "123"
            // matches a set named "123" before element 123.
            MEPBuildingConstruction? hit = isInteger
                ? ById() ?? ByName()
                : ByName() ?? ById();
            if (hit == null)
            {
                string names = "Sets: " + string.Join(", ", all.Select(c => c.Name)) + " (describe_load_settings sections ['constructions']).";
                // Numeric input reports what the id actually is through KindNotA; otherwise a
                // plain NotFound.
                if (numeric) throw new McpException(-32002, $"{what}: {id} is not a construction set, and none is named '{s}'. {names}", LoadShared.KindNotA(doc, id, "ConstructionSet"));
                throw new McpException(-32002, $"{what}: no construction set is named '{s}'. {names}", new JObject { ["kind"] = "NotFound" });
            }
            return hit;
        }
    }
}
