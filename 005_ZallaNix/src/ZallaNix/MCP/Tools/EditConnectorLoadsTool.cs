/*
 * Edits the loads, settings and type values of pipe connectors in a family, either directly in an
 * open family document or by opening a family from a project, editing it and loading it back.
 * ExecuteAsync checks the request, then does all Revit work through RevitDispatcher.RunAsync. It
 * first hands plumbing fixture instances to ConnectorLoadsFixtureTools, then picks the family
 * document path or the project path. On the project path it checks out the family or refuses with
 * a detailed error, opens an edit session, runs Edit, and reloads the family only if the session
 * reports a change. Edit makes every change in one McpWriteScope.Write callback and returns
 * before, after and changes JSON; FamilySource and Types resolve parameter references and type
 * names for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // What connector load values a pipe connector gives size_pipes. It names the load by the
    // project's load category of that name for the connector's system (list the connectors
    // with describe_connector_loads).
    internal static class EditConnectorLoadsTool
    {
        /// <summary>
        /// Errors surface as McpException: -32602 for malformed arguments, -32002 for something
        /// named that isn't there, -32003 for a refused change.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is rejected before anything is queued on the dispatcher.
            if (args == null) throw new McpException(-32602, "request is required.");
            // This check runs before the dispatched work, so any rejection it raises comes before
            // any document is opened.
            ConnectorLoadsShared.CheckFlushValveProduct(args);
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // A plumbing fixture edits its own load values and flush valve flag instead.
                Document fixturesProject;
                List<FamilyInstance> fixtures;
                // When Fixtures returns true the request targets fixture instances, and none of
                // the family paths below run.
                if (ConnectorLoadsFixtureTools.Fixtures(uiapp, args, out fixturesProject, out fixtures))
                    return ConnectorLoadsFixtureTools.Edit(uiapp, fixturesProject, fixtures, args);

                Document project;
                Family familyFromProject;
                string typeIdFromProject;
                // A false return means the request names no project family, so the edit goes to a
                // family document instead.
                if (!ConnectorLoadsShared.ProjectFamily(uiapp, args, out project, out familyFromProject,
                    out typeIdFromProject))
                {
                    // No project in this call, so it edits the family document.
                    var familyDoc = ConnectorLoadsShared.FamilyDocument(uiapp, args);
                    ConnectorLoadsFamily ignored;
                    // No project is passed, so Edit has no project load category names to check
                    // value names against.
                    var result = Edit(uiapp, familyDoc, args, out ignored);
                    result["note"] = "Saved on the family document; load the family into the project for size_pipes to use it (manage_families op load_into_project).";
                    return result;
                }

                // With only a family and no type from the project, there is no type to default to,
                // so types must be given explicitly; with a typeId, Types falls back to the
                // session's current type.
                if (typeIdFromProject == null
                    && (args["types"] == null || args["types"].Type == JTokenType.Null))
                    throw new McpException(-32602,
                        "With familyId, give types: the type names, or \"all\". (typeId edits that type by default.)",
                        new JObject { { "kind", "TypesRequired" } });

                // The checkout happens before the family is opened, so a refusal leaves the
                // project and family untouched.
                var refusal = ConnectorLoadsProject.CheckoutOrRefuse(project, familyFromProject);
                if (refusal != null)
                {
                    var locked = refusal.First;
                    // The kind is ElementNotEditable unless the first locked element is owned by
                    // another user; then FamilyOwnedByOtherUser when the family itself is held,
                    // else OwnedByOtherUser.
                    string refusalKind = locked.Why != PipeSizingBorrow.Why.OwnedByOtherUser
                        ? "ElementNotEditable"
                        : refusal.FamilyHeld ? "FamilyOwnedByOtherUser" : "OwnedByOtherUser";
                    // The error names only the first locked element's id, but the count and the
                    // list cover every locked element.
                    var err = new JObject
                    {
                        { "kind", refusalKind },
                        { "elementId", locked.ElementId },
                        { "notModifiableCount", refusal.Locked.Count },
                        { "notModifiable", PipeSizingBorrow.Json(refusal.Locked) }
                    };
                    if (locked.Owner != null) err["owner"] = locked.Owner;
                    if (refusal.BorrowedKept) err["borrowedKept"] = true;
                    throw new McpException(-32003, refusal.Message, err);
                }

                var warnings = new JObject();
                // The using block disposes the session on every exit, including the exceptions
                // thrown from Edit or the reload.
                using (var session = ConnectorLoadsShared.OpenFromProject(
                    uiapp, project, familyFromProject, typeIdFromProject, warnings))
                {
                    // The project is passed as unitsDoc so value names are checked against the
                    // project's load categories.
                    var r = Edit(uiapp, session.FamilyDoc, args, out _, project);
                    // When the session saw no change, nothing is reloaded and the project gets no
                    // transaction at all.
                    if (!session.Changed)
                    {
                        r["loaded"] = false;
                        r["note"] = "Nothing changed, so the family was not loaded back into the project.";
                    }
                    else
                    {
                        // The reload is the only project change here, which is why the success
                        // note speaks of one undo entry.
                        using (var writeScope = new McpWriteScope(uiapp, 1))
                        {
                            // An McpException passes through unchanged; any other failure is
                            // wrapped as LoadFamilyFailed, with what the write scope intercepted
                            // added to the error data.
                            try { session.Reload(); }
                            catch (McpException) { throw; }
                            catch (Exception ex)
                            {
                                throw new McpException(-32000,
                                    "The family was edited but not loaded back into '" + project.Title +
                                    "', so nothing changed in the project: " + ex.Message,
                                    FamilyManagerCommon.WithIntercepted(
                                        writeScope, new JObject { { "kind", "LoadFamilyFailed" } }));
                            }
                            r["loaded"] = true;
                            r["note"] = "Loaded back into the project, one undo entry there. size_pipes reads the new values.";
                            writeScope.AttachWarnings(r);
                        }
                    }
                    // Both branches reach this, so the project details and collected warnings are
                    // added whether or not the family was reloaded.
                    ConnectorLoadsShared.AddProject(r, session, warnings);
                    return r;
                }
            });
        }

        // opened: the session that was edited; null on failure.
        private static JObject Edit(UIApplication uiapp, Document doc, JObject args,
            out ConnectorLoadsFamily opened, Document unitsDoc = null)
        {
            // Assigned only at the end of the write callback, after Exit, so it stays null if the
            // callback throws first.
            ConnectorLoadsFamily kept = null;
            // Values whose name has no project load category.
            JArray noCategoryOut = null;
            // Every step below runs inside one write callback; the JObject it builds is what Write
            // returns as the result.
            var written = McpWriteScope.Write(uiapp, doc, "ZentaNo connector loads", () =>
            {
                // Project load category names; none for a family document.
                var units = (unitsDoc == null || unitsDoc.IsFamilyDocument) ? null
                    : ConnectorLoadsProject.CategoryNames(unitsDoc);
                ConnectorLoadsFamily session;
                // An unreadable connector load store surfaces as ConnectorLoadsUnreadable rather
                // than as a raw InvalidOperationException.
                try { session = ConnectorLoadsFamily.Open(doc, false, units, false); }
                catch (InvalidOperationException ex)
                {
                    throw new McpException(-32003, ex.Message,
                        new JObject { { "kind", "ConnectorLoadsUnreadable" } });
                }
                // Data written by a newer version is refused before any edit, so it is never
                // overwritten.
                if (session.Data.IsNewerVersion)
                    throw new McpException(-32003,
                        "This family's connector loads were saved by a newer version of ZentaNo and can't be changed here.",
                        new JObject { { "kind", "NewerVersion" } });
                // Captured before any edit so the result can show before and after side by side.
                var before = ConnectorLoadsShared.Describe(session);
                // Types are resolved once; every value, total and flush valve change in this call
                // applies to the same list.
                var types = Types(session, args);
                var changes = new JArray();
                var noCategory = new JArray();
                // Only what's given changes, the rest stays.
                if (args["connectors"] != null && !(args["connectors"] is JArray))
                    throw new McpException(-32602,
                        "connectors must be an array of {connector, values?, description?}.");
                // A missing connectors key acts as an empty array, so only the totals and flush
                // valve steps run.
                var edits = (args["connectors"] as JArray) ?? new JArray();
                // Rows are handled in order; the first bad row throws, with its index in the
                // message.
                for (int i = 0; i < edits.Count; i++)
                {
                    var row = edits[i] as JObject;
                    if (row == null)
                        throw new McpException(-32602, string.Format("connectors[{0}] must be an object.", i));

                    var needle = row["connector"]?.ToString();
                    if (string.IsNullOrWhiteSpace(needle))
                        throw new McpException(-32602,
                            string.Format("connectors[{0}] needs connector: its id or description (describe_connector_loads).", i));
                    // The needle may be a connector's id or its description, as the error text
                    // below says.
                    var connectorRecord = session.Find(needle);
                    if (connectorRecord == null)
                        throw new McpException(-32002,
                            string.Format("connectors[{0}]: no pipe connector \"{1}\". Connectors: {2}.",
                                i, needle, string.Join(", ", session.Keyed.Select(r => string.Format("{0} \"{1}\"", r.Id, r.Description)))),
                            new JObject { { "kind", "ConnectorNotFound" } });

                    if (row["description"] != null)
                    {
                        // Rename returns null on success and otherwise the refusal text.
                        var status = session.Rename(connectorRecord, row.Value<string>("description"));
                        if (status != null)
                            throw new McpException(-32003,
                                string.Format("connectors[{0}]: {1}", i, status),
                                new JObject { { "kind", "RenameRefused" } });
                        // Description is read after the rename, so the message shows the new name.
                        changes.Add(string.Format("Connector {0} renamed \"{1}\".", connectorRecord.Id, connectorRecord.Description));
                    }

                    // System, direction and diameter are tried in that order, and each runs only
                    // if the one before was not refused; the first refusal aborts the row.
                    if (row["system"] != null || row["direction"] != null || row["diameter"] != null)
                    {
                        var element = session.Element(connectorRecord);
                        string refusal = null;
                        if (row["system"] != null)
                            refusal = session.SetSystem(element, connectorRecord, row.Value<string>("system"));
                        if (refusal == null && row["direction"] != null) refusal = ConnectorLoadsFamily.SetDirection(element, row.Value<string>("direction"));
                        if (refusal == null && row["diameter"] != null) refusal = session.SetDiameter(element, row["diameter"].ToString());
                        if (refusal != null)
                            throw new McpException(-32003,
                                string.Format("connectors[{0}] \"{1}\": {2}", i, connectorRecord.Description, refusal),
                                new JObject { { "kind", "ConnectorRefused" } });
                        changes.Add("\"" + connectorRecord.Description + "\" connector settings changed.");
                    }

                    if (row["minimumSize"] != null)
                    {
                        // Only a JSON boolean is accepted; the string "true" is rejected.
                        if (row["minimumSize"].Type != JTokenType.Boolean)
                            throw new McpException(-32602,
                                string.Format("connectors[{0}].minimumSize must be true or false.", i));
                        var minimum = row.Value<bool>("minimumSize");
                        // The change is recorded only when the flag actually flips, so repeating
                        // the current value adds nothing to changes.
                        if (minimum != connectorRecord.MinimumSize)
                        {
                            session.SetMinimumSize(connectorRecord, minimum);
                            changes.Add(minimum
                                ? "Pipes at \"" + connectorRecord.Description + "\" are at least its size."
                                : "\"" + connectorRecord.Description + "\"'s size no longer sets a minimum.");
                        }
                    }

                    // The connector's own loads clean up before its values land, so a
                    // load given to this connector the same call survives.
                    if (row["renameValues"] != null || row["deleteValues"] != null)
                    {
                        // The product check runs only for rows that touch values, and before any
                        // rename or delete.
                        ConnectorLoadsShared.CheckProduct(connectorRecord.System,
                            string.Format("connectors[{0}] \"{1}\"", i, connectorRecord.Description));
                        ConnectorLoadsShared.RenameAndDelete(session, connectorRecord,
                            row["renameValues"], string.Format("connectors[{0}].renameValues", i),
                            row["deleteValues"], string.Format("connectors[{0}].deleteValues", i),
                            "\"" + connectorRecord.Description + "\" ", changes);
                    }
                    if (row["values"] != null)
                    {
                        ConnectorLoadsShared.CheckProduct(connectorRecord.System,
                            string.Format("connectors[{0}] \"{1}\"", i, connectorRecord.Description));
                        // The offered names are read before any value is set, so the category
                        // check below sees the connector's names as they were.
                        var rowNames = session.Offered(connectorRecord);
                        foreach (var namedValue in ConnectorLoadsShared.Named(row["values"],
                            string.Format("connectors[{0}].values", i)))
                        {
                            var name = namedValue.Item1;
                            var source = namedValue.Item2;
                            // A parameter-based load is rewritten to the family parameter's GUID
                            // or name before it is stored.
                            var resolved = FamilySource(session, source,
                                string.Format("connectors[{0}].values[\"{1}\"]", i, name));
                            // A value the session refuses surfaces as ValueRefused, with the row
                            // index.
                            try { session.SetSource(connectorRecord, name, types, resolved); }
                            catch (InvalidOperationException bad)
                            {
                                throw new McpException(-32003,
                                    string.Format("connectors[{0}]: {1}", i, bad.Message),
                                    new JObject { { "kind", "ValueRefused" } });
                            }
                            changes.Add(ConnectorLoadsShared.Change("\"" + connectorRecord.Description + "\" ", name, source,
                                "for " + string.Join(", ", types)));
                            // A name is reported when it carries a load, project names are known,
                            // and no offered name with a category matches it; for example, setting
                            // "Cold" where the offered "Cold" is marked NoCategory adds it to
                            // noCategory.
                            if (!resolved.IsNone && session.ProjectNames != null
                                && !rowNames.Any(o => !o.NoCategory &&
                                    ConnectorLoadNames.SameName(o.Name, name)))
                                noCategory.Add(new JObject
                                {
                                    { "connector", connectorRecord.Description }, { "name", name }
                                });
                        }
                    }
                }
                // Names and flush flag below, then the connectors that still carry no load
                // get a first load.
                ConnectorLoadsShared.RenameAndDelete(session, null, args["renameTotals"], "renameTotals",
                    args["deleteTotals"], "deleteTotals", "Total ", changes);
                // Total renames and deletes run just above, before totals are set, in the same
                // order as for connectors; a total uses a null connector.
                if (args["totals"] != null)
                    foreach (var namedValue in ConnectorLoadsShared.Named(args["totals"], "totals"))
                    {
                        var name = namedValue.Item1;
                        var source = namedValue.Item2;
                        session.SetSource(null, name, types,
                            FamilySource(session, source, "totals[\"" + name + "\"]"));
                        changes.Add(ConnectorLoadsShared.Change("Total ", name, source,
                            "for " + string.Join(", ", types)));
                    }
                bool flushWanted;
                // flushWanted tells whether the request gave the flag at all; only then is
                // flushValve read.
                var flushValve = ConnectorLoadsShared.FlushValve(args, false, out flushWanted);
                if (flushWanted)
                {
                    session.SetFlushValve(types, flushValve.Value);
                    changes.Add((flushValve.Value ? "Flush valve fixture" : "Not a flush valve fixture")
                        + " for " + string.Join(", ", types) + ".");
                }
                if (noCategory.Count > 0) noCategoryOut = noCategory;
                var firstLoads = new JArray();
                ConnectorRecord givenConnector;
                string givenName;
                // First loads are given after every edit, so a connector that got a load in this
                // call is not given one here.
                foreach (var gave in session.GiveFirstLoads())
                {
                    givenConnector = gave.Item1; givenName = gave.Item2;
                    firstLoads.Add(new JObject
                    {
                        { "connector", givenConnector.Description }, { "name", givenName }
                    });
                    // The fallback value 1d is formatted into the message and prints as 1.
                    changes.Add(string.Format(
                        "\"{0}\" had no load in any type and the call gave it none: given {1} in every type, from the connector's own Revit field where it has a value, else {2}.",
                        givenConnector.Description, givenName, 1d));
                }

                // Exit runs before the after snapshot so after reflects the finished session.
                session.Exit();
                kept = session;
                var result = new JObject
                {
                    { "before", before }, { "after", ConnectorLoadsShared.Describe(session) }, { "changes", changes }
                };
                // Findings from when the session was opened are added under the "reconcile" label.
                ConnectorLoadsShared.AddFindings(result, session.Opened, "reconcile");
                if (firstLoads.Count > 0)
                {
                    result["firstLoads"] = firstLoads;
                    result["firstLoadsNote"] = "These connectors had no load and the call gave them none, so each was given a first load (after shows it). Check it, and set or delete it if it is wrong.";
                }
                if (noCategoryOut != null)
                {
                    result["noCategory"] = noCategoryOut;
                    result["noCategoryNote"] = "The project has no load category of these names for the connector's system, so size_pipes adds nothing for them (unmatchedValues) until it has one (edit_pipe_sizing_tables set_categories) or the name is corrected.";
                }
                return result;
            });
            // Set only after Write returns, from the value the callback stored.
            opened = kept;
            return written;
        }

        // A load based on a family parameter names it by its GUID if shared, else by its
        // name; any other load stays as given. path names it in messages (values["Name"]).
        private static LoadSource FamilySource(ConnectorLoadsFamily session, LoadSource given,
            string path)
        {
            // A load not based on a parameter, such as a fixed value, is returned as given.
            if (given.Parameter == null) return given;
            var parameter = ConnectorLoadsParameters.FamilyParameter(session.Doc, given.Parameter);
            if (parameter == null)
                throw new McpException(-32002,
                    path + ": the family has no parameter \"" + given.Parameter
                    + "\". Add it to the family first (edit_family op add_parameter), then base the load on it.",
                    new JObject { { "kind", "ParameterNotFound" } });
            // The new LoadSource carries only Parameter: a shared parameter is named by its GUID
            // string, any other by its definition name.
            return new LoadSource { Parameter = parameter.IsShared ? parameter.GUID.ToString() : parameter.Definition.Name };
        }

        // types omitted or null -> the current type (else the first); "all" -> every type;
        // a list of names -> exactly those.
        private static List<string> Types(ConnectorLoadsFamily session, JObject args)
        {
            var all = session.TypeNames;
            var t = args["types"];
            // With types omitted, the session's current type is used, or the first type name when
            // there is none.
            if (t == null || t.Type == JTokenType.Null) return new List<string> { session.CurrentType ?? all.First() };
            // "all" matches in any letter case and returns the session's full type list.
            if (t.Type == JTokenType.String && string.Equals((string)t, "all", StringComparison.OrdinalIgnoreCase))
                return all;
            var arr = t as JArray;
            // A string other than "all", an object, or an empty array is rejected as malformed.
            if (arr == null || arr.Count == 0)
                throw new McpException(-32602, "types must be an array of type names, or \"all\".");
            var result = new List<string>();
            foreach (var name in arr)
            {
                // Resolve to the family's own type name.
                var match = all.FirstOrDefault(n => ConnectorLoadNames.SameType(n, name?.ToString()));
                if (match == null)
                {
                    throw new McpException(-32002,
                        string.Format("No type \"{0}\" in the family. Types: {1}.", name, string.Join(", ", all)),
                        new JObject { { "kind", "TypeNotFound" } });
                }
                // Repeated names are dropped while keeping first-seen order, so ["A", "B", "A"]
                // gives [A, B].
                if (!result.Contains(match)) result.Add(match);
            }
            return result;
        }
    }
}
