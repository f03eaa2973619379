/*
 * Sets the design loads on a Revit family's pipe connectors and reports what changed. ExecuteAsync
 * picks one of three routes on the Revit thread: a fixture selection goes to the fixture tools; a
 * family document is edited in place; a project family is checked out, copied into a family
 * session, edited and loaded back only if something changed. Edit runs every change inside a
 * single write scope in a fixed order: per-connector entries, then totals renames and deletes,
 * then totals, then the flush valve flag, then first loads. Types resolves the "types" argument,
 * and FamilySource resolves parameter-based load sources against the family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Set the design loads at a pipe connector's slots, on the fields size_pipes reads. On a project document that copies
/// the family out, edits it, and loads it back in place; on the family document it edits the open family directly.
/// "types" may list several type names, or "all". A fixture selection is edited through the fixture tools instead.
/// </summary>
internal static class EditConnectorLoadsTool
{
    /// <summary>
    /// Argument checks run before dispatch, so a bad request fails without touching any document.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        ConnectorLoadsShared.CheckFlushValveProduct(args);   // fail fast, before any change

        // Everything below runs inside RevitDispatcher.RunAsync, where the Revit API calls are
        // made.
        return RevitDispatcher.RunAsync(uiapp =>
        {
            if (ConnectorLoadsFixtureTools.Fixtures(uiapp, args, out Document fdoc, out List<FamilyInstance> fixtures))
                return ConnectorLoadsFixtureTools.Edit(uiapp, fdoc, fixtures, args);   // a fixture selection wins

            // When ProjectFamily reports no project family, the target is taken to be a family
            // document and is edited directly, with no checkout or reload.
            if (!ConnectorLoadsShared.ProjectFamily(uiapp, args, out Document project, out Family family, out string? onKey))
            {
                Document doc = ConnectorLoadsShared.FamilyDocument(uiapp, args);
                // No unitsDoc is passed here, so load names are not checked against any project's
                // load categories.
                JObject sameFamilyResult = Edit(uiapp, doc, args, out _);
                sameFamilyResult["note"] = "Saved on the family document; load the family into the project for size_pipes to use it (manage_families op load_into_project).";
                return sameFamilyResult;
            }

            // When onKey is null, the types argument must be present and not JSON null; Types
            // would otherwise quietly pick a single type.
            if (onKey == null && (args["types"] == null || args["types"]!.Type == JTokenType.Null))
                throw new McpException(McpErrorCodes.InvalidParams, "With familyId, give types: the type names, or \"all\". (typeId edits that type by default.)",
                    new JObject { ["kind"] = "TypesRequired" });
            // refuse before any change when the family can't be checked out
            ConnectorLoadsProject.CheckoutRefusal? stop = ConnectorLoadsProject.CheckoutOrRefuse(project, family);
            if (stop != null)
            {
                PipeSizingBorrow.Locked first = stop.First;
                // The refusal kind depends on the first locked element: any reason other than
                // Owned gives ElementNotEditable; Owned gives FamilyOwnedByOtherUser when the
                // family itself is held, else OwnedByOtherUser.
                string kind = first.Why != PipeSizingBorrow.LockWhy.Owned
                    ? "ElementNotEditable"
                    : stop.FamilyHeld ? "FamilyOwnedByOtherUser" : "OwnedByOtherUser";
                // Only the first locked element is named, but the count and the full list cover
                // every locked element.
                JObject refusalData = new()
                {
                    ["kind"] = kind,
                    ["elementId"] = first.ElementId,
                    ["notModifiableCount"] = stop.Locked.Count,
                    ["notModifiable"] = PipeSizingBorrow.Json(stop.Locked)
                };
                if (first.Owner != null) refusalData["owner"] = first.Owner;
                if (stop.BorrowedKept) refusalData["borrowedKept"] = true;
                // -32003 is the refusal code used throughout this tool when a change is not
                // allowed.
                throw new McpException(-32003, stop.Message, refusalData);
            }

            // Warnings gathered while opening the session are merged into the result by AddProject
            // after the edit.
            JObject warnings = new();
            using ConnectorLoadsProject session = ConnectorLoadsShared.OpenFromProject(uiapp, project, family, onKey!, warnings);
            // The project is passed as unitsDoc so that load names can be checked against the
            // project's load categories.
            JObject result = Edit(uiapp, session.FamilyDoc, args, out _, project);
            // The family is reloaded only when the session reports a change, so an edit that
            // changes nothing leaves the project untouched.
            if (!session.Changed)
            {
                result["loaded"] = false;
                result["note"] = "Nothing changed, so the family was not loaded back into the project.";
            }
            else
            {
                // The reload runs in its own write scope with a single attempt; the guard also
                // supplies intercepted details for the error and warnings for the result.
                using var guard = new McpWriteScope(uiapp, attempts: 1);
                // McpExceptions pass through unchanged; any other failure is wrapped as
                // LoadFamilyFailed with the project's title and the original message.
                try { session.Reload(); }
                catch (McpException) { throw; }
                catch (Exception e)
                {
                    throw new McpException(-32000, "The family was edited but not loaded back into '" + project.Title + "', so nothing changed in the project: " + e.Message,
                        FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "LoadFamilyFailed" }));
                }
                result["loaded"] = true;
                result["note"] = "Loaded back into the project, one undo entry there. size_pipes reads the new values.";
                guard.AttachWarnings(result);
            }
            // AddProject runs on both branches, so the project details and opening warnings appear
            // whether or not a reload happened.
            ConnectorLoadsShared.AddProject(result, session, warnings);
            return result;
        });
    }

    /// <summary>Edit a connector's slots on a family document, one undo op. Leaves the session exited and kept in
    /// <paramref name="opened"/>. unitsDoc: the project whose load categories the session checks names against, when
    /// it is not a family document.</summary>
    private static JObject Edit(UIApplication uiapp, Document doc, JObject args, out ConnectorLoadsFamily? opened, Document? unitsDoc = null)
    {
        // The session is created inside the write lambda, so it is captured here and handed to the
        // out parameter once Write returns.
        ConnectorLoadsFamily? kept = null;
        // Set inside the lambda only when some names lack a project category, then added to the
        // result.
        JArray? noCategoryOut = null;
        JObject result = McpWriteScope.Write(uiapp, doc, "ZentaNo connector loads", () =>
        {
            ConnectorLoadsFamily session;
            // Project category names are looked up only when unitsDoc is a project; on the
            // family-document route this stays null.
            Dictionary<string, List<string>>? unitsCategories = unitsDoc is { IsFamilyDocument: false }
                ? ConnectorLoadsProject.CategoryNames(unitsDoc) : null;
            // create: false opens the existing connector loads and does not create new ones; an
            // InvalidOperationException from Open becomes a ConnectorLoadsUnreadable refusal.
            try { session = ConnectorLoadsFamily.Open(doc, create: false, createCategories: unitsCategories); }
            catch (InvalidOperationException e) { throw new McpException(-32003, e.Message, new JObject { ["kind"] = "ConnectorLoadsUnreadable" }); }
            if (session.Data.IsNewerVersion)
                throw new McpException(-32003, "This family's connector loads were saved by a newer version of ZentaNo and can't be changed here.",
                    new JObject { ["kind"] = "NewerVersion" });

            // The before snapshot is taken ahead of every change, so it holds the state the call
            // started from.
            JObject before = ConnectorLoadsShared.Describe(session);
            // Type names are resolved before any connector is touched, so an unknown type is
            // refused before anything changes.
            List<string> types = Types(session, args);
            JArray changes = new();
            JArray noNamed = new();

            // connectors first: a rename applies before its own load edits
            if (args["connectors"] != null && args["connectors"] is not JArray)
                throw new McpException(McpErrorCodes.InvalidParams, "connectors must be an array of {connector, values?, description?}.");
            // A missing connectors key counts as an empty array, so a call may set only totals or
            // the flush flag.
            JArray connectors = args["connectors"] as JArray ?? new JArray();
            for (int i = 0; i < connectors.Count; i++)
            {
                if (connectors[i] is not JObject entry)
                    throw new McpException(McpErrorCodes.InvalidParams, $"connectors[{i}] must be an object.");
                // The connector key can be a connector's id or its description; Find resolves
                // either one.
                string id = connectors[i]!["connector"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(id))
                    throw new McpException(McpErrorCodes.InvalidParams, $"connectors[{i}] needs connector: its id or description (describe_connector_loads).");
                ConnectorRecord? connector = session.Find(id);
                if (connector is null)
                    throw new McpException(-32002, $"connectors[{i}]: no pipe connector \"{id}\". Connectors: {string.Join(", ", session.Keyed.Select(r => $"{r.Id} \"{r.Description}\""))}.",
                        new JObject { ["kind"] = "ConnectorNotFound" });
                if (entry["description"] != null)
                {
                    // Rename returns a refusal message, or null when the rename was applied.
                    string? refusedName = session.Rename(connector, entry.Value<string?>("description"));
                    if (refusedName != null)
                        throw new McpException(-32003, $"connectors[{i}]: {refusedName}",
                            new JObject { ["kind"] = "RenameRefused" });
                    // connector.Description is read after the rename, so the change entry shows
                    // the new name.
                    changes.Add($"Connector {connector.Id} renamed \"{connector.Description}\".");
                }

                // Revit's own fields: the connector's system, direction and diameter
                if (entry["system"] != null || entry["direction"] != null || entry["diameter"] != null)
                {
                    ConnectorElement native = session.Element(connector);
                    string? refusedNative = null;
                    // The three Revit fields are applied in the order system, direction, diameter,
                    // and the first refusal stops the rest. A refused diameter therefore leaves
                    // any system or direction already set in this step, and the whole entry is
                    // refused.
                    if (entry["system"] != null) refusedNative = session.SetSystem(native, connector, entry.Value<string?>("system"));
                    if (refusedNative is null && entry["direction"] != null) refusedNative = ConnectorLoadsFamily.SetDirection(native, entry.Value<string?>("direction"));
                    // The diameter token is passed as text, so both 25 and "25" reach SetDiameter
                    // as the string "25".
                    if (refusedNative is null && entry["diameter"] != null) refusedNative = session.SetDiameter(native, entry["diameter"]!.ToString());
                    if (refusedNative != null)
                        throw new McpException(-32003, $"connectors[{i}] \"{connector.Description}\": {refusedNative}",
                            new JObject { ["kind"] = "ConnectorRefused" });
                    changes.Add($"\"{connector.Description}\" connector settings changed.");
                }

                // the connector's Minimum Size
                if (entry["minimumSize"] != null)
                {
                    // Only a JSON boolean is accepted; the string "true" is refused.
                    if (entry["minimumSize"]!.Type != JTokenType.Boolean)
                        throw new McpException(McpErrorCodes.InvalidParams, $"connectors[{i}].minimumSize must be true or false.");
                    bool on = entry.Value<bool>("minimumSize");
                    // A value equal to the current one records no change.
                    if (on != connector.MinimumSize)
                    {
                        session.SetMinimumSize(connector, on);
                        changes.Add(on
                            ? "Pipes at \"" + connector.Description + "\" are at least its size."
                            : "\"" + connector.Description + "\"'s size no longer sets a minimum.");
                    }
                }

                // renames and deletes of the connector's loads, before the values below
                if (entry["renameValues"] != null || entry["deleteValues"] != null)
                {
                    // The product check runs before any rename or delete of this connector's
                    // loads, and again before values.
                    ConnectorLoadsShared.CheckProduct(connector.System, $"connectors[{i}] \"{connector.Description}\"");
                    ConnectorLoadsShared.RenameAndDelete(session, connector, entry["renameValues"], $"connectors[{i}].renameValues",
                        entry["deleteValues"], $"connectors[{i}].deleteValues", "\"" + connector.Description + "\" ", changes);
                }

                if (entry["values"] != null)
                {
                    ConnectorLoadsShared.CheckProduct(connector.System, $"connectors[{i}] \"{connector.Description}\"");
                    // The offered names are read before the values below are set, so the category
                    // check uses the connector's state as it was before this entry.
                    List<OfferedName> offered = session.Offered(connector);
                    foreach ((string name, LoadSource given) in ConnectorLoadsShared.Named(entry["values"], $"connectors[{i}].values"))
                    {
                        LoadSource resolved = FamilySource(session, given, $"connectors[{i}].values[\"{name}\"]");
                        // Each value is set for every resolved type; a refusal from SetSource
                        // becomes a ValueRefused error naming the connector entry.
                        try { session.SetSource(connector, name, types, resolved); }
                        catch (InvalidOperationException e) { throw new McpException(-32003, $"connectors[{i}]: {e.Message}", new JObject { ["kind"] = "ValueRefused" }); }
                        changes.Add(ConnectorLoadsShared.Change("\"" + connector.Description + "\" ", name, given, "for " + string.Join(", ", types)));
                        // A name is reported only when the source is not None, the session has
                        // project names, and no offered name with a category matches it. For
                        // example, setting "Hot" on a connector whose only match for "Hot" is
                        // marked NoCategory is reported.
                        if (!resolved.IsNone && session.ProjectNames != null && !offered.Any(o => !o.NoCategory && ConnectorLoadNames.SameName(o.Name, name)))
                            noNamed.Add(new JObject { ["connector"] = connector.Description, ["name"] = name });
                    }
                }
            }

            // renameTotals and deleteTotals before the totals map below
            ConnectorLoadsShared.RenameAndDelete(session, null, args["renameTotals"], "renameTotals", args["deleteTotals"], "deleteTotals", "Total ", changes);

            // then the families' shared totals
            if (args["totals"] != null)
            {
                // Totals go through the same named-source parsing and parameter resolution as
                // connector values.
                foreach ((string name, LoadSource given) in ConnectorLoadsShared.Named(args["totals"], "totals"))
                {
                    LoadSource resolved = FamilySource(session, given, $"totals[\"{name}\"]");
                    // A null connector makes SetSource write the family's shared totals rather
                    // than a connector's slot.
                    session.SetSource(null, name, types, resolved);
                    changes.Add(ConnectorLoadsShared.Change("Total ", name, given, "for " + string.Join(", ", types)));
                }
            }

            // flushWanted shows whether the request asked for a flush valve setting; the code then
            // reads flush.Value, relying on FlushValve returning a value in that case.
            bool? flush = ConnectorLoadsShared.FlushValve(args, false, out bool flushWanted);
            if (flushWanted)
            {
                // the product already checked before the session opened (EditConnectorLoadsTool.ExecuteAsync)
                session.SetFlushValve(types, flush!.Value);
                // The flag is set for every resolved type, and the change entry names them.
                changes.Add((flush.Value ? "Flush valve fixture" : "Not a flush valve fixture") + " for " + string.Join(", ", types) + ".");
            }

            if (noNamed.Count > 0) noCategoryOut = noNamed;   // reported after the save, below with the rest
            JArray givenNow = new();
            // connectors with no load in any type are given a first load
            foreach ((ConnectorRecord connector, string name) in session.GiveFirstLoads())
            {
                givenNow.Add(new JObject { ["connector"] = connector.Description, ["name"] = name });
                // The first load comes from the connector's own Revit field when that field has a
                // value, else it is 1.
                changes.Add($"\"{connector.Description}\" had no load in any type and the call gave it none: given {name} in every type, from the connector's own Revit field where it has a value, else 1.");
            }

            // Exit comes before the session is kept and before the after snapshot is taken.
            session.Exit();
            kept = session;
            JObject result = new()
            {
                ["before"] = before,
                ["after"] = ConnectorLoadsShared.Describe(session),
                ["changes"] = changes
            };
            // Findings from the opened session are added under the label "reconcile".
            ConnectorLoadsShared.AddFindings(result, session.Opened, "reconcile");
            if (givenNow.Count > 0)
            {
                result["firstLoads"] = givenNow;
                result["firstLoadsNote"] = "These connectors had no load and the call gave them none, so each was given a first load (after shows it). Check it, and set or delete it if it is wrong.";
            }
            // Filled only when a project context supplied names and at least one value had no
            // matching category.
            if (noCategoryOut is { Count: > 0 })
            {
                result["noCategory"] = noCategoryOut;
                result["noCategoryNote"] = "The project has no load category of these names for the connector's system, so size_pipes adds nothing for them (unmatchedValues) until it has one (edit_pipe_sizing_tables set_categories) or the name is corrected.";
            }
            return result;
        });
        // opened is assigned only after Write returns; if Write throws, the out value is never
        // seen.
        opened = kept;
        return result;
    }

    /// <summary>The named-source shape resolved against the family document. A named parameter gives its GUID when
    /// shared, else its Definition name; a parameter the family does not have is refused with it spelled back. Any
    /// other source passes through.</summary>
    private static LoadSource FamilySource(ConnectorLoadsFamily session, LoadSource given, string path)
    {
        // Only parameter-based sources are resolved here; any other source is returned as given.
        if (given.Parameter is null) return given;
        // The lookup uses the name or GUID given by the caller.
        FamilyParameter? found = ConnectorLoadsParameters.FamilyParameter(session.Doc, given.Parameter!);
        if (found is null)
            throw new McpException(-32002, $"{path}: the family has no parameter \"{given.Parameter}\". Add it to the family first (edit_family op add_parameter), then base the load on it.",
                new JObject { ["kind"] = "ParameterNotFound" });
        // A shared parameter is stored by its GUID and any other parameter by its Definition name,
        // whatever spelling the caller used.
        return new LoadSource { Parameter = found.IsShared ? found.GUID.ToString() : found.Definition.Name };
    }

    private static List<string> Types(ConnectorLoadsFamily session, JObject args)
    {
        // The types argument is matched against every type name the family has.
        List<string> every = session.TypeNames;
        JToken? spec = args["types"];
        // With no types argument, the edit goes to the current type, or to the first type when
        // there is no current one; First throws if the family has no types.
        if (spec == null || spec.Type == JTokenType.Null) return new List<string> { session.CurrentType ?? every.First() };
        // "all" is matched regardless of case and selects every type in the family.
        if (spec.Type == JTokenType.String && string.Equals((string)spec, "all", StringComparison.OrdinalIgnoreCase)) return every;
        // Any other string, a non-array value, or an empty array is refused.
        if (spec is not JArray list || list.Count == 0)
            throw new McpException(McpErrorCodes.InvalidParams, "types must be an array of type names, or \"all\".");
        // a family's type names, spelled back exactly; refused with the types it has if none matches
        var picked = new List<string>();
        foreach (JToken? item in list)
        {
            // Matching uses SameType, and the family's own spelling is kept, so later messages and
            // edits use the real type name.
            string? hit = every.FirstOrDefault(name => ConnectorLoadNames.SameType(name, item?.ToString()));
            if (hit == null)
                throw new McpException(-32002,
                    $"No type \"{item}\" in the family. Types: {string.Join(", ", every)}.",
                    new JObject { ["kind"] = "TypeNotFound" });
            // Duplicates are dropped, and types keep the order in which they first appear.
            if (!picked.Contains(hit)) picked.Add(hit);
        }
        return picked;
    }
}
