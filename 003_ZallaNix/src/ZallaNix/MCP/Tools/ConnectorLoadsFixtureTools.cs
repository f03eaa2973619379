/*
 * Exposes placed plumbing fixtures' load overrides to MCP clients as JSON, for reading and for
 * changing. Fixtures turns the "instanceIds" argument into a document and a list of fixture
 * instances, and Open wraps them in a ConnectorLoadsFixtures session. Describe renders that
 * session as per-fixture resolved values, override and family sources, flush valve and connectors,
 * along with the editable rows. Edit checks the arguments, opens a session and, inside one write
 * scope, applies connector, total and flush valve overrides. It returns before and after
 * descriptions plus readable change lines, and FixtureSource checks any parameter-named source
 * against each fixture of the row it targets.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools.Shared;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using PLUS.MCP;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Plumbing fixture load overrides on a project's placed fixtures: per-connector overrides,
    /// total overrides and the flush valve override.
    /// </summary>
    internal static class ConnectorLoadsFixtureTools
    {
        /// <summary>"instanceIds" lists the project's placed fixtures to read.</summary>
        public static bool Fixtures(UIApplication uiapp, JObject args, out Document doc,
            out List<FamilyInstance> fixtures)
        {
            // Both out values are set before the first return, so a false result always comes with
            // null outputs.
            doc = null;
            fixtures = null;
            // A missing key and an explicit JSON null are treated alike: the call names no placed
            // fixtures, and false is returned without an error.
            if (args?["instanceIds"] == null || args["instanceIds"].Type == JTokenType.Null)
                return false;

            // Naming any family target alongside instanceIds is an error, but a family key set to
            // JSON null counts as absent.
            foreach (string f in new[] { "familyDocument", "familyId", "typeId" })
                if (args[f] != null && args[f].Type != JTokenType.Null)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "Give instanceIds (placed fixtures) or " + f + " (a family), not both.");

            // A value that is not an array, such as a single number, casts to null and is refused
            // here just like an empty array.
            JArray ids = args["instanceIds"] as JArray;
            if (ids is null || ids.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "instanceIds must be a non-empty array of placed fixture ids.");

            // The document comes from the same args through DocumentTarget, so every id is looked
            // up in that one document.
            doc = DocumentTarget.Resolve(uiapp, args).Document;
            fixtures = new List<FamilyInstance>();
            JArray missing = new JArray();
            foreach (JToken t in ids) {
                // Duplicate ids are not removed, so the same fixture can appear twice in the list.
                long id = t.Value<long>();
                // Any id that does not yield a fixture, whatever the reason, is collected rather
                // than thrown at once.
                FamilyInstance fi = ConnectorLoadsProject.FixtureOf(doc.GetElement(id.MakeElementId()));
                if (fi == null)
                    missing.Add(id);
                else
                    fixtures.Add(fi);
            }
            // All bad ids are reported together, and the error data repeats them under
            // "elementIds" with kind NotAFixture.
            if (missing.Count > 0)
                throw new McpException(-32002,
                    "Not placed fixtures or equipment with a pipe connector (pipe fittings and accessories carry no loads): "
                        + string.Join(", ", missing) + ".",
                    new JObject { ["kind"] = "NotAFixture", ["elementIds"] = missing });
            return true;
        }

        /// <summary>Reads the fixtures' overrides, refusing with the reason when they cannot be read.</summary>
        public static ConnectorLoadsFixtures Open(Document doc, List<FamilyInstance> fixtures)
        {
            // Only InvalidOperationException is translated, and its message reaches the client
            // unchanged; any other exception propagates as it is.
            try {
                return ConnectorLoadsFixtures.Open(doc, fixtures);
            } catch (InvalidOperationException e) {
                throw new McpException(McpErrorCodes.Refused, e.Message,
                    new JObject { ["kind"] = "ConnectorLoadsUnreadable" });
            }
        }

        public static JObject Describe(ConnectorLoadsFixtures session)
        {
            FixtureLoadsEdit edit = session.Edit;
            // Holds the index of the fixture being described and is read by the local functions
            // Values and Stored, so it must be set before they run.
            int current = 0;
            JArray fixtures = new JArray();
            for (int i = 0; i < edit.Fixtures.Count; i++) {
                FixtureLoadsInput fix = edit.Fixtures[i];
                current = i;

                JObject f = new JObject {
                    ["id"] = fix.ElementId, ["family"] = fix.Family, ["type"] = fix.Type,
                    ["editable"] = edit.Usable.Contains(i),
                };

                // Resolve merges family data, the fixture's overrides, its connectors and
                // parameter reads into resolved values, each tagged with its source.
                ResolvedFixture r = ConnectorLoadsResolver.Resolve(fix.FamilyData, fix.TypeNames, fix.Type,
                    fix.Overrides, fix.Connectors, fix.ReadParameter);
                // A fixture whose family carries no load values is still listed, but with this
                // warning.
                if (r.NotSetUp)
                    f["notSetUp"] = "Its family has no load values, so size_pipes adds nothing for it. Set them with edit_connector_loads on the family (familyId or typeId).";
                // "family" falls back to false when the resolved fixture has no type data.
                JObject flush = new JObject { ["resolved"] = r.FlushValve, ["family"] = r.Type?.FlushValve ?? false };
                if (fix.Overrides?.FlushValve is bool over) flush["override"] = over;  // An explicit false reads as overridden.
                f["flushValve"] = flush;
                // Totals appear only when any total resolves; the null connector id makes Values
                // look up total sources rather than connector ones.
                if (r.Totals.Count > 0)
                    f["totals"] = Values(r.Totals, fix.Overrides, r.Type, null);

                JArray cs = new JArray();
                // Indexes r.Connectors with the fixture's connector index, so it relies on Resolve
                // returning one entry per connector in the same order.
                for (int i2 = 0; i2 < fix.Connectors.Count; i2++) {
                    ResolvedConnector con = r.Connectors[i2];
                    JObject c = new JObject {
                        ["description"] = con.Connector.Description, ["system"] = con.Connector.System};
                    if (con.Record != null) c["connector"] = con.Record.Id;
                    if (con.WithoutValues) c["withoutValues"] = true;
                    // A connector without a record gets no "connector" id and an empty values
                    // array.
                    c["values"] = con.Record == null
                        ? (JToken)new JArray()
                        : Values(con.Values, fix.Overrides, r.Type, con.Record.Id);
                    cs.Add(c);
                }
                f["connectors"] = cs;
                if (r.UnreadParameters.Count > 0)
                    f["unreadParameters"] = new JArray(r.UnreadParameters.Select(u => (object)new JObject {
                        // Uses the loop index i directly, which equals current at this point.
                        ["connector"] = u.Connector, ["name"] = u.Name, ["parameter"] = Stored(u.Parameter, i)}));
                fixtures.Add(f);
            }

            // Rows are keyed by system when the edit groups by system and by connector label
            // otherwise; the same key is what Edit's "connector" argument must match.
            JObject result = new JObject {
                ["fixtures"] = fixtures, ["rowsBy"] = edit.BySystem ? "system" : "connector",
                ["rows"] = new JArray(edit.Rows.Select(r => (object)new JObject {
                    // Offered names flagged NoCategory are wrapped as objects, while the others
                    // stay plain strings.
                    ["row"] = edit.BySystem ? r.System : r.Label, ["fixtureCount"] = r.Targets.Count,
                    ["namesOffered"] = new JArray(edit.Offered(r).Select(n =>
                        n.NoCategory ? (JToken)new JObject { ["name"] = n.Name, ["noCategory"] = true }
                                     : n.Name)),
                })),
            };
            List<string> notes = session.Notes.ToList();
            // The "notes" key is left out entirely when the session has none.
            if (notes.Count > 0) result["notes"] = new JArray(notes.Cast<object>().ToArray());
            return result;

            // The name shown for a stored parameter, looked up on the fixture and then on its type.
            string Stored(string kept, int fixture)
            {
                // Looks on the instance first, then on its type, and falls back to the kept text
                // (a GUID or a name, as FixtureSource stores it) when neither has the parameter.
                Parameter found = ConnectorLoadsParameters.Find(session.Fixtures[fixture], kept)
                    ?? ConnectorLoadsParameters.Find(session.Fixtures[fixture].Symbol, kept);
                return found?.Definition.Name ?? kept;
            }

            JArray Values(List<ResolvedValue> resolved, LoadValues overrides,
                LoadValues family, int? connectorId)
            {
                JArray a = new JArray();
                foreach (ResolvedValue v in resolved) {
                    JObject o = new JObject {
                        ["name"] = v.Name, ["resolved"] = v.Value, ["source"] = v.Source.ToString().ToLowerInvariant()};
                    if (v.Parameter != null) o["parameter"] = Stored(v.Parameter, current);
                    // A parameter-backed override wins over a numeric one, and a source with
                    // neither leaves "override" out; the "family" key below follows the same rule.
                    LoadSource over = overrides?.Source(connectorId, v.Name);
                    if (over?.Parameter != null) o["override"] = new JObject { ["parameter"] = Stored(over.Parameter, current) };
                    else if (over != null && over.Value.HasValue) o["override"] = over.Value.Value;
                    LoadSource fam = family?.Source(connectorId, v.Name);
                    if (fam?.Parameter != null) o["family"] = new JObject { ["parameter"] = Stored(fam.Parameter, current) };
                    else if (fam != null && fam.Value.HasValue) o["family"] = fam.Value.Value;
                    a.Add(o);
                }
                return a;
            }
        }

        /// <summary>Records override changes on the named fixtures.</summary>
        public static JObject Edit(UIApplication uiapp, Document doc, List<FamilyInstance> fixtures, JObject args)
        {
            // Any "types" key is refused, even one set to JSON null, because the indexer returns a
            // null token rather than C# null.
            if (args["types"] != null)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "types is the family's, not a fixture's: give familyId or typeId to change the family's values.",
                    new JObject { ["kind"] = "FamilyValue" });
            // Renames and deletions are refused whether given at the top level or inside any
            // connector object.
            if (args["renameTotals"] != null || args["deleteTotals"] != null || args["connectors"] is JArray cs
                && cs.OfType<JObject>().Any(c => c["renameValues"] != null || c["deleteValues"] != null))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Value names are renamed and deleted in the family (familyId or typeId), for every type, not on a fixture. On a fixture, null clears an override.",
                    new JObject { ["kind"] = "FamilyValue" });
            // These shape checks run before a session is opened or any write begins.
            if (args["connectors"] != null && !(args["connectors"] is JArray))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "connectors must be an array of {connector, values}.");

            ConnectorLoadsFixtures session = Open(doc, fixtures);
            // When no fixture can take overrides, the session notes explain why and are joined
            // into the message.
            if (session.Edit.Usable.Count == 0)
                throw new McpException(McpErrorCodes.Refused,
                    "None of the fixtures can take overrides: " + string.Join(" ", session.Notes),
                    new JObject { ["kind"] = "NoEditableFixtures" });

            return McpWriteScope.Write(uiapp, doc, cmd_PipeSizing_2_ElementEdit.name, () => {
                // Captured inside the write scope before any change, so "before" and "after"
                // describe the same session.
                JObject before = Describe(session);
                JArray changes = new JArray();
                JArray connectors = args["connectors"] as JArray ?? new JArray();

                for (int i = 0; i < connectors.Count; i++) {
                    // Entries are processed in order, so an error on a later entry is thrown after
                    // earlier entries have already set their overrides.
                    if (!(connectors[i] is JObject c))
                        throw new McpException(McpErrorCodes.InvalidParams, $"connectors[{i}] must be an object.");
                    // Rejected, not swallowed: `values` alone reads as a complete edit.
                    if (c["description"] != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"connectors[{i}]: a connector is renamed in its family (familyId or typeId), not on a fixture.");
                    if (c["minimumSize"] != null)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"connectors[{i}]: minimumSize is the family's (familyId or typeId), the same for every fixture.",
                            new JObject { ["kind"] = "FamilyValue" });
                    string connector = c["connector"]?.ToString();
                    // An unknown row name lists all row names in the error, by system or by label
                    // to match how rows are grouped.
                    if (session.Edit.FindRow(connector) is not FixtureLoadsRow row)
                        throw new McpException(-32002,
                            $"connectors[{i}]: no row \"{connector}\". Rows ({(session.Edit.BySystem ? "by system" : "by connector")}): "
                                + string.Join(", ", session.Edit.Rows.Select(r => session.Edit.BySystem ? r.System : r.Label)) + ".",
                            new JObject { ["kind"] = "ConnectorNotFound" });
                    // The row exists, but no selected fixture has it.
                    if (row.Targets.Count == 0)
                        throw new McpException(McpErrorCodes.Refused,
                            $"connectors[{i}]: none of the fixtures has \"{row.Label}\" (notes).",
                            new JObject { ["kind"] = "ConnectorNotFound" });
                    string n = row.Targets.Count == 1 ? "1 fixture" : $"{row.Targets.Count} fixtures";

                    // An entry without "values" is accepted and changes nothing.
                    if (c["values"] != null) {
                        // The row's system is checked before any of its values are set.
                        ConnectorLoadsShared.CheckProduct(row.System, $"connectors[{i}] \"{row.Label}\"");
                        foreach ((string value, LoadSource given) in ConnectorLoadsShared.Named(c["values"], $"connectors[{i}].values")) {
                            // FixtureSource resolves a parameter name first; a none source clears
                            // the override on every fixture of the row.
                            session.SetOverrideSource(row, value, FixtureSource(session, row, given, $"connectors[{i}].values[\"{value}\"]"));
                            changes.Add(given.IsNone
                                ? $"\"{row.Label}\" {value} override cleared on {n}."
                                : ConnectorLoadsShared.Change("\"" + row.Label + "\" ", value, given, "on " + n));
                        }
                    }
                }
                if (args["totals"] != null) {
                    // Only fixtures whose family has both a cold and a hot connector take totals,
                    // and this count is the one reported in the change lines.
                    int fixturesCount = session.Edit.TotalFixtures.Count();
                    if (fixturesCount == 0)
                        throw new McpException(McpErrorCodes.Refused,
                            "None of the fixtures' families has a cold and a hot connector, so none takes a total.",
                            new JObject { ["kind"] = "ValueRefused" });

                    foreach ((string value, LoadSource given) in ConnectorLoadsShared.Named(args["totals"], "totals")) {
                        // A null row targets totals instead of a connector row.
                        session.SetOverrideSource(null, value, FixtureSource(session, null, given, "totals[\"" + value + "\"]"));
                        // Example: a count of 1 gives "on 1 fixture", and a count of 3 gives "on 3
                        // fixtures".
                        string where = $"on {fixturesCount} fixture{(fixturesCount == 1 ? "" : "s")}";
                        changes.Add(given.IsNone
                            ? $"Total {value} override cleared {where}."
                            : ConnectorLoadsShared.Change("Total ", value, given, where));
                    }
                }

                // has reports whether the flush valve was given at all; a null value clears the
                // override rather than setting it to no.
                bool? flush = ConnectorLoadsShared.FlushValve(args, true, out bool has);
                if (has) {
                    session.SetFlushValve(flush);
                    // The count reported is every usable fixture, not one row's targets.
                    int n = session.Edit.Usable.Count;
                    string where = $"on {n} fixture{(n == 1 ? "" : "s")}";
                    changes.Add(flush is bool on ? $"Flush valve set to {(on ? "yes" : "no")} {where}." : "Flush valve override cleared " + where + ".");
                }

                return new JObject { ["before"] = before, ["after"] = Describe(session), ["changes"] = changes };
            });
        }

        /// <summary>
        /// Checks that every fixture of the row has the named parameter and keeps it by GUID when
        /// it is shared, by name otherwise.
        /// </summary>
        private static LoadSource FixtureSource(ConnectorLoadsFixtures session,
            FixtureLoadsRow row, LoadSource given, string path)
        {
            // Numeric and none sources need no lookup and pass through unchanged.
            if (given.Parameter == null) return given;
            string found = null;
            List<string> lacking = new List<string>();
            // The first fixture found fixes the kept identity; later fixtures are only checked for
            // having a parameter of that name.
            foreach (int i in session.Edit.FixturesOf(row)) {
                Parameter p = session.Fixtures[i].LookupParameter(given.Parameter)
                    ?? session.Fixtures[i].Symbol?.LookupParameter(given.Parameter);
                if (p is null) lacking.Add(session.Edit.Fixtures[i].Label);
                else found ??= p.IsShared ? p.GUID.ToString() : p.Definition.Name;
            }
            // found stays null only when the row has no fixtures, which is refused too, with an
            // empty list of fixtures.
            if (lacking.Count > 0 || found is null)
                throw new McpException(-32002,
                    $"{path}: no parameter \"{given.Parameter}\" on {string.Join(", ", lacking)}.",
                    new JObject { ["kind"] = "ParameterNotFound" });
            // The returned source carries only the parameter; no other field of the given source
            // is copied.
            return new LoadSource { Parameter = found };
        }
    }
}
