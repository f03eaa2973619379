using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Describes and edits an object's settable field set through the generic descriptor
    /// contract: a descriptor of every field the object offers, each carrying its options,
    /// and a read-modify-write editor that reports what it applied. Each domain supplies a
    /// VM, a field registry, and the engine options.
    /// </summary>
    internal static class FieldEngine
    {
        // ====================================================================
        // describe
        // ====================================================================

        /// <summary>Prefix of every "inherit the project document's setting" option label, e.g.
        /// <c>Default (USA)</c>, <c>Default (22 kA)</c>, <c>Default (On)</c>.</summary>
        private const string ProjectDefaultPrefix = "Default (";

        /// <summary>Prefix of a family-default option label, e.g. <c>Family default (75 °C)</c>.</summary>
        private const string FamilyDefaultPrefix = "Family default (";

        /// <summary>Build every applicable field's descriptor as a JSON array, in registry
        /// order. A projection (<see cref="McpDescribeSpec.FieldKeys"/>) restricts the array
        /// to the named fields and exempts them from the standard-section hide, the
        /// <c>IncludeInDescribe</c> filter and the default-omission rule; an unknown key
        /// errors with the list of valid keys. At <b>standard</b> detail, fields in
        /// <see cref="FieldEngineOptions.StandardHiddenSections"/> are dropped. Not-applicable
        /// fields are omitted (a projected one is noted on the spec). With
        /// <see cref="McpDescribeSpec.IncludeDefaults"/> false, unprojected fields at their
        /// default are omitted and tallied on the spec.</summary>
        public static JArray DescribeAll<TVm>(
            TVm vm,
            IEnumerable<McpField<TVm>> registry,
            FieldEngineOptions opts,
            McpDescribeSpec spec = null)
        {
            if (spec == null)
            {
                // A null spec describes at edit detail. Only edit detail renders descriptors with
                // completeDetail; standard and complete both pass false.
                spec = new McpDescribeSpec { Detail = McpDetailLevel.Edit };
            }
            var completeDetail = spec.Detail == McpDetailLevel.Edit;
            // The registry is walked by the projection and again by the loop, so a one-shot
            // sequence is materialized once here.
            var list = registry as IList<McpField<TVm>> ?? registry.ToList();
            // Resolve the projection first: an unknown key must fail even when it names a
            // field the standard projection would hide.
            var selection = ResolveProjection(list, spec, opts);
            // Only standard detail hides sections. Complete and edit keep every section, and so
            // does a null StandardHiddenSections.
            var dropStandardSections = spec.Detail == McpDetailLevel.Standard
                && opts.StandardHiddenSections != null;

            var fields = new JArray();
            foreach (var f in list)
            {
                if (selection != null)
                {
                    // Projected fields come out in registry order, not in the order the caller
                    // listed them.
                    if (!selection.Contains(f.Key)) continue;
                }
                else
                {
                    if (dropStandardSections
                        && f.Section != null
                        && opts.StandardHiddenSections.Contains(f.Section))
                    {
                        continue;
                    }
                    // An IncludeInDescribe that throws keeps the field rather than hiding it.
                    if (f.IncludeInDescribe != null && !SafeBool(() => f.IncludeInDescribe(vm), true))
                    {
                        continue;
                    }
                }

                var d = BuildFieldDescriptor(vm, f, opts);
                if (!d.Applicable)
                {
                    // A projected field that does not apply is reported on the spec.
                    if (selection != null) spec.NoteNotApplicable(f.Key);
                    continue;
                }

                // Projections exempt: an explicitly addressed field's current state is the
                // point of the call.
                if (!spec.IncludeDefaults && selection == null && IsAtDefaultValue(d, f, opts))
                {
                    // The spec counts omitted defaults so the caller can tell that fields were
                    // held back.
                    spec.NoteDefaultOmitted();
                    continue;
                }

                fields.Add(d.ToJson(completeDetail, spec.FieldShape));
            }
            return fields;
        }

        /// <summary>Declare acceptance aliases on a registry entry; returns the entry so a
        /// wirer can chain it straight onto the registry line. An alias is accepted wherever
        /// <see cref="FindByKeyOrAlias{TVm}"/> resolves a requested field.</summary>
        public static McpField<TVm> Alias<TVm>(McpField<TVm> f, params string[] aliases)
        {
            // The alias array replaces any earlier aliases rather than merging with them. A null
            // entry passes through unchanged so a chained registry line still compiles.
            if (f != null) f.Aliases = aliases;
            return f;
        }

        /// <summary>Find the field a request names: first a case-insensitive
        /// <see cref="McpField{TVm}.Key"/> match, then the first case-insensitive
        /// <see cref="McpField{TVm}.Aliases"/> match in registry order.</summary>
        internal static McpField<TVm> FindByKeyOrAlias<TVm>(IEnumerable<McpField<TVm>> fields, string requested)
        {
            if (fields == null || requested == null) return null;
            var list = fields as IList<McpField<TVm>> ?? fields.ToList();
            // A key match anywhere in the registry beats every alias. An alias spelled like
            // another field's key therefore never shadows that field.
            return list.FirstOrDefault(x => string.Equals(x.Key, requested, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(x => x.Aliases != null
                    && x.Aliases.Any(a => string.Equals(a, requested, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The alias-to-key map a not-found error's data carries beside
        /// <c>validFieldKeys</c> — alias in, canonical key out. Null when no field of the
        /// registry declares an alias.</summary>
        internal static JObject AliasMap<TVm>(IEnumerable<McpField<TVm>> fields)
        {
            JObject map = null;
            if (fields == null) return null;
            foreach (var f in fields)
            {
                if (f?.Aliases == null) continue;
                foreach (var a in f.Aliases)
                {
                    if (string.IsNullOrEmpty(a)) continue;
                    // The map is created lazily so the result stays null when no field declares a
                    // non-empty alias. JObject names are case-sensitive, so aliases differing only
                    // by case stay separate entries.
                    map = map ?? new JObject();
                    map[a] = f.Key;
                }
            }
            return map;
        }

        /// <summary>Resolve a describe projection. Returns null when no field keys were
        /// requested, else the canonical keys of the requested fields. Identity keys
        /// (<see cref="FieldEngineOptions.IdentityKeys"/>) are accepted and noted on the spec;
        /// any other key that names no field of this object throws, carrying the valid keys,
        /// the identity keys and the alias map.</summary>
        private static HashSet<string> ResolveProjection<TVm>(
            IList<McpField<TVm>> fields,
            McpDescribeSpec spec,
            FieldEngineOptions opts)
        {
            if (!spec.HasFieldKeys) return null;

            // These are canonical keys, so ordinal comparison suffices. Two spellings of one field
            // collapse to a single entry.
            var selection = new HashSet<string>(StringComparer.Ordinal);
            var unknown = new List<string>();
            foreach (var requested in spec.FieldKeys)
            {
                var f = FindByKeyOrAlias(fields, requested);
                if (f != null)
                {
                    // The canonical key whatever spelling the caller used.
                    selection.Add(f.Key);
                    continue;
                }
                // Identity keys are tried only after field lookup fails, so a name that is both a
                // field key and an identity key is treated as the field.
                if (opts.IdentityKeys != null && opts.IdentityKeys.Contains(requested))
                {
                    spec.NoteAlreadyPresent(requested);
                    continue;
                }
                unknown.Add(requested);
            }

            if (unknown.Count > 0)
            {
                var identityKeys = new JArray();
                if (opts.IdentityKeys != null)
                {
                    foreach (var id in opts.IdentityKeys) identityKeys.Add(id);
                }
                var data = new JObject
                {
                    ["kind"] = "UnknownFieldKeys",
                    ["unknownFieldKeys"] = new JArray(unknown),
                    ["validFieldKeys"] = new JArray(fields.Select(f => f.Key)),
                    ["alsoAcceptedIdentityKeys"] = identityKeys,
                };
                var aliases = AliasMap(fields);
                if (aliases != null) data["acceptedAliases"] = aliases;
                // -32602 is the JSON-RPC "invalid params" code. Every unknown key is reported in
                // one error rather than stopping at the first.
                throw new McpException(
                    -32602,
                    $"fieldKeys names {unknown.Count} key(s) this {opts.TargetNoun} has no field for: " +
                    string.Join(", ", unknown.Select(k => "'" + k + "'")) +
                    $". The valid keys are in error.data.validFieldKeys, or call {opts.DescribeToolName} " +
                    "without fieldKeys for the whole field set.",
                    data);
            }

            return selection;
        }

        /// <summary>True when a described field sits at its default, judged by the field's
        /// declared default labels and project/family-default markers.</summary>
        public static bool IsAtDefaultValue<TVm>(FieldDescriptor d, McpField<TVm> f, FieldEngineOptions opts)
        {
            // A null field means no default labels and no default markers.
            return IsAtDefaultValue(d, f?.DefaultLabels, f?.DefaultIsProjectDefault == true, f?.DefaultIsFamilyDefault == true);
        }

        /// <summary>
        /// True when the descriptor's current label and value are empty, or the label is a
        /// declared default and the value is empty, equal to the label, or itself a declared
        /// default. Both are compared trimmed.
        /// </summary>
        public static bool IsAtDefaultValue(
            FieldDescriptor d,
            string[] defaultLabels = null,
            bool projectDefault = false,
            bool familyDefault = false)
        {
            var label = TrimPadding(d?.Current?.Label);
            var value = TrimPadding(d?.Current?.Value);
            var labelEmpty = string.IsNullOrWhiteSpace(label);
            var valueEmpty = string.IsNullOrWhiteSpace(value);
            // With a project-default field, label "Default (USA)" and value "" give true. Label
            // "Custom" gives false, and so does an empty label with value "5".
            if (labelEmpty && valueEmpty) return true;          // nothing stored = at default
            if (labelEmpty) return false;                       // a value with no readback is custom
            if (!IsDeclaredDefault(label, defaultLabels, projectDefault, familyDefault)) return false;
            return valueEmpty
                || (LooseEquals(value, label) || IsDeclaredDefault(value, defaultLabels, projectDefault, familyDefault));
        }

        /// <summary>True if <paramref name="s"/> is this field's declared default: one of its
        /// default labels (loosely or numerically equal), or a project/family-default marker
        /// (<c>Default (…)</c> under <paramref name="projectDefault"/>, <c>Family default (…)</c>
        /// under <paramref name="familyDefault"/>).</summary>
        private static bool IsDeclaredDefault(string s, string[] defaultLabels, bool projectDefault, bool familyDefault)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            var norm = NormalizeSpace(s);
            if (defaultLabels != null)
            {
                foreach (var dl in defaultLabels)
                {
                    // Numeric comparison lets "75.0" match a declared "75", and "1,000" match
                    // "1000".
                    if (LooseEquals(norm, dl) || NumericEquals(norm, dl)) return true;
                }
            }
            // The bare word "Default" also counts as the project-default marker, not just "Default
            // (…)".
            if (projectDefault && (string.Equals(norm, "Default", StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith(ProjectDefaultPrefix, StringComparison.OrdinalIgnoreCase))) return true;
            if (familyDefault && norm.StartsWith(FamilyDefaultPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Resolve the one-word keyword <c>Default</c> (project default) or
        /// <c>Family default</c> against a field's labels: the single label carrying that
        /// marker. Returns null when the field carries neither marker, the keyword does not
        /// match, or no or several labels qualify.
        /// </summary>
        internal static string MatchDefaultKeyword(
            IEnumerable<string> labels, string requested, bool projectDefault, bool familyDefault)
        {
            // With both markers on, a request of "Family default" fails the first test and falls
            // through to the family prefix.
            string prefix = projectDefault && LooseEquals(requested, "Default") ? ProjectDefaultPrefix
                : (familyDefault && LooseEquals(requested, "Family default") ? FamilyDefaultPrefix : null);
            if (prefix == null || labels == null) return null;
            var hits = labels.Where(l => NormalizeSpace(l).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            // Zero or several candidate labels give null. An ambiguous keyword is never settled by
            // picking one.
            return hits.Count == 1 ? hits[0] : null;
        }

        private static bool NumericEquals(string a, string b)
        {
            double da, db;
            // Both sides accept digit grouping here, unlike ParseNumber. Equality is exact on the
            // parsed doubles.
            return double.TryParse(a, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out da)
                && double.TryParse(b, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out db)
                && da == db;
        }

        // ====================================================================
        // description-projection vocabulary
        // ====================================================================

        /// <summary>Parse the <c>detail</c> describe-tool argument into a projection level.
        /// Omitted means <c>standard</c>; an unknown value errors (-32602).</summary>
        public static McpDetailLevel ParseDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return McpDetailLevel.Standard;
            // Matching is trimmed and case-insensitive. The error echoes the caller's untrimmed
            // text.
            switch (detail.Trim().ToLowerInvariant())
            {
                case "standard": return McpDetailLevel.Standard;
                case "complete": return McpDetailLevel.Complete;
                case "edit": return McpDetailLevel.Edit;
                default:
                    throw new McpException(
                        -32602,
                        $"Unknown detail '{detail}'. Use 'standard' (default), 'complete', or 'edit'.");
            }
        }

        /// <summary>Parse the <c>response</c> tool argument — <c>compact</c> (default) or
        /// <c>full</c>. Same shared vocabulary as <see cref="ParseDetail"/>.</summary>
        public static bool ParseCompactResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response)) return true;
            switch (response.Trim().ToLowerInvariant())
            {
                case "compact": return true;
                case "full": return false;
                default:
                    throw new McpException(
                        -32602,
                        $"Unknown response '{response}'. Use 'compact' (default) or 'full'.");
            }
        }

        /// <summary>The inverse of <see cref="ParseCompactResponse"/> — the bare level name.</summary>
        public static string ResponseLabel(bool compact) => compact ? "compact" : "full";

        // ====================================================================
        // edit
        // ====================================================================

        /// <summary>
        /// Apply a <c>{ fieldKey: value }</c> object to a settings object and return the
        /// applied entries. Unknown and read-only keys are collected into one error before
        /// anything is written. Fields are written in <see cref="McpField{TVm}.ApplyOrder"/>
        /// phases (<c>ApplyFirst</c> fields before all others); each phase validates all of its
        /// fields before writing any. When more than one phase ran, every receipt is re-read
        /// after the last phase.</summary>
        public static JArray ApplyFields<TVm>(
            TVm vm,
            IReadOnlyList<McpField<TVm>> registry,
            JObject fieldsObj,
            FieldEngineOptions opts,
            Action<TVm> clearLatch = null)
        {
            // An empty object is refused before any key lookup, so nothing is ever written for it.
            if (fieldsObj == null || !fieldsObj.Properties().Any())
            {
                throw new McpException(
                    -32602, "fields must contain at least one { fieldKey: value } entry.");
            }

            // Phase 1 — validate everything; collect all problems; apply nothing yet.
            var planned = new List<(McpField<TVm> Field, JProperty Prop)>();
            var errors = new JArray();
            var anyUnknown = false;
            // This pass checks only that each key exists and is writable. Values are checked per
            // phase in ApplyPhase, so a bad value in a later phase throws after earlier phases
            // have already written. A key and its alias in the same object plan the same field
            // twice.
            foreach (var p in fieldsObj.Properties())
            {
                var f = FindByKeyOrAlias(registry, p.Name);
                if (f == null)
                {
                    anyUnknown = true;
                    errors.Add(Err(p.Name,
                        $"Unknown field '{p.Name}'. The valid keys are in error.data.validFieldKeys, or call {opts.DescribeToolName} to see the field set."));
                    continue;
                }
                // Errors here name the key as the caller spelled it.
                if (f.ReadOnly) { errors.Add(Err(p.Name, $"Field '{p.Name}' is read-only.")); continue; }
                planned.Add((f, p));
            }

            if (errors.Count > 0)
            {
                var data = new JObject { ["kind"] = "SetValidation", ["errors"] = errors };
                if (anyUnknown)
                {
                    var valid = new JArray();
                    // validFieldKeys lists every registry key, read-only ones included.
                    foreach (var f in registry) valid.Add(f.Key);
                    data["validFieldKeys"] = valid;
                    var aliases = AliasMap(registry);
                    if (aliases != null) data["acceptedAliases"] = aliases;
                }
                throw new McpException(-32602, "One or more fields could not be set.", data);
            }

            // Phase 2 — apply, in declared phases.
            var applied = new JArray();
            var receipts = new List<Action>();
            // Every planned key rides into each CheckWrite predicate.
            var batchKeys = new HashSet<string>(planned.Select(n => n.Field.Key), StringComparer.Ordinal);
            // ApplyFirst maps to int.MinValue so it sorts ahead of every ApplyOrder. A field whose
            // ApplyOrder is int.MinValue joins that same first phase. OrderBy is stable, so within
            // a phase fields keep their JSON property order.
            var phases = planned.OrderBy(n => n.Field.ApplyFirst ? int.MinValue : n.Field.ApplyOrder)
                .GroupBy(n => n.Field.ApplyFirst ? int.MinValue : n.Field.ApplyOrder)
                .ToList();
            foreach (var grp in phases)
            {
                ApplyPhase(vm, grp.ToList(), batchKeys, opts, clearLatch, applied, receipts);
            }

            // A later phase can change what an earlier field reads back: re-read every receipt.
            if (phases.Count > 1)
            {
                // Receipts rerun in write order and rewrite their own entries in place. With a
                // single phase the first receipt is already final.
                foreach (var r in receipts) r();
            }
            return applied;
        }

        /// <summary>Validate one phase — value matching plus <see cref="McpField{TVm}.CheckWrite"/>
        /// against the whole batch's keys — throwing one SetValidation error when anything
        /// fails; then clear the latch, write and receipt each field in order.</summary>
        private static void ApplyPhase<TVm>(
            TVm vm,
            List<(McpField<TVm> Field, JProperty Prop)> phase,
            ISet<string> batchKeys,
            FieldEngineOptions opts,
            Action<TVm> clearLatch,
            JArray applied,
            List<Action> receipts)
        {
            var resolved = new List<(McpField<TVm> Field, string Matched, string Requested, string Input)>();
            var errors = new JArray();
            foreach (var (planField, prop) in phase)
            {
                // JSON null writes the empty value; numbers take the invariant round-trip spelling.
                var isNull = prop.Value != null && prop.Value.Type == JTokenType.Null;
                // "R" gives a round-trippable spelling, e.g. 0.1 reads "0.1" and 22 reads "22".
                // Integers pass through double, so values beyond 2^53 can lose digits. Booleans
                // and other tokens use JToken.ToString.
                var requested = isNull ? ""
                    : (prop.Value.Type == JTokenType.Integer || prop.Value.Type == JTokenType.Float)
                        ? prop.Value.Value<double>().ToString("R", CultureInfo.InvariantCulture)
                        : prop.Value.ToString();

                // TryPlan gets a one-field registry and the canonical key, so an alias request
                // still resolves. Its errors carry the canonical key, not the caller's spelling.
                var problem = TryPlan(vm, new[] { planField }, planField.Key, requested, opts,
                    out var resolvedField, out var matchedLabel, out var input);
                if (problem == null && resolvedField.CheckWrite != null)
                {
                    // matchedLabel is null for numeric and free-text writes. A CheckWrite that
                    // throws yields "", which counts as no veto.
                    var veto = SafeStr(() => resolvedField.CheckWrite(vm, matchedLabel, batchKeys));
                    if (!string.IsNullOrEmpty(veto)) problem = Err(planField.Key, veto);
                }
                if (problem != null) errors.Add(problem);
                else resolved.Add((resolvedField, matchedLabel, requested, input));
            }

            if (errors.Count > 0)
            {
                throw new McpException(
                    -32602,
                    "One or more fields could not be set.",
                    new JObject { ["kind"] = "SetValidation", ["errors"] = errors });
            }

            foreach (var (f, matchedLabel, requested, input) in resolved)
            {
                // The latch is cleared before every single write, not once per phase.
                if (clearLatch != null) clearLatch(vm);

                // The unit is read before Apply, so the receipt reports the unit the request was
                // interpreted in, even if the write changes it.
                var unit = ResolveUnit(vm, f);
                // The converted input (numeric or canonical custom text) wins over the raw
                // requested text.
                f.Apply(vm, input ?? requested, matchedLabel);

                var entry = new JObject
                {
                    ["key"] = f.Key,
                    ["requested"] = requested,
                };
                // The closure holds this entry, so a later rerun updates the same object already
                // in the applied array.
                Action receipt = () => WriteReceipt(vm, f, matchedLabel, requested, unit, entry);
                receipt();
                receipts.Add(receipt);
                applied.Add(entry);
            }
        }

        /// <summary>The post-write receipt: re-read the object's state and set
        /// <c>appliedLabel</c> / <c>appliedValue</c> / <c>unit</c> / <c>warning</c> on the
        /// entry. The object's own current label wins; else the matched label, else the
        /// requested text.</summary>
        private static void WriteReceipt<TVm>(
            TVm vm, McpField<TVm> field, string matchedLabel, string requested, string unit, JObject entry)
        {
            // A null or throwing label reader yields "", which hands the receipt to the matched
            // label or the request.
            var curLabel = SafeStr(() => field.GetCurrentLabel?.Invoke(vm));
            // Raw current value: the field's own value read when it declares one, else the
            // custom text of a free-text write.
            var curValue = field.GetCurrentValue != null ? SafeStr(() => field.GetCurrentValue(vm))
                : ((matchedLabel == null && field.GetCustomText != null)
                    ? SafeStr(() => field.GetCustomText(vm))
                    : "");
            // The object's readback wins. If it reads "", a label write reports the matched label
            // and a free-text write reports the requested text.
            var applied = string.IsNullOrEmpty(curLabel) ? (matchedLabel ?? requested) : curLabel;
            entry["appliedLabel"] = applied;
            // Optional keys are cleared first so a rerun never leaves a stale value, unit or
            // warning from the earlier pass.
            entry.Remove("appliedValue");
            entry.Remove("unit");
            entry.Remove("warning");
            // appliedValue: the numeric readback when there is one, else the raw value when it
            // differs from the label.
            var num = ReadNumber(vm, field, unit, curValue);
            // A numeric readback is reported even when it equals the label. The raw value is added
            // only when it differs from the applied label.
            if (num.HasValue) entry["appliedValue"] = num.Value;
            else if (!string.IsNullOrEmpty(curValue) && !string.Equals(curValue, applied, StringComparison.Ordinal))
                entry["appliedValue"] = curValue;
            if (!string.IsNullOrEmpty(unit)) entry["unit"] = unit;
            var warning = SafeStr(() => field.PostWriteWarning?.Invoke(vm));
            if (!string.IsNullOrEmpty(warning)) entry["warning"] = warning;
        }

        // ====================================================================
        // shared machinery
        // ====================================================================

        /// <summary>Build one field's descriptor: identity, options, current value, numeric
        /// readback, basis/source, and editability with its locked reason.</summary>
        public static FieldDescriptor BuildFieldDescriptor<TVm>(
            TVm vm, McpField<TVm> f, FieldEngineOptions opts)
        {
            var d = new FieldDescriptor
            {
                Key = f.Key,
                Label = f.Label,
                Kind = f.Kind,
                Unit = ResolveUnit(vm, f),
                AllowFreeText = f.AllowFreeText,
                RevitParameter = f.RevitParameter,
                HasSideEffects = f.HasSideEffects,
            };

            // An IsApplicable that throws counts as applicable.
            var applicable = SafeBool(() => f.IsApplicable?.Invoke(vm) ?? true, true);
            d.Applicable = applicable;

            var options = new List<OptionItem>();
            if (applicable && f.GetOptions != null)
            {
                var labels = SafeList(() => f.GetOptions(vm));
                if (labels != null)
                {
                    foreach (var label in labels) options.Add(Option(f, label));
                }
            }
            d.Options = options;

            // Current value: read when the field applies, or always when the options ask for it.
            string curLabel;
            string curValue;
            // AlwaysReadCurrent reads the state of fields that do not apply. DescribeAll still
            // drops them, so this matters to other callers.
            if (applicable || opts.AlwaysReadCurrent)
            {
                curLabel = SafeStr(() => f.GetCurrentLabel?.Invoke(vm) ?? "");
                if (f.GetCurrentValue != null)
                {
                    curValue = SafeStr(() => f.GetCurrentValue(vm));
                }
                else if (f.GetCustomText != null && IsHoldingCustomValue(f, curLabel, options))
                {
                    // A custom value is named from the field's own text rather than the
                    // label's self-fallback.
                    var customValue = SafeStr(() => f.GetCustomText(vm));
                    // A blank custom text falls back to the label's own value mapping.
                    curValue = string.IsNullOrEmpty(customValue) ? f.LabelToValueOrSelf(curLabel) : customValue;
                }
                else
                {
                    curValue = f.LabelToValueOrSelf(curLabel);
                }
                d.Current = new FieldValue(curLabel, curValue);
            }
            else
            {
                d.Current = new FieldValue("", "");
            }

            if (applicable || opts.AlwaysReadCurrent)
                d.Current.Number = ReadNumber(vm, f, d.Unit, d.Current.Value);

            if (applicable && f.GetBasis != null)
            {
                // A throwing basis or source reader leaves that part unset instead of failing the
                // describe.
                try { d.Basis = f.GetBasis(vm); } catch { d.Basis = null; }
            }
            if (applicable && f.GetSource != null)
            {
                try { d.Source = f.GetSource(vm); } catch { d.Source = null; }
            }

            // An IsEditable that throws counts as editable. A field that does not apply is never
            // editable.
            var editable = applicable && !f.ReadOnly && SafeBool(() => f.IsEditable?.Invoke(vm) ?? true, true);
            d.Editable = editable;
            // Not-applicable takes precedence over read-only, and read-only over not-editable. The
            // first two use the field's own reason only under HonorLockedReasonOnLock.
            if (!applicable)
                d.LockedReason = opts.HonorLockedReasonOnLock
                    ? SafeStr(() => f.LockedReason?.Invoke(vm), opts.NotApplicableText)
                    : opts.NotApplicableText;
            else if (f.ReadOnly)
                d.LockedReason = opts.HonorLockedReasonOnLock
                    ? SafeStr(() => f.LockedReason?.Invoke(vm), opts.ReadOnlyText)
                    : opts.ReadOnlyText;
            else if (!editable)
                d.LockedReason = SafeStr(() => f.LockedReason?.Invoke(vm), "Not editable");
            return d;
        }

        /// <summary>The unit a field's value reads in — per-object when the field wires
        /// <see cref="McpField{TVm}.GetUnit"/>, else the static <see cref="McpField{TVm}.Unit"/>.</summary>
        public static string ResolveUnit<TVm>(TVm vm, McpField<TVm> f)
            => f.GetUnit != null ? SafeStr(() => f.GetUnit(vm), f.Unit) : f.Unit;

        /// <summary>The shared numeric-field readback: the field's own number read where it
        /// declares one; null for unitless fields; else the parsed value, falling back to the
        /// unit parser for custom numeric fields.</summary>
        private static double? ReadNumber<TVm>(
            TVm vm, McpField<TVm> f, string unit, string stringValue)
        {
            if (f.GetNumber != null)
            {
                try
                {
                    var n = f.GetNumber(vm);
                    // NaN and infinities are reported as no number, since JSON has no spelling for
                    // them. A throwing reader is also no number.
                    return (n.HasValue && !double.IsNaN(n.Value) && !double.IsInfinity(n.Value)) ? n : null;
                }
                catch { return null; }
            }
            // A unitless field gets a number only from GetNumber. Its text is never parsed.
            if (string.IsNullOrEmpty(unit)) return null;
            var parsed = ParseNumber(stringValue);
            // The unit-aware parser is tried only for custom numeric fields whose text is not a
            // plain number.
            return parsed ?? (f.CustomIsNumeric ? McpUnits.DmNumber(stringValue) : (double?)null);
        }

        /// <summary>Parse a value into a finite double using <see cref="NumberStyles.Float"/>
        /// (no digit grouping), or null.</summary>
        public static double? ParseNumber(string s)
            => !string.IsNullOrWhiteSpace(s)
               && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && !double.IsNaN(v) && !double.IsInfinity(v)
                    ? (double?)v
                    : null;

        /// <summary>True when <paramref name="text"/> parses to exactly <paramref name="number"/>.</summary>
        public static bool NumericEqualsText(string text, double number)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v == number;

        /// <summary>Resolve one <c>{ fieldKey: value }</c> pair to a writable match, or
        /// an error object the caller collects into its batch array.</summary>
        private static JObject TryPlan<TVm>(
            TVm vm,
            IReadOnlyList<McpField<TVm>> registry,
            string key,
            string requested,
            FieldEngineOptions opts,
            out McpField<TVm> field,
            out string matchedLabel,
            out string input)
        {
            field = null;
            matchedLabel = null;
            input = null;

            // Lookup is exact and ordinal. ApplyPhase always passes the canonical key, so it finds
            // the field.
            var f = registry.FirstOrDefault(x => x.Key == key);
            if (f == null) return Err(key, $"Unknown field '{key}'. Call {opts.DescribeToolName} to see valid field keys.");
            if (f.ReadOnly) return Err(key, $"Field '{key}' is read-only.");
            // Applicability is re-checked at write time, so an earlier phase's writes can make a
            // later field inapplicable.
            if (!SafeBool(() => f.IsApplicable?.Invoke(vm) ?? true, true)) return Err(key, $"Field '{key}' does not apply to this {opts.TargetNoun}.");

            // Options that throw or return null become an empty list.
            var labels = SafeList(() => f.GetOptions?.Invoke(vm)) is IEnumerable<string> options
                ? options.ToList()
                : new List<string>();
            // Editability is checked after options are read, so the lock reason reflects the
            // current state.
            if (!SafeBool(() => f.IsEditable?.Invoke(vm) ?? true, true))
                return Err(key, SafeStr(() => f.LockedReason?.Invoke(vm), $"Field '{key}' is not editable."));

            // Numeric input: a number for a numeric-backed field is converted to the field's
            // input spelling, bypassing the label matcher.
            var unit = f.NumberToInput != null ? ResolveUnit(vm, f) : null;
            // The numeric path runs before any label matching. A null matchedLabel marks the write
            // as not chosen from the options.
            if (f.NumberToInput != null && McpUnits.TryReadFieldNumber(requested, unit, out var num))
            {
                try { input = f.NumberToInput(vm, num); }
                catch (Exception ex)
                {
                    return Err(key, $"'{requested}' could not be written to '{key}': {ex.Message}");
                }
                field = f;
                matchedLabel = null;
                return null;
            }
            // A numeric-looking request that did not read as a number is an error, not a
            // label walk.
            if (f.NumberToInput != null && McpUnits.LooksLikeNumber(requested))
            {
                return Err(key, $"'{requested}' is not a number for '{key}'. Write it with '.' as the decimal point and no digit " +
                    $"grouping{(string.IsNullOrEmpty(unit) ? "" : ", in " + unit)}, or with its unit.");
            }

            // Exact label, exact value, loose label, loose value, then the default keyword.
            var matched =
                labels.FirstOrDefault(l => string.Equals(l, requested, StringComparison.OrdinalIgnoreCase))
                ?? labels.FirstOrDefault(l =>
                    string.Equals(f.LabelToValueOrSelf(l), requested, StringComparison.OrdinalIgnoreCase))
                ?? labels.FirstOrDefault(l => LooseEquals(l, requested))
                ?? labels.FirstOrDefault(l => LooseEquals(f.LabelToValueOrSelf(l), requested))
                ?? MatchDefaultKeyword(labels, requested, f.DefaultIsProjectDefault, f.DefaultIsFamilyDefault);
            // Matching runs exact label, exact value, loose label, loose value, then the default
            // keyword. All steps ignore case and the first hit wins.
            if (matched != null)
            {
                field = f;
                matchedLabel = matched;
                return null;
            }

            // "Default" selects the single project-default option, when there is exactly one.
            if (f.DefaultIsProjectDefault && string.Equals(requested?.Trim(), "Default", StringComparison.OrdinalIgnoreCase))
            {
                var projectDefaults = labels
                    .Where(l => NormalizeSpace(l).StartsWith(ProjectDefaultPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (projectDefaults.Count == 1)
                {
                    field = f;
                    matchedLabel = projectDefaults[0];
                    return null;
                }
            }

            // For a closed list, a word-bounded substring picks an option only when exactly one
            // label contains it.
            if (!f.AllowFreeText)
            {
                var hits = labels.Where(l => LooseContains(l, requested)).ToList();
                if (hits.Count == 1)
                {
                    field = f;
                    matchedLabel = hits[0];
                    return null;
                }
                if (hits.Count > 1)
                {
                    var ambigData = Err(key, $"'{requested}' matches {hits.Count} of the options for '{key}'. Pass one of these exactly.");
                    ambigData["options"] = OptionsJson(f, hits);
                    return ambigData;
                }
            }
            else
            {
                // typed stays 0 for non-numeric fields. It is read only under CustomIsNumeric.
                double typed = 0;
                if (f.CustomIsNumeric && !McpUnits.TryParseBareNumber(requested, out typed))
                {
                    // A blank request reaches here only for free-text fields. It is refused rather
                    // than clearing the value.
                    var blank = string.IsNullOrWhiteSpace(requested);
                    var want = string.IsNullOrEmpty(unit) ? "a number" : $"a number in {unit}";
                    var data = Err(key,
                        blank && labels.Count > 0 ? $"'{key}' takes {want}, or one of the listed options. An empty value does not clear it."
                        : blank ? $"'{key}' takes {want}. An empty value does not clear it."
                        : labels.Count > 0
                            ? $"'{requested}' is not a valid value for '{key}'. Pass {want} ('.' as the decimal point, no digit grouping), or one of the listed options."
                            : $"'{requested}' is not a valid value for '{key}'. Pass {want} ('.' as the decimal point, no digit grouping).");
                    if (labels.Count > 0) data["options"] = OptionsJson(f, labels);
                    return data;
                }
                // Per-field range: a bare number outside the declared [min, max] is refused.
                if (f.CustomIsNumeric && (f.CustomMin.HasValue && typed < f.CustomMin.Value
                    || f.CustomMax.HasValue && typed > f.CustomMax.Value))
                {
                    // Bounds are inclusive. With min 0 and max 100, 100 is accepted and 100.5 is
                    // refused.
                    var just = (f.CustomMin.HasValue && f.CustomMax.HasValue) ? $"between {f.CustomMin.Value} and {f.CustomMax.Value}"
                        : f.CustomMin.HasValue ? $"at least {f.CustomMin.Value}"
                        : $"at most {f.CustomMax.Value}";
                    var data = Err(key, $"'{requested}' is out of range for '{key}'. Pass a number {just}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}.");
                    if (labels.Count > 0) data["options"] = OptionsJson(f, labels);
                    return data;
                }
                // A numeric custom value is written in canonical number text, not the caller's
                // spelling.
                if (f.CustomIsNumeric) input = McpUnits.DmNumberText(typed);
                // A length field's text must read as a length in the document's unit.
                if (f.CustomIsLength && McpUnits.DocLengthText(requested, null) == null)
                {
                    var data = Err(key,
                        $"'{requested}' is not a valid value for '{key}'. Pass a length (a number in {(string.IsNullOrEmpty(unit) ? "the document's length unit" : unit)}, or with its unit, e.g. \"10'\" or \"3 m\"), or one of the listed options.");
                    if (labels.Count > 0) data["options"] = OptionsJson(f, labels);
                    return data;
                }
                // Any free text that passes these checks is written as a custom value with no
                // matched label.
                field = f;
                matchedLabel = null;
                return null;
            }

            // Reached only by a closed-list field with no match at all. The error lists every
            // option.
            var miss = Err(key, $"'{requested}' is not a valid value for '{key}'.");
            miss["options"] = OptionsJson(f, labels);
            return miss;
        }

        private static JArray OptionsJson<TVm>(McpField<TVm> f, IEnumerable<string> labels)
        {
            var arr = new JArray();
            foreach (var lab in labels) arr.Add(Option(f, lab).ToJson());
            return arr;
        }

        private static OptionItem Option<TVm>(McpField<TVm> f, string label)
            => new OptionItem(label, f.LabelToValueOrSelf(label), IsDeclaredDefault(TrimPadding(label), f.DefaultLabels, f.DefaultIsProjectDefault, f.DefaultIsFamilyDefault));

        /// <summary>
        /// True when a free-text field currently holds a custom value: its label is the
        /// field's custom sentinel, or it matches none of the field's options.
        /// </summary>
        private static bool IsHoldingCustomValue<TVm>(McpField<TVm> f, string curLabel, List<OptionItem> options)
        {
            if (!string.IsNullOrEmpty(f.CustomSentinel) && string.Equals(curLabel, f.CustomSentinel, StringComparison.OrdinalIgnoreCase)) return true;
            // With no options, every current label counts as custom, including an empty one.
            return !options.Any(o => LooseEquals(o.Label, curLabel));
        }

        /// <summary>Trim whitespace padding; null becomes empty.</summary>
        public static string TrimPadding(string s) => s?.Trim() ?? "";

        /// <summary>Trim and collapse internal runs of any whitespace (spaces, newlines, tabs) to
        /// a single space, so a space-joined request matches a newline-joined label.</summary>
        public static string NormalizeSpace(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            var pendingSpace = false;
            foreach (var ch in s)
            {
                if (char.IsWhiteSpace(ch))
                {
                    // Whitespace before the first character is dropped, and trailing whitespace is
                    // never flushed, e.g. "  A\n B  " becomes "A B".
                    if (sb.Length > 0) pendingSpace = true;
                }
                else
                {
                    if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>Case-insensitive equality after whitespace normalization.</summary>
        public static bool LooseEquals(string a, string b)
            => string.Equals(NormalizeSpace(a), NormalizeSpace(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>True if the normalized, case-insensitive <paramref name="requested"/> appears in
        /// the normalized label at word boundaries only: requested "No" matches "No, because …"
        /// but not "Nozzle".</summary>
        public static bool LooseContains(string label, string requested)
        {
            var l = NormalizeSpace(label);
            var want = NormalizeSpace(requested);
            if (want.Length == 0 || l.Length == 0) return false;
            // The search steps one character at a time so overlapping occurrences are tried. It
            // stops when the rest of the label is shorter than the request.
            for (var i = l.IndexOf(want, StringComparison.OrdinalIgnoreCase);
                 i >= 0;
                 i = i + 1 <= l.Length - want.Length ? l.IndexOf(want, i + 1, StringComparison.OrdinalIgnoreCase) : -1)
            {
                var end = i + want.Length;
                // After normalization only a space or either end of the label is a boundary, not
                // punctuation. "No" matches "No because" and "Say no", but neither "Nozzle" nor
                // "No, because".
                if ((i == 0 || l[i - 1] == ' ') && (end == l.Length || l[end] == ' ')) return true;
            }
            return false;
        }

        /// <summary>
        /// Any exception is swallowed and the fallback returned.
        /// </summary>
        public static bool SafeBool(Func<bool> f, bool fallback) { try { return f(); } catch { return fallback; } }

        /// <summary>A shared-parameter companion's parent key: the key with a trailing
        /// <c>Parameter</c> removed, e.g. <c>RacewayTotalFillAreaParameter</c> →
        /// <c>RacewayTotalFillArea</c>.</summary>
        public static string SharedParamParentKey(string keyOrCompanionKey)
            => keyOrCompanionKey != null && keyOrCompanionKey.EndsWith("Parameter", StringComparison.Ordinal)
                ? keyOrCompanionKey.Substring(0, keyOrCompanionKey.Length - "Parameter".Length)
                : keyOrCompanionKey;

        /// <summary>
        /// This overload maps null and exceptions to "". The next one also maps an empty result to
        /// its fallback.
        /// </summary>
        public static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        public static string SafeStr(Func<string> f, string fallback) { try { var s = f(); return string.IsNullOrEmpty(s) ? fallback : s; } catch { return fallback; } }
        /// <summary>
        /// An exception becomes null, which callers treat as no options.
        /// </summary>
        public static IEnumerable<string> SafeList(Func<IEnumerable<string>> f) { try { return f(); } catch { return null; } }

        private static JObject Err(string key, string message) => new JObject { ["key"] = key, ["message"] = message };
    }
}
