/*
 * Reads and edits the routing preferences of a pipe or duct type through two MCP tools.
 * RoutingShared maps MCP group keys to Revit rule groups, checks that an id names a pipe or duct
 * type, and turns a type's rules into JSON. The describe tool checks curveTypeId, then resolves
 * the document on the Revit dispatcher and returns that JSON. The edit tool checks its arguments
 * before dispatching. Then, inside one write scope, it may duplicate the type, sets the preferred
 * junction, and applies each change to the target's rule groups in array order. It returns the
 * type's JSON after the edits, plus the earlier JSON when the type was edited in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    // describe_routing_preferences / edit_routing_preferences: curveTypeId comes from
    // list_piping_types / list_duct_types, partIds from list_pipe_segments / list_family_symbols.
    internal static class RoutingShared
    {
        /// <summary>
        /// Threshold in Revit internal feet. A PrimarySizeCriterion maximum at or above it is
        /// reported as "all" rather than as a length.
        /// </summary>
        private const double AllFt = 10000d;

        // Ordered list of groups and their MCP keys.
        public static readonly (string Key, string Name)[] Groups =
        {
            ("segments", "Segments"), ("elbows", "Elbows"), ("junctions", "Junctions"), ("crosses", "Crosses"),
            ("transitions", "Transitions"), ("unions", "Unions"), ("mechanicalJoints", "MechanicalJoints"), ("caps", "Caps"),
        };

        /// <summary>
        /// Keys match case-insensitively, so "elbows" and "Elbows" both resolve. The paired Name is
        /// then parsed into the Revit enum. An unknown key, or a name that fails to parse, throws
        /// InvalidParams listing every valid key.
        /// </summary>
        public static RoutingPreferenceRuleGroupType Group(string key)
        {
            var g = Groups.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault over a value-tuple array returns a default tuple when nothing
            // matches, so a null Key means no match.
            if (g.Key is null || !Enum.TryParse(g.Name, out RoutingPreferenceRuleGroupType r))
                throw new McpException(McpErrorCodes.InvalidParams,
                    "Unknown group '" + key + "'. Use one of: " + string.Join(", ", Groups.Select(x => x.Key)) + ".");
            return r;
        }

        /// <summary>
        /// Accepts only a MEPCurveType that is a PipeType or DuctType. A missing element or any
        /// other kind throws -32002 with kind NotACurveType, and the message describes what the id
        /// actually is.
        /// </summary>
        public static MEPCurveType RequireCurveType(Document doc, long id)
        {
            if (doc.GetElement(id.MakeElementId()) is MEPCurveType t && (t is PipeType || t is DuctType)) return t;
            throw new McpException(-32002,
                $"curveTypeId {id} is not a pipe or duct type (got {AnnotationShared.Describe(doc, id)}). See list_piping_types / list_duct_types.",
                new JObject { ["kind"] = "NotACurveType" });
        }

        /// <summary>
        /// Builds one JSON array per group, in the order of Groups. Each rule records its index,
        /// part id, part name, optional description and size bounds.
        /// </summary>
        public static JObject Describe(Document doc, MEPCurveType t)
        {
            RoutingPreferenceManager rpm = t.RoutingPreferenceManager;
            // Sizes are formatted with the pipe or duct size spec, so their units follow the kind
            // of type.
            ForgeTypeId spec = t is PipeType ? SpecTypeId.PipeSize : SpecTypeId.DuctSize;
            var groups = new JObject();
            foreach (var (key, name) in Groups)
            {
                if (!Enum.TryParse(name, out RoutingPreferenceRuleGroupType group)) continue;
                var rules = new JArray();
                int count = 0;
                // If counting rules throws for a group, that group is left out of the output
                // entirely rather than shown as an empty array.
                try { count = rpm.GetNumberOfRules(group); } catch { continue; }
                for (int i = 0; i < count; i++)
                {
                    RoutingPreferenceRule rule = rpm.GetRule(group, i);
                    // The part may not resolve. Then partName is null, while partId still carries
                    // the raw id.
                    Element part = doc.GetElement(rule.MEPPartId);
                    // Family types read as "Family: Type". Other elements, such as pipe segments,
                    // go through SafeName.
                    var r = new JObject
                    {
                        ["index"] = i,
                        ["partId"] = rule.MEPPartId.GetIdValue(),
                        ["partName"] = part is FamilySymbol fs ? fs.FamilyName + ": " + fs.Name : (part is null ? null : RoomToolsShared.SafeName(part)),
                    };
                    if (!string.IsNullOrEmpty(rule.Description)) r["description"] = rule.Description;
                    for (int c = 0; c < rule.NumberOfCriteria; c++)
                    {
                        // Only size criteria are reported. If a rule had several, the last one's
                        // bounds would win, because the keys are overwritten.
                        if (rule.GetCriterion(c) is PrimarySizeCriterion size)
                        {
                            // A minimum of 0 or less and a maximum of AllFt or more both read as
                            // "all". For example, a rule spanning 0 to 10000 shows minSize "all"
                            // and maxSize "all".
                            r["minSize"] = size.MinimumSize <= 0 ? "all" : MepSettingsShared.Length(size.MinimumSize, spec);
                            r["maxSize"] = size.MaximumSize >= AllFt ? "all" : MepSettingsShared.Length(size.MaximumSize, spec);
                        }
                    }
                    rules.Add(r);
                }
                groups[key] = rules;
            }
            // Any junction type other than Tap is reported as "tee".
            return new JObject
            {
                ["curveTypeId"] = t.Id.GetIdValue(),
                ["name"] = t.Name,
                ["kind"] = t is PipeType ? "pipe" : "duct",
                ["preferredJunction"] = rpm.PreferredJunctionType == PreferredJunctionType.Tap ? "tap" : "tee",
                ["groups"] = groups,
            };
        }
    }

    internal static class DescribeRoutingPreferencesTool
    {
        /// <summary>
        /// Read-only: there is no write scope. The arguments are checked on the calling thread, so
        /// a missing curveTypeId fails without reaching Revit.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? curveTypeId = args.Value<long?>("curveTypeId");
            if (curveTypeId is not long id) throw new McpException(McpErrorCodes.InvalidParams, "curveTypeId is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                return RoutingShared.Describe(doc, RoutingShared.RequireCurveType(doc, id));
            });
        }
    }

    // Changes are applied to `target`: newTypeName duplicates the type first (returns createdTypeId).
    internal static class EditRoutingPreferencesTool
    {
        /// <summary>
        /// Runs all edits inside one write scope. Argument errors found before dispatch never touch
        /// the model.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            long? curveTypeId = args.Value<long?>("curveTypeId");
            if (curveTypeId is not long id) throw new McpException(McpErrorCodes.InvalidParams, "curveTypeId is required.");
            string newTypeName = args.Value<string>("newTypeName");
            string junction = args.Value<string>("preferredJunction");
            // Matching is exact and case-sensitive: only lowercase "tee" or "tap" is accepted.
            if (junction is not null && junction != "tee" && junction != "tap")
                throw new McpException(McpErrorCodes.InvalidParams, "preferredJunction must be 'tee' or 'tap'.");
            // A changes value that is not an array is treated as no changes.
            JArray changes = args["changes"] as JArray ?? new JArray();
            // At least one kind of edit is required. A newTypeName on its own is valid and just
            // produces the duplicate.
            if (changes.Count == 0 && junction is null && string.IsNullOrWhiteSpace(newTypeName))
                throw new McpException(McpErrorCodes.InvalidParams, "Nothing to change: pass changes, preferredJunction and/or newTypeName.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                MEPCurveType src = RoutingShared.RequireCurveType(doc, id);
                return McpWriteScope.Write(uiapp, doc, "Edit routing preferences", () =>
                {
                    MEPCurveType target = src;
                    JObject before = null;
                    // With newTypeName, every edit goes to the copy and the source type keeps its
                    // rules. "before" is captured only when editing in place.
                    if (!string.IsNullOrWhiteSpace(newTypeName))
                    {
                        // The name is trimmed. A Revit ArgumentException, for example for a
                        // duplicate name, becomes -32003 with kind NameRejected.
                        try { target = (MEPCurveType)src.Duplicate(newTypeName.Trim()); }
                        catch (Autodesk.Revit.Exceptions.ArgumentException e)
                        {
                            throw new McpException(-32003, "Revit would not create a type named '" + newTypeName.Trim() + "': " + e.Message,
                                new JObject { ["kind"] = "NameRejected" });
                        }
                    }
                    else before = RoutingShared.Describe(doc, target);

                    RoutingPreferenceManager rpm = target.RoutingPreferenceManager;
                    if (junction is not null) rpm.PreferredJunctionType = junction == "tap" ? PreferredJunctionType.Tap : PreferredJunctionType.Tee;
                    // Fitting parts added to non-segment groups must belong to this category,
                    // which is chosen by the target's kind.
                    var categoryWant = target is PipeType ? BuiltInCategory.OST_PipeFitting : BuiltInCategory.OST_DuctFitting;
                    ForgeTypeId spec = target is PipeType ? SpecTypeId.PipeSize : SpecTypeId.DuctSize;

                    // Changes run in array order. Each one sees the rules left by the ones before
                    // it, so indices refer to the state at that point.
                    for (int i = 0; i < changes.Count; i++)
                    {
                        if (changes[i] is not JObject c) throw new McpException(McpErrorCodes.InvalidParams, $"changes[{i}] must be an object.");
                        string where = $"changes[{i}]";
                        // The group is resolved before the action is checked, so a bad group is
                        // reported even when the action is also bad.
                        RoutingPreferenceRuleGroupType group = RoutingShared.Group(c.Value<string>("group") ?? throw new McpException(McpErrorCodes.InvalidParams, where + ".group is required."));
                        string action = (c.Value<string>("action") ?? "").Trim();
                        // Taken once, before the action runs. It bounds the index checks and the
                        // loops below.
                        int count = rpm.GetNumberOfRules(group);
                        switch (action)
                        {
                            case "clear":
                                // Removing from the last index down keeps the remaining lower
                                // indices valid while the group shrinks.
                                for (int r = count - 1; r >= 0; r--) rpm.RemoveRule(group, r);
                                break;
                            case "remove":
                            {
                                int? index = c.Value<int?>("index");
                                long? partId = c.Value<long?>("partId");
                                // Exactly one selector is allowed. Passing both, or neither,
                                // throws.
                                if ((index is null) == (partId is null))
                                    throw new McpException(McpErrorCodes.InvalidParams, where + ": remove takes index OR partId.");
                                if (index is not null)
                                {
                                    if (index.Value < 0 || index.Value >= count)
                                        throw new McpException(McpErrorCodes.InvalidParams, $"{where}: index {index} is out of range (the group has {count} rules).");
                                    rpm.RemoveRule(group, index.Value);
                                }
                                else
                                {
                                    bool removed = false;
                                    // Every rule in the group that uses the part is removed, not
                                    // just the first. The backward walk keeps indices still to be
                                    // visited unshifted. If nothing matched, the error has kind
                                    // NotFound.
                                    for (int r = count - 1; r >= 0; r--) if (rpm.GetRule(group, r).MEPPartId.GetIdValue() == partId.Value) { rpm.RemoveRule(group, r); removed = true; }
                                    if (!removed) throw new McpException(McpErrorCodes.InvalidParams, $"{where}: no rule in that group uses part {partId}.", new JObject { ["kind"] = "NotFound" });
                                }
                                break;
                            }
                            case "add":
                            {
                                long? partId = c.Value<long?>("partId");
                                if (partId is null) throw new McpException(McpErrorCodes.InvalidParams, where + ": add needs partId.");
                                Element part = doc.GetElement(partId.Value.MakeElementId());
                                // Segments accept only a Segment element, and only on pipe types,
                                // so a duct type can never add one. Other groups need a
                                // FamilySymbol whose category matches categoryWant. A part id that
                                // does not resolve fails both checks.
                                bool partFits = group == RoutingPreferenceRuleGroupType.Segments
                                    ? part is Segment && target is PipeType
                                    : part is FamilySymbol fs && fs.Category is not null && fs.Category.GetBuiltInCategory() == categoryWant;
                                if (!partFits)
                                    throw new McpException(McpErrorCodes.InvalidParams,
                                        group == RoutingPreferenceRuleGroupType.Segments
                                            ? $"{where}: partId {partId} is not a pipe segment (list_pipe_segments)."
                                            : $"{where}: partId {partId} is not a {(target is PipeType ? "pipe" : "duct")} fitting family type (got {AnnotationShared.Describe(doc, partId.Value)}); list_family_symbols with category {categoryWant} lists them.",
                                        new JObject { ["kind"] = "WrongPartType" });
                                // A missing description becomes an empty string.
                                var rule = new RoutingPreferenceRule(part.Id, c.Value<string>("description") ?? "");
                                double? minSize = MepCurveShared.ReadLengthFeet(c, "minSize", 400d, spec);
                                double? maxSize = MepCurveShared.ReadLengthFeet(c, "maxSize", 400d, spec);
                                // With no bounds the rule covers all sizes. With one bound the
                                // other side stays open: only maxSize gives a range from 0 up to
                                // that maximum, and only minSize gives a range from that minimum
                                // up to All's maximum.
                                rule.AddCriterion(minSize is null && maxSize is null
                                    ? PrimarySizeCriterion.All()
                                    : new PrimarySizeCriterion(minSize ?? 0d, maxSize ?? PrimarySizeCriterion.All().MaximumSize));
                                // By default the rule is appended. Valid positions run from 0 to
                                // count inclusive, so a group of 3 rules accepts 0 to 3.
                                int index = c.Value<int?>("index") ?? count;
                                if (index < 0 || index > count)
                                    throw new McpException(McpErrorCodes.InvalidParams, $"{where}: index {index} is out of range (0–{count}).");
                                rpm.AddRule(group, rule, index);
                                break;
                            }
                            default:
                                // The action is trimmed but still case-sensitive. A missing action
                                // becomes "" and lands here.
                                throw new McpException(McpErrorCodes.InvalidParams, where + ".action must be 'add', 'remove' or 'clear'.");
                        }
                    }

                    // createdTypeId is the duplicate's id when a type was duplicated, and null
                    // when editing in place.
                    var result = new JObject { ["createdTypeId"] = target.Id != src.Id ? target.Id.GetIdValue() : JValue.CreateNull() };
                    if (before is not null) result["before"] = before;
                    result["after"] = RoutingShared.Describe(doc, target);
                    return result;
                });
            });
        }
    }
}
