/*
 * Reports a Revit document's energy analysis model, optionally rebuilding it first, and pairs each
 * analytical space with an MEP space by comparing the analytical space's CADObjectUniqueId to the
 * space's UniqueId. ExecuteAsync parses arguments up front; inside the dispatched callback it may
 * create a model in a write scope, picks which model to describe, builds a summary, and calls
 * SpaceJson for each analytical space that passes the spaceIds and nameFilter filters. SpaceJson
 * totals surfaces and openings by type and exterior wall area by compass sector, then builds a
 * problem list using HasUsableFloor and the area helpers. SystemsAnalysisWarnings is a separate
 * public entry that reuses HasUsableFloor and Names for model-level warnings about missing floors,
 * linked openings and shared HVAC zones. Most Revit property reads are wrapped so that a throwing
 * property drops a field or yields null instead of failing the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// The energy model (analytical spaces, surfaces and openings) — what
/// run_load_analysis and Systems Analysis read. The point of the tool is the
/// per-space problem list: a space with no usable floor surface gets floor area 0,
/// so its lights and equipment are dropped.
/// </summary>
internal static class DescribeEnergyModelTool
{
    /// <summary>
    /// All arguments are read before the dispatch, so a bad rebuild value throws McpException with
    /// code -32602 before the callback is ever queued.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        args ??= new JObject();
        // A missing rebuild defaults to "no"; the value is trimmed and then lowercased, so "
        // AnalysisMode " and "analysismode" select the same case.
        var rebuild = (args.Value<string>("rebuild") ?? "no").Trim();
        EnergyModelType? type;
        switch (rebuild.ToLowerInvariant())
        {
            // An empty string means no rebuild, the same as leaving the argument out.
            case "no" or "" or "false":
                type = null;
                break;
            case "analysismode" or "analysis_mode" or "true":
                type = EnergyModelType.AnalysisMode;
                break;
            case "spaces" or "spatialelement" or "rooms_or_spaces":
                type = EnergyModelType.SpatialElement;
                break;
            case "buildingelements" or "building_elements" or "buildingelement":
                type = EnergyModelType.BuildingElement;
                break;
            // Any other value is rejected, and the message lists the canonical spellings rather
            // than every accepted alias.
            default:
                throw new McpException(-32602,
                    $"rebuild: '{rebuild}' is not one of no, analysisMode, spaces, buildingElements.", null);
        }

        // These two stay null when absent, so the option defaults are kept; only values that were
        // actually given override them when the model is created.
        bool? simplifyCurtain = args.Value<bool?>("simplifyCurtainSystems");
        bool? shading = args.Value<bool?>("includeShadingSurfaces");
        bool surfaces = args.Value<bool?>("includeSurfaces") ?? false;
        var nameFilter = args.Value<string>("nameFilter")?.Trim();
        // Element id values to keep; null when the argument is missing or is not an array, which
        // disables id filtering. An empty array filters out every space.
        var spaceIds = (args["spaceIds"] as JArray)?.Select(x => x.Value<long>()).ToHashSet();
        // max defaults to 50 and only limits the length of the spaces array; count still reports
        // every space that passed the filters.
        int max = ArgParse.ReadMaxResults(args, 50);

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            Document doc = DocumentTarget.Resolve(uiapp, args).Document;
            var result = new JObject { ["document"] = doc.Title };
            // The analysis mode comes from the energy settings; if the read throws, the key is
            // simply left out.
            try { result["analysisMode"] = LoadShared.Energy(doc).AnalysisType.ToString(); } catch { }

            // createdId stays null unless a model is created in this call, and it drives the
            // main-model check below.
            ElementId createdId = null;
            if (type != null)
            {
                // The properties of the JObject that Write returns are merged into result at the
                // top level.
                var write = McpWriteScope.Write(uiapp, doc, "Create energy model", () =>
                {
                    // The tier is always Final; the options object is disposed when the lambda
                    // ends.
                    using var options = new EnergyAnalysisDetailModelOptions
                    {
                        Tier = EnergyAnalysisDetailModelTier.Final,
                        EnergyModelType = type.Value,
                    };
                    if (simplifyCurtain != null) options.SimplifyCurtainSystems = simplifyCurtain.Value;
                    if (shading != null) options.IncludeShadingSurfaces = shading.Value;
                    // The null-conditional keeps createdId null when Create returns no model.
                    createdId = EnergyAnalysisDetailModel.Create(doc, options)?.Id;
                    return new JObject();
                });
                foreach (var p in write.Properties()) result[p.Name] = p.Value;
                result["rebuilt"] = type.Value.ToString();
            }

            // The main energy model is the one run_load_analysis and Systems Analysis
            // read. A freshly created model may not become the main one; then this
            // report describes the model just created.
            var model = EnergyAnalysisDetailModel.GetMainEnergyAnalysisDetailModel(doc);
            // If a model was created but the main model is null or is a different element, the
            // report switches to the created model when it can still be found by id; the note is
            // added in either case.
            if (createdId != null && (model == null || model.Id != createdId))
            {
                if (doc.GetElement(createdId) is EnergyAnalysisDetailModel created) model = created;
                result["mainModelNote"] =
                    "Revit kept another energy model as the main one, which is what run_load_analysis "
                    + "and Systems Analysis read. This report describes the model just created. To make "
                    + "it the main one, set Energy Settings' analysis mode to match (edit_load_settings "
                    + "op energy_settings analysisMode) and rebuild 'analysisMode'.";
            }

            // With no model at all, the report returns early: hasEnergyModel is false and there is
            // no summary.
            if (model == null)
            {
                result["hasEnergyModel"] = false;
                result["note"] = "The model has no energy model. rebuild 'analysisMode' (or 'spaces' / 'buildingElements') creates one.";
                return result;
            }

            result["hasEnergyModel"] = true;
            // Each of these three reads is guarded on its own, so one that fails does not hide the
            // others.
            try { result["tier"] = model.Tier.ToString(); } catch { }
            try { result["simplifyCurtainSystems"] = model.SimplifyCurtainSystems; } catch { }
            try { result["includeShadingSurfaces"] = model.IncludeShadingSurfaces; } catch { }

            // Unplaced spaces (null Location) are left out of both the matching and every MEP
            // count below.
            var mepSpaces = LoadShared.AllSpaces(doc).Where(s => s.Location != null).ToList();
            var mepByUniqueId = mepSpaces.ToDictionary(s => s.UniqueId, s => s);

            var analyticalSpaces = model.GetAnalyticalSpaces().ToList();
            var analyticalSurfaces = model.GetAnalyticalSurfaces().ToList();
            var analyticalOpenings = model.GetAnalyticalOpenings().ToList();
            int shadingCount = 0;
            // The shading count stays 0 if reading the shading surfaces throws.
            try { shadingCount = model.GetAnalyticalShadingSurfaces().Count; } catch { }

            result["summary"] = new JObject
            {
                ["analyticalSpaceCount"] = analyticalSpaces.Count,
                ["analyticalSurfaceCount"] = analyticalSurfaces.Count,
                ["analyticalOpeningCount"] = analyticalOpenings.Count,
                ["shadingSurfaceCount"] = shadingCount,
                ["surfacesByType"] = GroupCount(analyticalSurfaces.Select(s => Safe(() => s.SurfaceType.ToString()))),
                ["openingsByType"] = GroupCount(analyticalOpenings.Select(o => Safe(() => o.OpeningType.ToString()))),
                ["surfacesFromLink"] = analyticalSurfaces.Count(FromLink),
                ["openingsFromLink"] = analyticalOpenings.Count(
                    o => !string.IsNullOrEmpty(Safe(() => o.CADLinkUniqueId))),
            };

            // Holds the id values of MEP spaces that found an analytical partner; as a set, an MEP
            // space matched by two analytical spaces is counted once.
            var matched = new HashSet<long>();
            var unmatchedAnalytical = new JArray();
            var spaceReports = new List<JObject>();
            foreach (var a in analyticalSpaces)
            {
                Space s = null;
                // A null CADObjectUniqueId, or one with no MEP space in the dictionary, leaves s
                // null.
                string unique = Safe(() => a.CADObjectUniqueId);
                if (unique != null && mepByUniqueId.TryGetValue(unique, out var found))
                {
                    s = found;
                    matched.Add(found.Id.GetIdValue());
                }
                // Unmatched analytical spaces are recorded before filtering, so the summary lists
                // them whatever spaceIds or nameFilter say. The entry is null if both name reads
                // fail.
                if (s == null)
                    unmatchedAnalytical.Add(Safe(() => a.ComposedName) ?? Safe(() => a.SpaceName));

                // When spaceIds is given, an unmatched analytical space is always skipped, because
                // it has no MEP id to test against the set.
                if (spaceIds != null && (s == null || !spaceIds.Contains(s.Id.GetIdValue()))) continue;
                if (!string.IsNullOrEmpty(nameFilter))
                {
                    // Case-insensitive substring search over the composed name, number and space
                    // name joined with spaces; null parts become empty text. Example: nameFilter
                    // "101" keeps a space numbered 101 even if its analytical name lacks it.
                    string hay = Safe(() => a.ComposedName) + " " + s?.Number + " " + (s != null ? RoomToolsShared.SafeName(s) : "");
                    if (hay.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                spaceReports.Add(SpaceJson(doc, a, s, surfaces));
            }

            // These counts are written after the loop because matched is filled during it.
            result["summary"]["mepSpaceCount"] = mepSpaces.Count;
            result["summary"]["mepSpacesMatched"] = matched.Count;
            var unmatchedMep = mepSpaces.Where(s => !matched.Contains(s.Id.GetIdValue())).ToList();
            // Both unmatched lists hold at most 50 entries and are omitted entirely when empty.
            if (unmatchedMep.Count > 0)
                result["summary"]["mepSpacesWithoutAnalyticalSpace"] = new JArray(
                    unmatchedMep.Take(50).Select(s => (JToken)new JObject
                    {
                        ["spaceId"] = s.Id.GetIdValue(),
                        ["number"] = s.Number,
                        ["name"] = RoomToolsShared.SafeName(s),
                    }));
            if (unmatchedAnalytical.Count > 0)
                result["summary"]["analyticalSpacesWithoutMepSpace"] = new JArray(unmatchedAnalytical.Take(50));
            // Counts only reported (filtered) spaces; SpaceJson adds "problems" only when there is
            // at least one.
            result["summary"]["spacesWithProblems"] = spaceReports.Count(r => r["problems"] is JArray a && a.Count > 0);

            // count is taken after filtering but before truncation. Example: 80 filtered spaces
            // with max 50 give count 80, 50 entries, and truncated true.
            result["count"] = spaceReports.Count;
            result["spaces"] = new JArray(spaceReports.Take(max));
            if (spaceReports.Count > max) result["truncated"] = true;
            return result;
        });
    }

    /// <summary>
    /// Returns null on any exception, so callers chain fallbacks with ??.
    /// </summary>
    private static string Safe(Func<string> f) { try { return f(); } catch { return null; } }

    /// <summary>
    /// A surface counts as linked when its CADLinkUniqueId is non-empty; a failed read counts as
    /// not linked.
    /// </summary>
    private static bool FromLink(EnergyAnalysisSurface s) =>
        !string.IsNullOrEmpty(Safe(() => s.CADLinkUniqueId));

    /// <summary>
    /// Counts occurrences per key, with null keys folded into "?", and writes the keys in sorted
    /// order.
    /// </summary>
    private static JObject GroupCount(IEnumerable<string> keys)
    {
        var result = new JObject();
        foreach (var g in keys.GroupBy(k => k ?? "?").OrderBy(g => g.Key))
            result[g.Key] = g.Count();
        return result;
    }

    /// <summary>Unsigned area of a closed 3D loop — the loops of a surface or
    /// opening lie in its plane, so this equals its area.</summary>
    public static double LoopArea(IList<XYZ> p)
    {
        // Fewer than three points cannot enclose an area, so the result is 0.
        if (p == null || p.Count < 3) return 0;
        var sum = XYZ.Zero;
        // Summing the cross products of consecutive points, wrapping back to the first, gives a
        // vector normal to the plane whose length is twice the area. Example: the unit square
        // (0,0,0), (1,0,0), (1,1,0), (0,1,0) sums to (0,0,2), and half its length is 1.
        for (int i = 0; i < p.Count; i++) sum += p[i].CrossProduct(p[(i + 1) % p.Count]);
        return sum.GetLength() / 2;
    }

    /// <summary>
    /// Only the first polyloop is measured. Width × Height is used when there are no loops or
    /// reading them throws, and 0 if that read throws too.
    /// </summary>
    private static double SurfaceArea(EnergyAnalysisSurface s)
    {
        try
        {
            var loops = s.GetPolyloops();
            if (loops != null && loops.Count > 0) return LoopArea(loops[0].GetPoints());
        }
        catch { }
        try { return s.Width * s.Height; } catch { return 0; }
    }

    /// <summary>
    /// Same fallback chain as SurfaceArea: first polyloop, then Width × Height, then 0.
    /// </summary>
    private static double OpeningArea(EnergyAnalysisOpening o)
    {
        try
        {
            var loops = o.GetPolyloops();
            if (loops != null && loops.Count > 0) return LoopArea(loops[0].GetPoints());
        }
        catch { }
        try { return o.Width * o.Height; } catch { return 0; }
    }

    /// <summary>A space keeps its floor area only with a slab-on-grade surface, a
    /// downward-facing Air surface, or an interior floor that is not adjacent to
    /// its own space.</summary>
    public static bool HasUsableFloor(EnergyAnalysisSpace a)
    {
        // If the surface list cannot be read, the loop sees no surfaces and the result is false. A
        // surface whose type read throws is skipped.
        IList<EnergyAnalysisSurface> surfaces = null;
        try { surfaces = a.GetAnalyticalSurfaces(); } catch { }
        foreach (var s in surfaces ?? new List<EnergyAnalysisSurface>())
        {
            EnergyAnalysisSurfaceType t;
            try { t = s.SurfaceType; } catch { continue; }
            if (t == EnergyAnalysisSurfaceType.SlabOnGrade) return true;
            if (t == EnergyAnalysisSurfaceType.Air)
            {
                // 2.356194490192345 rad is 3π/4; only an Air surface tilted beyond that counts as
                // a floor. A failed tilt read just moves on to the next surface.
                try { if (s.Tilt > 2.356194490192345) return true; } // > 135 degrees
                catch { }
                continue;
            }
            // Every other surface type is ignored for the floor test.
            if (t != EnergyAnalysisSurfaceType.InteriorFloor) continue;
            try
            {
                var adjacent = s.GetAdjacentAnalyticalSpace();
                // An interior floor qualifies unless it is adjacent to this same space; a missing
                // adjacent space, or an exception while reading it, counts as usable.
                if (adjacent == null || adjacent.Id != a.Id) return true;
            }
            catch { return true; }
        }
        // Reached when no surface qualified, including when the space has no surfaces.
        return false;
    }

    /// <summary>Problems that shape the loads without failing the run.</summary>
    public static JArray SystemsAnalysisWarnings(Document doc, EnergyAnalysisDetailModel model)
    {
        // Returns an empty array for a null model; each warning is an object with a kind and a
        // message.
        var warnings = new JArray();
        if (model == null) return warnings;

        List<EnergyAnalysisSpace> spaces = new();
        // If the spaces cannot be read, the list stays empty and no NoFloor warning is produced.
        try { spaces = model.GetAnalyticalSpaces().ToList(); } catch { }
        // Names fall back from ComposedName to SpaceName to the invariant-culture id value, so
        // every listed entry is non-null.
        var noFloor = spaces.Where(a => !HasUsableFloor(a))
            .Select(a => Safe(() => a.ComposedName) ?? Safe(() => a.SpaceName) ?? a.Id.GetIdValue().ToString(CultureInfo.InvariantCulture))
            .ToList();
        if (noFloor.Count > 0)
            warnings.Add(new JObject
            {
                ["kind"] = "NoFloor",
                ["count"] = noFloor.Count,
                ["of"] = spaces.Count,
                ["message"] = $"{noFloor.Count} of {spaces.Count} spaces have no floor EnergyPlus will keep "
                    + "(no floor surface, or a slab with no space below written as adjacent to its own space). "
                    + "EnergyPlus then sees floor area 0 and calculates NO lights and NO equipment for them, with only a warning in eplusout.err. "
                    + "Usual causes: floors in the linked model with Room Bounding off; a ground slab whose floor type's Function is Interior. "
                    + "describe_energy_model shows each space's surfaces.",
                ["spaces"] = Names(noFloor, noFloor.Count),
            });

        var openings = new List<EnergyAnalysisOpening>();
        try { openings = model.GetAnalyticalOpenings().ToList(); } catch { }
        // Air openings are excluded; an opening whose properties throw is treated as not linked.
        var fromLink = openings.Where(o =>
        {
            try { return o.OpeningType != EnergyAnalysisOpeningType.Air
                         && !string.IsNullOrEmpty(o.CADLinkUniqueId); }
            catch { return false; }
        }).ToList();
        if (fromLink.Count > 0)
        {
            // The windows figure is the subset of linked openings typed as Window or Skylight.
            int windows = fromLink.Count(
                o => { try { return o.OpeningType == EnergyAnalysisOpeningType.Window
                                 || o.OpeningType == EnergyAnalysisOpeningType.Skylight; }
                       catch { return false; } });
            warnings.Add(new JObject
            {
                ["kind"] = "LinkedOpenings",
                ["count"] = fromLink.Count,
                ["windowCount"] = windows,
                ["message"] = $"{fromLink.Count} windows / doors ({windows} windows or skylights) come from a linked model. "
                    + "On Revit 2026 none of a linked model's openings reached the gbXML "
                    + "Systems Analysis runs on (the energy model had them; the export had no <Opening>), "
                    + "so window solar and conduction loads can be missing with no error. "
                    + "Check the run folder's gbxml.xml (outputFolder) for <Opening> elements before trusting the cooling loads.",
            });
        }

        // Several model rooms in one HVAC zone are reported as ONE zone in the
        // results (and one load covering all of their areas).
        var byZone = new Dictionary<long, (string name, List<string> spaces)>();
        // Groups placed spaces with positive area by HVAC zone. A space whose zone is null or
        // unreadable goes under key -1, named "(none)", so several zoneless spaces also produce a
        // SharedZone entry.
        foreach (var s in LoadShared.AllSpaces(doc).Where(
            s => s.Location != null && s.Area > 0))
        {
            Zone zone = null;
            try { zone = s.Zone; } catch { }
            long key = zone != null ? zone.Id.GetIdValue() : -1;
            // The tuple is a copy, but its list is a reference, so adding through entry updates
            // the list stored in the dictionary.
            if (!byZone.TryGetValue(key, out var entry))
                byZone[key] = entry = (zone != null ? zone.Name : "(none)", new List<string>());
            // The label is the number plus the trimmed name; a missing name leaves a trailing
            // space.
            entry.spaces.Add(s.Number + " " + s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()?.Trim());
        }
        // Only zones with more than one space count as shared, ordered largest first; at most 10
        // zones are listed, each with up to 20 names.
        var shared = byZone.Values.Where(v => v.spaces.Count > 1)
            .OrderByDescending(v => v.spaces.Count).ToList();
        if (shared.Count > 0)
            warnings.Add(new JObject
            {
                ["kind"] = "SharedZone",
                ["count"] = shared.Count,
                ["message"] = $"{shared.Sum(v => v.spaces.Count)} spaces share {shared.Count} "
                    + "HVAC zone(s); Systems Analysis reports each HVAC zone as ONE zone with one load "
                    + "(e.g. every space still in 'Default' comes back as a single zone). "
                    + "To get a load per space, put each space in its own zone (create_zone).",
                ["zones"] = new JArray(shared.Take(10).Select(v => (JToken)new JObject
                {
                    ["zone"] = v.name,
                    ["spaceCount"] = v.spaces.Count,
                    ["spaces"] = Names(v.spaces, v.spaces.Count),
                })),
            });

        return warnings;
    }

    /// <summary>Compass sector name (8-way) for an azimuth in degrees (0 = N).</summary>
    private static string Compass(double az)
    {
        // The azimuth is normalized into [0, 360), even when negative, then shifted by 22.5 so
        // each 45° sector is centred on its direction. Example: 350 gives floor(372.5 / 45) = 8,
        // and 8 % 8 = 0, so N; -100 becomes 260, giving index 6, so W.
        string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        az = (az % 360 + 360) % 360;
        return names[(int)Math.Floor((az + 22.5) / 45.0) % 8];
    }

    /// <summary>
    /// Builds one space's report. withSurfaces adds per-surface and per-opening detail; the totals
    /// and the problems are always built.
    /// </summary>
    private static JObject SpaceJson(Document doc, EnergyAnalysisSpace a, Space s, bool withSurfaces)
    {
        var o = new JObject
        {
            ["analyticalSpaceId"] = a.Id.GetIdValue(),
            ["name"] = Safe(() => a.ComposedName) ?? Safe(() => a.SpaceName),
        };
        if (s != null)
        {
            o["spaceId"] = s.Id.GetIdValue();
            o["number"] = s.Number;
            o["spaceName"] = RoomToolsShared.SafeName(s);
        }

        // The analytical area and volume sit beside the MEP space's values for comparison; each
        // analytical read is guarded separately.
        try { o["area"] = LoadShared.Q(doc, SpecTypeId.Area, a.Area); } catch { }
        try { o["volume"] = LoadShared.Q(doc, SpecTypeId.Volume, a.Volume); } catch { }
        if (s != null)
        {
            // If the MEP area conversion throws, the volume line is skipped as well.
            try
            {
                o["mepSpaceArea"] = LoadShared.Q(doc, SpecTypeId.Area, s.Area);
                o["mepSpaceVolume"] = LoadShared.Q(doc, SpecTypeId.Volume, s.Volume);
            }
            catch { }
        }

        // -------- Surfaces --------
        var byType = new Dictionary<string, (int Count, double Area)>();
        // Keyed by compass sector from Compass; values are summed exterior wall areas.
        var ewByOri = new Dictionary<string, double>(); // exterior wall area by orientation
        var byOpening = new Dictionary<string, (int Count, double Area)>();

        var surfaceDetails = new JArray();
        IList<EnergyAnalysisSurface> surfaces = null;
        try { surfaces = a.GetAnalyticalSurfaces(); } catch { }

        foreach (var sf in surfaces ?? new List<EnergyAnalysisSurface>())
        {
            string type = Safe(() => sf.SurfaceType.ToString()) ?? "?";
            double area = SurfaceArea(sf);

            bool selfAdjacent = false;
            // Adjacency is checked only for surfaces that are not ExteriorWall, Roof or Air; a
            // self-adjacent surface gets its own key, such as "InteriorFloor (self-adjacent)",
            // which the problem step searches for.
            if (type != "ExteriorWall" && type != "Roof" && type != "Air")
            {
                try
                {
                    var adjacent = sf.GetAdjacentAnalyticalSpace();
                    selfAdjacent = adjacent != null && adjacent.Id == a.Id;
                }
                catch { }
            }
            if (selfAdjacent) type += " (self-adjacent)";

            // For a new key TryGetValue leaves agg at (0, 0), so the first surface stores (1,
            // area).
            byType.TryGetValue(type, out var agg);
            byType[type] = (agg.Count + 1, agg.Area + area);

            double azimuthDeg = 0;
            // The azimuth is converted from radians to degrees; a failed read leaves 0, which
            // falls in the N sector.
            try { azimuthDeg = sf.Azimuth * 180.0 / Math.PI; } catch { }
            // Exterior walls are never tested for self-adjacency, so their key is always exactly
            // "ExteriorWall".
            if (type == "ExteriorWall")
            {
                string bucket = Compass(azimuthDeg);
                ewByOri.TryGetValue(bucket, out var prev);
                ewByOri[bucket] = prev + area;
            }

            var openings = new JArray();
            IList<EnergyAnalysisOpening> sfOpenings = null;
            try { sfOpenings = sf.GetAnalyticalOpenings(); } catch { }
            // Openings are always added to the totals; their per-opening objects are built only
            // when withSurfaces is true.
            foreach (var op in sfOpenings ?? new List<EnergyAnalysisOpening>())
            {
                string opType = Safe(() => op.OpeningType.ToString()) ?? "?";
                double opArea = OpeningArea(op);
                byOpening.TryGetValue(opType, out var oAgg);
                byOpening[opType] = (oAgg.Count + 1, oAgg.Area + opArea);

                if (withSurfaces) openings.Add(new JObject
                {
                    ["type"] = opType,
                    ["area"] = LoadShared.Q(doc, SpecTypeId.Area, opArea),
                    ["element"] = Safe(() => op.OriginatingElementDescription),
                    ["fromLink"] = !string.IsNullOrEmpty(Safe(() => op.CADLinkUniqueId)),
                });
            }

            if (withSurfaces)
            {
                var d = new JObject
                {
                    ["type"] = type,
                    ["area"] = LoadShared.Q(doc, SpecTypeId.Area, area),
                };
                try
                {
                    d["azimuthDegrees"] = Math.Round(azimuthDeg, 1);
                    d["compass"] = Compass(azimuthDeg);
                }
                catch { }
                try { d["tiltDegrees"] = Math.Round(sf.Tilt * 180.0 / Math.PI, 1); } catch { }
                d["element"] = Safe(() => sf.OriginatingElementDescription);
                d["fromLink"] = FromLink(sf);
                try
                {
                    var adjacent = sf.GetAdjacentAnalyticalSpace();
                    if (adjacent != null) d["adjacentSpace"] = Safe(() => adjacent.ComposedName);
                }
                catch { }
                if (openings.Count > 0) d["openings"] = openings;
                surfaceDetails.Add(d);
            }
        }

        var surfJson = new JObject();
        // Totals are written in key order, with areas converted through LoadShared.Q like every
        // other area here.
        foreach (var kv in byType.OrderBy(k => k.Key))
            surfJson[kv.Key] = new JObject
            {
                ["count"] = kv.Value.Count,
                ["area"] = LoadShared.Q(doc, SpecTypeId.Area, kv.Value.Area),
            };
        o["surfaces"] = surfJson;

        // The orientation block appears only when the space has at least one exterior wall.
        if (ewByOri.Count > 0)
        {
            var bo = new JObject();
            foreach (var kv in ewByOri.OrderBy(k => k.Key))
                bo[kv.Key] = LoadShared.Q(doc, SpecTypeId.Area, kv.Value);
            o["exteriorWallByOrientation"] = bo;
        }

        var openingsJson = new JObject();
        foreach (var kv in byOpening.OrderBy(k => k.Key))
            openingsJson[kv.Key] = new JObject
            {
                ["count"] = kv.Value.Count,
                ["area"] = LoadShared.Q(doc, SpecTypeId.Area, kv.Value.Area),
            };
        o["openings"] = openingsJson;

        // -------- Problems --------
        var problems = new JArray();
        // Tells a floor that exists only as a self-adjacent surface, detected by a key ending in
        // "(self-adjacent)" that contains "Floor", apart from a space with no floor surface at
        // all.
        if (!HasUsableFloor(a))
            problems.Add(byType.Keys.Any(k => k.EndsWith("(self-adjacent)", StringComparison.Ordinal) && k.Contains("Floor"))
                ? "Floor only as a self-adjacent InteriorFloor (no space below it, floor type's Function Interior): "
                  + "Systems Analysis's import drops it, so EnergyPlus sees floor area 0 and drops lights and equipment (W per area)."
                : "No floor surface: EnergyPlus sees floor area 0, so lights and equipment (W per area) are dropped for this space.");
        // Only the exact keys Roof or Ceiling count, so a ceiling filed under "Ceiling
        // (self-adjacent)" still triggers this problem.
        bool hasRoof = byType.Keys.Any(k => k == "Roof" || k == "Ceiling");
        if (!hasRoof) problems.Add("No roof or ceiling surface.");
        // Fires when the space has exterior walls but none of its surfaces carries an opening of
        // any type.
        if (byType.ContainsKey("ExteriorWall") && byOpening.Count == 0)
            problems.Add("Exterior wall but no openings: check whether the room really has no windows or doors.");
        if (s == null) problems.Add("No MEP space maps to this analytical space (it is reported as an unconditioned zone, or not at all).");
        // The key is set only when non-empty; the spacesWithProblems count in ExecuteAsync relies
        // on this.
        if (problems.Count > 0) o["problems"] = problems;

        if (withSurfaces) o["surfaceList"] = surfaceDetails;
        return o;
    }

    /// <summary>
    /// Lists at most 20 names and, when count exceeds 20, adds a remainder line. Example: count 25
    /// gives 20 names and "… and 5 more".
    /// </summary>
    internal static JArray Names(IEnumerable<string> names, int count)
    {
        var a = new JArray(names.Take(20).Select(n => (JToken)n));
        if (count > 20) a.Add($"… and {count - 20} more");
        return a;
    }
}
