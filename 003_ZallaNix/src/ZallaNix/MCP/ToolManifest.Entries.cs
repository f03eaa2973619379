/*
 * Builds the JSON records that describe each tool and the JSON Schema fragments that describe tool
 * results. Entry assembles one tool's record from its name, description, hint flags, input schema
 * and optional extras, and TitleFor derives the record's readable title from the
 * underscore-separated name. The Out helpers compose schemas bottom-up: OutTyped makes a bare
 * typed property, its thin wrappers fix the type, and OutArr, OutNullable and OutNumOrStr extend
 * that fragment in place. Out wraps a property map into an object schema with its required list,
 * and WithOut merges extra properties into an existing object schema. SizePipesOut, CircuitOut and
 * FieldOut nest these calls into the result schemas for pipe sizing, circuits and dialog fields,
 * and each call builds a new tree.
 */
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Splits the name on underscores and capitalises each word. A word found in _titleCasing
        /// takes the spelling stored there, and any other word gets only its first character
        /// upper-cased, with the rest kept as written. For example, "list_circuits" becomes "List
        /// Circuits" when neither word is in _titleCasing.
        /// </summary>
        private static string TitleFor(string name)
        {
            // A null or empty name is returned unchanged, so Split is never called on null and no
            // title is invented.
            if (string.IsNullOrEmpty(name)) return name;

            var words = new System.Collections.Generic.List<string>();
            foreach (var seg in name.Split('_'))
            {
                // Leading, trailing or doubled underscores produce empty segments, as in "a__b".
                // Skipping them keeps seg[0] from throwing and keeps double spaces out of the
                // title.
                if (seg.Length == 0) continue;
                string known;
                // The lookup keys on the whole raw segment. Only segments that miss it fall
                // through to the first-letter rule.
                words.Add(_titleCasing.TryGetValue(seg, out known)
                    ? known
                    : char.ToUpperInvariant(seg[0]) + seg.Substring(1));
            }
            // Words are joined with single spaces. A name made only of underscores yields an empty
            // title.
            return string.Join(" ", words);
        }

        /// <summary>
        /// Every record gets name, title, description, inputSchema, readOnly, destructive,
        /// idempotent and openWorld. idempotent is true for every read-only tool, and for a write
        /// tool only when its exact name is in _idempotentWriteTools. openWorld is false on every
        /// record. The optional arguments add keys only when they carry something, so a tool
        /// without them produces a record without those keys rather than one holding nulls or
        /// zeros.
        /// </summary>
        private static JObject Entry(
            string name,
            string description,
            bool readOnly,
            bool destructive,
            JObject inputSchema,
            double timeoutSeconds = 0,
            JObject outputSchema = null,
            ToolGate gate = ToolGate.None,
            FeatureFlag? feature = null)
        {
            // idempotent: the MCP hint for "calling twice with the same arguments leaves
            // the environment where the first call put it". Every read qualifies.
            var entry = new JObject
            {
                ["name"] = name,
                ["title"] = TitleFor(name),
                ["description"] = description,
                ["inputSchema"] = inputSchema,
                ["readOnly"] = readOnly,
                ["destructive"] = destructive,
                ["idempotent"] = readOnly || _idempotentWriteTools.Contains(name),
                ["openWorld"] = false
            };
            // With no output schema, the record has no outputSchema key at all.
            if (outputSchema != null) entry["outputSchema"] = outputSchema;
            // Only a positive timeout is written. The default 0 and any negative value leave the
            // key out, while 30 is stored as the number 30.
            if (timeoutSeconds > 0) entry["timeoutSeconds"] = timeoutSeconds;

            // The gate is stored as its integer value under GateKey, and ToolGate.None writes
            // nothing.
            if (gate != ToolGate.None) entry[GateKey] = (int)gate;
            // The test is HasValue, not the value itself, so a flag whose integer value is 0 is
            // still written under FeatureKey. Only a null feature leaves the key out.
            if (feature.HasValue) entry[FeatureKey] = (int)feature.Value;

            return entry;
        }

        // ---- Output schemas ---------------------------------------------

        private static JObject WithOut(JObject baseSchema, JObject extraProperties)
        {
            // Changes baseSchema's own properties object and returns the same baseSchema, with no
            // copy made. baseSchema must carry a "properties" object: if the key is absent, the
            // null cast makes the assignment below throw.
            var properties = (JObject)baseSchema["properties"];
            // An extra property with the same name as an existing one replaces it. The "required"
            // list is left as it was, so added properties are optional unless they are already
            // named there.
            foreach (var prop in extraProperties) properties[prop.Key] = prop.Value;
            return baseSchema;
        }

        /// <summary>
        /// Produces {type:"object", properties, required}. "required" is always present, as an
        /// empty array when no names are passed. The names are not checked against the properties.
        /// For example, Out(props, "dryRun") gives required ["dryRun"].
        /// </summary>
        private static JObject Out(JObject properties, params string[] required)
        {
            // Each name is added as a JSON string in the order given.
            var req = new JArray();
            foreach (var r in required) req.Add(r);

            return new JObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = req
            };
        }

        /// <summary>
        /// The description key is added only when the text is non-empty. So OutStr() and OutStr("")
        /// both give just {type:"string"}, which is why many properties below pass "".
        /// </summary>
        private static JObject OutTyped(string type, string description) =>
            string.IsNullOrEmpty(description)
                ? new JObject { ["type"] = type }
                : new JObject { ["type"] = type, ["description"] = description };

        /// <summary>
        /// These four wrappers differ only in the JSON type name passed to OutTyped. Their default
        /// description of "" means no description key.
        /// </summary>
        private static JObject OutInt(string description = "") => OutTyped("integer", description);
        private static JObject OutStr(string description = "") => OutTyped("string", description);
        private static JObject OutBool(string description = "") => OutTyped("boolean", description);
        private static JObject OutNum(string description = "") => OutTyped("number", description);

        /// <summary>
        /// Builds through OutTyped so the description rule is shared, then overwrites the single
        /// type with the pair ["number","string"].
        /// </summary>
        private static JObject OutNumOrStr(string description = "")
        {
            var schema = OutTyped("string", description);
            // This result's type is an array, so it must not be passed to OutNullable, which reads
            // the type as one string.
            schema["type"] = new JArray { "number", "string" };
            return schema;
        }

        /// <summary>
        /// The array's items schema is required. The description follows OutTyped's rule, so
        /// OutArr(items) has no description.
        /// </summary>
        private static JObject OutArr(JObject items, string description = "")
        {
            var schema = OutTyped("array", description);
            schema["items"] = items;
            return schema;
        }

        /// <summary>
        /// Turns a single type into [type, "null"] on the same object, keeping any description. For
        /// example, OutNullable(OutStr()) becomes {type:["string","null"]}.
        /// </summary>
        private static JObject OutNullable(JObject schema)
        {
            // The cast to string expects a single type name, as OutTyped and its wrappers produce.
            // An array type from OutNumOrStr does not fit that cast.
            schema["type"] = new JArray { (string)schema["type"], "null" };
            return schema;
        }

        /// <summary>
        /// Result schema for pipe sizing. wdc adds one key to each pipe item and two keys to the
        /// summary. Only the top-level "dryRun" is listed as required. The item, summary, source
        /// and applied objects are wrapped by Out with no names, so every property inside them is
        /// optional.
        /// </summary>
        private static JObject SizePipesOut(bool wdc)
        {
            // Schema of one pipe's row. It is wrapped into an object schema and used as the items
            // of "pipes" at the end.
            var item = new JObject
            {
                ["pipeId"] = OutInt(),
                ["systemType"] = OutNullable(OutStr()),
                ["role"] = OutStr("'vent' on a vent pipe, sized from the vent's end."),
                ["loads"] = new JObject { ["type"] = "object", ["description"] = "{category: total} on this pipe." },
                ["baseLoad"] = OutNum("The total in the sizing unit, after every conversion."),
                ["table"] = OutNullable(OutStr("The sizing table's name; null with none.")),
                ["column"] = OutStr("horizontal | vertical."),
                ["sizeBefore"] = OutSize(""),
                ["sizeAfter"] = OutSize(""),
                ["changes"] = OutBool(),
                ["governedBy"] = OutStr("table | downstream | lookupMinimum | locked | overflow | connector | drainFraction | emptyBranch (no fixture past it, as at a cleanout or cap: the size of the pipe it branches from) | noTable."),
                ["flowParameters"] = new JObject
                {
                    ["type"] = "object",
                    ["description"] = "What apply writes: ABIM_Flow (the number, in the sizing unit), ABIM_FlowLabel, ABIM_FlowStep1Label?, ABIM_FlowStep2Label? (an empty step left out)."
                },
                ["overflow"] = OutBool("The load is beyond the table's largest Standard Size."),
                ["notInSegment"] = OutBool(),
                ["sizeProposed"] = OutSize("The size the table gives, not in the pipe's segment."),
                ["flushValve"] = OutBool("Serves a flush valve fixture: hunter categories used the flush valve points."),
                ["drainServed"] = OutSize("A vent: the drain size a table's minDrainFraction is of."),
                ["lengthFeet"] = OutNum(),
                ["lengthMeters"] = OutNum(),
                ["developedLengthFeet"] = OutNum("From the source through this pipe to the farthest fixture beyond it: what a length-based (gas) table is chosen by."),
                ["developedLengthMeters"] = OutNum("As developedLengthFeet, in a metric document."),
                ["angle"] = OutNum("Degrees from horizontal; at its table's verticalAngle or steeper the pipe uses the vertical column."),
                ["fixtureCount"] = OutInt(),
                ["ring"] = OutInt("Index in summary.rings: sized for the whole ring's load."),
                ["sizeLocked"] = OutBool(),
                ["tableSetOnPipe"] = OutBool(),
                ["tableDefaulted"] = OutBool(),
                ["notes"] = OutArr(new JObject { ["type"] = "string" })
            };

            // Added only when wdc is true, so a schema built with false does not describe the
            // property at all.
            if (wdc) item["waterDemand"] = OutBool("The Water Demand Calculator gave its load.");

            // Run-wide findings, mostly lists of element ids, plus grouped records that each carry
            // a count and the ids involved.
            var summary = new JObject
            {
                ["noTablePipeIds"] = OutIds("The first pipe of each part of the run with no sizing table: its pipes keep their size."),
                ["defaultTablePipeIds"] = OutIds("Sized with the only active table for the system type and segment, none being set."),
                ["overflowCount"] = OutInt(),
                ["overflowPipeIds"] = OutIds(""),
                ["notInSegmentPipeIds"] = OutIds(""),
                ["beyondCurve"] = OutArr(Out(new JObject { ["curve"] = OutStr(), ["pipeIds"] = OutIds("") }), "Fixture units past the demand curve's last point."),
                ["fixturesWithoutLoad"] = OutFixtures("Add nothing: no value for any of the run's load categories."),
                ["fixturesWithoutTotal"] = OutFixtures("Served on both sides with no total for a name both sides carry."),
                ["connectorsWithoutValues"] = OutFixtures("The family has values, but none match this type or connector."),
                ["fixturesNotSetUp"] = OutFixtures("The family has no DorleRa values: set them with edit_connector_loads."),

                ["unreadParameters"] = OutArr(Out(new JObject
                {
                    ["family"] = OutNullable(OutStr()),
                    ["type"] = OutNullable(OutStr()),
                    ["connector"] = OutNullable(OutStr()),
                    ["name"] = OutNullable(OutStr()),
                    ["parameter"] = OutNullable(OutStr()),
                    ["count"] = OutInt(),
                    ["elementIds"] = OutIds("")
                }), "Loads based on a parameter the fixture has no number in."),

                ["unmatchedValues"] = OutArr(Out(new JObject
                {
                    ["name"] = OutNullable(OutStr()),
                    ["systemType"] = OutNullable(OutStr()),
                    ["family"] = OutNullable(OutStr()),
                    ["type"] = OutNullable(OutStr()),
                    ["count"] = OutInt(),
                    ["elementIds"] = OutIds("")
                }), "Names the system type has no load category for: they add nothing."),

                ["connectorsOnOtherSystem"] = OutArr(Out(new JObject
                {
                    ["family"] = OutNullable(OutStr()),
                    ["type"] = OutNullable(OutStr()),
                    ["connector"] = OutNullable(OutStr()),
                    ["connectorSystem"] = OutNullable(OutStr()),
                    ["systemType"] = OutNullable(OutStr()),
                    ["count"] = OutInt(),
                    ["elementIds"] = OutIds("")
                }), "Fixture connectors of another system classification than the pipe they are piped to: their loads are counted, but the connection is probably drawn wrong."),

                ["unconnectedFixtures"] = OutFixtures("Within 5 ft of the run with an open connector of its classification, not reached: a missing load."),

                ["standInsOutOfDate"] = OutArr(Out(new JObject
                {
                    ["family"] = OutNullable(OutStr()),
                    ["type"] = OutNullable(OutStr()),
                    ["findings"] = OutArr(new JObject { ["type"] = "string" }),
                    ["count"] = OutInt(),
                    ["standInIds"] = OutIds("")
                })),

                ["linkedFixturesWithoutStandIn"] = OutArr(
                    Out(new JObject
                    {
                        ["linkInstanceId"] = OutInt(),
                        ["family"] = OutNullable(OutStr()),
                        ["type"] = OutNullable(OutStr()),
                        ["count"] = OutInt(),
                        ["linkedElementIds"] = OutIds("")
                    })),

                ["passedThrough"] = OutIds(""),
                ["flexPipeIds"] = OutIds(""),
                ["openEndElementIds"] = OutIds(""),
                ["otherSystemElementIds"] = OutIds("Where the walk met another system and stopped."),
                ["recirculationPipeIds"] = OutIds("Marked recirculation where the walk reached them: left out."),

                ["rings"] = OutArr(Out(new JObject
                {
                    ["pipeIds"] = OutIds(""),
                    ["elementIds"] = OutIds("With its fittings.")
                })),

                ["ventEndElementIds"] = OutIds(""),
                ["ventsWithoutEnd"] = OutIds(""),
                ["ventsNotSized"] = OutIds(""),

                ["noVent"] = Out(new JObject
                {
                    ["note"] = OutStr(),
                    ["sanitaryOpenAtTop"] = OutIds("")
                })
            };

            // The same flag adds two summary keys, so the two wdc branches together keep the item
            // and summary schemas consistent with each other.
            if (wdc)
            {
                summary["waterDemandEstimated"] = OutIds("Sized by the Water Demand Calculator, NOT BUILT YET: every fixture flowing at once.");
                summary["waterDemandEstimatedNote"] = OutStr();
            }

            // Describes what an apply pass changed or could not change. Several lists of refused
            // pipes or locked elements carry both the affected pipe ids and the sizes those pipes
            // kept.
            var applied = new JObject
            {
                ["resizedCount"] = OutInt(),
                ["refittedFittingCount"] = OutInt(),
                ["refittedFittings"] = OutArr(Out(new JObject
                {
                    ["oldFittingId"] = OutInt(),
                    ["newFittingId"] = OutInt(),
                    ["kind"] = OutStr(),
                    ["removedTransitionIds"] = OutIds("")
                })),
                ["refittedFittingsTruncated"] = OutBool(),
                ["mergedPipes"] = OutArr(Out(new JObject
                {
                    ["pipeId"] = OutInt(),
                    ["mergedInto"] = OutInt(),
                    ["hadSizingSettings"] = OutBool()
                })),
                ["fittingsNotRemade"] = OutArr(Out(new JObject
                {
                    ["fittingId"] = OutInt(),
                    ["kind"] = OutStr(),
                    ["pipeIdsKeptSize"] = OutIds(""),
                    ["pipesKeptSize"] = OutKeptSizes(),
                    ["reason"] = OutStr()
                })),
                ["fittingsNotRemadeNote"] = OutStr(),
                ["pipesRefused"] = OutArr(Out(new JObject
                {
                    ["pipeId"] = OutInt(),
                    ["lengthFeet"] = OutNum(),
                    ["lengthMeters"] = OutNum(),
                    ["pipeIdsKeptSize"] = OutIds(""),
                    ["pipesKeptSize"] = OutKeptSizes(),
                    ["reason"] = OutStr()
                })),
                ["pipesRefusedNote"] = OutStr(),
                ["keptUndersizedPipeIds"] = OutIds("Kept a size SMALLER than the table gives: they need attention."),
                ["keptOversizedPipeIds"] = OutIds("Kept a larger size, which carries the load."),
                ["keptSizeNote"] = OutStr(),
                ["sizeNotTaken"] = OutArr(Out(new JObject
                {
                    ["pipeId"] = OutInt(),
                    ["sizeWanted"] = OutSize(""),
                    ["sizeNow"] = OutSize("")
                })),
                ["segmentChanged"] = OutArr(Out(new JObject
                {
                    ["pipeId"] = OutInt(),
                    ["segmentBefore"] = OutNullable(OutStr()),
                    ["segmentNow"] = OutNullable(OutStr())
                })),
                ["segmentChangedNote"] = OutStr(),
                ["flowsNotWritten"] = OutStr("Why the flow parameters were not written; the sizes were."),
                ["notModifiableCount"] = OutInt(),
                ["notModifiable"] = OutArr(Out(new JObject
                {
                    ["elementId"] = OutInt(),
                    ["name"] = OutStr(),
                    ["owner"] = OutStr("The user who has it; '' when none does (changed in central, or in a group)."),
                    ["reason"] = OutStr(),
                    ["pipeIdsKeptSize"] = OutIds(""),
                    ["pipesKeptSize"] = OutKeptSizes(),
                    ["loadsAndFlowsNotSaved"] = OutBool()
                })),
                ["notModifiableNote"] = OutStr(),
                ["warnings"] = OutArr(new JObject())
            };

            // The top-level result joins the pieces above. item, summary and applied are each
            // wrapped by Out here, while source, systemTypes and the rest are built inline.
            return Out(new JObject
            {
                ["dryRun"] = OutBool(),

                ["source"] = Out(new JObject
                {
                    ["role"] = OutStr("source | outlet."),
                    ["rule"] = OutStr(),
                    ["elementId"] = OutInt(),
                    ["category"] = OutNullable(OutStr()),
                    ["name"] = OutNullable(OutStr())
                }),

                ["systemTypes"] = OutArr(Out(new JObject
                {
                    ["systemTypeId"] = OutInt(),
                    ["name"] = OutNullable(OutStr()),
                    ["classification"] = OutStr(),
                    ["baseLoadUnit"] = OutStr("The sizing unit.")
                })),

                ["startNotReached"] = OutStr(),
                ["loopElementIds"] = OutIds("A loop in a drain or vent: nothing is sized."),

                ["note"] = OutStr(),

                ["pipeCount"] = OutInt(),
                ["changeCount"] = OutInt(),
                ["fixtureCount"] = OutInt(),

                ["pipes"] = OutArr(Out(item), "From the source (or outlet) out, then the vents from their ends; maxResults of them."),

                ["summary"] = Out(summary),
                ["pipeIdsNotInRun"] = OutIds(""),
                ["applied"] = Out(applied),

                ["notes"] = OutArr(new JObject { ["type"] = "string" }, "One per summary list present, saying what to do about it.")
            }, "dryRun");
        }


        // ---- Circuit outputSchema -------------------------------------------
        private static JObject CircuitOut() => Out(new JObject
        {
            ["circuitId"] = OutInt(),
            ["systemType"] = OutStr("Revit ElectricalSystemType."),
            ["circuitNumber"] = OutStr(),
            ["dmCircuitLabel"] = OutStr("FireBIM / DataBIM: DorleRa's own circuit label (type label + per-type number, e.g. 'DATA 8') -- what Circuit Edit, schedules, the riser and device addresses show. circuitNumber is Revit's slot number and can differ. Absent without a panel, on spares / spaces, and in ElectroBIM."),
            ["connectedToPanel"] = OutBool("Whether a panel actually feeds it."),
            ["panelId"] = OutNullable(OutInt("Null when unassigned.")),
            ["panelName"] = OutNullable(OutStr("Null when unassigned.")),
            ["name"] = OutStr(),
            ["elementCount"] = OutInt(),

            // Omitted by list_circuits unless detail is 'complete'.
            ["elementIds"] = OutArr(new JObject { ["type"] = "integer" }, "Omitted by list_circuits unless detail='complete'; always present on single-circuit results.")
        }, "circuitId", "connectedToPanel");


        // ---- Field outputSchema ----------------------------------------------
        private static JObject FieldOut()
        {
            // The current value of a field: only label is required, and value may be a number or a
            // string.
            var current = Out(new JObject
            {
                ["label"] = OutStr(),
                ["value"] = OutNumOrStr("A number in `unit` when the field has one; otherwise omitted when identical to label.")
            }, "label");

            // One choice of an enum-like field. Only label is required, and isDefault marks the
            // option that means the field is at its default.
            var option = Out(new JObject
            {
                ["label"] = OutStr(),
                ["value"] = OutStr("Omitted when identical to label."),
                ["isDefault"] = OutBool("True on the option that means the field is at its default: \"Default (30)\", \"Family default (No)\", \"Same as phase\", \"Size automatically\". False on every option of a field that declares no default.")
            }, "label");

            // Only key is required. label, value and display exist in just one fieldShape, and
            // options only for choice fields, so none of them can be listed as required. "current"
            // and "options" reuse the two sub-schemas built above.
            return Out(new JObject
            {
                ["key"] = OutStr("Pass this to the matching set_* tool."),

                // fieldShape:'full' only.
                ["label"] = OutStr("The dialog's caption for the field. fieldShape:'full' only — 'lean' drops it."),

                ["unit"] = OutStr("The fixed unit the value is reported and written in; the value is then a number."),

                // fieldShape:'lean' only: the raw value, flattened out of `current`.
                ["value"] = OutNumOrStr("fieldShape:'lean' only: the raw value, flattened out of `current` — a number in `unit` when the field has one. Always present in that shape (possibly an empty string), so there is no fall-back rule."),

                // fieldShape:'lean' only; present only where it differs from `value`.
                ["display"] = OutStr("fieldShape:'lean' only: the display string, present only where it differs from `value` (a mode label such as \"Calculated\" over a resolved number)."),

                ["current"] = current,
                ["kind"] = OutStr("Enum|Text|Number|Bool|Calculated|ReadOnly."),
                ["editable"] = OutBool(),
                ["lockedReason"] = OutStr(),
                ["allowFreeText"] = OutBool(),
                ["revitParameter"] = OutStr(),
                ["hasSideEffects"] = OutBool(),
                ["options"] = OutArr(option, "Choice fields, edit tier only. Unaffected by fieldShape.")
            }, "key");
        }
    }
}
