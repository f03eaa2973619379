/*
 * Builds the JSON Schema fragments, as Newtonsoft JObject trees, that describe the tool manifest's
 * arguments and results. Primitive builders such as Str, Int, Num, Bool, Arr and StrEnum each
 * return a new object that holds a type and a description. Schema closes a properties map into an
 * object schema with a required list. Argument builders combine these with long description texts
 * that take a noun, key or tool name as a parameter, so related tools share the same wording.
 * Output-shape builders describe result rows through the class's Out helpers, and only DescribeOut
 * changes an object it is given, adding keys to its identity argument.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.MCP.Tools;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Output shape of a panel slot summary. Only totalSlots, freePoles and isFull are passed
        /// as required, so any other key may be absent. Worked ratio: 27 used poles on a 42-slot
        /// panel gives poleUtilization 27 / 42 = 0.643. The upper-bound pair is read as a range: an
        /// empty 42-slot panel with stride 0 reports 42, and 21 as a two-column layout.
        /// </summary>
        private static JObject SlotSummaryOut() => Out(new JObject {
            ["totalSlots"] = OutInt(""), ["usedPoles"] = OutInt(""), ["freePoles"] = OutInt(""),
            ["circuitPoles"] = OutInt(""), ["sparePoles"] = OutInt(""), ["spacePoles"] = OutInt(""),
            ["circuitCount"] = OutInt(""), ["spareCount"] = OutInt(""), ["spaceCount"] = OutInt(""),
            ["freeSlots"] = OutArr(new JObject { ["type"] = "integer" }, ""),
            ["poleUtilization"] = OutNum("usedPoles / totalSlots as a RATIO (0.643, not 64.3%). Omitted when the slot count is unknown."),
            ["largestBreakerPolesThatFit"] = OutInt("This, NOT freePoles, decides whether a multi-pole breaker fits: the longest run of free slots along this equipment's own slot stride."),
            ["largestBreakerPolesThatFitIsUpperBound"] = OutBool("Present (true) when slotStride is 0 — the layout could not be learned from this equipment's own circuits, so the figure assumes consecutive slots and a two-column panelboard stepping 1,3,5 fits less."),
            ["largestBreakerPolesThatFitIfTwoColumn"] = OutInt("The same measure read as a TWO-COLUMN panelboard (stride 2). Present only alongside largestBreakerPolesThatFitIsUpperBound, and only when it differs — together the two are the range the real answer lies in, e.g. an empty 42-slot panel reports 42 (if consecutively numbered) and 21 (if two-column). There is deliberately no guess between them: no parameter on the equipment says which layout it is, and a wrong halving would turn into \"won't fit\" for a breaker that fits."),
            ["slotStride"] = OutInt("How a multi-pole breaker steps through slots on THIS equipment, learned from its own circuits: 2 = two-column panelboard (1,3,5), 1 = consecutive (1,2,3), 0 = unknown."),
            ["isFull"] = OutBool(""),
        }, "totalSlots", "freePoles", "isFull");

        // ---- graphic styles -----------------------------------------------------------------

        private static JObject GraphicsOut(string d) => OutArr(Out(new JObject {
            ["slot"] = OutStr("Slot key — pass this to the matching list_*_graphics / set_*_graphics tool."),
            ["label"] = OutStr(""),
            ["group"] = OutNullable(OutStr("Null on a slot that has no graphic groups.")),
            ["graphic"] = OutStr("'Default' when the slot takes the project/family default."),
            ["file"] = OutStr("Family file behind the graphic; absent while the slot is unset."),
            ["type"] = OutStr("Family type within the graphic; 'Default' when unset."),
        }, "slot", "label", "graphic"), d);

        /// <summary>
        /// Output shape of one battery-load row. loadId, set and name are the keys passed as
        /// required, and quantity, active and inactiveReason are described as appearing only for a
        /// placed panel.
        /// </summary>
        private static JObject PanelLoadRowOut() => Out(new JObject {
            ["loadId"] = OutStr("Row handle, e.g. 'panel:2' / 'family:1'."),
            ["set"] = OutStr("Which set the row belongs to: panel | family."),
            ["name"] = OutStr("Row name."),
            ["standbyLoad"] = OutNum("Standby load in amperes."),
            ["alarmLoad"] = OutNum("Alarm load in amperes."),
            ["order"] = OutInt("Display order within the set."),
            ["editable"] = OutArr(new JObject { ["type"] = "string" }, "Which fields this row accepts."),
            ["quantity"] = OutInt("Placed panel only: how many of this load are on the panel."),
            ["active"] = OutBool("Placed panel only: quantity > 0, i.e. the battery calc counts it."),
            ["inactiveReason"] = OutStr("Placed panel only: why a quantity-0 row is skipped."),
        }, "loadId", "set", "name");

        /// <summary>
        /// Builds the output shape of a describe-style response. The caller's identity properties
        /// become the per-row shape under collectionKey, which is wrapped with count, tier and echo
        /// keys. rowRequired names the identity keys that each row must carry.
        /// </summary>
        private static JObject DescribeOut(JObject identity, string collectionKey, params string[] rowRequired)
        {
            // The identity object is modified in place, so the caller's JObject gains fields,
            // fieldKeysNotApplicable and defaultsOmitted, and a caller that reuses the same
            // instance sees these keys on it afterwards.
            identity["fields"] = OutArr(FieldOut(), "The editable field set for this target.");
            identity["fieldKeysNotApplicable"] = OutArr(new JObject { ["type"] = "string" },
                "Requested keys that do not apply to THIS target (a transformer field on a panel), so they have no value to report.");
            identity["defaultsOmitted"] = OutInt("With includeDefaults:false, how many of THIS target's fields were at their default.");
            // fields is appended after the caller's keys, so rowRequired ('panelId', 'panelName')
            // becomes ['panelId', 'panelName', 'fields']. Every row therefore requires fields,
            // whatever the caller passed.
            List<string> required = new List<string>(rowRequired) { "fields" };
            // collectionKey is used as a property name here and as the second outer required key,
            // so a collectionKey of 'panels' gives required ['count', 'panels']. The echo keys are
            // all optional, matching their "echoed only when" descriptions.
            return Out(new JObject {
                ["count"] = OutInt("Rows returned."),
                ["totalCount"] = OutInt("Targets that resolved, before maxResults."),
                ["detail"] = OutStr("The tier this payload was built at: standard | complete | edit."),
                ["fieldShape"] = OutStr("Echoed only when 'lean' was asked for."),
                ["fieldKeys"] = OutArr(new JObject { ["type"] = "string" }, "Echoed when a projection was asked for."),
                ["includeDefaults"] = OutBool("Echoed only when false."),
                ["fieldKeysAlreadyPresent"] = OutArr(new JObject { ["type"] = "string" },
                    "Requested keys that name a top-level identity key rather than a field. Request-level, so reported once."),
                ["warnings"] = OutArr(new JObject { ["type"] = "string" },
                    "Revit warnings the read raised and auto-dismissed (e.g. an overloaded circuit). They describe the model's current state; the read itself changed nothing."),
                [collectionKey] = OutArr(Out(identity, required.ToArray()), "One row per target."),
            }, "count", collectionKey);
        }

        /// <summary>
        /// Wraps a properties map as a closed JSON Schema object. With additionalProperties false,
        /// a validator rejects any key that is not listed in properties.
        /// </summary>
        private static JObject Schema(JObject properties, params string[] required)
        {
            JArray req = new JArray();
            // revitInstanceId is filtered out of required, so it stays optional even where callers
            // list it: Schema(props, "revitInstanceId", "action") yields required ['action']. When
            // no keys are given, required is an empty array.
            foreach (string key in required)
                if (key != "revitInstanceId") req.Add(key);
            return new JObject {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = req,
                ["additionalProperties"] = false,
            };
        }

        /// <summary>
        /// Plain string property. Like the other primitive builders, it creates a fresh object on
        /// each call, so one caller can change its result without affecting another schema.
        /// </summary>
        private static JObject Str(string description) =>
            new JObject { ["type"] = "string", ["description"] = description };

        /// <summary>
        /// String property restricted to the given values through enum. The default key is written
        /// only when dflt is non-null, so leaving it out gives a schema with no default.
        /// </summary>
        private static JObject StrEnum(string description, string[] values, string dflt = null)
        {
            // Values are copied into a new JArray in input order, which is the order in which
            // clients see the choices.
            JArray options = new JArray();
            foreach (string v in values) options.Add(v);
            JObject o = new JObject { ["type"] = "string", ["description"] = description, ["enum"] = options };
            if (dflt != null) o["default"] = dflt;
            return o;
        }

        /// <summary>
        /// Builds an enum string property whose choices are the names that LoadShared.EnumNames
        /// returns for T.
        /// </summary>
        private static JObject StrEnumOf<T>(string description) where T : struct
        {
            // Any exception, of any type, raised while listing the names or building the enum
            // falls back to a plain string property with the same description. The manifest still
            // builds in that case, but without the list of choices.
            try
            {
                return StrEnum(description, LoadShared.EnumNames<T>());
            }
            catch
            {
                return Str(description);
            }
        }

        // ---- space types / building types ---------------------------------------------------

        private static JObject TypeOp(string op, string what, bool space)
        {
            // The key of the id property depends on the space flag, so one property set serves
            // both kinds of type. The description built below makes the same choice of key.
            string idKey = space ? "spaceTypeId" : "buildingTypeId";
            // Properties shared by space types and building types. revitInstanceId is listed here,
            // but Schema drops it from required.
            JObject props = new JObject {
                ["revitInstanceId"] = Int(PidDesc),
                ["action"] = StrEnum("What to do.", new[] { "create", "edit", "delete" }),
                [idKey] = Int("edit / delete: the type. Or name."),
                ["name"] = Str("create: the new type's name. Otherwise the type, by name."),
                ["duplicateFrom"] = NumOrStr("create: copy this type's values (name or id)."),
                ["newName"] = Str("edit: rename."),
                ["heatingSetPoint"] = NumOrStr("Heating set point (temperature)."),
                ["coolingSetPoint"] = NumOrStr("Cooling set point (temperature)."),
                ["humidificationSetPointPercent"] = NumOrStr("Humidification set point, percent relative humidity 0–100."),
                ["dehumidificationSetPointPercent"] = NumOrStr("Dehumidification set point, percent relative humidity 0–100."),
                ["areaPerPerson"] = NumOrStr("Occupancy: area per person."),
                ["sensibleHeatGainPerPerson"] = NumOrStr("Sensible heat gain per person (Btu/h or W)."),
                ["latentHeatGainPerPerson"] = NumOrStr("Latent heat gain per person (Btu/h or W)."),
                ["lightingLoadDensity"] = NumOrStr("Lighting load density (e.g. '1.1 W/ft²')."),
                ["powerLoadDensity"] = NumOrStr("Power (equipment) load density."),
                ["plenumLightingPercent"] = NumOrStr("Plenum lighting contribution: share of lighting heat to the plenum, percent 0–100."),
                ["outdoorAirMethod"] = StrEnumOf<OutdoorAirFlowStandard>("How outdoor air is figured."),
                ["outdoorAirPerPerson"] = NumOrStr("Outdoor air per person (airflow)."),
                ["outdoorAirPerArea"] = NumOrStr("Outdoor air per area (airflow density)."),
                ["infiltrationAirflowPerArea"] = NumOrStr("Infiltration airflow per exterior wall area (e.g. '0.038 CFM/ft²', what Revit's own types have). A type created without duplicateFrom starts at 2.3, which Systems Analysis turns into a very large infiltration load: set it."),
                ["airChangesPerHour"] = Num("Outdoor air changes per hour."),
                ["occupancySchedule"] = NumOrStr("Occupancy schedule (name or id; choices: describe_load_settings sections ['space_types'] schedules)."),
                ["lightingSchedule"] = NumOrStr("Lighting schedule (name or id)."),
                ["powerSchedule"] = NumOrStr("Power (equipment) schedule (name or id)."),
                ["document"] = Str(DocDesc),
            };
            // Only space types take assignSpaceIds. Building types instead get opening and closing
            // times as 'HH:MM' text and an unoccupied cooling set point.
            if (space) props["assignSpaceIds"] = Arr("integer", "Spaces to give this space type.");
            else {
                props["openingTime"] = Str("Opening time 'HH:MM'.");
                props["closingTime"] = Str("Closing time 'HH:MM'.");
                props["unoccupiedCoolingSetPoint"] = NumOrStr("Unoccupied cooling set point (temperature).");
            }
            // The description fills in the synonyms, the id key, the delete refusal and the
            // returned keys according to the space flag. The required list reduces to action alone
            // because Schema removes revitInstanceId. Both examples are verbatim strings, in which
            // a doubled quote stands for one quote.
            return Op(
                op,
                $"{what} Also called: {(space ? "space type, room type, occupancy type" : "building type, occupancy, building use")}, set points, people, heat gain per person, lighting density, equipment density, outdoor air. " +
                $"action 'create' (name; duplicateFrom copies another's values), 'edit' ({(space ? "spaceTypeId" : "buildingTypeId")} or name; newName renames), 'delete'{(space ? " (refused while spaces use it)" : " (refused while Energy Settings uses it)")}. " +
                "Temperatures, areas, heat gains and densities are a number in the reporting unit (what describe_load_settings returns) or text with its unit ('72 °F', '200 ft²', '250 Btu/h', '1.1 W/ft²'); …Percent fields are percentages 0–100. " +
                "occupancySchedule / lightingSchedule / powerSchedule name one of the schedules in use (describe_load_settings sections ['space_types'] lists them). A NEW type has no schedules unless duplicateFrom (which copies them) or these fields give them, and Systems Analysis fails in EnergyPlus on any space using a type without them (the result's warning says so). One undo entry. " +
                $"Returns {{created?|before, after, warning?{(space ? ", assignedSpaceIds?" : "")}}} as describe_load_settings complete rows, or {{deleted}}.",
                Schema(props, "revitInstanceId", "action"),
                example: space
                    ? @"{""op"":""space_type"",""action"":""edit"",""name"":""Office - Enclosed"",""areaPerPerson"":150,""assignSpaceIds"":[12345]}"
                    : @"{""op"":""building_type"",""action"":""edit"",""name"":""Office"",""heatingSetPoint"":70,""coolingSetPoint"":75,""openingTime"":""07:00"",""closingTime"":""18:00""}");
        }

        // ---- shared option-description lines -------------------------------------------------

        private static JObject CopyDetailArg() =>
            StrEnum(
                "How much to return per new element. 'standard' (default) = a copies entry with sourceElementId, newElementId and location for each. 'ids' = newElementIds only. 'summary' = counts only, the cheapest for a large copy.",
                new[] { "standard", "ids", "summary" }, dflt: "standard");

        /// <summary>
        /// Description of an optional target view id. op is inserted as written at the start of the
        /// text. The sentence about deleted sources and changed ids is added only when op is
        /// exactly 'move', and the comparison is case-sensitive.
        /// </summary>
        private static string TargetViewIdDesc(string op)
            => $"Optional. {op} VIEW-SPECIFIC elements (text notes, tags, keynote circles and other detail items, detail lines, filled regions, dimensions) into this view at the same place, e.g. notes from a water plan to a gas plan (list_views). translation is then optional (default none) and shifts them in the new view. " +
               (op == "move" ? "The sources are deleted once copied, so the element ids change (newElementIds). " : "") +
               "Model elements are refused (kind NotViewSpecific).";

        /// <summary>
        /// The fields map argument. In the interpolated strings, doubled braces produce the literal
        /// text '{ fieldKey: value }'. describeToolName is inserted twice, so the text points to
        /// the tool that reports the labels.
        /// </summary>
        private static JObject FieldsArg(string describeToolName) =>
            Dict($"Map of {{ fieldKey: value }}. Each value may be the UI LABEL or the RAW value; matching is case-insensitive and IGNORES WHITESPACE, so a label can be passed back exactly as {describeToolName} reported it without counting spaces. " +
                 "That matters because some option lists are fixed-width table rows built for a dropdown — the wire/conductor rows, and the NEC rule labels that pad a code reference out to a column — and their padding is not a stable string. For those you may also pass just ONE COLUMN, e.g. \"(2) 250kcmil\" instead of the whole conductor row, provided it identifies exactly one option; when it matches several, the error lists those candidates rather than guessing. " +
                 $"An option that quotes the setting it inherits, \"Default (30)\" or \"Family default (16)\", can also be written as just \"Default\" / \"Family default\". Get valid keys and values from {describeToolName}.");

        /// <summary>
        /// Builds the returns description for bulk MEP set tools from the element noun id. notes
        /// controls two parts: a notes entry in the compact shape and a notes key in each full row.
        /// </summary>
        private static string MepSetReturns(string id, bool notes)
        {
            // id must not be empty, because its first character is upper-cased to form key names:
            // 'pipe' gives changedPipeIds and unchangedPipeIds, while an empty string makes id[0]
            // throw.
            string cap = char.ToUpperInvariant(id[0]) + id.Substring(1);
            // The note on sizing and vertical slope is added only when id equals 'pipe' exactly.
            // The collection key of the full form is id plus 's', as in pipes:[{pipeId, …}].
            return "Returns, with response 'compact' (the default): {requestedCount, updatedCount, response, changedCount, changed" + cap + "Ids, unchanged" + cap + "Ids, resulting?, resultingOmitted?, " +
                   (notes ? "notes?:[{" + id + "Id, notes}], " : "") +
                   "refittedFittingCount}. changed" + cap + "Ids are the ones whose reported state differs after the write (any field, a length moved by a re-made fitting included); unchanged" + cap + "Ids already had the values given. " +
                   "resulting groups the values each field this call set now has, with counts, e.g. {diameter:[{value:{value:2, unit:'in'}, count:40}]}" +
                   (id == "pipe" ? " (sizing settings under sizing.sizeLocked and so on; a vertical pipe's slopePercent is 'vertical')" : "") +
                   "; past 20 values for a field the rest are counted in resultingOmitted. With response 'full': {requestedCount, updatedCount, response, " + id + "s:[{" + id + "Id, before:{…}, after:{…}" +
                   (notes ? ", notes?" : "") +
                   "}], refittedFittings} — about 0.8 kB per element, so ask for it on a few, not a whole run.";
        }

        /// <summary>
        /// Response argument for bulk MEP set tools. id is spliced into the text unchanged, and
        /// 'compact' is both listed first and set as the default.
        /// </summary>
        private static JObject MepSetResponseArg(string id) =>
            StrEnum(
                "How much to return on SUCCESS. 'compact' (DEFAULT): counts, which " + id + "s changed and which already had the values, the resulting values grouped with counts, and notes — enough to check a bulk edit. " +
                "'full': ALSO every " + id + "'s before / after row and the re-made fittings with their new ids, about 0.8 kB per " + id + ". Failures are unaffected either way: any error rolls the whole call back and says why.",
                new[] { "compact", "full" }, dflt: "compact");

        /// <summary>
        /// Response argument for single-target set tools. fullClause names what 'full'
        /// re-describes, and it is inserted mid-sentence right after "re-describes".
        /// </summary>
        private static JObject ResponseArg(string fullClause) =>
            StrEnum(
                "How much to return on SUCCESS. 'compact' (DEFAULT): the target's identifying fields plus the `applied` summary and any recalc/warning signals — everything needed to verify the write landed. " +
                "'full': ALSO re-describes " + fullClause + ", which is a large payload to pay on every write when you are looping over many. " +
                "Validation is unaffected either way: an invalid value still fails the whole call and echoes the valid options in error.data, so nothing you need in order to correct a bad value depends on asking for 'full'.",
                new[] { "compact", "full" }, dflt: "compact");

        /// <summary>
        /// Detail-tier argument for describe tools. Each of the three tiers adds to the one before
        /// it. standardClause fills in what the standard tier covers, and the default is
        /// 'standard'.
        /// </summary>
        private static JObject DetailArg(string standardClause) =>
            StrEnum(
                "How much to return. Fields that don't apply to this element (e.g. Feeder 2 on a single-feed panel, transformer fields on a panel) are omitted at EVERY tier. " +
                "'standard' (default): " + standardClause + " — a lean readout: each field is just {key, label, unit?, current}, no option lists and no graphics block. " +
                "'complete': adds the remaining sections plus the current graphics block (same lean per-field shape) — a full state readout. " +
                "'edit': adds the per-field EDIT METADATA (kind, editable, allowFreeText, lockedReason, revitParameter, hasSideEffects) AND each choice field's valid options — use right before changing a value (set_* also echoes valid options on a bad value). " +
                "In any {label,value} pair, `value` is omitted when identical to `label` (fall back to label). " +
                "Labels are TRIMMED on the way out — several option lists are fixed-width dropdown rows (the wire/conductor table, the NEC rule labels) whose trailing padding varies by row — and set_* matches them ignoring whitespace, so a label read here can be passed straight back.",
                new[] { "standard", "complete", "edit" }, dflt: "standard");

        /// <summary>
        /// Projection argument, given as an array of field keys. The text sets out the contract the
        /// response follows: keys that do not apply go to fieldKeysNotApplicable and identity keys
        /// go to fieldKeysAlreadyPresent. These are the same keys that DescribeOut declares in the
        /// output shape.
        /// </summary>
        private static JObject FieldKeysArg(string describeToolName) =>
            Arr("string",
                "Optional projection: return ONLY these fields, by their `key`. Everything else is skipped, which is also why it is faster — the option lists of the fields you did not ask for are never built. " +
                "A survey that needs four values per element costs four fields instead of the whole field set. The keys are the `key` values from a `fields` entry; matching is case-insensitive. " +
                "Because naming a key is an explicit request, a projection also overrides the standard tier's hidden sections and includeDefaults: a key listed here comes back even when it is section-hidden or sitting at its default. " +
                "A key that does not apply to this particular element (a transformer field on a panel, Feeder 2 on a single-feed panel) has no value to report, so it is absent from `fields` and listed in `fieldKeysNotApplicable` instead. " +
                "The payload's own top-level identity keys (panelId / panelName / circuitNumber / instanceId and the like) are accepted here too and reported in `fieldKeysAlreadyPresent` — they are in every response already, so listing one next to the values a survey wants is not an error. " +
                "An unrecognized key IS an error (-32602 UnknownFieldKeys) carrying the valid keys in error.data.validFieldKeys, rather than a silently short response. " +
                "Omit the argument (or pass an empty array) for the whole field set — call " + describeToolName + " without it once to learn the keys.");

        /// <summary>
        /// Multi-id argument for edit tools, in which noun, singular and plural only shape the
        /// text. It sits beside the singular id and the edits array, and the text says to pass only
        /// one of the three.
        /// </summary>
        private static JObject EditIdsArg(string noun, string singular, string plural) =>
            Arr("integer",
                "ElementIds of SEVERAL " + noun + "s to give the SAME `fields` values, in one undo entry. Pass one of " + singular + " / " + plural + " / edits. " +
                "The whole call is a single undo entry, which is the main reason the multi form exists: N separate calls leave N undo entries and no way to tell where a sweep began.");

        /// <summary>
        /// Per-entry edits argument. Each array item is a closed object that must carry the
        /// singular id key and its own fields map. It is built through Schema and FieldsArg, so
        /// entries accept the same labels as the top-level form.
        /// </summary>
        private static JObject EditsArg(string noun, string singular, string describeToolName) =>
            ArrObj(
                Schema(new JObject {
                    [singular] = Int("ElementId of the " + noun + " this entry edits."),
                    ["fields"] = FieldsArg(describeToolName),
                }, singular, "fields"),
                "Per-" + noun + " values: one entry per " + noun + ", each with its own `fields`. The general form — use it when the " + noun + "s get DIFFERENT values. " +
                "Cannot be combined with " + singular + " / " + plural_of(singular) + " / fields.");

        /// <summary>
        /// Makes a plural by appending 's', so 'panelId' becomes 'panelIds'. This is the multi-id
        /// key named in the EditsArg text.
        /// </summary>
        private static string plural_of(string singular) => singular + "s";

        /// <summary>
        /// Multi-id argument for the parameter setter. The schema itself asks only for an array of
        /// integers.
        /// </summary>
        private static JObject SetParamIdsArg() =>
            Arr("integer",
                "ElementIds of SEVERAL elements to give the SAME `parameter` the same `value`, in one undo entry. Pass one of elementId / elementIds / edits. N separate calls leave N undo entries.");

        /// <summary>
        /// Per-element parameter writes. Each entry is closed and requires elementId and value.
        /// parameter stays optional, so a top-level parameter can serve every entry.
        /// </summary>
        private static JObject SetParamEditsArg() =>
            ArrObj(
                Schema(new JObject {
                    ["elementId"] = Int("ElementId of the element this entry writes."),
                    ["parameter"] = Str("The parameter for this entry. Optional when a top-level `parameter` names the one every entry uses."),
                    ["value"] = Str("This element's value, read the same way as the top-level `value`."),
                }, "elementId", "value"),
                "A value PER element: one entry per element, in one undo entry. Use it when the elements get DIFFERENT values or different parameters. Cannot be combined with elementId / elementIds / value. " +
                "The same parameter of the same element listed twice is refused (kind=DuplicateEdit) and nothing is written.");

        /// <summary>
        /// Flag for how a batch handles failure. Its false default is stated only in the text,
        /// because Bool writes no default key.
        /// </summary>
        private static JObject StopOnErrorArg(string noun) =>
            Bool("What to do when one " + noun + "'s edit fails. false (default): best effort — that " + noun + " gets an `error` on its row (carrying the per-field errors and their valid options) and the rest of the batch stands. " +
                 "true: the WHOLE batch is rolled back on the first failure, for edits that only make sense together; the response then carries rolledBack:true and every row is marked rolledBack, including the ones that had succeeded. " +
                 "Same choice, and the same reporting, as insert_family_instances_batch.");

        /// <summary>
        /// Multi-id argument for describe tools. collectionKey names the response array, which is
        /// the same key DescribeOut uses for its rows.
        /// </summary>
        private static JObject IdsArg(string noun, string collectionKey, string singular) =>
            Arr("integer",
                "ElementIds of SEVERAL " + noun + "s to describe in one call. Each becomes a row in `" + collectionKey + "`. " +
                "Pass this or " + singular + " (one id) — the response is the same shape either way, so a caller can standardise on this one. " +
                "Cost scales with the count: each " + noun + " is read individually, so pair it with fieldKeys / fieldShape:'lean' when describing many. " +
                "An id that does not resolve, or that is the wrong kind of element, is reported in its own bucket rather than failing the call.");

        /// <summary>
        /// Result cap. IntOrAll accepts either an integer or the string "all". According to the
        /// text, 50 applies when the cap is omitted and 0 returns only the counts. A cap of 10 over
        /// 30 resolved targets still reports totalCount 30.
        /// </summary>
        private static JObject DescribeMaxResultsArg(string noun) =>
            IntOrAll("How many " + noun + "s to describe. Default 50. A positive integer caps the list; 0 returns the counts only; \"all\" lifts the cap. " +
                     "When the list is shortened the response says so (`truncated`, `truncatedNote`) and `totalCount` stays true. The cap matters because the payload is per " + noun + ".");

        /// <summary>
        /// Argument for how much wrapper each field carries, with 'full' as the default. The text
        /// contrasts the two shapes: in 'lean' the value is always present, while in 'full' it is
        /// left out when it equals the label.
        /// </summary>
        private static JObject FieldShapeArg() =>
            StrEnum(
                "How much wrapper each field carries. The values are identical either way. " +
                "'full' (default): {key, label, current:{label, value?}, unit?} — `label` is the dialog's caption for the field and `current` nests the display string and the raw value. " +
                "'lean': {key, value, display?, unit?} — the caption is dropped and `current` is flattened. " +
                "On a typical panel read, caption plus nesting outweigh the values and 'lean' roughly halves a simple field; the caption is also a constant per key, so across many elements it is pure repetition. " +
                "Nothing that carries meaning is dropped: `unit` is the fixed unit the value is read and written in (the value is then a number), and `display` keeps the display string wherever it differs from the raw value — a mode label such as \"Calculated\" or \"Fixed\" over a resolved number, which is exactly where a bare key/value map would lose the point. " +
                "In 'lean', `value` is always present (it can be an empty string on a field whose display string is a mode with nothing resolved behind it), so unlike 'full' — where `value` is omitted when it equals `label` — there is no fall-back rule to apply. " +
                "Option lists and the edit-tier metadata are unaffected by this argument.",
                new[] { "full", "lean" }, dflt: "full");

        /// <summary>
        /// Flag for leaving out fields at their default. Its true default is stated only in the
        /// description. The text ties it to defaultsOmitted in DescribeOut's shape and says that
        /// fieldKeys takes precedence for the keys it names.
        /// </summary>
        private static JObject IncludeDefaultsArg() =>
            Bool("Default true. Set false to omit the fields that are sitting at their default, which on a typical panel is a third of them: an unset text field (mounting, enclosure, conduit run id, a description prefix), a zero building angle, or a field whose value is its declared default option — \"Same as phase\" on a neutral, \"Size automatically\" on a ground or conduit, the automatic OCP sizing options, and the \"Default (value)\" / \"Family default (value)\" forms that quote whatever the project or family setting resolves to. " +
                 "Absence then MEANS \"at default\": the response reports `defaultsOmitted` with the count, so a field missing from `fields` is at its default rather than missing from the element. " +
                 "What counts as a default is declared per field rather than guessed from how a value reads, so a real value that happens to look like a default is never hidden — a Revit family type actually named \"Default\" stays in the payload — and a mode label such as \"Calculated\" or \"Set in family\" is kept because it carries the resolved number in current.value. " +
                 "The trade-off runs the other way instead: a field whose registry has not declared a default is simply never dropped. fieldKeys wins over this argument for the keys it names.");

        /// <summary>
        /// Integer property. Unlike Num, the JSON Schema type integer rejects fractional numbers.
        /// </summary>
        private static JObject Int(string description) =>
            new JObject { ["type"] = "integer", ["description"] = description };

        /// <summary>
        /// Integer that may also be JSON null, written as a type union.
        /// </summary>
        private static JObject NullableInt(string description) =>
            new JObject { ["type"] = new JArray("integer", "null"), ["description"] = description };

        /// <summary>
        /// Argument object that selects a breaker and its trip settings.
        /// </summary>
        private static JObject BreakerCurveArg()
        {
            // leaf accepts either an integer id or a text name through a type union. The five
            // settings share one builder and differ only in their label.
            JObject props = new JObject {
                ["leaf"] = new JObject {
                    ["type"] = new JArray("integer", "string"),
                    ["description"] = "The breaker: a leafId from describe_breaker_curve's catalog or search_breaker_catalog, or a name / 'manufacturer series name' words matching exactly one breaker that fits. Omit to keep the stored breaker and change only settings.",
                },
                ["ltDelay"] = BreakerSetting("Long-time delay"),
                ["stPickup"] = BreakerSetting("Short-time pickup"),
                ["stDelay"] = BreakerSetting("Short-time delay"),
                ["i2t"] = BreakerSetting("I2t (also 'on' / 'off')"),
                ["instPickup"] = BreakerSetting("Instantaneous pickup"),
            };
            // Schema is called with no required keys, so every property may be omitted, leaf
            // included, which lets a call change only the settings. Unknown keys are still
            // rejected.
            JObject schema = Schema(props);
            // Schema writes no description, so one is added to the returned object afterwards.
            schema["description"] = "The breaker to select and its settings, e.g. {\"leaf\": 1234, \"ltDelay\": \"4\", \"instPickup\": 10}.";
            return schema;
        }

        /// <summary>
        /// Accepts an integer or a string, which lets the value "all" sit beside numeric caps. The
        /// schema does not limit which strings are allowed.
        /// </summary>
        private static JObject IntOrAll(string description) =>
            new JObject { ["type"] = new JArray { "integer", "string" }, ["description"] = description };

        private static JObject Bool(string description) =>
            new JObject { ["type"] = "boolean", ["description"] = description };

        /// <summary>
        /// The JSON Schema type number accepts fractional values as well as whole ones.
        /// </summary>
        private static JObject Num(string description) =>
            new JObject { ["type"] = "number", ["description"] = description };

        /// <summary>
        /// Number or string, so a value can arrive as a bare number in the reporting unit or as
        /// text with its unit, such as 72 or '72 °F'.
        /// </summary>
        private static JObject NumOrStr(string description) =>
            new JObject { ["type"] = new JArray("number", "string"), ["description"] = description };

        /// <summary>
        /// Array whose items all have one type, so Arr("integer", …) gives items {type: integer}.
        /// </summary>
        private static JObject Arr(string itemType, string description) =>
            new JObject {
                ["type"] = "array",
                ["description"] = description,
                ["items"] = new JObject { ["type"] = itemType },
            };
    }
}
