/*
 * Sets up natural gas piping by making sure a piping system type and a pipe type exist, found by
 * case-insensitive name. If one is missing it is created, and an existing one is reused. Arguments
 * and the optional hex line colour are validated before any Revit call. On the Revit thread, the
 * pipe type to copy from is chosen before the transaction, and only when the pipe type is missing.
 * All writes then happen in one write scope: the system type, its fluid if the system is new, the
 * duplicated pipe type, a regenerate, and a JSON reply with notes and a next-step hint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

internal static class GasPresetTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null) throw new McpException(-32602, "request is required.");

        var systemName   = (args.Value<string>("systemTypeName") ?? "Natural Gas").Trim();
        var pipeTypeName = (args.Value<string>("pipeTypeName") ?? "Natural Gas").Trim();
        // The abbreviation defaults to "G", but an existing system gets it only when the argument
        // is actually present.
        var abbreviation =  args.Value<string>("abbreviation") ?? "G";
        var fromPipeTypeId = args.Value<long?>("fromPipeTypeId");
        var colour        = args.Value<string>("lineColor");

        if (systemName.Length == 0 || pipeTypeName.Length == 0)
            throw new McpException(-32602, "systemTypeName and pipeTypeName cannot be blank.");

        Color? color = null;
        if (colour is not null)
        {
            var hex = colour.Trim().TrimStart('#');
            // After trimming and dropping leading '#', exactly six hex digits are required, so
            // three-digit shorthand is rejected.
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, null, out var rgb))
                throw new McpException(-32602, "lineColor must be a hex colour like '#FFC000'.");
            // Shifting and masking split the packed value into bytes. For example, "#FFC000" gives
            // rgb 0xFFC000, which is red 255, green 192, blue 0.
            color = new Color((byte)(rgb >> 16), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF));
        }

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            Document doc = DocumentTarget.Resolve(uiapp, args).Document;

            var types = new FilteredElementCollector(doc).OfClass(typeof(PipeType))
                                                         .Cast<PipeType>().ToList();
            // The first pipe type whose name matches without regard to case wins.
            PipeType? existingPipeType = types.FirstOrDefault(t =>
                string.Equals(t.Name, pipeTypeName, StringComparison.OrdinalIgnoreCase));

            // Where to copy from, if a copy is needed at all.
            PipeType? source = null;
            // source stays null when the pipe type already exists, so no steel search runs and
            // copiedFrom is left out of the reply. Otherwise fromPipeTypeId takes precedence over
            // scoring. Without it, types scoring 0 are dropped, ties are broken by name without
            // regard to case, and if none remain a -32002 NoSteelPipeType error lists every pipe
            // type with its id.
            if (existingPipeType is null)
            {
                if (fromPipeTypeId is not null)
                    source = MepSettingsShared.Require<PipeType>(doc, fromPipeTypeId.Value,
                        "fromPipeTypeId", "list_piping_types");
                else
                {
                    // Without an explicit source, the most steel-like pipe type is copied.
                    source = types
                        .Select(t => (type: t, score: SteelScore(doc, t)))
                        .Where(x => x.score > 0)
                        .OrderByDescending(x => x.score)
                        .ThenBy(x => x.type.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(x => x.type)
                        .FirstOrDefault()
                        ?? throw new McpException(-32002,
                            "No pipe type here uses a steel segment to copy for gas, so pass " +
                            "fromPipeTypeId (list_piping_types). The project's pipe types: " +
                            string.Join(", ", types.Select(
                                t => $"'{t.Name}' ({t.Id.GetIdValue()})")) + ".",
                            new JObject { ["kind"] = "NoSteelPipeType" });
                }
            }

            // The source is chosen before this scope opens, so a bad id or a missing steel type
            // fails before anything is written.
            return McpWriteScope.Write(uiapp, doc, "Natural gas preset", () =>
            {
                var notes = new JArray();

                // 1. The gas system type. An existing one is reused; only its abbreviation is
                //    changed when one was passed.
                var systemTypes = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType))
                                                                   .Cast<PipingSystemType>().ToList();
                PipingSystemType? system = systemTypes.FirstOrDefault(t =>
                    string.Equals(t.Name, systemName, StringComparison.OrdinalIgnoreCase));
                // This is captured before creation, because system is reassigned just below.
                bool systemCreated = system is null;

                if (system is null)
                {
                    // A Revit ArgumentException, such as one for a rejected name, becomes a -32003
                    // NameRejected error and ends the write.
                    try { system = PipingSystemType.Create(doc, MEPSystemClassification.OtherPipe, systemName); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                    {
                        throw new McpException(-32003, $"Revit would not create the system type '{systemName}': " +
                            ex.Message, new JObject { ["kind"] = "NameRejected" });
                    }
                    system.Abbreviation = abbreviation;
                }
                else
                {
                    notes.Add($"System type '{system.Name}' already exists " +
                        $"({system.SystemClassification}); it was reused" +
                        (args["abbreviation"] is not null ? " and its abbreviation set." : " unchanged."));
                    // On a reused system only the abbreviation (when passed) and the line colour
                    // change; its classification and fluid are left as they are.
                    if (args["abbreviation"] is not null) system.Abbreviation = abbreviation;
                }

                // The colour is applied to new and reused systems alike.
                if (color is not null) system.LineColor = color;

                // 2. The fluid, if the project has one that reads as gas. Only a new system takes it.
                var fluid = new FilteredElementCollector(doc).OfClass(typeof(FluidType))
                    .Cast<FluidType>().FirstOrDefault(f =>
                        (f.Name ?? "").IndexOf("gas", StringComparison.OrdinalIgnoreCase) >= 0);
                // The fluid is the first FluidType whose name contains "gas" without regard to
                // case, and it is applied only to a system created in this call.
                if (systemCreated && fluid is not null)
                {
                    // A fluid carries several temperatures; take the first.
                    double? temperature = null;
                    // If reading the temperatures throws, the error is swallowed and temperature
                    // stays null. In that case no fluid is assigned and no note is added.
                    try
                    {
                        foreach (FluidTemperature t in fluid)
                        { temperature = t.Temperature; break; }
                    }
                    catch { }

                    // The fluid and its temperature are set together or not at all.
                    if (temperature is not null)
                    {
                        system.FluidType        = fluid.Id;
                        system.FluidTemperature = temperature.Value;
                    }
                }
                else if (systemCreated)
                {
                    // No gas fluid in the project to take: Revit still makes the system with its own
                    // default fluid, which is what is actually there; say so.
                    notes.Add("The project has no gas fluid, so the system keeps Revit's default fluid: " +
                        "Revit's own flow and pressure numbers for it mean nothing. size_pipes sizes gas " +
                        "from its own tables (edit_pipe_sizing_tables), not from the fluid.");
                }

                // 3. The pipe type itself: a copy of the source type, so it comes with its
                //    routing preferences and fittings.
                bool pipeTypeCreated = existingPipeType is null;
                PipeType? pipeType = existingPipeType;
                // source is non-null here: a missing pipe type always led to either a chosen
                // source or an exception before the write scope.
                if (pipeType is null)
                {
                    try { pipeType = (PipeType)source!.Duplicate(pipeTypeName); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                    {
                        throw new McpException(-32003, $"Revit would not create a pipe type named '{pipeTypeName}': " +
                            ex.Message, new JObject { ["kind"] = "NameRejected" });
                    }
                }
                else
                    notes.Add($"Pipe type '{pipeType.Name}' already exists; it was reused as it is.");

                // The document is regenerated after all edits, before the reply reads segments and
                // system type data.
                doc.Regenerate();

                var pipeTypeJson = new JObject
                {
                    ["pipeTypeId"] = pipeType.Id.GetIdValue(),
                    ["name"]       = pipeType.Name,
                    ["created"]    = pipeTypeCreated,
                    ["segments"]   = Segments(doc, pipeType)
                };
                // copiedFrom appears only when a copy was made in this call.
                if (source is not null)
                    pipeTypeJson["copiedFrom"] = new JObject { ["pipeTypeId"] = source.Id.GetIdValue(), ["name"] = source.Name };

                var payload = new JObject
                {
                    ["systemType"]        = EditSystemTypeTool.SystemTypeJson(doc, system),
                    ["systemTypeCreated"] = systemCreated,
                    ["pipeType"]          = pipeTypeJson,
                    ["next"] =
                        $"Draw gas with insert_pipes systemTypeId {system.Id.GetIdValue()} and " +
                        $"pipeTypeId {pipeType.Id.GetIdValue()}. " +
                        "Its fittings are the copied type's (describe_routing_preferences; change them " +
                        "with op routing_preferences)."
                };
                // notes is included only when something was reused or the default fluid was kept.
                if (notes.Count > 0) payload["notes"] = notes;
                return payload;
            });
        });
    }

    /// <summary>How steel-like a pipe type's segments are. Zero means its first segment does not
    /// read as steel.</summary>
    private static int SteelScore(Document doc, PipeType t)
    {
        // A type with no readable segments scores 0 and is never picked as a source.
        var segments = SegmentsOf(doc, t).ToList();
        if (segments.Count == 0) return 0;

        // The material name and segment name are joined. A missing material counts as an empty
        // name, and "stainless" vetoes a "steel" match.
        bool Steelish(PipeSegment seg)
        {
            var material = doc.GetElement(seg.MaterialId);
            string text = (material?.Name ?? "") + " " + seg.Name;
            return text.IndexOf("steel", StringComparison.OrdinalIgnoreCase) >= 0
                && text.IndexOf("stainless", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Only the first segment decides whether the type scores at all.
        if (!Steelish(segments[0])) return 0;

        // Carbon steel and a schedule 40 spec score higher.
        var spec = doc.GetElement(segments[0].ScheduleTypeId);
        // The score starts at 10, adds 4 for "carbon" in the first segment's text, 8 for a
        // schedule name containing "40" anywhere, 2 when every segment is steel-like, and 1 for
        // "gas" in the type name. For example, carbon steel with schedule 40 throughout and no
        // "gas" in the name gives 10+4+8+2=24.
        int score = 10
            + (((doc.GetElement(segments[0].MaterialId)?.Name ?? "") + " " + segments[0].Name)
                .IndexOf("carbon", StringComparison.OrdinalIgnoreCase) >= 0 ? 4 : 0)
            + ((spec?.Name ?? "").Contains("40") ? 8 : 0);
        if (segments.All(Steelish)) score += 2;
        if ((t.Name ?? "").IndexOf("gas", StringComparison.OrdinalIgnoreCase) >= 0) score++;
        return score;
    }

    /// <summary>A pipe type's segments, read from its routing preference segment rules.</summary>
    private static IEnumerable<PipeSegment> SegmentsOf(Document doc, PipeType t)
    {
        // Because this is an iterator, nothing here runs until the sequence is enumerated. A
        // failure to count the rules leaves count at 0, so nothing is yielded.
        var rpm = t.RoutingPreferenceManager;
        int count = 0;
        try { count = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments); }
        catch { /* a pipe type without a preference manager has no segments either */ }

        for (int i = 0; i < count; i++)
        {
            PipeSegment? seg = null;
            try
            {
                // A rule that throws, or whose part is not a PipeSegment, is skipped, so the
                // yielded order follows rule order without gaps.
                seg = doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i).MEPPartId)
                    as PipeSegment;
            }
            catch { /* a rule that cannot be read is skipped */ }
            if (seg is not null) yield return seg;
        }
    }

    /// <summary>A pipe type's segments as id and name.</summary>
    private static JArray Segments(Document doc, PipeType t) =>
        new(SegmentsOf(doc, t).Select(s => new JObject
        {
            ["segmentId"] = s.Id.GetIdValue(),
            ["name"]      = s.Name
        }).ToArray());
}
