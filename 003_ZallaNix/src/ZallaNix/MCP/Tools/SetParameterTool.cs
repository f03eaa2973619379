using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>set_parameter</c> — write one parameter of one element, or the same
    /// parameter on several elements in one call.
    ///
    /// The write runs on Revit's main thread through the dispatcher, inside a
    /// transaction group that is assimilated on success and rolled back on
    /// failure.
    /// </summary>
    internal static class SetParameterTool
    {
        #region Coded integer parameters

        /// <summary>
        /// Revit stores a handful of choices as small integer codes
        /// (text alignment, view discipline...). The agent may pass the
        /// choice's name or its code; each entry lists the names with their
        /// codes and a hint naming the tool that edits them by name.
        /// </summary>
        private static readonly Lazy<Dictionary<BuiltInParameter, (
            (string Name, int Code)[] Values, string Hint)>> _codedIntegers =
            new Lazy<Dictionary<BuiltInParameter, (
                (string, int)[], string)>>(() =>
        {
            // These three codes are shared by two of the entries below.
            var align = new[]
            {
                ("Top", 0),
                ("Middle", 1),
                ("Bottom", 2),
            };
            var map = new Dictionary<BuiltInParameter, ((string, int)[], string)>
            {
                // Each key maps to its full list of (name, code) pairs. SetTyped writes a coded
                // parameter only with one of these codes, given either by name or by number.
                [(BuiltInParameter)(-1006308)] =
                    (new[]
                    {
                        ("Left", 64),
                        ("Center", 128),
                        ("Right", 256),
                    },
                    " (annotate op edit_text sets text notes' alignment and leaders by name.)"),
                [(BuiltInParameter)(-1006309)] =
                    (new[]
                    {
                        ("Top", 512),
                        ("Middle", 1024),
                        ("Bottom", 2048),
                    },
                    " (annotate op edit_text sets text notes' alignment and leaders by name.)"),
                [(BuiltInParameter)(-1150230)] = (align,
                    " (annotate op edit_text sets text notes' alignment and leaders by name.)"),
                [(BuiltInParameter)(-1150231)] = (align,
                    " (annotate op edit_text sets text notes' alignment and leaders by name.)"),
                [BuiltInParameter.VIEW_DISCIPLINE] = (
                    System.Enum.GetValues(typeof(ViewDiscipline))
                        .Cast<ViewDiscipline>()
                        .Select(d => (d.ToString(), (int)d)).ToArray(),
                    " (edit_views op edit takes discipline by name too.)"),
            };
            return map;
        });

        #endregion

        #region Execute

        /// <summary>
        /// A request takes exactly one of three forms. Any other shape is refused before any Revit
        /// work.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.", null);

            // An explicit JSON null counts as absent in all three presence checks.
            bool hasOne = args["elementId"] != null
                         && args["elementId"].Type != JTokenType.Null;
            bool hasMany = args["elementIds"] != null
                         && args["elementIds"].Type != JTokenType.Null;
            bool hasEdits = args["edits"] != null
                         && args["edits"].Type != JTokenType.Null;
            // More than one form is an error. None at all falls through to the elementId-required
            // error below.
            if ((hasOne ? 1 : 0) + (hasMany ? 1 : 0) + (hasEdits ? 1 : 0) > 1)
                throw new McpException(-32602,
                    "Pass ONE of elementId (one element), elementIds (the same "
                  + "value on several) or edits (a value per element).", null);
            if (hasMany || hasEdits)
                return ExecuteBatchAsync(args, hasEdits);

            long elementId = args.Value<long?>("elementId")
                ?? throw new McpException(-32602, "elementId is required (or elementIds / edits for several elements).", null);
            string paramName = args.Value<string>("parameter")
                ?? throw new McpException(-32602,
                    "parameter is required (a BuiltInParameter name, a "
                  + "shared-parameter GUID, or the parameter's display name).", null);

            var valueToken = args["value"];
            // Only a missing value is refused. An explicit null passes and is written as an empty
            // string by ValueText.
            if (valueToken == null || valueToken.Type == JTokenType.Undefined)
                throw new McpException(-32602, "value is required.", null);
            string valueText = ValueText(valueToken);

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uidoc.Document;

                Element element = doc.GetElement(elementId.MakeElementId());
                if (element == null)
                    throw new McpException(-32002, $"elementId {elementId} not found.",
                        new JObject { ["kind"] = "NotFound" });

                Parameter p = ArgParse.ResolveParameterOnElement(element, paramName);
                if (p == null)
                    throw new McpException(-32602,
                        $"parameter '{paramName}' not found on element {elementId}. "
                      + "Use get_element_data (AllParameters) to see available parameters.", null);

                // Computed output parameters are refused first, so they get guidance on where
                // their value comes from instead of a generic read-only error.
                RejectManagedOutput(p, element);
                RejectOwnedOrReadOnly(doc, p);

                // The no-op check runs before any transaction exists, so in a workshared model an
                // unchanged value borrows nothing.
                if (AlreadySet(p, valueText))
                {
                    var same = new JObject
                    {
                        ["elementId"]    = elementId,
                        ["parameter"]    = p.Definition?.Name,
                        ["storageType"]  = p.StorageType.ToString(),
                        ["value"]        = ReadValue(p),
                        ["unchanged"]    = true,
                        ["note"] = "The parameter already had this value, so nothing "
                                 + "was written (and in a workshared model nothing was "
                                 + "borrowed).",
                    };
                    AddUnitApplied(same, doc, p, valueText);
                    return same;
                }
                JToken readBack;
                JObject reconnected = null;

                McpWriteScope scope;
                // The scope is declared outside the using so it stays in reach for AttachWarnings
                // after the group has closed.
                using (scope = new McpWriteScope(uiapp, 1))
                {
                    using var group = new TransactionGroup(doc, "Set parameter (MCP)");
                    group.Start();
                    try
                    {
                        // Joints are captured before the write and restored after the commit, both
                        // inside the group, so a rollback undoes the restore too.
                        var joints = ConnectionGuard.Capture(doc, element);
                        using (var t = new Transaction(doc, "Set parameter (MCP)"))
                        {
                            t.Start();
                            readBack = SetTyped(p, valueText);
                            scope.Commit(t, "Set parameter (MCP)");
                        }
                        reconnected = ConnectionGuard.Restore(doc, joints, scope);
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // A failed rollback is swallowed, so the caller sees the original refusal.
                        try { group.RollBack(); } catch { }
                        throw;
                    }

                    catch (Exception ex)
                    {
                        try { group.RollBack(); } catch { }
                        throw new McpException(-32000, "Set parameter failed: " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }

                var result = new JObject
                {
                    ["elementId"]   = elementId,
                    ["parameter"]   = p.Definition?.Name,
                    ["storageType"] = p.StorageType.ToString(),
                    ["value"]       = readBack,
                };
                AddUnitApplied(result, doc, p, valueText);
                if (reconnected != null)
                    foreach (var kv in reconnected) result[kv.Key] = kv.Value;
                scope.AttachWarnings(result);
                return result;
            });
        }
        #endregion
        
        #region Execute helpers

        /// <summary>
        /// A parameter value as the typed setters accept it: strings, numbers
        /// and booleans as text; null or missing reads as an empty string.
        /// </summary>
        internal static string ValueText(JToken tok)
            => tok == null || tok.Type == JTokenType.Null
                ? ""
                : (tok.Type == JTokenType.Float
                    ? ((double)tok).ToString("R", CultureInfo.InvariantCulture)
                    : tok.ToString());

        /// <summary>
        /// Output/display parameters the product computes can't be set
        /// directly; the refusal names where the value comes from.
        /// </summary>
        private static void RejectManagedOutput(Parameter p, Element host)
        {
            // The message prefers element-specific guidance and falls back to the generic input
            // hint when there is none.
            if (ManagedParameters.IsManagedOutput(p))
            {
                const int code = -32010;
                throw new McpException(code,
                    $"'{p.Definition?.Name}' is an output/display parameter computed " +
                    $"by {McpServerHost.Product} — it is derived from the model's " +
                    "inputs and can't be set directly. " +
                    (ManagedParameters.OutputGuidance(p, host) ?? InputHint()),
                    new JObject { ["kind"] = "ManagedOutputParameter" });
            }
        }

        /// <summary>
        /// Refuses stock Revit parameters whose value the product owns, and
        /// read-only parameters (with rename guidance where it applies).
        /// </summary>
        private static void RejectOwnedOrReadOnly(Document doc, Parameter p)
        {
            // Product-owned parameters are refused even when Revit would allow the write, because
            // the value would not change the design.
            if (ManagedParameters.TryGetNativeRule(p, out var rule))
            {
                const int code = -32010;
                throw new McpException(code,
                    $"'{p.Definition?.Name}' is a stock Revit parameter whose value " +
                    $"{McpServerHost.Product} owns — writing it here would not change " +
                    $"the design. {ManagedParameters.GuidanceFor(rule, doc)}",
                    new JObject { ["kind"] = "ProductOwnedParameter" });
            }
            // Read-only parameters are checked after the product-owned rule, so the more specific
            // refusal wins.
            if (p.IsReadOnly)
            {
                throw new McpException(-32602,
                    $"parameter '{p.Definition?.Name}' is read-only." + RenameHint(p),
                    new JObject { ["kind"] = "ReadOnly" });
            }
        }
        private static bool IsRoutedPanelParameter(Document doc, Element elem, Parameter p,
            out string fieldKey)
        {
            fieldKey = null;
            return false;
        }
        private static bool HasPanelRoute(string fieldKey) => false;

        private static McpException ManagedInputRefusal(Parameter p)
            => new McpException(-32010,
                $"'{p.Definition?.Name}' drives {McpServerHost.Product} panel logic — " +
                $"setting it as a raw parameter would skip its {McpServerHost.Product} " +
                $"side effects. {InputHint()}",
                new JObject { ["kind"] = "ManagedInputParameter" });

        internal static string InputHint()
            => $"size_pipes apply (Calculate) writes it: change the "
             + "fixtures' loads (edit_connector_loads) or the load categories "
             + "(edit_pipe_sizing_tables set_categories), then size the run again.";

        /// <summary>
        /// Read-only guidance for a type's or family's name: points at the
        /// tool that renames it.
        /// </summary>
        private static string RenameHint(Parameter p)
        {
            // INVALID stays in place when the definition is not internal or reading it throws, and
            // then no rename hint is given.
            var bip = BuiltInParameter.INVALID;
            try
            {
                if (p.Definition is InternalDefinition id)
                    bip = id.BuiltInParameter;
            }
            catch { }
            if ((long)bip == (long)BuiltInParameter.ALL_MODEL_TYPE_NAME)
                return " To rename the type, use rename_type "
                     + "(pass the TYPE's id) — placed instances follow it.";
            if ((long)bip == (long)BuiltInParameter.ALL_MODEL_FAMILY_NAME)
                return " To rename the family, use manage_families op rename.";
            return "";
        }

        #endregion

        #region Family type choices

        /// <summary>
        /// Resolve a type-valued parameter by NAME: the type name alone or
        /// <c>"Family: Type"</c>, case-insensitive. Only an unambiguous match
        /// resolves. A Family Type parameter is judged against its family's
        /// own choices; any other against the element's valid types.
        /// </summary>
        private static bool TryResolveTypeIdByName(Parameter p, string name,
            out ElementId id)
        {
            // The out value is set first, so every false return leaves it as InvalidElementId.
            id = ElementId.InvalidElementId;
            if (string.IsNullOrWhiteSpace(name)) return false;
            var owner = p?.Element;
            var doc = owner?.Document;
            if (doc == null) return false;
            // Surrounding spaces are ignored and matching ignores case. For example, " outlet:
            // duplex " matches type "Duplex" of family "Outlet".
            string raw = name.Trim();
            var matches = new List<ElementId>();
            var typeChoices = FamilyTypeChoices(p);
            // For a Family Type parameter, only the family's own choices are considered; the
            // element's valid types are not consulted.
            if (typeChoices != null)
            {
                foreach (var c in typeChoices)
                    if (c.Type.Equals(raw, StringComparison.OrdinalIgnoreCase)
                        || (c.Family + ": " + c.Type).Equals(raw,
                            StringComparison.OrdinalIgnoreCase))
                        matches.Add(c.Id);
                // No match and two or more matches both fail. The caller then tries the value as
                // an id, or refuses.
                if (matches.Count != 1) return false;
                id = matches[0];
                return true;
            }
            // Not a Family Type parameter: the element's own valid types.
            try
            {
                // If listing the valid types throws, the name does not resolve.
                foreach (ElementId tid in owner.GetValidTypes())
                {
                    if (!(doc.GetElement(tid) is ElementType et)) continue;
                    string typeName = et.Name ?? "";
                    string composite = et.FamilyName + ": " + typeName;
                    if (typeName.Equals(raw, StringComparison.OrdinalIgnoreCase)
                        || composite.Equals(raw, StringComparison.OrdinalIgnoreCase))
                        matches.Add(tid);
                }
            }
            catch { return false; }
            // A name shared by types of different families is ambiguous on its own; only the
            // "Family: Type" form can pick one of them.
            if (matches.Count != 1) return false;
            id = matches[0];
            return true;
        }

        /// <summary>
        /// The (typeId, family name, type name) triples a Family Type
        /// parameter accepts; <c>null</c> when the parameter isn't a Family
        /// Type parameter of a family instance or family symbol.
        /// </summary>
        internal static List<(ElementId Id, string Family, string Type)>
            FamilyTypeChoices(Parameter p)
        {
            // Only ElementId-stored parameters with a real id can be Family Type parameters.
            // Anything else returns null, which callers read as "not a Family Type parameter".
            if (p == null || p.StorageType != StorageType.ElementId
                || p.Id == null || p.Id == ElementId.InvalidElementId)
                return null;
            Family family = null;
            Element owner = p.Element;
            if (owner is FamilyInstance fi)
                family = fi.Symbol?.Family;
            else if (owner is FamilySymbol fs)
                // Type slots live on type elements too (e.g. detail item types).
                family = fs.Family;
            if (family == null) return null;
            ICollection<ElementId> typeIds;
            // If the family rejects the parameter id, the parameter is treated as not being a
            // Family Type parameter.
            try { typeIds = family.GetFamilyTypeParameterValues(p.Id); }
            catch { return null; }
            if (typeIds == null) return null;
            var doc = owner.Document;
            var result = new List<(ElementId, string, string)>();
            foreach (ElementId tid in typeIds)
            {
                // NestedFamilyTypeReference is NOT an ElementType: it carries
                // its own family and type names.
                var el = doc.GetElement(tid);
                // Elements that are neither nested references nor element types are left out of
                // the choices.
                if (el is NestedFamilyTypeReference nested)
                    result.Add((tid, nested.FamilyName ?? "",
                        nested.TypeName ?? ""));
                else if (el is ElementType et)
                    result.Add((tid, et.FamilyName ?? "", et.Name ?? ""));
            }
            return result;
        }

        /// <summary>
        /// The refusal for a value that is none of the Family Type
        /// parameter's choices, listing them as <c>'Family: Type'</c>.
        /// </summary>
        private static McpException FamilyTypeChoiceRefusal(Parameter p, string value,
            List<(ElementId Id, string Family, string Type)> choices)
        {
            var arr = new JArray(choices.Select(c => (JToken)new JObject
            {
                ["id"] = c.Id.GetIdValue(),
                ["family"] = c.Family,
                ["type"] = c.Type
            }).ToArray());
            // At most 40 choices are spelled out in the message, with "…" after them; the error
            // data always carries the full list.
            string listed = choices.Count == 0
                ? "none (the family has no types of this parameter's category)"
                : string.Join(", ", choices.Take(40).Select(c => $"'{c.Family}: {c.Type}'")) + (choices.Count > 40 ? ", …" : "");
            return new McpException(-32602,
                $"'{value}' is not one of the values of Family Type parameter '{p.Definition?.Name}'. "
              + "Pass the type name, \"Family: Type\" when the name alone is ambiguous, "
              + "or the id. Values: " + listed + ".",
                new JObject { ["kind"] = "NotAFamilyTypeChoice",
                              ["parameter"] = p.Definition?.Name, ["choices"] = arr });
        }

        private static bool IsValidTypeId(Parameter p, ElementId id)
        {
            if (id == null) return false;
            try
            {
                // A null element or a throwing lookup counts as not valid, so the caller goes on
                // to try the value as a type name.
                var valid = p?.Element?.GetValidTypes();
                return valid != null && valid.Contains(id);
            }
            catch { return false; }
        }

        /// <summary>
        /// The named codes of a coded integer parameter, with its hint;
        /// <c>null</c> when the parameter isn't one of them.
        /// </summary>
        private static (string Name, int Code)[] CodedValues(Parameter p, out string hint)
        {
            // hint is always assigned, and is empty whenever the parameter is not a coded one.
            hint = "";
            try
            {
                if (p?.Definition is InternalDefinition id
                    && _codedIntegers.Value.TryGetValue(id.BuiltInParameter, out var entry))
                {
                    hint = entry.Hint;
                    return entry.Values;
                }
            }
            catch { }
            return null;
        }

        #endregion

        #region Write helpers

        private static bool AlreadySet(Parameter p, string value)
        {
            try
            {
                // Any exception counts as "not already set", so the write goes ahead and the real
                // error surfaces from SetTyped.
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // A null stored string is read as empty, so setting "" on an unset text
                        // parameter counts as unchanged.
                        return string.Equals(p.AsString() ?? "", value ?? "", StringComparison.Ordinal);
                    case StorageType.Integer:
                        // A value that TryParseInteger does not accept (a coded name, for
                        // instance) never counts as already set, so it always goes on to the
                        // write.
                        return ArgParse.TryParseInteger(value, out int i) && i == p.AsInteger();
                    case StorageType.Double:
                    {
                        double want = ParseDouble(p.Element?.Document, p.Definition, value, p.Definition?.Name);
                        double have = p.AsDouble();
                        // The tolerance is relative and has a floor: 1e-9 × max(1, |have|). For
                        // have = 10 it is 1e-8; for have = 0.5 it is 1e-9.
                        return Math.Abs(want - have) <= 1e-9 * Math.Max(1.0, Math.Abs(have));
                    }
                    case StorageType.ElementId:
                        // Only a numeric id can match. A type name never counts as already set and
                        // always reaches SetTyped.
                        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                               && p.AsElementId() is ElementId cur
                               && cur.GetIdValue() == id;
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <param name="value">Numbers travel as strings: Revit's Double API
        /// speaks internal units, so they are parsed with the project's
        /// unit parser.</param>
        /// <remarks>Main thread only; the caller owns the transaction.</remarks>
        internal static JToken SetTyped(Parameter p, string value)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(value);
                    break;

                case StorageType.Integer:
                    // Coded choices by name or by code.
                    var coded = CodedValues(p, out var codedHint);
                    if (coded != null)
                    {
                        // Coded names are matched after trimming and ignoring case.
                        string want = (value ?? "").Trim();
                        (string Name, int Code) hit = coded.FirstOrDefault(c =>
                            c.Name.Equals(want, StringComparison.OrdinalIgnoreCase));
                        int code;
                        // The name is tried before the number. A bare integer is accepted only if
                        // it is one of the listed codes, so any other integer is refused.
                        // FirstOrDefault on the tuple yields a null Name when nothing matches.
                        if (hit.Name != null) code = hit.Code;
                        else if (ArgParse.TryParseInteger(want, out int raw)
                                 && coded.Any(c => c.Code == raw)) code = raw;
                        else
                            throw new McpException(-32602,
                                $"'{value}' is not a valid value for '{p.Definition?.Name}'. "
                              + "Pass one of: "
                              + string.Join(", ", coded.Select(c => $"{c.Name} ({c.Code})"))
                              + " — the name or Revit's code."
                              + codedHint,
                                new JObject
                                {
                                    ["kind"] = "BadValue",
                                    ["validValues"] = new JArray(coded.Select(c =>
                                        new JObject { ["name"] = c.Name, ["code"] = c.Code }))
                                });
                        p.Set(code);
                        break;
                    }
                    // Without a coded list, the value must parse as an integer.
                    if (!ArgParse.TryParseInteger(value, out int ival))
                        throw new McpException(-32602,
                            $"'{value}' is not an integer for parameter '{p.Definition?.Name}'. "
                          + "Yes/No parameters also accept true/false. "
                          + "Revit stores some choices as integer codes: "
                          + "get_element_data reads the current code as `value` and its meaning as `display`.", null);
                    p.Set(ival);
                    break;

                case StorageType.Double:
                    p.Set(ParseDouble(p.Element?.Document, p.Definition, value, p.Definition?.Name));
                    break;

                case StorageType.ElementId:
                    // isId records only whether the text is numeric; whether the id is valid is
                    // decided per path below.
                    bool isId = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long byId);
                    var byIdElemId = isId ? byId.MakeElementId() : ElementId.InvalidElementId;

                    // Family Type parameters: the family's own choices are the
                    // only accepted values, by name or by one of their ids.
                    var familyTypeChoices = FamilyTypeChoices(p);
                    // For a Family Type parameter, the name is tried before the id, and an id
                    // counts only when it is one of the family's choices. Anything else gets the
                    // choices listed back in the refusal.
                    if (familyTypeChoices != null)
                    {
                        if (TryResolveTypeIdByName(p, value, out var typeId))
                        {
                            p.Set(typeId);
                            break;
                        }
                        if (isId && familyTypeChoices.Any(c => c.Id == byIdElemId))
                        {
                            p.Set(byIdElemId);
                            break;
                        }
                        throw FamilyTypeChoiceRefusal(p, value, familyTypeChoices);
                    }

                    // A numeric value that is not a valid type id gets a second chance as a type
                    // name, which covers types whose names are all digits.
                    if (isId && !IsValidTypeId(p, byIdElemId)
                        && TryResolveTypeIdByName(p, value, out var resolved))
                    {
                        p.Set(resolved);
                        break;
                    }
                    // Otherwise a numeric value is written as the id.
                    if (isId) { p.Set(byIdElemId); break; }
                    if (!TryResolveTypeIdByName(p, value, out var byNameId))
                        throw new McpException(-32602,
                            $"'{value}' is not an ElementId for parameter '{p.Definition?.Name}', and no valid type of "
                          + "this element has that name. Pass a numeric ElementId, or the exact type name (list_family_symbols shows both).", null);
                    p.Set(byNameId);
                    break;

                default:
                    throw new McpException(-32602,
                        $"parameter '{p.Definition?.Name}' has no settable storage type.", null);
            }

            // Regenerate before the read-back, so the returned value reflects any recalculation
            // the write caused.
            p.Element?.Document?.Regenerate();
            return ReadValue(p);
        }


        /// <summary>
        /// A Double parameter value: measurable specs parse through
        /// <see cref="McpUnits.ParseQuantity"/> with the project's units;
        /// other specs take a plain invariant number.
        /// </summary>
        internal static double ParseDouble(
            Document doc, Definition def, string value, string what)
        {
            // If GetDataType throws, dataType stays null and the value takes the plain-number
            // path.
            ForgeTypeId dataType = null;
            try { dataType = def?.GetDataType(); } catch { }
            bool measurable = false;
            try
            {
                measurable = dataType != null
                    && !dataType.Empty()
                    && UnitUtils.IsMeasurableSpec(dataType);
            }
            catch { }

            if (measurable)
                return McpUnits.ParseQuantity(doc, dataType, value,
                    "'" + what + "'", out _);

            // The plain path uses the invariant culture: "1.5" parses, while "1,5" is refused with
            // an error.
            if (double.TryParse((value ?? "").Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double plain))
                return plain;
            throw new McpException(-32602,
                $"'{value}' is not a number for '{what}'.", null);
        }

        /// <summary>
        /// The parameter's value in its native shape, for the response:
        /// measurable doubles via <see cref="McpUnits.ParamValue"/>, other
        /// doubles as a plain number, Yes/No as a boolean, ids as numbers.
        /// </summary>
        private static JToken ReadValue(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String:  return p.AsString() ?? "";
                case StorageType.Integer:
                    // Yes/No parameters read as booleans.
                    return ProjectSettingsShared.IsYesNo(p.Definition)
                        ? (JToken)(p.AsInteger() != 0)
                        : (JToken)p.AsInteger();
                // When no unit-aware value is available, the raw internal-unit double is returned
                // instead.
                case StorageType.Double:  return McpUnits.ParamValue(p)
                                                 ?? new JValue(p.AsDouble());
                case StorageType.ElementId:
                    return p.AsElementId().GetIdValue();
                default: return null;
            }
        }

        #endregion

        #region Batch (list) form - elementIds + value, or edits[] + one parameter

        /// <summary>
        /// One resolved edit of a list call: the elementIds form uses one
        /// parameter name and one value for all the elements; the edits form
        /// takes each entry's own parameter (if any) over the top-level one and
        /// carries a value per entry.
        /// </summary>
        private sealed class BatchEdit
        {
            public long ElementId;
            public string Parameter;
            public string Value;
        }

        /// <summary>
        /// The list form's write: every edit in ONE transaction group, with
        /// per-element verdicts (<see cref="McpEditCollection"/>). Without
        /// stopOnError a refusal on one element neither stops the rest nor
        /// rolls back their writes, and `unchanged` counts a no-op (the single
        /// writer's AlreadySet check) separately from a real change.
        /// </summary>
        private static Task<JToken> ExecuteBatchAsync(JObject args, bool hasEdits)
        {
            // In the edits form the top-level parameter is optional; in the elementIds form it is
            // required, which is checked below.
            string paramName = args.Value<string>("parameter");
            // stopOnError defaults to false, so each failure is recorded and the remaining
            // elements still run.
            bool stopOnError = args.Value<bool?>("stopOnError") ?? false;

            // The resolved edit list, in request order.
            var edits = new List<BatchEdit>();
            if (hasEdits)
            {
                var editsArr = args["edits"] as JArray
                    ?? throw new McpException(-32602,
                        "edits must be an array of {elementId, parameter?, value}.", null);
                // An empty edits array is refused rather than treated as a no-op.
                if (editsArr.Count == 0)
                    throw new McpException(-32602,
                        "edits must contain at least one {elementId, value}.", null);
                // A top-level value is refused only when it is set; a null one is ignored.
                if (args["value"] != null && args["value"].Type != JTokenType.Undefined
                    && args["value"].Type != JTokenType.Null)
                    throw new McpException(-32602,
                        "`edits` carries a value per element, so it cannot be combined "
                      + "with a top-level value.", null);
                for (int i = 0; i < editsArr.Count; i++)
                {
                    if (!(editsArr[i] is JObject e))
                        throw new McpException(-32602,
                            $"edits[{i}] must be an object {{elementId, parameter?, value}}.", null);
                    long? eid = e.Value<long?>("elementId");
                    if (eid == null)
                        throw new McpException(-32602, $"edits[{i}].elementId is required.", null);
                    string epar = e.Value<string>("parameter");
                    // A blank parameter on an entry falls back to the top-level one.
                    if (string.IsNullOrWhiteSpace(epar)) epar = paramName;
                    if (string.IsNullOrWhiteSpace(epar))
                        throw new McpException(-32602,
                            $"edits[{i}].parameter is required (or pass a top-level `parameter` that every entry uses).", null);
                    // As in the single form, only a missing value is refused. An explicit null is
                    // written as an empty string.
                    if (e["value"] == null || e["value"].Type == JTokenType.Undefined)
                        throw new McpException(-32602, $"edits[{i}].value is required.", null);
                    edits.Add(new BatchEdit
                    {
                        ElementId = eid.Value,
                        Parameter = epar,
                        Value = ValueText(e["value"])
                    });
                }
            }
            else
            {
                var requested = ArgParse.RequireElementIds(args, "elementIds");
                if (string.IsNullOrWhiteSpace(paramName))
                    throw new McpException(-32602,
                        "parameter is required (a BuiltInParameter name, a shared-parameter GUID, or the parameter's display name).", null);
                var valueToken = args["value"];
                if (valueToken == null || valueToken.Type == JTokenType.Undefined)
                    throw new McpException(-32602, "value is required.", null);
                string valueText = ValueText(valueToken);
                // Duplicate ids collapse to the FIRST occurrence: writing one
                // value onto one element twice has no second verdict to count.
                foreach (long eid in requested.Distinct())
                    edits.Add(new BatchEdit
                    {
                        ElementId = eid,
                        Parameter = paramName,
                        Value = valueText
                    });
            }

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var uidoc = DocumentTarget.ResolveAny(uiapp, args);
                var doc = uidoc.Document;

                // The same parameter of the same element twice in the edits
                // form is refused whole before any element is touched. Two
                // aliases of one parameter (its display name beside a
                // BuiltInParameter key) count as the same slot.
                if (hasEdits)
                {
                    // Slots are keyed "elementId:parameterId", for example "1234:5678", so two
                    // different names that resolve to the same parameter collide.
                    var editSeen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var e in edits)
                    {
                        Element probe = doc.GetElement(e.ElementId.MakeElementId());
                        Parameter ep = probe == null
                            ? null
                            : ArgParse.ResolveParameterOnElement(probe, e.Parameter);
                        // Unresolvable entries are skipped here and become per-element verdicts
                        // later, so they never cause the whole call to be refused.
                        if (ep == null) continue; // not-found is a per-element verdict
                        string slot = e.ElementId + ":" + ep.Id.GetIdValue();
                        if (!editSeen.Add(slot))
                            throw new McpException(-32602,
                                $"edits lists parameter '{ep.Definition?.Name ?? e.Parameter}' of element {e.ElementId} more than once. "
                              + "Nothing was written.",
                                new JObject
                                {
                                    ["kind"] = "DuplicateEdit",
                                    ["elementId"] = e.ElementId
                                });
                    }
                }

                var batch = new McpEditCollection();
                bool anyFailed = false;
                // One write scope spans the whole call and collects the warnings from every
                // element.
                using var scope = new McpWriteScope(uiapp, 1);
                {
                    // ONE TransactionGroup spans every element; the
                    // ConnectionGuard's capture/restore is per element inside it.
                    using var group = new TransactionGroup(doc, "Set parameters (MCP)");
                    try
                    {
                        group.Start();
                        int committed = 0;
                        // Edits run in request order, and with stopOnError the first failure ends
                        // the loop.
                        foreach (var edit in edits)
                        {
                            Element element = doc.GetElement(edit.ElementId.MakeElementId());
                            if (element == null)
                            {
                                // A missing element is reported in notFoundElementIds rather than
                                // as a failed row, and it is not counted in ResolvedCount.
                                batch.Reject("notFoundElementIds",
                                    (JToken)edit.ElementId);
                                anyFailed = true;
                                if (stopOnError) break;
                                continue;
                            }
                            batch.ResolvedCount++;
                            var entry = new JObject
                            {
                                ["elementId"] = edit.ElementId,
                                ["parameter"] = edit.Parameter
                            };
                            try
                            {
                                Parameter p = ArgParse.ResolveParameterOnElement(element, edit.Parameter);
                                if (p == null)
                                    throw new McpException(-32602,
                                        $"parameter '{edit.Parameter}' not found on element {edit.ElementId}. "
                                      + "Use get_element_data (AllParameters) to see available parameters.",
                                        new JObject { ["kind"] = "ParameterNotFound" });
                                // The row reports the parameter's definition name, which may
                                // differ from the alias the caller passed.
                                entry["parameter"] = p.Definition?.Name ?? edit.Parameter;

                                RejectManagedOutput(p, element);
                                if (IsRoutedPanelParameter(doc, element, p, out var panelFieldKey))
                                {
                                    if (!HasPanelRoute(panelFieldKey))
                                        throw ManagedInputRefusal(p);
                                    throw new McpException(-32010,
                                        $"'{p.Definition?.Name}' on a panel carries {McpServerHost.Product} side "
                                      + "effects, which the list form does not run. Set it with set_panel "
                                      + "(it takes panelIds / edits), or with set_parameter and a single elementId.",
                                        new JObject { ["kind"] = "PanelParameterNotBatchable" });
                                }
                                RejectOwnedOrReadOnly(doc, p);

                                // The single writer's own AlreadySet early
                                // return: an already-settled element counts as
                                // unchanged and needs no write — so a run stays
                                // idempotent (a rerun rewrites nothing).
                                if (AlreadySet(p, edit.Value))
                                {
                                    entry["storageType"] = p.StorageType.ToString();
                                    entry["value"] = ReadValue(p);
                                    entry["unchanged"] = true;
                                    AddUnitApplied(entry, doc, p, edit.Value);
                                    batch.Succeeded(entry);
                                    continue;
                                }

                                JToken readBack;
                                JObject reconnected = null;

                                // Capture and restore happen per element, so one element's
                                // reconnection never spans another element's write.
                                var joints = ConnectionGuard.Capture(doc, element);
                                using (var t = new Transaction(doc, "Set parameter (MCP)"))
                                {
                                    t.Start();
                                    readBack = SetTyped(p, edit.Value);
                                    scope.Commit(t, "Set parameter (MCP)");
                                }
                                // committed counts only real writes. Unchanged rows and failed
                                // rows leave it at zero, and then the group is rolled back below
                                // instead of assimilated.
                                committed++;
                                // The restore runs after the commit, outside the inner transaction
                                // but inside the group.
                                reconnected = ConnectionGuard.Restore(doc, joints, scope);

                                entry["storageType"] = p.StorageType.ToString();
                                entry["value"] = readBack;
                                if (reconnected != null)
                                    foreach (var kv in reconnected) entry[kv.Key] = kv.Value;
                                AddUnitApplied(entry, doc, p, edit.Value);
                                batch.Succeeded(entry);
                            }
                            catch (McpException mcpEx)
                            {
                                // The refusal's error data travels with the failed row, so the
                                // caller sees the same kind it would get from the single form.
                                batch.Failed(entry, mcpEx.Message, mcpEx.ErrorData);
                                anyFailed = true;
                                if (stopOnError) break;
                            }
                            catch (Exception ex)
                            {
                                // One element's API failure does not abort the
                                // siblings unless stopOnError is set.
                                batch.Failed(entry, "Set parameter failed: " + ex.Message,
                                    new JObject { ["kind"] = "RevitApiFailed" });
                                anyFailed = true;
                                if (stopOnError) break;
                            }
                        }

                        // stopOnError is an ALL-or-nothing contract: one failure
                        // rolls back the whole call, including the elements that
                        // DID commit earlier (the verdict and the transaction must
                        // agree). Without it, only what actually committed is
                        // assimilated; a group whose every element failed has
                        // nothing to assimilate — roll it back so no no-op
                        // transaction is left to commit with the scope.
                        if (stopOnError && anyFailed)
                        {
                            // Earlier commits are undone as well, and every row is marked rolled
                            // back; the note below explains why rows still show values.
                            group.RollBack();
                            batch.MarkAllRolledBack();
                        }
                        else if (committed > 0) group.Assimilate();
                        else group.RollBack();
                    }
                    catch
                    {
                        // The group is rolled back only while it is still open, so an exception
                        // raised after Assimilate or RollBack does not roll back twice.
                        try { if (group.HasStarted() && !group.HasEnded()) group.RollBack(); } catch { }
                        throw;
                    }

                    JObject result = batch.ToJson("elements",
                        new JObject { ["stopOnError"] = stopOnError });
                    // The note is added only when stopOnError actually rolled the call back.
                    if (batch.RolledBack) result["note"] =
                        "stopOnError rolled the whole call back on the first failure: "
                      + "nothing was changed, including the elements whose rows show "
                      + "a value.";
                    scope.AttachWarnings(result);
                    return result;
                }
            });
        }

        #endregion

        #region Unit stamp (locale-neutral unit identity)

        /// <summary>
        /// Stamp <c>unitApplied</c> onto a result entry, for measurable DOUBLE
        /// parameters only (other storage types and non-measurable specs carry
        /// no unit). Strictly additive and best-effort.
        /// </summary>
        internal static void AddUnitApplied(JObject result, Document doc,
            Parameter p, string value)
        {
            if (p != null) AddUnitApplied(result, doc, p.Definition, p.StorageType, value);
        }

        /// <summary>FamilyParameter twin (set_family_params / nest_families);
        /// see the Parameter overload for the contract.</summary>
        internal static void AddUnitApplied(JObject result, Document doc,
            FamilyParameter fp, string value)
        {
            if (fp != null) AddUnitApplied(result, doc, fp.Definition, fp.StorageType, value);
        }

        /// <summary>
        /// Display label for a unit: the project's own symbol when the project
        /// formats the spec in that unit; otherwise the first valid symbol
        /// whose label contains a letter, then the first labelled symbol, then
        /// the unit's own label. Empty symbol ids and blank labels are skipped.
        /// </summary>
        internal static string UnitSymbol(Document doc, ForgeTypeId spec, ForgeTypeId unit)
        {
            // A missing or empty unit has no label, so null is returned.
            if (unit == null || unit.Empty()) return null;
            try
            {
                // The project's own symbol is used only when the project formats this spec in
                // exactly this unit.
                var project = doc?.GetUnits().GetFormatOptions(spec);
                var s = project != null && unit.Equals(project.GetUnitTypeId())
                    ? project.GetSymbolTypeId() : null;
                if (s != null && !s.Empty())
                {
                    string label = LabelUtils.GetLabelForSymbol(s);
                    if (!string.IsNullOrEmpty(label)) return label;
                }
            }
            catch { }
            // Every valid symbol with a label, letter-bearing first; when
            // none carries a letter, the first labelled symbol stands.
            string firstLabeled = null;
            try
            {
                // A label containing a letter (such as "mm") is preferred over one made only of
                // symbols.
                foreach (var s in FormatOptions.GetValidSymbols(unit))
                {
                    if (s == null || s.Empty()) continue;
                    string label = LabelUtils.GetLabelForSymbol(s);
                    if (string.IsNullOrEmpty(label)) continue;
                    if (label.Any(char.IsLetter)) return label;
                    // Only the first symbol-only label is kept, as a fallback if no label with a
                    // letter turns up.
                    firstLabeled ??= label;
                }
            }
            catch { }
            if (firstLabeled != null) return firstLabeled;
            // The unit's own label is the last resort, and null is returned if even that throws.
            try { return LabelUtils.GetLabelForUnit(unit); }
            catch { return null; }
        }

        private static void AddUnitApplied(JObject result, Document doc,
            Definition def, StorageType storage, string value)
        {
            try
            {
                // Only measurable Double parameters get a stamp; every other parameter is left
                // without unitApplied.
                if (storage != StorageType.Double) return;
                ForgeTypeId dataType = def?.GetDataType();
                if (dataType == null || dataType.Empty()) return;
                if (!UnitUtils.IsMeasurableSpec(dataType)) return;

                // A bare number is stamped with the project's unit symbol; a
                // value that spells out its own unit is reported as written.
                bool bareNumber = McpUnits.TryParseBareNumber((value ?? "").Trim(), out _);
                // A bare number is stamped with the project symbol, which may be null. A value
                // that spells out its own unit gets "as written".
                result["unitApplied"] = bareNumber
                    ? McpUnits.For(doc, dataType)?.Symbol
                    : "as written";
            }
            catch { /* additive + best-effort */ }
        }

        #endregion
    }
}
