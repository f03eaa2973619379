/*
 * Backs the MCP tools that edit Revit pipe segments and that read or edit the routing preferences
 * of pipe and duct types. Each tool checks its JSON arguments before any Revit work, then runs
 * that work through RevitDispatcher.RunAsync; edits run inside McpWriteScope.Write under a named
 * change. CurveTypeSizes turns size lists given natively, in inches or in millimetres into feet.
 * RoutingShared maps group keys to Revit rule groups, resolves the pipe or duct type and renders
 * its rules as JSON, which both routing tools reuse. The edit tools return an "after" snapshot,
 * plus a "before" one when an existing element is changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

// ================================================================= segments
// A pipe segment is a reusable BUNDLE: a material plus the set of nominal
// sizes it comes in. Pipe types list the segments they may use, in
// preference order (routing preferences, below).

/// <summary>edit_pipe_segment: change an existing segment, or make one.
/// Editing touches every pipe type using it; a new one joins the schedule
/// type's segments and takes effect once a pipe type's routing preferences
/// list it.</summary>
internal static class EditPipeSegmentTool
{
    /// <summary>
    /// Runs in two modes chosen by segmentId: present means edit that segment, absent means create
    /// one. All argument checks happen here, before dispatch, so a bad combination fails without
    /// touching the model.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null) throw new McpException(-32602, "request is required.");
        var segmentId = args.Value<long?>("segmentId");
        var materialId = args.Value<long?>("materialId");
        var scheduleTypeId = args.Value<long?>("scheduleTypeId");
        var scheduleName = args.Value<string>("scheduleName");
        var add = SegmentShared.ReadSizes(args["addSizes"], "addSizes");
        var remove = CurveTypeSizes.ReadNominals(args, "removeSizes", SpecTypeId.PipeSize);
        // Null means no roughness was given, which the "nothing to change" check below depends on.
        var roughness = MepCurveShared.ReadLengthFeet(args, "roughness", 1.0, SpecTypeId.PipeSize);

        // The modes are exclusive, so a segmentId sent with any creation field is refused rather
        // than having those fields silently ignored.
        if (segmentId != null && (materialId != null || scheduleTypeId != null || scheduleName != null))
            throw new McpException(-32602, "materialId / scheduleTypeId / scheduleName make a NEW segment; "
                + "leave out segmentId for that.");
        if (segmentId == null)
        {
            // Creation needs a material, a schedule given by id or by name, and at least one size,
            // because the initial sizes are handed straight to PipeSegment.Create.
            if ((materialId == null || (scheduleTypeId == null && string.IsNullOrWhiteSpace(scheduleName)))
                || add.Count == 0)
                throw new McpException(-32602, "A new segment needs materialId, scheduleTypeId or scheduleName "
                    + "(made if missing), and addSizes (at least one).");
        }
        else if (add.Count == 0 && remove.Count == 0 && roughness == null)
            throw new McpException(-32602, "Nothing to change: pass addSizes, removeSizes (or "
                + "removeSizesInches / removeSizesMm) and/or roughness (or roughnessInches / roughnessMm).");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            return McpWriteScope.Write(uiapp, doc, "Edit pipe segment", () =>
            {
                PipeSegment segment;
                // Recorded before the branch because it later decides whether the remove/add loops
                // run and whether "before" and the usage note are reported.
                var created = segmentId == null;
                if (segmentId != null)
                {
                    segment = MepSettingsShared.Require<PipeSegment>(
                        doc, segmentId.Value, "segmentId", "list_pipe_segments");
                }
                else
                {
                    var mat = MepSettingsShared.Require<Material>(doc, materialId!.Value, "materialId",
                        "query_model categories=[\"OST_Materials\"]");
                    ElementId scheduleId;
                    if (scheduleTypeId != null)
                        scheduleId = MepSettingsShared.Require<PipeScheduleType>(
                            doc, scheduleTypeId.Value, "scheduleTypeId", "list_pipe_segments").Id;
                    else
                    {
                        // An existing schedule with this name is reused; one is created only when
                        // the lookup returns null or an invalid id, so repeated calls don't pile
                        // up same-named schedules.
                        scheduleId = PipeScheduleType.GetPipeScheduleId(doc, scheduleName!.Trim());
                        if (scheduleId == null || scheduleId == ElementId.InvalidElementId)
                            scheduleId = PipeScheduleType.Create(doc, scheduleName.Trim()).Id;
                    }
                    // The addSizes list goes into Create itself, which is why the add loop below
                    // runs only for existing segments and removeSizes are ignored on creation. A
                    // Revit argument error comes back as -32003 with kind NameRejected.
                    try { segment = PipeSegment.Create(doc, mat.Id, scheduleId, add); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                    { throw new McpException(-32003, "Revit would not create the segment: " + ex.Message + ".",
                        new JObject { ["kind"] = "NameRejected" }); }
                }
                // Taken after the lookup but before any change, so it shows the segment as it
                // stood.
                var before = created ? null : SegmentShared.SegmentJson(doc, segment, true);

                // Remove first, then add. A size not currently present is
                // reported, not guessed at.
                var removeNotFound = new JArray();
                if (!created)
                {
                    foreach (var want in remove)
                    {
                        // Sizes are matched within 0.0005 ft because converted inputs rarely equal
                        // stored values exactly: 2 inches gives 2/12 ≈ 0.16667 ft and matches a
                        // stored 0.166666…. Only the first match is removed per requested value.
                        var have = segment.GetSizes().FirstOrDefault(s =>
                            Math.Abs(s.NominalDiameter - want) < 0.0005);
                        // An unmatched size is collected for the reply and the rest of the list
                        // still runs, so one bad entry does not abort the edit. A value listed
                        // twice finds nothing on its second pass and is reported here.
                        if (have == null) { removeNotFound.Add(MepSettingsShared.Length(want, null)); continue; }
                        segment.RemoveSize(have.NominalDiameter);
                    }
                    foreach (var want in add)
                    {
                        var have = segment.GetSizes().FirstOrDefault(s =>
                            Math.Abs(s.NominalDiameter - want.NominalDiameter) < 0.0005);
                        // Any size with the same nominal diameter is taken out first, so adding
                        // one that already exists replaces it and the segment keeps a single entry
                        // per nominal.
                        if (have != null) segment.RemoveSize(have.NominalDiameter);
                        segment.AddSize(want);
                    }
                }
                // Applies in both modes, so a new segment can be given its roughness in the same
                // call.
                if (roughness != null) segment.Roughness = roughness.Value;
                // Regenerates before the "after" snapshot so it reflects the edits.
                doc.Regenerate();

                var result = new JObject { ["created"] = created };
                if (before != null) result["before"] = before;
                result["after"] = SegmentShared.SegmentJson(doc, segment, true);
                if (removeNotFound.Count > 0) result["removeNotFound"] = removeNotFound;
                // A new segment has no effect on routing until a pipe type's Segments group lists
                // it, so the reply names the follow-up call.
                if (created) result["note"] = "A new segment is used once a pipe type's routing preferences "
                    + "list it: edit_mep_settings op routing_preferences group 'segments', action 'add', "
                    + "partId = this segmentId.";
                return result;
            });
        });
    }
}

/// <summary>An inch/mm/native schedule of nominal sizes read into FEET — the
/// value Revit uses internally. Shared by duct and pipe sizes.</summary>
internal static class CurveTypeSizes
{
    /// <summary>
    /// All three keys may be given together and their values are concatenated in the order native,
    /// inches, mm; absent keys contribute nothing and give an empty list. For example 3 inches
    /// gives 0.25 ft and 25 mm gives 25/304.8 ≈ 0.0820 ft. The positivity check runs after
    /// conversion, so it covers every form.
    /// </summary>
    public static List<double> ReadNominals(JObject args, string name, ForgeTypeId sizeSpec)
    {
        var feet = new List<double>();
        if (args[name] is JArray native) feet.AddRange(native.Select(x => MepCurveShared.ReadSize(x, name, sizeSpec)));
        if (args[name + "Inches"] is JArray inches) feet.AddRange(inches.Select(x => x.Value<double>() / 12d));
        if (args[name + "Mm"] is JArray mm) feet.AddRange(mm.Select(x => x.Value<double>() / 304.8));
        if (feet.Any(x => x <= 0)) throw new McpException(-32602, name + " values must be positive.");
        return feet;
    }
}

// ============================================================= routing prefs
//
// A pipe type (and each duct type) carries a RoutingPreferenceManager: eight
// groups of rules, each rule
//
//   • references a PART — a PipeSegment (group Segments) or a family type of
//     the fitting category the group stands for,
//   • covers an INCLUSIVE nominal-size range (minSize/maxSize =
//     PrimarySizeCriterion),
//   • is ORDERED — rules are listed in preferred order.

/// <summary>Shared shape of the routing-preferences ops.</summary>
internal static class RoutingShared
{
    /// <summary>group name → RoutingPreferenceRuleGroupType member name.</summary>
    public static readonly (string Key, string Revit)[] Groups =
    {
        ("segments", "Segments"),          // pipe only
        ("elbows", "Elbows"),
        ("junctions", "Junctions"),
        ("crosses", "Crosses"),
        ("transitions", "Transitions"),
        ("unions", "Unions"),
        ("mechanicalJoints", "MechanicalJoints"),
        ("caps", "Caps"),
    };

    /// <summary>
    /// Matching is case-insensitive. With no match FirstOrDefault returns a default tuple whose Key
    /// is null, which is why that case is tested; a Revit name that does not parse is refused the
    /// same way.
    /// </summary>
    public static RoutingPreferenceRuleGroupType Group(string key)
    {
        var hit = Groups.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (hit.Key == null || !Enum.TryParse(hit.Revit, out RoutingPreferenceRuleGroupType group))
            throw new McpException(-32602, $"Unknown group '{key}'. Use one of: "
                + string.Join(", ", Groups.Select(x => x.Key)) + ".");
        return group;
    }

    // A maximum size at or above this, in FEET, is reported as "all".
    private const double AllFt = 10000.0;

    /// <summary>
    /// Only pipe and duct types pass; any other element, or a missing id, is refused with -32002
    /// and kind NotACurveType.
    /// </summary>
    public static MEPCurveType RequireCurveType(Document doc, long id)
    {
        if (doc.GetElement(id.MakeElementId()) is MEPCurveType t
            && t is PipeType or DuctType)
            return t;
        throw new McpException(-32002, $"curveTypeId {id} is not a pipe or duct type (got "
            + $"{AnnotationShared.Describe(doc, id)}). See list_piping_types / list_duct_types.",
            new JObject { ["kind"] = "NotACurveType" });
    }

    /// <summary>A MEPCurveType's eight routing groups. <paramref name="doc"/>
    /// resolves the part references to names.</summary>
    public static JObject Describe(Document doc, MEPCurveType t)
    {
        // The table order of Groups is also the key order of the returned "groups" object.
        var manager = t.RoutingPreferenceManager;
        var pipeSide = t is PipeType;
        var sizeSpec = pipeSide ? SpecTypeId.PipeSize : SpecTypeId.DuctSize;
        var obj = new JObject();
        foreach (var (key, revit) in Groups)
        {
            // A group whose Revit name does not parse is left out of the output.
            if (!Enum.TryParse(revit, out RoutingPreferenceRuleGroupType group)) continue;
            var rules = new JArray();
            var count = 0;
            // A group whose rule count cannot be read is left out instead of failing the whole
            // description.
            try { count = manager.GetNumberOfRules(group); } catch { continue; }
            for (var i = 0; i < count; i++)
            {
                var rule = manager.GetRule(group, i);
                // Family types are named "Family: Type", other parts by their safe name, and a
                // part id that resolves to nothing gives a null name.
                var part = doc.GetElement(rule.MEPPartId);
                var row = new JObject
                {
                    ["index"] = i,
                    ["partId"] = rule.MEPPartId.GetIdValue(),
                    ["partName"] = part is FamilySymbol et ? $"{et.FamilyName}: {et.Name}"
                                 : part != null ? RoomToolsShared.SafeName(part) : null,
                };
                if (!string.IsNullOrEmpty(rule.Description)) row["description"] = rule.Description;
                // Only PrimarySizeCriterion feeds minSize/maxSize; if a rule carries several, the
                // last one wins, and a rule with none shows no size range.
                for (var c = 0; c < rule.NumberOfCriteria; c++)
                    if (rule.GetCriterion(c) is PrimarySizeCriterion size)
                    {
                        // A minimum at or below zero is shown as "all", as is a maximum of 10000
                        // ft or more.
                        row["minSize"] = size.MinimumSize <= 0 ? (JToken)"all"
                            : MepSettingsShared.Length(size.MinimumSize, sizeSpec);
                        row["maxSize"] = size.MaximumSize >= AllFt ? (JToken)"all"
                            : MepSettingsShared.Length(size.MaximumSize, sizeSpec);
                    }
                rules.Add(row);
            }
            obj[key] = rules;
        }
        // Any junction type other than Tap is reported as "tee".
        return new JObject
        {
            ["curveTypeId"] = t.Id.GetIdValue(),
            ["name"] = t.Name,
            ["kind"] = t is PipeType ? "pipe" : "duct",
            ["preferredJunction"] = manager.PreferredJunctionType == PreferredJunctionType.Tap ? "tap" : "tee",
            ["groups"] = obj,
        };
    }
}

/// <summary>describe_routing_preferences.</summary>
internal static class DescribeRoutingPreferencesTool
{
    /// <summary>
    /// Read-only: unlike the edit tools it opens no write scope.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null) throw new McpException(-32602, "request is required.");
        var typeId = args.Value<long?>("curveTypeId")
            ?? throw new McpException(-32602, "curveTypeId is required.");
        return RevitDispatcher.RunAsync(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            return (JToken)RoutingShared.Describe(doc, RoutingShared.RequireCurveType(doc, typeId));
        });
    }
}

/// <summary>edit_routing_preferences.</summary>
internal static class EditRoutingPreferencesTool
{
    /// <summary>
    /// Argument checks run before dispatch; preferredJunction must be exactly lowercase "tee" or
    /// "tap".
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject? args)
    {
        if (args == null) throw new McpException(-32602, "request is required.");
        var typeId = args.Value<long?>("curveTypeId")
            ?? throw new McpException(-32602, "curveTypeId is required.");
        var newTypeName = args.Value<string>("newTypeName");
        var junction = args.Value<string>("preferredJunction");
        if (junction != null && junction != "tee" && junction != "tap")
            throw new McpException(-32602, "preferredJunction must be 'tee' or 'tap'.");
        var changes = args["changes"] as JArray ?? new JArray();
        // A missing or empty changes array is allowed, as long as a junction or new type name
        // gives the call something to do.
        if (changes.Count == 0 && junction == null && string.IsNullOrWhiteSpace(newTypeName))
            throw new McpException(-32602, "Nothing to change: pass changes, preferredJunction and/or newTypeName.");

        return RevitDispatcher.RunAsync(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // The type is resolved before the write scope opens, so an unknown id fails without
            // starting a change.
            var src = RoutingShared.RequireCurveType(doc, typeId);
            return McpWriteScope.Write(uiapp, doc, "Edit routing preferences", () =>
            {
                MEPCurveType target = src;
                JObject? before = null;
                // With a new name the source type is duplicated and every change goes to the copy,
                // leaving the source as it was. "before" is only taken when editing in place,
                // since a fresh copy has no prior state of its own.
                if (!string.IsNullOrWhiteSpace(newTypeName))
                {
                    try { target = (MEPCurveType)src.Duplicate(newTypeName.Trim()); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                    { throw new McpException(-32003, "Revit would not create a type named '"
                        + newTypeName.Trim() + "': " + ex.Message,
                        new JObject { ["kind"] = "NameRejected" }); }
                }
                else before = RoutingShared.Describe(doc, target);

                var manager = target.RoutingPreferenceManager;
                if (junction != null)
                    manager.PreferredJunctionType = junction == "tap"
                        ? PreferredJunctionType.Tap : PreferredJunctionType.Tee;

                var ductSide = target is DuctType;
                // The VALID part categories for a group: segments for pipe's
                // Segments group, a fitting family category for the others. A
                // wrong one is refused.
                var fittingCategory = ductSide ? BuiltInCategory.OST_DuctFitting : BuiltInCategory.OST_PipeFitting;
                var sizeSpec = ductSide ? SpecTypeId.DuctSize : SpecTypeId.PipeSize;

                // Changes apply in array order, each seeing the results of earlier ones. The rule
                // count is re-read for every change, so indexes refer to the current list: two
                // removes at index 0 delete the first two rules.
                for (var i = 0; i < changes.Count; i++)
                {
                    if (changes[i] is not JObject change) throw new McpException(-32602, $"changes[{i}] must be an object.");
                    var where = $"changes[{i}]";
                    var group = RoutingShared.Group(change.Value<string>("group")
                        ?? throw new McpException(-32602, $"{where}.group is required."));
                    var action = (change.Value<string>("action") ?? "").Trim();
                    var count = manager.GetNumberOfRules(group);

                    // ---------------------------------------------- clear
                    if (action == "clear")
                    {
                        // Removes from last to first so the indexes still to visit stay valid.
                        for (var r = count - 1; r >= 0; r--) manager.RemoveRule(group, r);
                        continue;
                    }
                    // --------------------------------------------- remove
                    if (action == "remove")
                    {
                        var removeIndex = change.Value<int?>("index");
                        var removePart = change.Value<long?>("partId");
                        // Exactly one selector is allowed: giving both, or neither, is refused.
                        if (removeIndex.HasValue == removePart.HasValue)
                            throw new McpException(-32602, $"{where}: remove takes index OR partId.");
                        if (removeIndex != null)
                        {
                            if (removeIndex < 0 || removeIndex >= count)
                                throw new McpException(-32602, $"{where}: index {removeIndex} is out of range (the group has {count} rules).");
                            manager.RemoveRule(group, removeIndex.Value);
                        }
                        else
                        {
                            var hit = false;
                            // Every rule using the part is removed, walking backward so each
                            // removal does not shift rules not yet checked; finding none is an
                            // error with kind NotFound.
                            for (var r = count - 1; r >= 0; r--)
                                if (manager.GetRule(group, r).MEPPartId.GetIdValue() == removePart!.Value)
                                { manager.RemoveRule(group, r); hit = true; }
                            if (!hit) throw new McpException(-32602, $"{where}: no rule in that group uses part {removePart}.",
                                new JObject { ["kind"] = "NotFound" });
                        }
                        continue;
                    }
                    // ------------------------------------------------ add
                    if (action != "add")
                        throw new McpException(-32602, $"{where}.action must be 'add', 'remove' or 'clear'.");
                    var partId = change.Value<long?>("partId")
                        ?? throw new McpException(-32602, $"{where}: add needs partId.");
                    var part = doc.GetElement(partId.MakeElementId());
                    var wantsSegment = group == RoutingPreferenceRuleGroupType.Segments;
                    // The Segments group accepts only a Segment, and only on a pipe type; the
                    // other groups need a family type in the fitting category of the type's own
                    // side. A part id that resolves to nothing fails both tests.
                    var ok = wantsSegment
                        ? part is Segment && target is PipeType
                        : part is FamilySymbol symbol && symbol.Category?.GetBuiltInCategory() == fittingCategory;
                    if (!ok)
                        throw new McpException(-32602, $"{where}: partId {partId} is not a "
                            + (wantsSegment ? "pipe segment (list_pipe_segments)."
                                : $"{(target is PipeType ? "pipe" : "duct")} fitting family type "
                                + $"(got {AnnotationShared.Describe(doc, partId)}); "
                                + $"list_family_symbols with category {fittingCategory} lists them."),
                            new JObject { ["kind"] = "WrongPartType" });
                    var rule = new RoutingPreferenceRule(part!.Id, change.Value<string>("description") ?? "");
                    var min = MepCurveShared.ReadLengthFeet(change, "minSize", 400.0, sizeSpec);
                    var max = MepCurveShared.ReadLengthFeet(change, "maxSize", 400.0, sizeSpec);
                    // With neither bound the rule covers all sizes. With one missing, min falls
                    // back to 0 and max to All()'s maximum, so maxSize alone gives a range from 0
                    // up to it.
                    rule.AddCriterion(min == null && max == null
                        ? PrimarySizeCriterion.All()
                        : new PrimarySizeCriterion(min.GetValueOrDefault(),
                                                   max ?? PrimarySizeCriterion.All().MaximumSize));
                    // With no index the rule is appended, which puts it last in preference; valid
                    // indexes run from 0 to the current count inclusive.
                    var index = change.Value<int?>("index") ?? count;
                    if (index < 0 || index > count)
                        throw new McpException(-32602, $"{where}: index {index} is out of range (0–{count}).");
                    manager.AddRule(group, rule, index);
                }

                // Null when the type was edited in place, otherwise the id of the duplicate.
                var result = new JObject
                {
                    ["createdTypeId"] = target.Id != src.Id ? (JToken)target.Id.GetIdValue() : JValue.CreateNull(),
                };
                if (before != null) result["before"] = before;
                result["after"] = RoutingShared.Describe(doc, target);
                return result;
            });
        });
    }
}
