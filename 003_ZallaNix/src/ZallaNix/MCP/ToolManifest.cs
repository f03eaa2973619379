/*
 * Builds the MCP tools/list payload and answers per-tool policy questions by tool name. Build
 * walks the tool objects from BuildList, drops each one whose `_gate` or `_feature` marker says it
 * is closed or switched off, and strips those markers and `_ops` so they never appear in the
 * payload. GateOf, IsFeatureOff, IsKnownTool, IsReadOnlyTool, ChangesModel and TimeoutSecondsFor
 * look a name up in per-name tables of this partial class. A null or unlisted name gets a fixed
 * fallback rather than an error. The string constants are reusable text for tool and argument
 * descriptions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZallaNix.Customization;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The tool manifest served by the MCP bridge; <see cref="Build"/> returns the `tools/list` payload.
    /// </summary>
    internal static partial class ToolManifest
    {
        /// <summary>
        /// Compile-time flag with no reader in this part of the class; being const, any branch on
        /// it is fixed when the code is built.
        /// </summary>
        const bool McpFirst = true;
        const string PidDesc = "Process ID returned by get_running_revit_instances.";
        /// <summary>
        /// Starts with "; " so it can be appended directly after another argument description,
        /// continuing that sentence about a breaker's sizeA value.
        /// </summary>
        const string InstanceBreakerCurveHint =
            "; for an INSTANCE breaker pass sizeA = its type's American breaker frame (CLTF rating_amp_aic, " +
            "3475 max on CLT lines), NOT the branch-wire ampacity — a breaker is never smaller than its conductors, " +
            "and both X-Rayed circuits showed the Revit wire-size table undershooting the real breaker (600 wire, " +
            "2000 breaker) (PLAN panel.md F23; the DM.EC equipment-curve picker cannot know Schneider frame ratings)";
        /// <summary>
        /// Text for the `document` argument: the caller may omit it only while a single project is
        /// open, and with several open the call is refused with a list of the open documents.
        /// </summary>
        const string DocDesc =
            "Target a specific open document by title or full file path (from list_documents). " +
            "Optional only when exactly one project is open; REQUIRED when multiple documents are open " +
            "(omitting it then returns an error listing them).";
        // Shared-parameter file override for a single call.
        const string SharedFileArgDesc =
            "Absolute path to a shared-parameter .txt to use FOR THIS CALL ONLY — it is applied, used, and the " +
            "session's previous shared-parameter file is put back afterwards (the response says so). Omit to use " +
            "whatever file the session currently has set (manage_parameters op set_shared_file, or Revit's " +
            "Manage > Shared Parameters). Prefer this over relying on a previous set: DorleRa's own " +
            "commands temporarily repoint that global setting, so it may not be what you left it as. Pass the " +
            "word 'DorleRa' instead of a path to use this product's own bundled shared-parameter file — " +
            "the one whose GUIDs DorleRa binds and writes — located automatically (its name varies by " +
            "product and Revit year). It can be read and loaded from, but manage_parameters op create_shared " +
            "refuses it: it is shipped product data.";
        // A family open as a document.
        const string FamilyDocDesc =
            "The open family document to act on: its title, its owner-family name, or its full path (from " +
            "list_documents, which flags isFamily, or from manage_families ops open_from_project / open_from_disk). " +
            "Optional when exactly one family document is open.";
        /// <summary>
        /// Text for the family-document argument on general-purpose tools; it must not be combined
        /// with `document`, and ids it yields are only meaningful inside that family document.
        /// </summary>
        const string FamilyDocOnGenericDesc =
            "Target an open FAMILY document instead of a project: its title, owner-family name, or full path. " +
            "Use this to inspect what is inside a family you are editing (its geometry, reference planes, nested " +
            "instances, connectors). Element ids returned are ids in THAT family document and mean nothing in a " +
            "project. A family has no levels and no phases, and while it is open in the background it has no " +
            "active view. Pass this OR `document`, not both.";
        // Explicit bypass for the wire-network merge refusal.
        const string MergeArgDesc =
            "Accept a wire-network merge instead of refusing it. Default false: if Revit pulls MORE elements onto the " +
            "circuit than you requested (because wires connect them to devices on other circuits), the operation is rolled " +
            "back and errors -32003 kind=WireNetworkMerge. Set true ONLY when combining those circuits is the actual intent " +
            "— the result then reports mergedInElementIds and sets recalculateNeeded=true, and the emptied source circuits " +
            "remain as spares occupying their panel slots.";
        /// <summary>
        /// Guidance telling callers to change circuit labels through edit_riser ops instead of
        /// writing the fields directly, because those ops go through the applied graphics.
        /// </summary>
        const string DmCircuitLabelNote =
            "To REWRITE an existing circuit's label byte-compatibly with DorleRa, use edit_riser circuit<-> ops (set_rows " +
            "for x,y,legIndex; set_load, also for circuitName, for x,y,loadVA) — they write these exact fields via the " +
            "DM-applied graphics, with no direct-write path. circuitName prints only when the circuit HAS a DM graphic (then it " +
            "is the name stored on that graphic, which edit_riser lists); a circuit without one shows circuitLabel.";
        // one_line_generate scaleOverride description.
        const string ScaleOverrideDesc =
            "Draw even though the target drafting view's scale is not 1:12. Default false: DorleRa's stock " +
            "one-line / riser graphics are drawn for 1:12, so at any other scale the call is refused with -32003 " +
            "(kind=ViewScaleNotSet) and NOTHING is drawn — the fix is normally to set the view's scale to 1:12 and " +
            "call again. Set true only when the current scale is deliberate (e.g. custom graphics sized for it); " +
            "the result then carries a scaleWarning saying the diagram was drawn at a non-standard scale.";
        /// <summary>
        /// Comma-separated tool names, kept as one string so it can be spliced into descriptions as
        /// plain text.
        /// </summary>
        const string DescribeFieldToolNames =
            "query_model, describe_one_line_view, edit_riser, edit_calc_schedules, delete_one_line, " +
            "one_line_generate, one_line_set_graphics";
        /// <summary>
        /// A single tool name, kept as a string for splicing into description text in the same way
        /// as the lists around it.
        /// </summary>
        const string ElementDataReadBackTools =
            "describe_circuit";
        const string ElementDataPanelNote =
            "";
        const string ElementDataBreakerNote =
            "";
        /// <summary>
        /// The short phrases from here on are fragments spliced into longer descriptions, so one
        /// wording is shared by every tool that uses it.
        /// </summary>
        const string DraftingViewTools = "edit_riser, edit_calc_schedules";
        const string AsyncJobTools = "recalculate or edit_riser op insert_circuit";
        const string RecomputedResults = "breaker, wire size, callout, voltage drop and fault";
        const string RecomputedResultsList = "breaker / wire size / voltage drop / fault";
        const string EditRecomputedResults = "wire size, breaker, voltage drop";
        const string DeviceDiagramToggle = "single-line display toggle";
        const string FamilySetParamComputedNote = "";
        const string CreateCircuitRatingNote = "";
        /// <summary>
        /// Ends with a trailing space so the next fragment can follow it with no separator added.
        /// </summary>
        const string FamilyConnectorLinkHint =
            "A connector field whose associatedFamilyParameter is null holds a FIXED number in the family, so editing " +
            "a family parameter of the same name changes nothing on that connector. ";
        /// <summary>
        /// Property names a tool object carries for filtering only; Build reads them and removes
        /// them before the object is returned.
        /// </summary>
        const string GateKey = "_gate";
        const string FeatureKey = "_feature";

        /// <summary>
        /// The longest a call may take, in seconds, for a tool without a timeout of its own.
        /// </summary>
        public const double DefaultTimeoutSeconds = 60.0;

        /// <summary>
        /// Describes the dry-run result shape for diagram generation: everything is drawn and then
        /// rolled back, and the measured extents and overlaps let a caller pick a location before
        /// the real run.
        /// </summary>
        const string GenerateDryRunDesc =
            "Preview only: draw the diagram, measure it, and roll it all back (nothing is left on the view; it takes as long as " +
            "drawing). lastResult then has dryRun:true, no created ids, and insertionPoint, extents{min,max} and size{width,height} " +
            "of everything the run would draw (labels included), extentsFromInsertion " +
            "(that box relative to the insertion point, so it can be placed anywhere: new extents = location + " +
            "extentsFromInsertion), overlapCount and overlaps:[{elementId, category, box}] " +
            "(existing elements on the view it would overlap, at most 50; the starting symbol, when already drawn, is not counted), " +
            "graphicIssues:[{issue ('TypeSubstituted'|'DeviceSkipped'|'FeederPlainSegment'|'FeederIdMissing'), element?, graphic, type, substitutedType?}] " +
            "(configured graphics the run could not find — fix them with set_single_line_graphics before drawing), locationAssumed " +
            "(true when location was omitted and (0,0) was used). Compare with describe_one_line_view's extents and otherContent " +
            "to choose a clear location.";

        /// <summary>
        /// The set_parameter LIST FORMS: one or many parameter writes in a single call (one undo entry
        /// for the whole call).
        /// </summary>
        const string SetParamListNote =
            "LIST FORMS, one undo entry for the whole call: elementIds + parameter + value writes the SAME value to several " +
            "elements (change every instance of one type to another: query_model for the instances, then elementIds with " +
            "parameter ELEM_TYPE_PARAM and the new type's name or id), and edits:[{elementId, parameter?, value}] writes a " +
            "value per element. They return {count, failedCount, totalCount, rolledBack?, stopOnError, " +
            "elements:[{elementId, parameter, storageType, value, unitApplied?, error?, rolledBack?}], " +
            "notFoundElementIds?, warnings?}. A row whose parameter already had the value has unchanged:true and was not " +
            "written. An element that fails gets an `error` on its row and the rest stand; stopOnError:true rolls the " +
            "whole call back on the first failure instead.";

        // The water demand calculation's table option.
        const string WaterDemandTableDesc =
            "Optional. True: the Water Demand Calculator's table. On pipes it sizes, waterDemand " +
            "categories go into the calculator (set_categories); elsewhere they convert by their " +
            "fixture units each. The calculation is NOT BUILT YET: it gives every fixture flowing " +
            "at once, flagged by size_pipes.";
        /// <summary>
        /// A third internal property, which Build strips from every tool without checking whether
        /// it is present.
        /// </summary>
        const string OpsKey = "_ops";

        /// <summary>
        /// Explains the read-back after placement: values the family reverts are written again,
        /// values that still differ are reported as held:false, and type parameters are skipped
        /// with a warning.
        /// </summary>
        const string InsertParamCheck =
            "Every value is READ BACK after the placement has regenerated: one the family put back is written " +
            "again (appliedParameters row reapplied:true), and one that still does not hold comes back as held:false " +
            "with its current value and a warning. A TYPE parameter (many air terminals' and fittings' sizes are) " +
            "is not set here, with a warning naming the type: place a type with that size, or set_parameter on the " +
            "type to change every instance of it.";

        /// <summary>
        /// Gate of a tool by name. A null name or one missing from the gate table gets
        /// ToolGate.Normal, so only tools listed there carry any other gate.
        /// </summary>
        public static ToolGate GateOf(string toolName)
        {
            // The null check comes first because a dictionary lookup with a null key would throw.
            return toolName != null && _gateByName.Value.TryGetValue(toolName, out ToolGate gate)
                ? gate
                : ToolGate.Normal;
        }

        /// <summary>True for a tool gated as dangerous.</summary>
        public static bool IsDangerousTool(string toolName)
        {
            // Any unlisted or null name is Normal, so it is never reported as dangerous.
            return GateOf(toolName) == ToolGate.Dangerous;
        }

        /// <summary>
        /// The user's standing consent to the dangerous tools.
        /// </summary>
        public static bool AreDangerousToolsEnabled()
        {
            // Reads the user option at every call, so flipping it changes the next Build result
            // without rebuilding anything cached here.
            return UserOptions.McpDangerousTools;
        }

        // Whether a tool with this gate may be listed.
        static bool IsGateOpen(ToolGate gate)
        {
            // Only the Dangerous gate depends on consent; every other gate value, including ones
            // added later to ToolGate, is treated as open.
            switch (gate)
            {
                case ToolGate.Dangerous: return AreDangerousToolsEnabled();
                default: return true;
            }
        }

        // True when the tool belongs to a feature that is switched off.
        public static bool IsFeatureOff(string toolName)
        {
            // A name missing from the feature table, or null, counts as not off. Example: a tool
            // mapped to a feature whose FeatureFlags.IsOn returns false gives true, while the same
            // tool with no mapping gives false.
            return toolName != null
                && _featureByName.Value.TryGetValue(toolName, out FeatureFlag feature)
                && !FeatureFlags.IsOn(feature);
        }

        /// <summary>
        /// The tools/list payload: every tool minus those whose gate is closed or whose feature is
        /// switched off.
        /// </summary>
        public static JArray Build()
        {
            // A fresh array is built on each call, so the gate and feature state at call time
            // decides which tools appear.
            var tools = new JArray();
            foreach (JObject tool in BuildList())
            {
                // The marker is stored as an integer token; the double cast below turns it into
                // the enum. A tool without a marker skips the check and is always listed.
                JToken gate = tool[GateKey];
                if (gate != null)
                {
                    // A closed gate skips the tool before the marker is removed, so nothing
                    // further is done to that object.
                    if (!IsGateOpen((ToolGate)(int)gate))
                    {
                        continue;
                    }

                    tool.Remove(GateKey); // internal marker, not part of the tools/list wire shape
                }

                JToken feature = tool[FeatureKey];
                if (feature != null)
                {
                    // The feature check runs after the gate check, so a tool must pass both to be
                    // listed.
                    if (!FeatureFlags.IsOn((FeatureFlag)(int)feature))
                    {
                        continue;
                    }

                    tool.Remove(FeatureKey); // internal marker, not part of the tools/list wire shape
                }

                // JObject.Remove returns false when the property is absent, so this is harmless
                // for tools that have no `_ops` entry.
                tool.Remove(OpsKey);
                tools.Add(tool);
            }
            return tools;
        }

        // Whether the manifest knows the tool.
        public static bool IsKnownTool(string toolName)
        {
            // The read-only table serves as the list of every known tool: a name counts as known
            // when it has an entry there, whatever its bool value.
            return toolName != null && _readOnlyByName.Value.ContainsKey(toolName);
        }

        public static bool IsReadOnlyTool(string toolName)
        {
            // Unknown and null names give false, so they are never treated as read-only.
            return toolName != null && _readOnlyByName.Value.TryGetValue(toolName, out bool readOnly) && readOnly;
        }

        // The model-changing class: anything not read-only, except the tools that write
        // outside the model.
        public static bool ChangesModel(string toolName)
        {
            // An unknown name is not read-only, so it is treated as changing the model. Example: a
            // null name gives true, because IsReadOnlyTool(null) is false and the null test
            // short-circuits before the set lookup. A listed read-only tool gives false, as does a
            // non-read-only tool found in the writes-outside-model set.
            return !IsReadOnlyTool(toolName)
                && (toolName == null || !_writesOutsideModel.Contains(toolName));
        }

        // The tool's own timeout when it has one, otherwise the default.
        public static double TimeoutSecondsFor(string toolName)
        {
            // Null and unlisted names fall back to DefaultTimeoutSeconds (60); a listed tool uses
            // its own value even if that value is shorter than the default.
            return toolName != null && _timeoutByName.Value.TryGetValue(toolName, out double tuned) ? tuned : DefaultTimeoutSeconds;
        }
    }
}
