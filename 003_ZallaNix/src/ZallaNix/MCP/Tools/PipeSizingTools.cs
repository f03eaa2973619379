/*
 * Turns MCP request arguments into per-pipe sizing edits and lists the project's sizing tables as
 * JSON. PipeSettingsEdit.Read records which settings the request names, and Apply reads a pipe's
 * stored sizing data, checks the edit against the pipe's system type and segment, writes once, and
 * returns before and after snapshots. ListPipeSizingTablesTool does its document work inside
 * RevitDispatcher.RunAsync. It filters tables by optional system type and segment ids, sorts them,
 * and adds category, mapping and curve data only when no system type filter is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZallaNix.MCP;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>The per-pipe settings a tool edits. Null means "leave it".</summary>
internal sealed class PipeSettingsEdit
{
    /// <summary>True when the sizing table itself is being edited, so its id can be cleared.</summary>
    public bool SetTable;
    public string TableId;
    public bool? SizeLocked, Recirculation;

    /// <summary>
    /// SetTable counts even when the table is being cleared to null, so a request that only clears
    /// the table still makes Any true.
    /// </summary>
    public bool Any => SetTable || SizeLocked != null || Recirculation != null;

    /// <summary>
    /// A field only counts as "set" when its key is present, so "leave this untouched" and "reset to null"
    /// stay distinguishable. An empty or whitespace table id clears the table.
    /// </summary>
    public static PipeSettingsEdit Read(JObject args)
    {
        // Value<bool?> gives null both for a missing key and for an explicit JSON null, so for
        // these two flags a null leaves the setting alone.
        var edit = new PipeSettingsEdit
        {
            SetTable = args["sizingTableId"] != null,
            SizeLocked = args.Value<bool?>("sizeLocked"),
            Recirculation = args.Value<bool?>("recirculation")
        };
        if (edit.SetTable)
        {
            // An explicit JSON null clears the table; otherwise the string is trimmed, so " T1 "
            // becomes "T1" and "   " becomes empty and is cleared at the next line.
            edit.TableId = args["sizingTableId"].Type == JTokenType.Null
                ? null
                : args.Value<string>("sizingTableId")?.Trim();
            if (string.IsNullOrEmpty(edit.TableId)) edit.TableId = null;
        }
        return edit;
    }

    /// <summary>
    /// Apply to one pipe and hand back (before, after). Validates before it writes.
    /// </summary>
    public (JObject Before, JObject After) Apply(Document doc, PipeSizingProjectData data, Pipe pipe)
    {
        PipeSizingPipeData s;
        // A read failure is rethrown as -32003 with kind SizingDataUnreadable so the caller learns
        // which pipe failed.
        try { s = PipeInfo.ReadSizing(pipe); }
        catch (InvalidOperationException e)
        {
            throw new McpException(-32003, $"Pipe {pipe.Id.GetIdValue()}: {e.Message}",
                new JObject { ["kind"] = "SizingDataUnreadable" });
        }

        // The before snapshot is taken before any field of s changes.
        var before = PipeSizingShared.PipeSettingsJson(data, s);
        long id = pipe.Id.GetIdValue();
        var type = MepCurveShared.SystemTypeOf(pipe) as PipingSystemType;
        if (type != null)
            PipeSizingShared.RequireSizeableHere(type, data);
        // Clearing a table is allowed on a pipe without a system type; only assigning one needs a
        // type to check against.
        if (TableId != null && type == null)
            throw new McpException(-32003, $"Pipe {id} has no piping system type, so a sizing table can't be checked against it. Give it one (systemTypeId).",
                new JObject { ["kind"] = "NoSystemType", ["pipeId"] = id });

        if (SetTable)
        {
            if (TableId != null)
            {
                var t = data.Tables.FirstOrDefault(x => x.Id == TableId);
                if (t == null)
                    throw new McpException(-32002,
                        "No sizing table " + TableId + ". See list_pipe_sizing_tables.",
                        new JObject { ["kind"] = "TableNotFound" });
                var aType = PipeSizingShared.Find<PipingSystemType>(doc, t.SystemType, out _);
                var aSeg = PipeSizingShared.Find<PipeSegment>(doc, t.Segment, out _);
                PipeSegment pipeSeg = null;
                // Any exception from the segment getter is swallowed, so a pipe without a readable
                // segment falls into the TableNotForPipe error below instead of failing here.
                try { pipeSeg = pipe.PipeSegment; } catch { }
                // type is non-null here because the check above throws when TableId is set and
                // type is null. A table whose stored segment no longer resolves is also rejected.
                if (aType?.Id != type.Id || aSeg == null || pipeSeg == null || aSeg.Id != pipeSeg.Id)
                    throw new McpException(-32003,
                        $"Sizing table \"{t.Name}\" is for {t.SystemType?.Name} / {t.Segment?.Name}, and pipe {id} is {RoomToolsShared.SafeName(type)} / {(pipeSeg != null ? pipeSeg.Name : "no segment")}. A pipe takes a table of its own system type and segment (list_pipe_sizing_tables).",
                        new JObject { ["kind"] = "TableNotForPipe", ["pipeId"] = id, ["tableId"] = t.Id });
            }
            // This line also runs when TableId is null, which clears the pipe's table.
            s.SizingTableId = TableId;
        }

        if (SizeLocked != null) s.SizeLocked = SizeLocked.Value;
        if (Recirculation != null)
        {
            // Turning recirculation off is never blocked; only setting it true checks that the
            // system's classification takes recirculation.
            if (Recirculation.Value && !PipeSizingClassification.TakesRecirculation(PipeSizingShared.Classification(type)))
                throw new McpException(-32003,
                    $"Pipe {id} is {(type != null ? RoomToolsShared.SafeName(type) : "on no system type")}: only a Domestic Hot Water pipe can be marked recirculation.",
                    new JObject { ["kind"] = "NotHotWater", ["pipeId"] = id });
            s.Recirculation = Recirculation.Value;
        }

        // This is the only write, and it comes after every check, so an edit that throws leaves
        // the pipe unchanged.
        PipeInfo.WriteSizing(pipe, s);
        return (before, PipeSizingShared.PipeSettingsJson(data, s));
    }
}

internal static class ListPipeSizingTablesTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(-32602, "request is required.", null);
        long? systemTypeId = args.Value<long?>("systemTypeId");
        long? segmentId = args.Value<long?>("segmentId");
        // Table rows are included unless includeRows is explicitly false.
        bool rows = args.Value<bool?>("includeRows") ?? true;

        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            var data = PipeSizingShared.Read(doc);

            // Match on id, not Find(): the filter is "these".
            var all = new List<(SizingTableData Table, PipingSystemType Type, PipeSegment Segment)>();
            foreach (var t in data.Tables)
            {
                var type = PipeSizingShared.Find<PipingSystemType>(doc, t.SystemType, out _);
                var seg = PipeSizingShared.Find<PipeSegment>(doc, t.Segment, out _);
                // When a filter is given, a table whose stored system type or segment no longer
                // resolves has a null id and is left out.
                if (systemTypeId != null && type?.Id.GetIdValue() != systemTypeId.Value) continue;
                if (segmentId != null && seg?.Id.GetIdValue() != segmentId.Value) continue;
                all.Add((t, type, seg));
            }
            // When an element no longer resolves, sorting falls back to the name stored with the
            // table, and SortOrder breaks ties within a type and segment pair.
            var tables = all
                .OrderBy(x => x.Type?.Name ?? x.Table.SystemType?.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Segment?.Name ?? x.Table.Segment?.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Table.SortOrder)
                .Select(x => PipeSizingShared.TableJson(doc, x.Table, rows, data));

            // The system type list uses the same id filter, so with a filter it holds at most that
            // one type.
            var types = McpSort.ByName(new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>(), t => t.Name)
                .Where(t => systemTypeId == null || t.Id.GetIdValue() == systemTypeId.Value)
                .ToList();

            var result = new JObject
            {
                ["tableCount"] = all.Count,
                ["tables"] = new JArray(tables.ToArray()),
                ["systemTypes"] = new JArray(types.Select(t => PipeSizingShared.SystemTypeJson(doc, t, data)).ToArray())
            };

            // Categories, mappings and curves only come out when no system type filter is asked.
            var orphanCategories = data.Categories
                .Where(c => PipeSizingShared.Find<PipingSystemType>(doc, c.SystemType, out _) == null).ToList();
            // An orphan is a category group whose system type no longer resolves to an element in
            // the document.
            if (orphanCategories.Count > 0 && systemTypeId == null)
                result["categoriesWithoutSystemType"] =
                    new JArray(orphanCategories.Select(c => (JToken)new JObject
                    {
                        ["systemTypeName"] = c.SystemType?.Name,
                        ["categories"] = new JArray(c.Categories.Select(x => (JToken)PipeSizingShared.CategoryJson(x)).ToArray())
                    }).ToArray());
            if (systemTypeId == null)
            {
                result["fixtureMappings"] = new JArray(data.FixtureMappings.Select(r => (JToken)PipeSizingShared.FixtureMappingJson(doc, r)).ToArray());
                result["demandCurves"] = new JArray(data.DemandCurves.Select(c => (JToken)PipeSizingShared.CurveJson(doc, data, c)).ToArray());
            }

            // The note is attached to every result, whether or not filters are used.
            result["note"] =
                "Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities. " +
                "Fill them from the code table the user gives, never from memory.";
            return result;
        });
    }
}
