/*
 * Reports one MEP system in full: its summary, its members, every unconnected end in its network,
 * a flow cross-check, and Revit's section analysis. ExecuteAsync builds the summary first and then
 * adds to the same JObject. FlowCheck reads the flow that Summary wrote, so it has to run after
 * Summary. FlowCheck totals member flows by category, counts how many connected networks the
 * system's elements form, and writes notes when the system is split or its flow differs from the
 * terminal total. Sections are optional and capped. A failure in the section block turns into a
 * note and does not fail the whole request.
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

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// One system in full: its members and their flows, the open ends that keep it from closing, the spare
    /// capacity report, and Revit's own hydraulic section analysis. Callers use it to decide whether a system is
    /// complete, sized or overrun, without opening Revit's system browser.
    /// </summary>
    internal static class DescribeMepSystemTool
    {
        /// <summary>
        /// Returns memberFlows per category, networkCount, and notes when there is something to
        /// flag. Each member counts the largest absolute flow among its connectors that are in this
        /// domain and belong to this system.
        /// </summary>
        private static JObject FlowCheck(MEPSystem s, JObject summary, bool duct, Domain domain)
        {
            // Members come from MepSystemShared.Members and are used twice: once for the category
            // totals and once in the single-member check further down.
            var members = MepSystemShared.Members(s);

            // What the members total up to, against what Revit reports - the gap is the thing callers can't
            // otherwise see.
            var perCategory = new Dictionary<string, (int Count, double Flow)>();
            foreach (var m in members)
            {
                double max = 0; bool any = false;
                var mc = MepCurveShared.Manager(m);
                // An element without a connector manager cannot contribute a flow, so it is
                // skipped.
                if (mc == null) continue;
                foreach (Connector c in mc.Connectors)
                {
                    try
                    {
                        // Connectors that throw are ignored. That way one bad connector drops only
                        // its own reading, not the whole member.
                        if (c.Domain != domain || c.MEPSystem == null || c.MEPSystem.Id != s.Id) continue;
                        max = Math.Max(max, Math.Abs(c.Flow)); any = true;
                    }
                    catch { }
                }
                // A member with no matching connector is left out of every category, so it adds
                // neither to the count nor to the flow.
                if (!any) continue;
                // Duct members whose connectors all read 0 fall back to the element's duct flow
                // parameter, but only when that parameter stores a double.
                if (max == 0 && duct)
                {
                    try
                    {
                        var p = m.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                        if (p != null && p.StorageType == StorageType.Double) max = Math.Abs(p.AsDouble());
                    }
                    catch { }
                }
                // A member without a category is grouped under "(no category)". TryGetValue leaves
                // cur at (0, 0) for a new key, so the first member of a category stores (1, its
                // flow).
                var key = m.Category?.Name ?? "(no category)";
                perCategory.TryGetValue(key, out var cur);
                perCategory[key] = (cur.Count + 1, cur.Flow + max);
            }

            // Revit's flow can be partial: the system reads only what it can trace from the base equipment, so a
            // network that doesn't reach it - or a base member the analysis ignores - leaves it below the sum of
            // its members. Say so, rather than leaving callers to cross-check it themselves.
            var reachable = new List<Element>(MepSystemShared.Network(s).Concat(members).GroupBy(e => e.Id).Select(g => g.First()));
            var reachableIds = new HashSet<ElementId>(reachable.Select(e => e.Id));
            var seen = new HashSet<ElementId>();
            int networks = 0;
            // Counts connected components. Each element not yet seen starts a new network, and a
            // depth-first walk over connector AllRefs marks everything linked to it. Example: two
            // pipe runs that never touch give networks = 2.
            foreach (var start in reachable)
            {
                if (!seen.Add(start.Id)) continue;
                networks++;
                var stack = new Stack<Element>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var e = stack.Pop();
                    var cm = MepCurveShared.Manager(e);
                    if (cm == null) continue;
                    foreach (Connector c in cm.Connectors)
                    {
                        try
                        {
                            if (c.Domain != domain) continue;
                            foreach (Connector r in c.AllRefs)
                            {
                                var owner = r.Owner;
                                // Skips references to the element itself and to owners outside the
                                // union, so the walk never leaves this system's elements.
                                if (owner == null || owner.Id == e.Id || !reachableIds.Contains(owner.Id)) continue;
                                if (!seen.Add(owner.Id)) continue;
                                stack.Push(owner);
                            }
                        }
                        catch { }
                    }
                }
            }

            var result = new JObject
            {
                ["memberFlows"] = new JArray(perCategory.OrderBy(kv => kv.Key).Select(kv => (JToken)new JObject
                {
                    ["category"] = kv.Key,
                    ["count"] = kv.Value.Count,
                    ["flow"] = MepSystemShared.Flow(kv.Value.Flow, duct)
                }).ToArray()),
                ["networkCount"] = networks
            };

            var notes = new JArray();
            if (networks > 1)
                notes.Add($"This system is {networks} separate networks. Revit's flow counts only what it can trace from the base equipment, so it can read less than the members' total; check each network, or split the system so each has its own.");
            // Reads the flow value that Summary wrote. If it is missing, the value is NaN, and NaN
            // turns off the mismatch check below.
            var revit = summary["flow"]?.Value<double?>("value") ?? double.NaN;
            if (duct)
            {
                // Only the first key found whose name contains "terminal" (ignoring case) is
                // compared. Other categories are listed but never checked against Revit's flow.
                var terminalKey = perCategory.Keys.FirstOrDefault(k => k.IndexOf("terminal", StringComparison.OrdinalIgnoreCase) >= 0);
                // No comparison is made when there is no terminal category or no Revit flow. The
                // single-member system that reads 0 is also skipped, because it gets its own note
                // instead.
                foreach (var key in new[] { terminalKey })
                    if (key != null && !double.IsNaN(revit) && !(members.Count == 1 && revit == 0))
                    {
                        // The terminal total is passed through MepSystemShared.Flow and its value
                        // is read back, so it can be compared with the summary's flow value.
                        var got = MepSystemShared.Flow(perCategory[key].Flow, duct).Value<double>("value");
                        // The tolerance is the larger of 1 or 1% of the bigger value. Example: got
                        // 900 and revit 1000 give a tolerance of 10 and a gap of 100, so a note is
                        // added. Got 995 gives a gap of 5, so no note is added.
                        if (Math.Abs(got - revit) > Math.Max(1, 0.01 * Math.Max(got, revit)))
                        {
                            var unit = summary["flow"]?.Value<string>("unit") ?? "";
                            notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "Revit's system flow is {0} {1} but the {2} {3} in it total {4} {5}.",
                                revit, unit, perCategory[key].Count, key.ToLowerInvariant(), got, unit));
                        }
                    }
                if (members.Count == 1 && revit == 0)
                    notes.Add("The system has one member, which Revit does not take as its base, so it reads 0 flow; memberFlows has the member's own.");
            }
            if (notes.Count > 0) result["notes"] = notes;
            return result;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var systemId = args.Value<long?>("systemId");
            if (!systemId.HasValue) throw new McpException(McpErrorCodes.InvalidParams, "systemId is required.");
            var id = systemId.Value;
            // includeSections defaults to true and maxSections defaults to 100.
            var includeSections = args.Value<bool?>("includeSections") ?? true;
            var maxSections = args.Value<int?>("maxSections") ?? 100;

            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var system = MepSystemShared.RequireSystem(doc, id);
                bool duct = MepSystemShared.IsDuct(system);

                var result = MepSystemShared.Summary(doc, system);
                result["members"] = new JArray(MepSystemShared.Members(system).Select(e => (JToken)new JObject
                {
                    ["elementId"] = e.Id.GetIdValue(),
                    ["category"] = e.Category?.Name,
                    ["name"] = e.Name
                }).ToArray());

                // Every end in the network that is not connected to anything is listed, because this is what
                // "the system won't close" means.
                var domain = duct ? Domain.DomainHvac : Domain.DomainPiping;
                var open = new JArray();
                // Checks every end connector in the system's domain across the traced network. If
                // IsConnected throws, connected stays true, so that end is not reported as open.
                foreach (var e in MepSystemShared.Network(system))
                    foreach (var c in MepCurveShared.EndConnectors(e, domain))
                    {
                        bool connected = true;
                        try { connected = c.IsConnected; } catch { }
                        if (!connected)
                            open.Add(new JObject
                            {
                                ["elementId"] = e.Id.GetIdValue(),
                                ["category"] = e.Category?.Name,
                                ["point"] = McpGeom.Point(c.Origin)
                            });
                    }
                result["openEnds"] = open;
                // Runs after Summary has filled result, because FlowCheck reads result["flow"].
                result["flowCheck"] = FlowCheck(system, result, duct, domain);

                if (includeSections)
                    try
                    {
                        // A null list of critical sections becomes empty. The numbers go into a
                        // HashSet so each section can test its own membership quickly.
                        var critical = new HashSet<int>(system.GetCriticalPathSectionNumbers() ?? new List<int>());
                        result["criticalPath"] = new JObject
                        {
                            ["sectionNumbers"] = new JArray(critical.OrderBy(n => n).Cast<object>().ToArray()),
                            ["pressureLoss"] = MepSystemShared.Pressure(system.PressureLossOfCriticalPath, duct)
                        };

                        var sections = new JArray();
                        int count = system.SectionsCount;
                        // Stops at whichever comes first, count or maxSections. With maxSections 0
                        // or less, no sections are listed, but sectionCount still gives the full
                        // total.
                        for (int i = 0; i < count && i < maxSections; i++)
                        {
                            var s = system.GetSectionByIndex(i);
                            if (s == null) continue;
                            var o = new JObject
                            {
                                ["number"] = s.Number,
                                ["onCriticalPath"] = critical.Contains(s.Number),
                                ["flow"] = MepSystemShared.Flow(s.Flow, duct),
                                ["velocity"] = MepSystemShared.Velocity(s.Velocity, duct),
                                ["friction"] = MepSystemShared.Friction(s.Friction, duct),
                                ["pressureLoss"] = MepSystemShared.Pressure(s.TotalPressureLoss, duct),
                                ["elementIds"] = new JArray(s.GetElementIds().Select(x => (object)x.GetIdValue()).ToArray())
                            };
                            McpUnits.SetNamedLength(o, "length", s.TotalCurveLength);
                            // Fixture units are written only for piping systems.
                            if (!duct) o["fixtureUnits"] = Math.Round(s.FixtureUnit, 2);
                            // Kept in a separate try, so a throw here drops only the Reynolds
                            // number and friction factor, not the rest of the section.
                            try
                            {
                                o["reynoldsNumber"] = Math.Round(s.ReynoldsNumber, 0);
                                o["frictionFactor"] = Math.Round(s.FrictionFactor, 5);
                            }
                            catch { }
                            sections.Add(o);
                        }
                        result["sectionCount"] = count;
                        result["sections"] = sections;
                        // Example: 250 sections with maxSections 100 lists 100 sections and adds
                        // this note.
                        if (count > maxSections)
                            result["sectionsNote"] = $"Showing the first {maxSections} of {count} sections; raise maxSections for more.";
                    }
                    catch (Exception ex)
                    {
                        // Any throw in the section block lands here, including one from the
                        // critical path query. A criticalPath that was already written before the
                        // throw stays in the result.
                        result["sectionsNote"] = "Revit has no section analysis for this system (" + ex.Message +
                            "). A system needs base equipment, connected members and a network without open ends before Revit calculates sections.";
                    }

                return (JToken)result;
            });
        }
    }
}
