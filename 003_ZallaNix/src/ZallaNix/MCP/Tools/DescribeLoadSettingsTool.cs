/*
 * Builds a read-only JSON description of a Revit document's energy-analysis setup. Arguments are
 * parsed and validated first; an unknown section name raises InvalidParams before any document
 * work is queued. The document reads then run inside RevitDispatcher.RunAsync, where the target
 * document is resolved and each requested section is written to one root object. The section
 * builders share name sorting through McpSort.ByName, the "max" cap and usage counts keyed by
 * element id values, and they leave most formatting to LoadShared.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Read-only description of the document's energy-analysis configuration: checks,
    /// energy settings, construction sets, building and space types, zone equipment,
    /// analytical systems and systems-analysis reports.
    ///
    /// Names only by default; names:["Office"] or detail:"complete" trade that for depth.
    /// </summary>
    internal static class DescribeLoadSettingsTool
    {
        /// <summary>
        /// Canonical section keys; requests are matched against these, but the output follows the
        /// order in which sections were requested.
        /// </summary>
        public static readonly string[] Sections =
            { "checks", "energy_settings", "constructions", "building_types",
              "space_types", "zone_equipment", "analytical_systems", "systems_analysis" };

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null argument object is treated as empty, so every default below applies.
            args = args ?? new JObject();

            var sections = new List<string>();
            // A "sections" value that is not an array is ignored, which leaves the defaults in
            // place.
            if (args["sections"] is JArray sa)
                foreach (var t in sa)
                {
                    string s = t?.ToString()?.Trim();
                    // The match ignores case and stores the canonical spelling, so "Space_Types"
                    // becomes "space_types".
                    string hit = Sections.FirstOrDefault(x =>
                        string.Equals(x, s, StringComparison.OrdinalIgnoreCase));
                    if (hit == null)
                        throw new McpException(
                            McpErrorCodes.InvalidParams,
                            $"sections: unknown section '{s}'. Sections: {string.Join(", ", Sections)}.");
                    // Duplicates are dropped and the first occurrence keeps its place, e.g.
                    // ["constructions","checks","CHECKS"] gives constructions, then checks.
                    if (!sections.Contains(hit)) sections.Add(hit);
                }
            // An absent or empty list falls back to checks plus energy_settings.
            if (sections.Count == 0)
                sections.AddRange(new[] { "checks", "energy_settings" });

            var names =
                (args["names"] as JArray)?.Select(t => t?.ToString()?.Trim())
                .Where(x => x.Length > 0).ToList();
            string detail = args.Value<string>("detail");
            // Any non-empty name filter forces complete output, so naming a type always returns
            // its full detail.
            bool complete =
                string.Equals(detail, "complete", StringComparison.OrdinalIgnoreCase)
                || (names != null && names.Count > 0);
            bool options = args.Value<bool?>("includeOptions") ?? false;

            // This stays null when constructionTypes is absent; each entry goes through
            // LoadShared.ParseConstructionType together with the argument name.
            var only =
                (args["constructionTypes"] as JArray)?
                .Select(t => LoadShared.ParseConstructionType(t?.ToString(), "constructionTypes"))
                .ToList();

            // Defaults to 100 and caps only building types, space types and zone equipment, not
            // analytical systems or reports.
            int max = ArgParse.ReadMaxResults(args, 100);

            // All document access, including finding the target document, happens inside this
            // dispatched callback.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var root = new JObject { ["document"] = doc.Title };

                // Keys are added in the requested order, after "document".
                foreach (var s in sections)
                {
                    switch (s)
                    {
                        case "checks":
                            root["checks"] = LoadShared.Checks(doc);
                            break;
                        case "energy_settings":
                            root["energySettings"] = LoadShared.EnergyJson(doc);
                            break;
                        case "constructions":
                            root["constructions"] = Constructions(doc, options, only);
                            break;
                        case "building_types":
                            // The usage counts are computed only when their section is requested.
                            root["buildingTypes"] = Types<HVACLoadBuildingType>(doc, complete, names,
                                BuildingTypeUse(doc), max);
                            break;
                        case "space_types":
                            root["spaceTypes"] = Types<HVACLoadSpaceType>(doc, complete, names,
                                SpaceTypeUse(doc), max);
                            break;
                        case "zone_equipment":
                            root["zoneEquipment"] = ZoneEquipment(doc, max);
                            break;
                        case "analytical_systems":
                            root["analyticalSystems"] = AnalyticalSystems(doc);
                            break;
                        case "systems_analysis":
                            root["systemsAnalysis"] = SystemsAnalysis(uiapp, doc);
                            break;
                    }
                }
                return (JToken)root;
            });
        }

        /// <summary>
        /// Number of spaces per space type, counted in a single grouping pass over the spaces.
        /// </summary>
        private static Dictionary<long, int> SpaceTypeUse(Document doc) =>
            LoadShared.AllSpaces(doc)
            .GroupBy(s => { try { return s.SpaceTypeId.GetIdValue(); } catch { return -1L; } })
            .ToDictionary(g => g.Key, g => g.Count());

        /// <summary>
        /// Holds at most one entry, the Energy Settings building type mapped to 1; if reading it
        /// throws, the map is empty and every building type reports 0.
        /// </summary>
        private static Dictionary<long, int> BuildingTypeUse(Document doc)
        {
            var use = new Dictionary<long, int>();
            try { use[LoadShared.Energy(doc).BuildingTypeId.GetIdValue()] = 1; } catch { }
            return use;
        }

        /// <summary>
        /// Filters by name or id, sorts, caps at max and attaches usage counts and the document's
        /// schedule list.
        /// </summary>
        private static JObject Types<T>(Document doc, bool complete, List<string> names,
            Dictionary<long, int> use, int max) where T : HVACLoadType
        {
            var all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            // A name matches the type name ignoring case, or the element id as an invariant
            // decimal string exactly, e.g. "Office" or "12345".
            if (names != null && names.Count > 0)
                all = all.Where(t => names.Any(n =>
                    string.Equals(n, LoadShared.TypeName(t), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, t.Id.GetIdValue().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        StringComparison.Ordinal))).ToList();

            // The cap is applied after McpSort.ByName, so the kept entries follow its order.
            var kept = McpSort.ByName(all, t => LoadShared.TypeName(t));
            // Types missing from the usage map get 0, e.g. a space type that no space references.
            var arr = new JArray(kept.Take(max).Select(t =>
                LoadShared.TypeJson(doc, t, complete, use.TryGetValue(t.Id.GetIdValue(), out var n) ? n : 0)));

            var o = new JObject { ["count"] = all.Count, ["returned"] = arr.Count, ["types"] = arr };
            // "truncated" appears only when the cap cut entries: 120 matches with max 100 gives
            // count 120, returned 100, truncated true.
            if (arr.Count < all.Count) o["truncated"] = true;

            // Counted over every filtered type, not only the returned ones.
            int without = all.Count(t => !LoadShared.HasSchedules(t));
            if (without > 0) o["typesWithoutSchedules"] = without;

            // The schedules known to the document, ordered by name.
            o["schedules"] = new JArray(LoadShared.KnownSchedules(doc)
                .OrderBy(kv => kv.Value)
                .Select(kv => (JToken)new JObject { ["scheduleId"] = kv.Key, ["name"] = kv.Value }));

            if (!complete)
                o["note"] = "Names only (usedBy = spaces using it, or 1 for the Energy Settings "
                    + "building type). names:[…] or detail 'complete' gives set points, occupancy, "
                    + "loads and outdoor air.";
            return o;
        }

        /// <summary>
        /// Describes the building-level construction set, then the space-level sets with the number
        /// of spaces using each.
        /// </summary>
        private static JObject Constructions(Document doc, bool options, List<ConstructionType> only)
        {
            var building = LoadShared.BuildingConstruction(doc);
            var o = new JObject { ["building"] = LoadShared.ConstructionSetJson(doc, building, options, only) };

            // The space-level sets in use — and how many spaces reference each one.
            var anySpace = LoadShared.AllSpaces(doc).FirstOrDefault();
            // The list of available space sets is read from the first space, so a document with no
            // spaces gets no spaceConstructionSets key.
            if (anySpace != null)
            {
                // Any failure here leaves spaceConstructionSets out, while the building entry
                // stays.
                try
                {
                    long buildingId = LoadShared.BuildingConstruction(doc).Id.GetIdValue();
                    var used = LoadShared.AllSpaces(doc)
                        .GroupBy(s =>
                        {
                            try
                            {
                                // A space with no current construction, or whose read throws, is
                                // counted under the building construction's id.
                                return s.SpaceConstruction.CurrentConstruction?.Id.GetIdValue() ?? buildingId;
                            }
                            catch { return buildingId; }
                        })
                        .ToDictionary(g => g.Key, g => g.Count());

                    var seen = new JArray();
                    // Sets come from the first space's list, and usedBy comes from counts over all
                    // spaces; a set no space uses shows 0.
                    foreach (var sc in anySpace.SpaceConstruction.SpaceConstructions)
                    {
                        seen.Add(new JObject
                        {
                            ["constructionSetId"] = sc.Id.GetIdValue(),
                            ["name"] = sc.Name,
                            ["usedBy"] = used.TryGetValue(sc.Id.GetIdValue(), out var n) ? n : 0,
                        });
                    }
                    o["spaceConstructionSets"] = seen;
                }
                catch { }
            }

            // The hint is added only when options are not listed.
            if (!options)
                o["note"] = "includeOptions:true lists each type's available constructions with "
                    + "U-values; constructionTypes narrows it.";
            return o;
        }

        private static JObject ZoneEquipment(Document doc, int max)
        {
            // Maps each equipment id to the spaces assigned to it.
            var map = LoadShared.SpacesByEquipment(doc);
            var all = new FilteredElementCollector(doc).OfClass(typeof(ZoneEquipment)).Cast<ZoneEquipment>().ToList();
            var kept = McpSort.ByName(all, z => z.Name);
            // Equipment with no mapped spaces gets an empty list instead of failing the lookup.
            var arr = new JArray(kept.Take(max).Select(z =>
                (JToken)LoadShared.ZoneEquipmentJson(doc, z,
                    map.TryGetValue(z.Id.GetIdValue(), out var s) ? s : new List<Space>())));
            var o = new JObject { ["count"] = all.Count, ["returned"] = arr.Count, ["zoneEquipment"] = arr };

            // Collects the ids of spaces assigned to any equipment; the count of free spaces
            // covers all spaces and ignores the cap.
            var held = new HashSet<long>(map.Values.SelectMany(l => l)
                .Select(s => s.Id.GetIdValue()));
            int free = LoadShared.AllSpaces(doc).Count(s => !held.Contains(s.Id.GetIdValue()));
            o["spacesWithoutEquipment"] = free;
            if (arr.Count < all.Count) o["truncated"] = true;
            return o;
        }

        /// <summary>
        /// Analytical systems are not capped, so count always equals the number returned.
        /// </summary>
        private static JObject AnalyticalSystems(Document doc)
        {
            var all = new FilteredElementCollector(doc).OfClass(typeof(MEPAnalyticalSystem))
                .Cast<MEPAnalyticalSystem>().ToList();
            var arr = new JArray(McpSort.ByName(all, a => a.Name)
                .Select(a => (JToken)LoadShared.AnalyticalSystemJson(doc, a)));
            return new JObject { ["count"] = arr.Count, ["analyticalSystems"] = arr };
        }

        /// <summary>
        /// The available systems-analysis workflows and the report views in the document,
        /// each report summarised by its header.
        /// </summary>
        private static JObject SystemsAnalysis(UIApplication uiapp, Document doc)
        {
            var o = new JObject();
            // If reading the workflows throws, the "workflows" key is left out but reports are
            // still listed.
            try
            {
                var workflows = uiapp.Application.GetSystemsAnalysisWorkflows();
                o["workflows"] = new JArray(workflows.Select(kv => (JToken)new JObject
                {
                    ["name"] = kv.Key,
                    ["path"] = kv.Value,
                }));
            }
            catch { }

            var reports = new JArray();
            // Each report is summarised by ReadLoadReportTool.Header, in element-id order.
            foreach (var v in ReportViews(doc))
                reports.Add(ReadLoadReportTool.Header(v));
            o["reports"] = reports;
            return o;
        }

        /// <summary>All views that are systems-analysis reports, ordered by element id.</summary>
        public static List<View> ReportViews(Document doc)
        {
            var list = new List<View>();
            list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ViewSystemsAnalysisReport))
                .Cast<View>());
            // Ordering by id value gives the same sequence on repeated calls for an unchanged
            // document.
            return list.OrderBy(v => v.Id.GetIdValue()).ToList();
        }
    }
}
