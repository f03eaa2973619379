/*
 * Serves the pipe tools with segment data: SegmentJson turns one PipeSegment into JSON, ReadSizes
 * parses a sizes array into MEPSize rows, and list_pipe_segments collects the document's segments
 * and schedule types on the Revit side and returns them sorted by name. Size tables are included
 * only when asked for, or by default when specific segment ids are requested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>Segment/size helpers for the pipe tools.</summary>
internal static class SegmentShared
{
    public static JObject SegmentJson(Document doc, PipeSegment s, bool sizes)
    {
        // Each property below is read in its own try, so one that throws leaves its key out while
        // the rest still appear.
        var r = new JObject { ["segmentId"] = s.Id.GetIdValue(), ["name"] = s.Name };
        try { r["material"] = MepSettingsShared.Ref(doc, s.MaterialId); } catch { }
        try { r["schedule"] = MepSettingsShared.Ref(doc, s.ScheduleTypeId); } catch { }
        try { r["roughness"] = MepSettingsShared.FineLength(s.Roughness); } catch { }
        try { r["description"] = s.Description; } catch { }
        try { r["sizeCount"] = s.SizeCount; } catch { }
        // The size table is added only when sizes is true.
        if (sizes) { try { r["sizes"] = MepSettingsShared.SizeRows(s.GetSizes()); } catch { } }
        return r;
    }

    /// <summary>Read a ["sizes"] array: nominal / inside / outside diameters in the document's pipe size unit, inches or
    /// millimetres, optional usedInSizeLists / usedInSizing (default true).</summary>
    public static List<MEPSize> ReadSizes(JToken tok, string name)
    {
        var list = new List<MEPSize>();
        // A missing or non-array token yields an empty list, not an error.
        if (tok is not JArray a) return list;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] is not JObject o) throw new McpException(McpErrorCodes.InvalidParams, $"{name}[{i}] must be an object.");
            // L reads one diameter as feet, accepting the bare key in the document's pipe size
            // unit or its Inches or Mm variant, and throws with the entry index when none is
            // present.
            double L(string n) => MepCurveShared.ReadLengthFeet(o, n, 200.0, Autodesk.Revit.DB.SpecTypeId.PipeSize)
                ?? throw new McpException(McpErrorCodes.InvalidParams, $"{name}[{i}] needs {n} (in the document's pipe size unit), {n}Inches or {n}Mm.");
            double nominal = L("nominal"), inside = L("inside"), outside = L("outside");
            // Equal inside and outside diameters pass; only an inside larger than the outside is
            // refused.
            if (inside > outside) throw new McpException(McpErrorCodes.InvalidParams, $"{name}[{i}]: the inside diameter is larger than the outside.");
            // usedInSizeLists and usedInSizing default to true when left out.
            list.Add(new MEPSize(nominal, inside, outside, o.Value<bool?>("usedInSizeLists") ?? true, o.Value<bool?>("usedInSizing") ?? true));
        }
        return list;
    }
}

/// <summary>list_pipe_segments — the piping segments and pipe schedule types in a document, ids included.</summary>
internal static class ListPipeSegmentsTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        // segmentIds becomes a set of id values, so duplicates collapse; leaving it out means
        // every segment.
        var ids = (args["segmentIds"] as JArray)?.Select(x => x.Value<long>()).ToHashSet();
        // An explicit includeSizes wins; otherwise size tables come back only for a request
        // filtered by segmentIds.
        bool sizes = args.Value<bool?>("includeSizes") ?? ids != null;
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            // count is taken after filtering, so ids that match no segment are simply dropped
            // rather than reported.
            var segments = new FilteredElementCollector(doc).OfClass(typeof(PipeSegment)).Cast<PipeSegment>().Where(s => ids == null || ids.Contains(s.Id.GetIdValue())).ToList();
            // Schedule types are never filtered by segmentIds.
            var schedules = new FilteredElementCollector(doc).OfClass(typeof(PipeScheduleType)).Cast<PipeScheduleType>();
            return new JObject
            {
                ["count"] = segments.Count,
                ["segments"] = new JArray(McpSort.ByName(segments, s => s.Name).Select(s => SegmentShared.SegmentJson(doc, s, sizes)).ToArray()),
                ["scheduleTypes"] = new JArray(McpSort.ByName(schedules, s => s.Name).Select(s => (JToken)new JObject { ["scheduleTypeId"] = s.Id.GetIdValue(), ["name"] = s.Name }).ToArray())
            };
        });
    }
}
