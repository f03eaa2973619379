/*
 * Serves connector-load requests aimed at placed fixtures chosen by instanceIds. Fixtures checks
 * the arguments and turns the ids into the document and its fixture instances, and Edit takes
 * those two results. Open wraps the fixtures in a ConnectorLoadsFixtures session. Describe reports
 * that session as JSON: resolved values, fixture overrides, family values and the editable rows.
 * Edit rejects anything that belongs to the family, then, inside one write scope, sets connector
 * value overrides, total overrides and the flush-valve override, returning the description before
 * and after with a list of changes. FixtureSource turns a parameter source into the form kept on
 * the fixtures.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Connector loads of placed fixtures and equipment (instanceIds): value names are renamed and
    // deleted in the family, while a fixture takes overrides of its values and of its flush valve.
    internal static class ConnectorLoadsFixtureTools
    {
        /// <summary>
        /// Error codes outside McpErrorCodes: NotFound covers missing fixtures, rows and
        /// parameters, and OperationFailed covers sessions that cannot be read or edited.
        /// </summary>
        private const int NotFound = -32002;
        private const int OperationFailed = -32003;

        /// <summary>
        /// Returns false, with both outputs null, when instanceIds is absent or JSON null, so the
        /// caller can take another path. It throws when instanceIds comes with a family argument,
        /// or when any id is not a usable fixture.
        /// </summary>
        public static bool Fixtures(UIApplication uiapp, JObject args, out Document doc,
            out List<FamilyInstance> fixtures)
        {
            doc = null;
            fixtures = null;
            if (args?["instanceIds"] == null || args["instanceIds"].Type == JTokenType.Null)
                return false;

            // instanceIds and the family selectors exclude each other; a family key that is
            // present but null is ignored.
            foreach (string id in new[] {"familyDocument", "familyId", "typeId"})
                if (args[id] != null && args[id].Type != JTokenType.Null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Give instanceIds (placed fixtures) or " + id + " (a family), not both.");

            JArray ids = args["instanceIds"] as JArray;
            // A non-array value, such as a single number, fails the cast to JArray and is rejected
            // like an empty array.
            if (ids == null || ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "instanceIds must be a non-empty array of placed fixture ids.");

            // The document is resolved only after the arguments pass these checks.
            doc = DocumentTarget.Resolve(uiapp, args).Document;
            fixtures = new List<FamilyInstance>();
            JArray wrong = new JArray();
            // Every id is checked before anything is thrown, so one error names all the bad ids
            // and not just the first.
            foreach (JToken idToken in ids)
            {
                long id = idToken.Value<long>();
                FamilyInstance fixture = ConnectorLoadsProject.FixtureOf(doc.GetElement(id.MakeElementId()));
                if (fixture == null)
                    wrong.Add(id);
                else
                    fixtures.Add(fixture);
            }

            // With ids [101, 202] where only 202 is not a fixture, the message ends in "202." and
            // elementIds holds [202].
            if (wrong.Count > 0)
                throw new McpException(NotFound,
                    "Not placed fixtures or equipment with a pipe connector (pipe fittings and accessories "
                    + "carry no loads): " + string.Join(", ", wrong) + ".", new JObject
                    {
                        ["kind"] = "NotAFixture",
                        ["elementIds"] = wrong
                    });

            return true;
        }

        /// <summary>
        /// Only InvalidOperationException is turned into an MCP error, of kind
        /// ConnectorLoadsUnreadable; any other exception passes through.
        /// </summary>
        public static ConnectorLoadsFixtures Open(Document doc, List<FamilyInstance> fixtures)
        {
            try
            {
                return ConnectorLoadsFixtures.Open(doc, fixtures);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new McpException(OperationFailed, ex.Message,
                    new JObject {["kind"] = "ConnectorLoadsUnreadable"});
            }
        }

        /// <summary>
        /// Builds one entry per fixture in the session, in edit order, followed by the rows an edit
        /// can target and the session notes.
        /// </summary>
        public static JObject Describe(ConnectorLoadsFixtures session)
        {
            FixtureLoadsEdit edit = session.Edit;

            JArray fixtures = new JArray();
            for (int i = 0; i < edit.Fixtures.Count; i++)
            {
                FixtureLoadsInput f = edit.Fixtures[i];
                // A per-iteration copy of the index, used for parameter-name lookups, including
                // those in the Select lambda below.
                int current = i;
                JObject entry = new JObject
                {
                    ["id"] = f.ElementId,
                    ["family"] = f.Family,
                    ["type"] = f.Type,
                    ["editable"] = edit.Usable.Contains(i)
                };

                // Combines family data, type names, the fixture's overrides, its connectors and
                // its parameter reader into effective values, each tagged with its source.
                ResolvedFixture resolved = ConnectorLoadsResolver.Resolve(
                    f.FamilyData, f.TypeNames, f.Type, f.Overrides, f.Connectors, f.ReadParameter);
                if (resolved.NotSetUp)
                    entry["notSetUp"] = "Its family has no load values, so size_pipes adds nothing for it. "
                                        + "Set them with edit_connector_loads on the family (familyId or typeId).";

                // resolved is the effective flush valve; family is the type's own flag, false when
                // no type resolved. An override key is added only when the fixture holds a bool
                // override.
                JObject flush = new JObject
                {
                    ["resolved"] = resolved.FlushValve,
                    ["family"] = resolved.Type?.FlushValve ?? false
                };
                if (f.Overrides?.FlushValve is bool overridden) flush["override"] = overridden;
                entry["flushValve"] = flush;

                // Totals appear only when the resolver produced some; connectorId null marks the
                // total level.
                if (resolved.Totals.Count > 0)
                    entry["totals"] = Values(session, resolved.Totals, f.Overrides, resolved.Type, null, current);

                JArray connectors = new JArray();
                // resolved.Connectors is read by the same index as f.Connectors, so the resolver
                // must return one entry per connector, in the same order.
                for (int c = 0; c < f.Connectors.Count; c++)
                {
                    ResolvedConnector rc = resolved.Connectors[c];
                    JObject connector = new JObject
                    {
                        ["description"] = rc.Connector.Description,
                        ["system"] = rc.Connector.System
                    };
                    // A connector with no record gets no connector id and an empty values array.
                    if (rc.Record != null) connector["connector"] = rc.Record.Id;
                    if (rc.WithoutValues) connector["withoutValues"] = true;
                    connector["values"] = rc.Record == null
                        ? (JToken)new JArray()
                        : Values(session, rc.Values, f.Overrides, resolved.Type, rc.Record.Id, current);
                    connectors.Add(connector);
                }

                entry["connectors"] = connectors;

                // Lists values whose parameter could not be read, with the parameter shown by its
                // current name.
                if (resolved.UnreadParameters.Count > 0)
                    entry["unreadParameters"] = new JArray(resolved.UnreadParameters.Select(u => (object)
                        new JObject
                        {
                            ["connector"] = u.Connector,
                            ["name"] = u.Name,
                            ["parameter"] = ParameterName(session, u.Parameter, current)
                        }));

                fixtures.Add(entry);
            }

            // rowsBy says whether rows are keyed by system or by connector label; Edit's not-found
            // error lists rows by the same key.
            JObject result = new JObject
            {
                ["fixtures"] = fixtures,
                ["rowsBy"] = edit.BySystem ? "system" : "connector",
                ["rows"] = new JArray(edit.Rows.Select(r => (object)
                    new JObject
                    {
                        ["row"] = edit.BySystem ? r.System : r.Label,
                        ["fixtureCount"] = r.Targets.Count,
                        ["namesOffered"] = new JArray(edit.Offered(r).Select(n =>
                            n.NoCategory
                                ? (object) new JObject {["name"] = n.Name, ["noCategory"] = true}
                                : n.Name))
                    }))
            };

            List<string> notes = session.Notes.ToList();
            if (notes.Count > 0) result["notes"] = new JArray(notes.Cast<object>());
            return result;
        }

        // The parameter a resolved value came from.
        private static string ParameterName(ConnectorLoadsFixtures session, string kept, int fixture)
        {
            // Looks up the kept key (a GUID or a name) on the instance first, then on its type. If
            // neither has it, the key itself is returned, so a shared parameter that was removed
            // shows as its GUID string.
            Parameter own = ConnectorLoadsParameters.Find(session.Fixtures[fixture], kept)
                            ?? ConnectorLoadsParameters.Find(session.Fixtures[fixture].Symbol, kept);
            return own?.Definition.Name ?? kept;
        }

        /// <summary>
        /// Builds one JSON object per resolved value. Each object adds the override set on the
        /// fixture and the value set on the family for that connector, or for the totals when
        /// connectorId is null. A parameter source becomes an object holding a parameter name, and
        /// a literal becomes the bare value.
        /// </summary>
        private static JArray Values(ConnectorLoadsFixtures session, List<ResolvedValue> resolved,
            LoadValues overrides, LoadValues family, int? connectorId, int fixture)
        {
            JArray values = new JArray();
            foreach (ResolvedValue v in resolved)
            {
                JObject value = new JObject
                {
                    ["name"] = v.Name,
                    ["resolved"] = v.Value,
                    ["source"] = v.Source.ToString().ToLowerInvariant()
                };
                if (v.Parameter != null) value["parameter"] = ParameterName(session, v.Parameter, fixture);

                // What this level is set to: the fixture's own override, ahead of the family's.
                LoadSource atFixture = overrides?.Source(connectorId, v.Name);
                if (atFixture?.Parameter != null)
                    value["override"] = new JObject
                        {["parameter"] = ParameterName(session, atFixture.Parameter, fixture)};
                else if (atFixture?.Value != null)
                    value["override"] = atFixture.Value;

                // family is the resolved type's values, and it may be null, in which case no
                // family key is written.
                LoadSource atFamily = family?.Source(connectorId, v.Name);
                if (atFamily?.Parameter != null)
                    value["family"] = new JObject
                        {["parameter"] = ParameterName(session, atFamily.Parameter, fixture)};
                else if (atFamily?.Value != null)
                    value["family"] = atFamily.Value;

                values.Add(value);
            }

            return values;
        }

        /// <summary>
        /// Every check below runs before the write scope opens, so a rejected request changes
        /// nothing in the document.
        /// </summary>
        public static JObject Edit(UIApplication uiapp, Document doc, List<FamilyInstance> fixtures, JObject args)
        {
            if (args["types"] != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "types is the family's, not a fixture's: give familyId or typeId to change the family's "
                    + "values.", new JObject {["kind"] = "FamilyValue"});

            // Non-object entries in connectors are skipped here by OfType; "== true" keeps a
            // missing connectors array from counting as a rename.
            if (args["renameTotals"] != null || args["deleteTotals"] != null
                                             || ((args["connectors"] as JArray)?.OfType<JObject>().Any(c =>
                                                 c["renameValues"] != null || c["deleteValues"] != null) == true))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Value names are renamed and deleted in the family (familyId or typeId), for every "
                    + "type, not on a fixture. On a fixture, null clears an override.",
                    new JObject {["kind"] = "FamilyValue"});

            // This check must run before the write scope, where connectors is read with "as" and a
            // non-array would be silently treated as empty.
            if (args["connectors"] != null && !(args["connectors"] is JArray))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "connectors must be an array of {connector, values}.");

            ConnectorLoadsFixtures session = Open(doc, fixtures);
            // With no usable fixture, the session notes are joined into the message to say why
            // each fixture was refused.
            if (session.Edit.Usable.Count == 0)
                throw new McpException(OperationFailed,
                    "None of the fixtures can take overrides: " + string.Join(" ", session.Notes),
                    new JObject {["kind"] = "NoEditableFixtures"});

            // before is taken inside the scope but ahead of any change, so before and after come
            // from the same session.
            return McpWriteScope.Write(uiapp, doc, cmd_PipeSizing_2_ElementEdit.name, () =>
            {
                JObject before = Describe(session);
                JArray changes = new JArray();

                JArray connectors = args["connectors"] as JArray ?? new JArray();
                for (int i = 0; i < connectors.Count; i++)
                {
                    JObject c = connectors[i] as JObject;
                    if (c == null)
                        throw new McpException(McpErrorCodes.InvalidParams, $"connectors[{i}] must be an object.");

                    if (c["description"] != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"connectors[{i}]: a connector is renamed in its family (familyId or typeId), not "
                            + "on a fixture.");

                    if (c["minimumSize"] != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"connectors[{i}]: minimumSize is the family's (familyId or typeId), the same for "
                            + "every fixture.", new JObject {["kind"] = "FamilyValue"});

                    // A missing connector key passes null to FindRow, which then reports the
                    // available rows.
                    string connector = c["connector"]?.ToString();
                    FixtureLoadsRow row = session.Edit.FindRow(connector);
                    if (row == null)
                    {
                        throw new McpException(NotFound,
                            $"connectors[{i}]: no row \"{connector}\". Rows "
                            + $"({(session.Edit.BySystem ? "by system" : "by connector")}): "
                            + string.Join(", ", session.Edit.Rows.Select(r =>
                                session.Edit.BySystem ? r.System : r.Label)) + ".",
                            new JObject {["kind"] = "ConnectorNotFound"});
                    }

                    // A row can exist yet match none of the fixtures; the notes explain which
                    // fixtures lack it.
                    if (row.Targets.Count == 0)
                        throw new McpException(OperationFailed,
                            $"connectors[{i}]: none of the fixtures has \"" + row.Label + "\" (notes).",
                            new JObject {["kind"] = "ConnectorNotFound"});

                    // The count of fixtures the row reaches, used in the change text, e.g. "3
                    // fixtures" or "1 fixture".
                    string scope = row.Targets.Count == 1 ? "1 fixture" : $"{row.Targets.Count} fixtures";

                    if (c["values"] != null)
                    {
                        // The product check runs once per row, before any of its values is set.
                        ConnectorLoadsShared.CheckProduct(row.System,
                            $"connectors[{i}] \"{row.Label}\"");
                        foreach ((string name, LoadSource value) in ConnectorLoadsShared.Named(
                            c["values"], $"connectors[{i}].values"))
                        {
                            // A parameter source is converted to the form kept on the fixtures
                            // before it is stored; a literal passes through unchanged.
                            LoadSource given = FixtureSource(session, row, value,
                                $"connectors[{i}].values[\"{name}\"]");
                            session.SetOverrideSource(row, name, given);
                            // A value with IsNone clears the override rather than setting one, and
                            // the change text says which.
                            changes.Add(value.IsNone
                                ? "\"" + row.Label + "\" " + name + " override cleared on " + scope + "."
                                : ConnectorLoadsShared.Change("\"" + row.Label + "\" ", name, value,
                                    "on " + scope));
                        }
                    }
                }

                if (args["totals"] != null)
                {
                    // Counted once before the loop, so every totals change reports the same
                    // fixture count.
                    int totalFixtures = session.Edit.TotalFixtures.Count();
                    if (totalFixtures == 0)
                        throw new McpException(OperationFailed,
                            "None of the fixtures' families has a cold and a hot connector, so none takes a "
                            + "total.", new JObject {["kind"] = "ValueRefused"});

                    foreach ((string name, LoadSource value) in ConnectorLoadsShared.Named(args["totals"], "totals"))
                    {
                        // A null row makes FixtureSource and SetOverrideSource act at the total
                        // level instead of a connector row.
                        LoadSource given = FixtureSource(session, null, value, "totals[\"" + name + "\"]");
                        session.SetOverrideSource(null, name, given);
                        string scope =
                            $"on {totalFixtures} fixture{(totalFixtures == 1 ? "" : "s")}";
                        changes.Add(value.IsNone
                            ? $"Total {name} override cleared {scope}."
                            : ConnectorLoadsShared.Change("Total ", name, value, scope));
                    }
                }

                // touched says whether the flush-valve argument was given; a null presence with
                // touched set clears the override rather than leaving it alone.
                bool? presence = ConnectorLoadsShared.FlushValve(args, true, out bool touched);
                if (touched)
                {
                    session.SetFlushValve(presence);
                    // The reported scope is every usable fixture, since the flush valve is set on
                    // all of them.
                    int usable = session.Edit.Usable.Count;
                    string scope = $"on {usable} fixture{(usable == 1 ? "" : "s")}";
                    changes.Add(presence == null
                        ? $"Flush valve override cleared {scope}."
                        : $"Flush valve set to {(presence.Value ? "yes" : "no")} {scope}.");
                }

                return new JObject
                {
                    ["before"] = before,
                    ["after"] = Describe(session),
                    ["changes"] = changes
                };
            });
        }

        // A parameter source must be found on every fixture of the row, on the instance or its type;
        // it is kept by GUID when shared, else by name.
        private static LoadSource FixtureSource(ConnectorLoadsFixtures session, FixtureLoadsRow row,
            LoadSource given, string path)
        {
            // Literal values carry no parameter and need no lookup.
            if (given.Parameter == null)
                return given;

            // Builds the stored key from the parameter name given in the request.
            string kept = null;
            List<string> skipped = new List<string>();
            foreach (int fixture in session.Edit.FixturesOf(row))
            {
                FamilyInstance instance = session.Fixtures[fixture];
                // Each fixture is checked on its instance first, then on its type, as in
                // ParameterName.
                Parameter p = instance.LookupParameter(given.Parameter)
                              ?? ((Element) instance.Symbol)?.LookupParameter(given.Parameter);
                if (p == null)
                {
                    skipped.Add(session.Edit.Fixtures[fixture].Label);
                    continue;
                }

                // The key comes from the first fixture that has the parameter; later fixtures are
                // only checked for presence. A shared parameter is kept by its GUID, so renaming
                // it keeps the link.
                if (kept == null) kept = p.IsShared ? p.GUID.ToString() : p.Definition.Name;
            }

            // kept stays null when the row reaches no fixture at all, so that case is also
            // refused.
            if (skipped.Count > 0 || kept == null)
                throw new McpException(NotFound,
                    path + ": no parameter \"" + given.Parameter + "\" on " + string.Join(", ", skipped) + ".",
                    new JObject {["kind"] = "ParameterNotFound"});

            // The returned source holds only the kept key, in place of the name the request gave.
            return new LoadSource {Parameter = kept};
        }
    }
}
