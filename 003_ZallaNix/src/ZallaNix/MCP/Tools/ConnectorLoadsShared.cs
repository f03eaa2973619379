/*
 * Helpers for the connector-loads tools. They work out which family a call is about: either a
 * family document that is already open, or a project family named by familyId or typeId. They open
 * a project family inside a write scope and turn a ConnectorLoadsFamily session into the JSON
 * description. They also check the shapes of arguments: load-name maps, renames, name arrays and
 * flushValve. A caller tries ProjectFamily first. When it returns true, the caller calls
 * OpenFromProject and then AddProject; otherwise it uses FamilyDocument. Failures are raised as
 * McpException: -32602 for a bad argument, -32002 for not found and -32003 for a refusal, with a
 * "kind" in the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

// Shared by the pipe connector-loads tools: resolving the document in
// scope, the settings shapes the tools return, and opening a project
// family.
namespace ZallaNix.MCP.Tools
{
    internal static class ConnectorLoadsShared
    {
        // The family document in scope. A document whose category isn't
        // supported, or which has no pipe connectors, is refused.
        public static Document FamilyDocument(UIApplication uiapp, JObject args)
        {
            // Reads the document from the "familyDocument" argument. ConnectorLoadsFamily.Refusal
            // returns null when the document is acceptable.
            var doc = DocumentTarget.ResolveFamilyDocument(uiapp, args, "familyDocument");
            var refusal = ConnectorLoadsFamily.Refusal(doc);
            // The kind is chosen by matching the exact refusal text. Only the unsupported-category
            // message maps to FittingOrAccessory; any other refusal is reported as
            // NoPipeConnectors, so rewording that message changes the kind.
            if (refusal != null)
                throw new McpException(-32003, refusal, new JObject {
                    ["kind"] = refusal == "Selected family category is not supported."
                        ? "FittingOrAccessory" : "NoPipeConnectors"
                });
            return doc;
        }

        /// <summary>
        /// A missing key and an explicit JSON null both count as not given, and so does a null args
        /// object.
        /// </summary>
        private static bool Given(JObject args, string name)
            => args?[name] != null && args[name].Type != JTokenType.Null;

        // A tool's two ways of naming a project family, exactly one of
        // them: familyId for any family in the project, typeId for a
        // family type - either opens the whole family. Returns false when
        // neither is given.
        public static bool ProjectFamily(
            UIApplication uiapp, JObject args, out Document projectDoc,
            out Family family, out string typeName)
        {
            // The out parameters are set first because the method can return false before any of
            // them is resolved.
            projectDoc = null;
            family = null;
            typeName = null;
            var familyGiven = Given(args, "familyId");
            var typeGiven = Given(args, "typeId");
            // Returning false lets the caller fall back to another way of choosing the family,
            // such as an open family document.
            if (!familyGiven && !typeGiven) return false;
            if (familyGiven && typeGiven)
                throw new McpException(-32602, "Give familyId or typeId, not both.");
            // familyDocument is refused only once an id has been given. With no id, the earlier
            // return leaves familyDocument to the caller.
            if (Given(args, "familyDocument"))
                throw new McpException(-32602,
                    "Give familyDocument (an open family) or familyId / typeId (a family " +
                    "in a project), not both.");
            // Family and type ids are looked up in this resolved project document.
            projectDoc = DocumentTarget.Resolve(uiapp, args).Document;
            if (familyGiven)
            {
                var familyId = args.Value<long>("familyId");
                // The pattern fails both when no element has the id and when the element isn't a
                // Family, and both cases are reported as NotFound.
                if (!(projectDoc.GetElement(familyId.MakeElementId()) is Family found))
                {
                    throw new McpException(-32002,
                        $"No family with id {familyId} in '{projectDoc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                }
                family = found;
            }
            else
            {
                var typeId = args.Value<long>("typeId");
                if (!(
                        projectDoc.GetElement(typeId.MakeElementId()) is FamilySymbol symbol))
                {
                    throw new McpException(-32002,
                        $"No family type with id {typeId} in '{projectDoc.Title}'.",
                        new JObject { ["kind"] = "NotFound" });
                }
                // On the typeId route the whole family is opened, and the type's name is kept for
                // ConnectorLoadsProject.Open. On the familyId route typeName stays null.
                family = symbol.Family;
                typeName = symbol.Name;
            }
            // This is the project-level check. As above, the kind is picked by matching the
            // message text, and anything other than the unsupported-category message becomes
            // FamilyNotEditable.
            var refusal = ConnectorLoadsProject.Refusal(projectDoc, family);
            if (refusal != null)
                throw new McpException(-32003, refusal, new JObject {
                    ["kind"] = refusal == "Selected family category is not supported."
                        ? "FittingOrAccessory" : "FamilyNotEditable"
                });
            return true;
        }

        // Opens the family, reporting a failure to open as FamilyNotOpened,
        // and attaches the warnings raised on the way.
        public static ConnectorLoadsProject OpenFromProject(
            UIApplication uiapp, Document projectDoc, Family family,
            string typeName, JObject warnings)
        {
            // The scope wraps the opening. Warnings it collects are passed on whether the open
            // succeeds or throws.
            using (var scope = new McpWriteScope(uiapp, 1))
            {
                try
                {
                    // The caller owns the returned edit; the describe tool disposes it with a
                    // using block. The scope itself is disposed here, after the finally block has
                    // attached the warnings.
                    return ConnectorLoadsProject.Open(projectDoc, family, typeName);
                }
                catch (InvalidOperationException ex)
                {
                    // WithIntercepted combines the scope with the kind object to build the error
                    // data.
                    throw new McpException(-32003, ex.Message,
                        FamilyManagerCommon.WithIntercepted(scope,
                            new JObject { ["kind"] = "FamilyNotOpened" }));
                }
                finally
                {
                    // The caller supplies this object. AddProject later reads a "warnings" array
                    // from the same object.
                    scope.AttachWarnings(warnings);
                }
            }
        }

        // The family's id in the project, the project's title, and the
        // warnings raised when the family was opened.
        public static void AddProject(
            JObject result, ConnectorLoadsProject edit, JObject warnings)
        {
            // If the original Family object is no longer valid, the id of edit.Loaded is reported
            // instead. When both are unavailable, familyId is written as null.
            result["familyId"] = ((Element)edit.Family).IsValidObject
                ? (long?)((Element)edit.Family).Id.GetIdValue()
                : edit.Loaded != null
                    ? (long?)((Element)edit.Loaded).Id.GetIdValue() : null;
            result["project"] = edit.ProjectDoc.Title;
            // openWarnings is added only when there is at least one warning; otherwise the key is
            // left out.
            if (
                warnings["warnings"] is JArray openWarnings && openWarnings.Count > 0)
                result["openWarnings"] = openWarnings;
        }

        /// <summary>
        /// Builds the description in sorted order: connectors, then types with their totals and
        /// per-connector values, then notes about names, read-only state and connectors without a
        /// key. Names and types are sorted case-insensitively by the current culture.
        /// </summary>
        public static JObject Describe(ConnectorLoadsFamily session)
        {
            var doc = session.Doc;
            var connectors = new JArray();
            // The sorted list is made once and reused in each type's per-connector list, so
            // connectors appear in the same order in both places.
            var keyed = session.Keyed.OrderBy(
                    c => c.Description, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var connector in keyed)
            {
                // Element can be null. AddConnectorSettings then adds no direction, diameter or
                // systems for this connector.
                var element = session.Element(connector);
                var item = new JObject {
                    ["id"] = connector.Id,
                    ["elementId"] = connector.ElementId,
                    ["description"] = connector.Description,
                    ["system"] = connector.System
                };
                AddConnectorSettings(item, session, element);
                item["minimumSize"] = connector.MinimumSize;
                // A vent connector gets an explanatory note instead of namesOffered.
                if (connector.IsVent)
                {
                    item["vent"] =
                        "Carries the values of the fixture's sanitary connectors; it has no values of its own.";
                }
                else item["namesOffered"] = Offered(session.Offered(connector));
                connectors.Add(item);
            }
            var types = new JArray();
            foreach (var name in session.TypeNames.OrderBy(
                         n => n, StringComparer.CurrentCultureIgnoreCase))
            {
                // A type can have no record. It is then reported with flushValve false, no totals
                // and an empty connectors array.
                var type = session.Data.Type(name);
                var item = new JObject {
                    ["name"] = name,
                    ["flushValve"] = type != null && type.FlushValve
                };
                // A null connector id stands for the type's totals rather than a single connector.
                // Totals are added only when something is stored for them.
                if (type != null && !type.IsEmptyFor(null))
                    item["totals"] = Values(session, type, null);
                var perConnector = new JArray();
                foreach (var connector in keyed)
                {
                    // Connectors with nothing stored for this type are skipped. The "connectors"
                    // key is still always written, even when the list is empty.
                    if (type == null || type.IsEmptyFor(connector.Id)) continue;
                    perConnector.Add(new JObject {
                        ["id"] = connector.Id,
                        ["description"] = connector.Description,
                        ["values"] = Values(session, type, connector.Id)
                    });
                }
                item["connectors"] = perConnector;
                types.Add(item);
            }
            // Uses the owner family's name when it has one. Otherwise it takes the title without
            // its extension, so a title "Sink.rfa" gives "Sink".
            var result = new JObject {
                ["family"] = string.IsNullOrEmpty(doc.OwnerFamily?.Name)
                    ? System.IO.Path.GetFileNameWithoutExtension(doc.Title)
                    : doc.OwnerFamily!.Name,
                ["currentType"] = session.CurrentType,
                ["connectors"] = connectors,
                ["types"] = types
            };
            // Names offered for the totals across all types.
            var totals = session.OfferedTotals();
            if (totals.Count > 0)
                result["totalNamesOffered"] = Offered(totals);
            // ProjectNames is null when the session was opened without a project's category names,
            // as for an open family document. The note explains where the offered names come from
            // in that case.
            if (session.ProjectNames == null)
                result["namesNote"] =
                    "No project: the names offered are the classification's default and those the family has. In a project (familyId / typeId) they are the project's load category names, and noCategory flags the others.";
            // Values saved by a newer version are flagged here as read-only.
            if (session.Data.IsNewerVersion)
                result["readOnly"] =
                    "These values were saved by a newer version of AeroAquaBIM: they can be read but not changed.";
            var unkeyable = new JArray();
            // Each entry pairs a connector element with its reading and the reason it has no key.
            // The settings come from the element; when it is null, only the reading's fields and
            // the reason are written.
            foreach (var (connector, reading, reason) in session.Unkeyable)
            {
                var item = new JObject {
                    ["elementId"] = reading.ElementId,
                    ["description"] = reading.Description,
                    ["system"] = reading.System
                };
                AddConnectorSettings(item, session, connector);
                item["reason"] = reason;
                unkeyable.Add(item);
            }
            // unkeyableConnectors appears only when at least one such connector exists.
            if (unkeyable.Count > 0) result["unkeyableConnectors"] = unkeyable;
            return result;
        }

        // A connector's direction, its diameter, the parameter that
        // diameter is driven by if any, and the systems it allows. A
        // diameter that is the same in every type is reported once; one
        // that varies is reported by type name.
        private static void AddConnectorSettings(
            JObject o, ConnectorLoadsFamily session, ConnectorElement element)
        {
            // Without an element, none of the settings keys are written.
            if (element == null) return;
            var direction = ConnectorLoadsFamily.Direction(element);
            if (direction != null) o["direction"] = direction;
            AddDiameter(o, session, element);
            var diameter = session.DiameterParameter(element);
            if (diameter != null) o["diameterParameter"] = diameter.Definition.Name;
            // systemsAllowed is always written once an element exists, even if the list is empty.
            o["systemsAllowed"] = new JArray(
                ConnectorLoadsFamily.Systems(element).Cast<object>().ToArray());
        }

        private static void AddDiameter(
            JObject o, ConnectorLoadsFamily session, ConnectorElement element)
        {
            // Each type name maps to the diameter in that type, and the names are sorted so
            // resolved[0] is the first name alphabetically. With no types, the All check below is
            // true on an empty list, so nothing is read at index 0.
            var resolved = session.TypeNames
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => (name: n, size: session.Diameter(element, n))).ToList();
            if (resolved.All(s => s.size == null)) return;
            var first = resolved[0].size;
            // One diameter is reported only when every type has a size within 0.0005 of the first
            // one. For example, 0.1 and 0.1002 give a single diameter, while 0.1 and 0.2 give a
            // value per type.
            if (resolved.All(s => s.size != null && first != null
                                  && Math.Abs(s.size.Value - first.Value) < 0.0005))
            {
                o["diameter"] = MepSettingsShared.Length(first.Value, null);
            }
            else
            {
                var byType = new JObject();
                // Types whose diameter can't be resolved are left out of diameterByType. This
                // branch is also taken when some types resolve and others don't.
                foreach (var (name, size) in resolved)
                    if (size != null)
                        byType[name] = MepSettingsShared.Length(size.Value, null);
                o["diameterByType"] = byType;
            }
        }

        public static JObject Values(NamedValues values)
        {
            var o = new JObject();
            // Each pair is copied as it stands, so a repeated key keeps its last value.
            foreach (var pair in values) o[pair.Key] = pair.Value;
            return o;
        }

        /// <summary>
        /// Builds one JSON value per name. A fixed number is written directly; a parameter-based
        /// value is written as an object with the parameter's name and its current value. Passing
        /// null as connectorId reads the type totals.
        /// </summary>
        private static JObject Values(
            ConnectorLoadsFamily session, TypeRecord type, int? connectorId)
        {
            var o = new JObject();
            foreach (var name in type.Names(connectorId))
            {
                var source = type.Source(connectorId, name);
                if (source.Parameter == null)
                {
                    o[name] = source.Value;
                    continue;
                }
                // Based on a parameter: the settings show the parameter
                // behind the quantity and the value it currently resolves
                // to.
                var entry = new JObject { ["parameter"] =
                    ConnectorLoadsParameters.Name(session.Doc, source.Parameter) };
                // The parameter is read for this record's type name. When it can't be read, the
                // entry holds only "parameter" and no "value".
                var value = ConnectorLoadsParameters.Read(session.Doc,
                    source.Parameter, type.Name);
                if (value != null) entry["value"] = value.Value;
                o[name] = entry;
            }
            return o;
        }

        /// <summary>
        /// The array mixes plain strings with objects: only names flagged NoCategory become {name,
        /// noCategory: true}.
        /// </summary>
        private static JArray Offered(List<OfferedName> names)
            => new JArray(names
                .Select(n => (object)(n.NoCategory
                    ? new JObject { ["name"] = n.Name, ["noCategory"] = true }
                    : n.Name)).ToArray());

        public static void AddFindings(JObject result,
            ReconcileResult reconcile, string key)
        {
            // The key is written only when reconciling left notes, so its absence means there were
            // none.
            if (reconcile.Notes.Count > 0)
                result[key] = new JArray(
                    reconcile.Notes.Cast<object>().ToArray());
        }

        // An object of load category name to value, validated before
        // anything opens or writes. A bad entry fails the call with its
        // path.
        public static List<(string, LoadSource)> Named(JToken token, string path)
        {
            // Checks the whole object before returning anything, so a bad entry fails the call
            // before anything is opened or written.
            var obj = token as JObject;
            if (obj == null)
                throw new McpException(-32602,
                    path + " must be an object of load category name to a number, {\"parameter\": name} or null: {\"Fixture Units\": 2.5, \"GPM\": {\"parameter\": \"Flow\"}}.");
            var result = new List<(string, LoadSource)>();
            foreach (var property in obj.Properties())
            {
                // Clean is used only to check for a blank name. The name stored in the result is
                // just trimmed.
                if (ConnectorLoadNames.Clean(property.Name) == null)
                    throw new McpException(-32602, path + ": a name can't be blank.");
                var source = new LoadSource();
                // A null value leaves both fields of the LoadSource empty, which means the value
                // is cleared.
                if (property.Value.Type != JTokenType.Null)
                {
                    if (property.Value.Type == JTokenType.Integer
                        || property.Value.Type == JTokenType.Float)
                        source.Value = (double)property.Value;
                    else if (property.Value is JObject source_obj
                             && source_obj["parameter"] is { Type: JTokenType.String }
                             && !string.IsNullOrWhiteSpace((string)source_obj["parameter"]))
                        source.Parameter = ((string)source_obj["parameter"]).Trim();
                    else
                        throw new McpException(-32602,
                            path + "[\"" + property.Name
                                        + "\"] must be a number, {\"parameter\": name}, or null to clear it.");
                }
                // A null Value never compares below zero, so only numbers are checked. For
                // example, -1 is refused and 0 is accepted.
                if (source.Value < 0)
                    throw new McpException(-32602,
                        path + "[\"" + property.Name + "\"] can't be negative.");
                // Names that become equal after trimming, such as "A" and " A", both stay in the
                // list.
                result.Add((property.Name.Trim(), source));
            }
            return result;
        }

        // A source as a report line says it: the parameter a value is
        // based on, the number itself, or "cleared".
        private static string Describe(LoadSource source)
            => source.Parameter != null
                ? "based on parameter \"" + source.Parameter + "\""
                : source.Value.HasValue
                    ? PipeFlow.Number(source.Value.Value) : "cleared";

        // One of the set_ tools' change lines.
        public static string Change(
            string what, string name, LoadSource source, string where)
            => $"{what}{name} {Describe(source)} {where}.";

        // An object of old name to new name, refused with the path when
        // it isn't one or a name is blank.
        public static List<(string From, string To)> Renames(
            JToken token, string path)
        {
            // The new name is stored as Clean returns it, and the old name is only trimmed. A
            // value that isn't a string is treated as blank.
            if (!(token is JObject obj))
                throw new McpException(-32602,
                    path + " must be an object of old name to new name: {\"WSFU\": \"Fixture Units\"}.");
            var pairs = new List<(string, string)>();
            foreach (var property in obj.Properties())
            {
                var to = property.Value.Type == JTokenType.String
                    ? ConnectorLoadNames.Clean((string)property.Value) : null;
                if (ConnectorLoadNames.Clean(property.Name) == null || to == null)
                    throw new McpException(-32602,
                        path + ": each name, old and new, must be text that isn't blank.");
                pairs.Add((property.Name.Trim(), to));
            }
            return pairs;
        }

        // An array of names: trimmed, and refused with the path when one
        // isn't text or is blank.
        public static List<string> Names(JToken token, string path)
        {
            // One element that isn't text, or is blank, rejects the whole array.
            if (!(token is JArray arr)
                || arr.Any(t => t.Type != JTokenType.String
                                || ConnectorLoadNames.Clean((string)t) == null))
                throw new McpException(-32602,
                    path + " must be an array of names: [\"Flush Valves\"].");
            return arr.Select(t => ((string)t).Trim()).ToList();
        }

        // Renames and deletions of value names, in every type, with each
        // change reported in changes prefixed by what.
        public static void RenameAndDelete(ConnectorLoadsFamily session,
            ConnectorRecord record, JToken renames, string renamePath,
            JToken deletes, string deletePath, string what, JArray changes)
        {
            // Renames are applied before deletions, each in the order given. An entry that is
            // refused throws. Entries before it have already been applied to the session and
            // recorded in changes by then.
            if (renames != null)
            {
                foreach (var pair in Renames(renames, renamePath))
                {
                    string refusal;
                    try
                    {
                        // RenameValue reports a refusal as text or as an
                        // InvalidOperationException, and both become RenameRefused.
                        refusal = session.RenameValue(record, pair.From, pair.To);
                    }
                    catch (InvalidOperationException ex)
                    {
                        refusal = ex.Message;
                    }
                    if (refusal != null)
                        throw new McpException(-32003,
                            $"{renamePath}[\"{pair.From}\"]: {refusal}",
                            new JObject { ["kind"] = "RenameRefused" });
                    changes.Add(what + pair.From + " renamed \"" + pair.To
                                     + "\" in every type.");
                }
            }
            if (deletes != null)
            {
                foreach (var name in Names(deletes, deletePath))
                {
                    // A name is searched for across all type names. If no type has a value under
                    // it, the call fails as ValueNameNotFound before any deletion of that name is
                    // tried.
                    if (session.TypesWithValue(record, name, session.TypeNames).Count == 0)
                        throw new McpException(-32002,
                            deletePath + ": no type has a value named \"" + name + "\".",
                            new JObject { ["kind"] = "ValueNameNotFound" });
                    try { session.DeleteValue(record, name); }
                    catch (InvalidOperationException ex)
                    {
                        throw new McpException(-32003,
                            deletePath + ": " + ex.Message,
                            new JObject { ["kind"] = "ValueRefused" });
                    }
                    changes.Add(what + name + " deleted from every type.");
                }
            }
        }

        // Reads "flushValve". Returns null when the key is absent;
        // otherwise its value, with null accepted only where nullAllowed.
        // Whether the key was there at all is the out parameter.
        public static bool? FlushValve(
            JObject args, bool nullAllowed, out bool present)
        {
            // Handles three states. An absent key gives null with present false; true or false are
            // returned as given; an explicit null gives null with present true, but only when
            // nullAllowed. Anything else, such as "yes", throws.
            var token = args?["flushValve"];
            present = token != null;
            if (!present) return null;
            if (token.Type == JTokenType.Boolean) return (bool)token;
            if (token.Type == JTokenType.Null && nullAllowed) return null;
            throw new McpException(-32602, nullAllowed
                ? "flushValve must be true, false, or null to use the family's again."
                : "flushValve must be true or false: whether the types are flush valve fixtures.");
        }

        public static void CheckFlushValveProduct(JObject args)
        {
        }

        public static void CheckProduct(string system, string what)
        {
        }
    }
}
