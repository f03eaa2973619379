/*
 * Sizes a run of pipes in a Revit model from one of its pipes and returns the result as JSON. The
 * arguments are checked first. Inside the dispatcher callback the run is read from the start pipe,
 * the sizing engine sizes it, and each sized pipe becomes a row. The reader's findings and the
 * engine's counts fill a summary, and each summary key that is written adds a matching note. A run
 * with a loop returns before any sizing. With apply true, Apply plans the changes, resizes the
 * pipes and saves their results in one transaction group, then reports what Revit kept, refused,
 * merged or moved to another segment; without apply, Apply is never called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Sizes a run of pipes from one of its pipes: the run is read from its source (or, for a
    /// drain, its outlet), every pipe gets its loads, its sizing table and the size the table
    /// gives, and the summary and notes say what was left out and why. With apply the pipes
    /// are resized and their loads and flow parameters saved, in one undo entry.
    /// </summary>
    internal static class SizePipesTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is rejected at once. startElementId is the only required argument,
            // and the ?? throw turns its absence into an InvalidParams error that says what to
            // pass.
            if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
            var startId = args.Value<long?>("startElementId")
                ?? throw new McpException(McpErrorCodes.InvalidParams,
                    "startElementId is required: a pipe in the run.");
            // sourceElementId is optional and goes to the model reader as given, or null when it
            // is absent.
            var sourceId = args.Value<long?>("sourceElementId");
            // A missing apply means false, so by default the call is a dry run.
            var apply = args.Value<bool?>("apply") ?? false;
            // A null tableId means no table is forced onto the run's start sections, and the
            // tables already set or defaulted are used.
            var tableId = args.Value<string>("sizingTableId");
            // maxResults caps both the pipe rows and the refitted fittings listed. The 200 passed
            // here is used when the request gives no value.
            var maxResults = ArgParse.ReadMaxResults(args, 200);
            // An empty set means every pipe is listed. The set only filters the rows written; the
            // engine still sizes the whole run, and the counts still cover every pipe.
            var pipeIds = new HashSet<long>(ArgParse.ReadIdList(args["pipeIds"]));
            // All the argument parsing above runs before RunAsync. A malformed request therefore
            // fails before the callback touches the model. The JObject the callback returns
            // becomes the task's result.
            return RevitDispatcher.RunAsync(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;

                // The pattern match also fails when no element has that id. A missing element and
                // a non-pipe element both give the NotAPipe error, and Describe says what the id
                // holds.
                if (!(doc.GetElement(DmExtensions.MakeElementId(startId)) is Pipe pipe))
                    throw new McpException(-32002,
                        $"startElementId {startId} is not a pipe (got {AnnotationShared.Describe(doc, startId)}).",
                        new JObject { ["kind"] = "NotAPipe" });
                // The sizing data is read once. It serves the table lookup and the run read, and
                // later the note on system types that have no table.
                var data = PipeSizingShared.Read(doc);
                SizingTableData? table = null;
                if (tableId != null)
                {
                    // The table id must match exactly. An unknown id stops the request before the
                    // run is walked.
                    table = data.Tables.FirstOrDefault(t => t.Id == tableId)
                        ?? throw new McpException(-32002,
                            "No sizing table " + tableId + ". See list_pipe_sizing_tables.",
                            new JObject { ["kind"] = "TableNotFound" });
                }
                PipeSizingRead read;
                try
                {
                    // Read failures arrive as PipeSizingReadException and are rethrown as Refused
                    // errors that keep the exception's kind. elementIds is added only when the
                    // exception lists some.
                    read = PipeSizingModelReader.Read(doc, pipe, sourceId, data);
                }
                catch (PipeSizingReadException ex)
                {
                    var error = new JObject { ["kind"] = ex.Kind };
                    if (ex.ElementIds.Count > 0) error["elementIds"] = Ids(ex.ElementIds);
                    throw new McpException(McpErrorCodes.Refused, ex.Message, error);
                }

                // dryRun starts as the opposite of apply and is set back to true when a loop stops
                // the run. The source block is labelled outlet for drainage runs and source
                // otherwise.
                var payload = new JObject
                {
                    ["dryRun"] = !apply,
                    ["source"] = new JObject
                    {
                        ["role"] = read.Drainage ? "outlet" : "source",
                        ["rule"] = read.SourceRule,
                        ["elementId"] = read.Source.Id.GetIdValue(),
                        ["category"] = read.Source.Category?.Name,
                        ["name"] = RoomToolsShared.SafeName(read.Source)
                    },
                    ["systemTypes"] = new JArray(read.SystemTypes.Select(t => (object)new JObject
                    {
                        ["systemTypeId"] = t.Id.GetIdValue(),
                        ["name"] = RoomToolsShared.SafeName(t),
                        ["classification"] = PipeSizingShared.Classification(t),
                        ["baseLoadUnit"] = PipeSizingEngine.CategoriesFor(
                            read.Input, t.UniqueId)[0].Name
                    }).ToArray())
                };
                // A start pipe the walk never reached is reported but does not stop the request.
                // The rest of the run is still sized and listed.
                if (!read.StartReached)
                    payload["startNotReached"] = read.Drainage
                        ? $"Pipe {startId} does not drain to the outlet: equipment between " +
                          "them ends the walk. Pass sourceElementId on its side."
                        : $"Pipe {startId} is not downstream of the source: equipment between " +
                          "them ends the walk. Pass sourceElementId on its side.";
                // A loop ends the request here, before any sizing. With apply true, dryRun is
                // forced back to true so the result does not claim a change. The summary, the
                // notes and Apply are all skipped.
                if (read.LoopElementIds.Count > 0)
                {
                    payload["loopElementIds"] = Ids(read.LoopElementIds);
                    payload["note"] = "The drain or vent has a loop: these elements were " +
                        "reached twice. Nothing is sized" +
                        (apply ? " and nothing changed." : ".");
                    if (apply) payload["dryRun"] = true;
                    return payload;
                }

                // Which pipes carry a sizing table set on the pipe itself, before the
                // table passed in is put on the run's first pipes.
                var tableSetOnPipe = new HashSet<string>(read.Input.AllSections()
                    .Where(s => s.SizingTableId != null).Select(s => s.Id));
                // The passed table overwrites SizingTableId on every start section. That is why
                // tableSetOnPipe had to be taken first: afterwards, each start would look as if
                // its table was set on the pipe.
                if (table != null)
                {
                    foreach (var start in read.Input.Starts) start.SizingTableId = table.Id;
                }
                // The engine sizes the whole run on every call. pipeIds and maxResults only trim
                // the rows written from its result.
                var chosen = PipeSizingEngine.Size(read.Input);
                // Names keyed by unique id let the rows and the notes label a section's
                // SystemTypeKey.
                var systemTypeNames = read.SystemTypes
                    .ToDictionary(t => t.UniqueId, t => RoomToolsShared.SafeName(t));
                // Sections keyed by id let each engine result reach its section's length, angle,
                // fixtures, lock flag and system type.
                var sections = new Dictionary<string, PipeSection>();
                foreach (var s in read.Input.AllSections()) sections[s.Id] = s;
                // Non-vent pipes come first, since false sorts before true. Then pipes are ordered
                // by distance from the source, then by numeric id: pipes 1200 and 300 at the same
                // distance list 300 first, while text order would put "1200" first. The pipeIds
                // filter runs after the sort, so the named pipes keep this order.
                var pipes = chosen.Pipes
                    .OrderBy(p => p.IsVent)
                    .ThenBy(p => p.DistanceFromSourceFt)
                    .ThenBy(p => long.Parse(p.PipeId))
                    .Where(p => pipeIds.Count == 0 || pipeIds.Contains(long.Parse(p.PipeId)))
                    .ToList();
                if (pipeIds.Count > 0)
                {
                    // Named ids that the read did not find in the run are reported back rather
                    // than dropped. read.Pipes is keyed by the id's text, so each id is turned
                    // into a string for the lookup.
                    var notInRun = pipeIds
                        .Where(id => !read.Pipes.ContainsKey(id.ToString())).ToList();
                    if (notInRun.Count > 0) payload["pipeIdsNotInRun"] = Ids(notInRun);
                }
                // Take runs before the projection, so only the first maxResults pipes in the
                // sorted order are turned into rows.
                var pipesOut = pipes.Take(maxResults).Select(p =>
                {
                    var section = sections[p.PipeId];
                    // There is one entry per load category key, rounded to four decimal places.
                    var loads = new JObject();
                    foreach (var load in p.Loads)
                        loads[load.Key] = Math.Round(load.Value, 4);
                    // Flow values use the load categories of the pipe's own section system type,
                    // not those of the run's first system type.
                    var flow = PipeFlowParameters.Values(
                        PipeSizingEngine.CategoriesFor(read.Input, section.SystemTypeKey), p);
                    var flowParameters = new JObject
                    {
                        ["ABIM_Flow"] = Math.Round(flow.Flow, 4),
                        ["ABIM_FlowLabel"] = flow.Label
                    };
                    // The empty readings are left off.
                    if (flow.Step1Label.Length > 0)
                        flowParameters["ABIM_FlowStep1Label"] = flow.Step1Label;
                    if (flow.Step2Label.Length > 0)
                        flowParameters["ABIM_FlowStep2Label"] = flow.Step2Label;
                    // Each row joins engine output (loads, base load, table, column, sizes before
                    // and after, governing rule, flow) with section data. systemType is null when
                    // the section has no key or when the key is not among the read system types.
                    var row = new JObject
                    {
                        ["pipeId"] = long.Parse(p.PipeId),
                        ["systemType"] = section.SystemTypeKey != null
                                         && systemTypeNames.TryGetValue(section.SystemTypeKey, out var systemTypeName)
                            ? systemTypeName
                            : null,
                        ["loads"] = loads,
                        ["baseLoad"] = Math.Round(p.BaseLoad, 4),
                        ["table"] = p.TableName,
                        ["column"] = Camel(p.Column.ToString()),
                        ["sizeBefore"] = PipeSizingShared.Size(p.SizeBeforeFt),
                        ["sizeAfter"] = PipeSizingShared.Size(p.SizeAfterFt),
                        ["governedBy"] = Camel(p.GovernedBy.ToString()),
                        ["flowParameters"] = flowParameters
                    };
                    // Vent rows are marked with role vent. drainServed is added only when the
                    // engine recorded a drain size for that vent.
                    if (p.IsVent)
                    {
                        row["role"] = "vent";
                        if (p.DrainServedFt.HasValue)
                            row["drainServed"] = PipeSizingShared.Size(p.DrainServedFt.Value);
                    }
                    // Sizes are in feet, so the 0.0005 ft tolerance (about 0.006 in) only absorbs
                    // rounding noise. A 1 in pipe (0.0833 ft) going to 1¼ in (0.1042 ft) differs
                    // by 0.0208 ft and is flagged. changeCount uses the same test, so it matches
                    // the rows flagged here.
                    if (Math.Abs(p.SizeAfterFt - p.SizeBeforeFt) > 0.0005) row["changes"] = true;
                    // Rows flagged notInSegment also carry sizeProposed, taken from the engine's
                    // SizeProposedFt.
                    if (p.NotInSegment)
                    {
                        row["notInSegment"] = true;
                        row["sizeProposed"] = PipeSizingShared.Size(p.SizeProposedFt);
                    }
                    if (p.Overflow) row["overflow"] = true;
                    if (p.FlushValve) row["flushValve"] = true;
                    if (p.WaterDemand) row["waterDemand"] = true;
                    if (p.Ring != null) row["ring"] = p.Ring;
                    if (section.SizeLocked) row["sizeLocked"] = true;
                    // This uses the set taken before the passed table was applied, so only pipes
                    // that carry their own table are flagged.
                    if (tableSetOnPipe.Contains(p.PipeId)) row["tableSetOnPipe"] = true;
                    // tableDefaulted is written only when the engine also settled on a table id.
                    if (p.TableDefaulted && p.TableId != null) row["tableDefaulted"] = true;
                    if (section.Fixtures.Count > 0)
                        row["fixtureCount"] = section.Fixtures.Count;
                    // length is the section's own length, and developedLength is the engine's
                    // value for this pipe. Both are written through SetNamedLength from feet.
                    McpUnits.SetNamedLength(row, "length", section.LengthFt);
                    McpUnits.SetNamedLength(row, "developedLength",
                        p.DevelopedLengthFt);
                    // Angles under 0.05 degrees are left off, so a straight pipe has no angle key.
                    // Other angles are rounded to one decimal place.
                    if (section.AngleDeg >= 0.05) row["angle"] = Math.Round(section.AngleDeg, 1);
                    if (p.Notes.Count > 0) row["notes"] = new JArray(p.Notes.Cast<object>().ToArray());
                    return row;
                }).ToArray();
                // pipeCount and changeCount cover every sized pipe, before the pipeIds filter and
                // the maxResults cap, so they can exceed the number of rows listed.
                payload["pipeCount"] = chosen.Pipes.Count;
                payload["changeCount"] = chosen.Pipes.Count(p => Math.Abs(p.SizeAfterFt - p.SizeBeforeFt) > 0.0005);
                payload["fixtureCount"] = read.Fixtures.Count;
                payload["pipes"] = new JArray(pipesOut);
                // AttachTruncation receives both the filtered pipe count and the number of rows
                // written, along with the note to show when the list was cut.
                ArgParse.AttachTruncation(payload, pipes.Count, pipesOut.Length,
                    "Pipes are listed from the source out; the summary counts them all. " +
                    "pipeIds lists only the pipes you name.");

                // Each summary key is written only when its list is non-empty. The notes below
                // test for the key, so an absent key also means no note.
                var summary = new JObject();
                if (chosen.NoTablePipeIds.Count > 0)
                    summary["noTablePipeIds"] = Ids(chosen.NoTablePipeIds.Select(long.Parse));
                if (chosen.DefaultTablePipeIds.Count > 0)
                    summary["defaultTablePipeIds"] =
                        Ids(chosen.DefaultTablePipeIds.Select(long.Parse));
                if (chosen.OverflowCount > 0)
                {
                    summary["overflowCount"] = chosen.OverflowCount;
                    // The ids are gathered from each sized pipe's Overflow flag and are written
                    // beside the engine's own overflowCount.
                    summary["overflowPipeIds"] = Ids(chosen.Pipes
                        .Where(p => p.Overflow).Select(p => long.Parse(p.PipeId)));
                }
                if (chosen.NotInSegmentPipeIds.Count > 0)
                    summary["notInSegmentPipeIds"] =
                        Ids(chosen.NotInSegmentPipeIds.Select(long.Parse));
                if (chosen.WaterDemandEstimatedPipeIds.Count > 0)
                {
                    // The note sent with these pipes says they are sized for every fixture flowing
                    // at once, Σ count × flow. For example, four fixtures at 2.5 each give 10.
                    summary["waterDemandEstimated"] =
                        Ids(chosen.WaterDemandEstimatedPipeIds.Select(long.Parse));
                    summary["waterDemandEstimatedNote"] =
                        "The Water Demand Calculator isn't built yet: these pipes are sized " +
                        "for every fixture flowing at once (Σ count × flow), never less than the " +
                        "calculator would give.";
                }
                // Pipes beyond a curve are grouped by their BeyondCurve value, giving one entry
                // per curve with its pipe ids. The null-forgiving operator relies on the Where
                // just above.
                var beyondCurve = chosen.Pipes
                    .Where(p => p.BeyondCurve != null).ToList();
                if (beyondCurve.Count > 0)
                    summary["beyondCurve"] = new JArray(
                        beyondCurve.GroupBy(p => p.BeyondCurve!).Select(g => new JObject
                        {
                            ["curve"] = g.Key,
                            ["pipeIds"] = Ids(g.Select(p => long.Parse(p.PipeId)))
                        }));
                // The fixture lists go through Fixtures, which folds many elements of one family
                // and type into a single row.
                if (read.FixturesWithoutLoad.Count > 0)
                    summary["fixturesWithoutLoad"] = Fixtures(read.FixturesWithoutLoad);
                if (read.FixturesWithoutTotal.Count > 0)
                    summary["fixturesWithoutTotal"] = Fixtures(read.FixturesWithoutTotal);
                if (read.ConnectorsWithoutValues.Count > 0)
                    summary["connectorsWithoutValues"] = Fixtures(read.ConnectorsWithoutValues);
                if (read.FixturesNotSetUp.Count > 0)
                    summary["fixturesNotSetUp"] = Fixtures(read.FixturesNotSetUp);
                // The grouping key is family, type, connector, name and parameter. count is the
                // number of findings in the group. elementIds lists each element once, in the
                // order first seen, and is not sorted.
                if (read.UnreadParameters.Count > 0)
                    summary["unreadParameters"] = new JArray(read.UnreadParameters
                        .GroupBy(f => (f.Family, f.Type, f.Connector, f.Name, f.Parameter))
                        .Select(g => (object)new JObject
                        {
                            ["family"] = g.Key.Family,
                            ["type"] = g.Key.Type,
                            ["connector"] = g.Key.Connector,
                            ["name"] = g.Key.Name,
                            ["parameter"] = g.Key.Parameter,
                            ["count"] = g.Count(),
                            ["elementIds"] = new JArray(g
                                .Select(f => (object)f.ElementId).Distinct().ToArray())
                        }).ToArray());
                if (read.UnmatchedValues.Count > 0)
                {
                    // Here count is of distinct elements, matching elementIds. An element reported
                    // twice under the same name, system type, family and type counts once.
                    summary["unmatchedValues"] = new JArray(read.UnmatchedValues
                        .GroupBy(f => (f.Name, f.SystemType, f.Family, f.Type))
                        .Select(g => new JObject
                        {
                            ["name"] = g.Key.Name,
                            ["systemType"] = g.Key.SystemType,
                            ["family"] = g.Key.Family,
                            ["type"] = g.Key.Type,
                            ["count"] = g.Select(f => f.ElementId).Distinct().Count(),
                            ["elementIds"] = Ids(g.Select(f => f.ElementId).Distinct())
                        }));
                }
                // The group key's Name is written as connectorSystem, and count is of distinct
                // elements.
                if (read.ConnectorsOnOtherSystem.Count > 0)
                    summary["connectorsOnOtherSystem"] = new JArray(read.ConnectorsOnOtherSystem
                        .GroupBy(f => (f.Family, f.Type, f.Connector, f.Name, f.SystemType))
                        .Select(g => (object)new JObject
                        {
                            ["family"] = g.Key.Family,
                            ["type"] = g.Key.Type,
                            ["connector"] = g.Key.Connector,
                            ["connectorSystem"] = g.Key.Name,
                            ["systemType"] = g.Key.SystemType,
                            ["count"] = g.Select(f => f.ElementId).Distinct().Count(),
                            ["elementIds"] = Ids(g.Select(f => f.ElementId).Distinct())
                        }).ToArray());
                if (read.UnconnectedFixtures.Count > 0)
                    summary["unconnectedFixtures"] = Fixtures(read.UnconnectedFixtures);
                // Each group's findings are one comma-separated name. Splitting on ", " turns
                // "moved, rotated" into two entries, and empty pieces are dropped. count counts
                // every entry, while standInIds is deduplicated and sorted.
                if (read.StandInsOutOfDate.Count > 0)
                    summary["standInsOutOfDate"] = new JArray(read.StandInsOutOfDate
                        .GroupBy(f => (f.Family, f.Type, f.Name))
                        .Select(g => (object)new JObject
                        {
                            ["family"] = g.Key.Family,
                            ["type"] = g.Key.Type,
                            ["findings"] = new JArray(g.Key.Name.Split(
                                new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)
                                .Cast<object>().ToArray()),
                            ["count"] = g.Count(),
                            ["standInIds"] = Ids(g.Select(f => f.ElementId))
                        }).ToArray());
                // At most 20 linked ids are taken per group, before Ids deduplicates and sorts
                // them. count still counts every entry in the group.
                if (read.LinkedWithoutStandIn.Count > 0)
                    summary["linkedFixturesWithoutStandIn"] = new JArray(read.LinkedWithoutStandIn
                        .GroupBy(f => (f.LinkInstanceId, f.Family, f.Type))
                        .Select(g => (object)new JObject
                        {
                            ["linkInstanceId"] = g.Key.LinkInstanceId,
                            ["family"] = g.Key.Family,
                            ["type"] = g.Key.Type,
                            ["count"] = g.Count(),
                            ["linkedElementIds"] = Ids(g.Select(f => f.LinkedElementId).Take(20))
                        }).ToArray());
                // The remaining walk findings are plain id lists, each written only when
                // non-empty.
                if (read.PassedThrough.Count > 0)
                    summary["passedThrough"] = Ids(read.PassedThrough);
                if (read.FlexPipes.Count > 0)
                    summary["flexPipeIds"] = Ids(read.FlexPipes);
                if (read.OpenEnds.Count > 0)
                    summary["openEndElementIds"] = Ids(read.OpenEnds);
                if (read.OtherSystemElementIds.Count > 0)
                    summary["otherSystemElementIds"] = Ids(read.OtherSystemElementIds);
                if (read.RecirculationPipeIds.Count > 0)
                    summary["recirculationPipeIds"] = Ids(read.RecirculationPipeIds);
                // Engine rings and read rings are matched by position. Ring i takes its pipes from
                // the engine and its other elements from read.Rings[i], or an empty list when the
                // read found fewer rings.
                if (chosen.Rings.Count > 0)
                    summary["rings"] = new JArray(chosen.Rings.Select((ids, i) => (object)new JObject
                    {
                        ["pipeIds"] = Ids(ids.Select(long.Parse)),
                        ["elementIds"] = Ids(i < read.Rings.Count ? read.Rings[i] : new List<long>())
                    }).ToArray());
                if (read.VentEnds.Count > 0)
                    summary["ventEndElementIds"] = Ids(read.VentEnds);
                if (read.VentsWithoutEnd.Count > 0)
                    summary["ventsWithoutEnd"] = Ids(read.VentsWithoutEnd);
                if (read.VentsNotSized.Count > 0)
                    summary["ventsNotSized"] = Ids(read.VentsNotSized);
                // noVent is an object rather than a flag so that it can also carry the sanitary
                // pipes open at the top.
                if (read.NoVent)
                {
                    var noVent = new JObject { ["note"] =
                        "No vent pipe ties into this drain; only the drain was sized." };
                    if (read.SanitaryOpenAtTop.Count > 0)
                        noVent["sanitaryOpenAtTop"] = Ids(read.SanitaryOpenAtTop);
                    summary["noVent"] = noVent;
                }
                payload["summary"] = summary;

                var notes = new JArray();
                // A system type counts as having no table when no table in the data, active or
                // not, resolves through Find to an element with that type's id.
                var withoutTables = read.SystemTypes
                    .Where(t => !data.Tables.Any(x =>
                        PipeSizingShared.Find<PipingSystemType>(doc, x.SystemType, out _)?.Id == t.Id))
                    .Select(t => t.Name)
                    .ToList();
                if (withoutTables.Count > 0)
                    notes.Add("The project has NO sizing tables for " +
                        string.Join(", ", withoutTables.Select(n => "\"" + n + "\"")) +
                        ": AeroAquaBIM ships none, so nothing of that system type is resized " +
                        "(loads and totals above are still right). Ask the user for their code's " +
                        "table and build it with edit_pipe_sizing_tables op create_table, or import " +
                        "another project's (op import_settings with a file exported from Settings). " +
                        "Never fill capacities from memory.");
                // JObject's indexer returns null for a missing key, so each note below appears
                // only when the summary wrote that key.
                if (summary["noTablePipeIds"] != null)
                    notes.Add("noTablePipeIds: the first pipe of each run with no sizing table; its pipes keep their size. Its system type and segment have no active table (create one with edit_pipe_sizing_tables) or several (the pipe's notes name them: set one on it with set_pipes sizingTableId, or pass sizingTableId for the first pipe).");
                if (summary["defaultTablePipeIds"] != null)
                    notes.Add("defaultTablePipeIds: no pipe sets a sizing table here, so these pipes (tableDefaulted) and the pipes after them were sized with the only active table for their system type and segment. Nothing is stored on the pipes: with a second table the run has no table until one is set.");
                // Each system type classified OtherPipe, whose name does not look like gas and
                // which has no load categories, gets one note. A null categories entry counts as
                // zero.
                foreach (var other in read.SystemTypes.Where(t =>
                    PipeSizingShared.Classification(t) == "OtherPipe"
                    && !PipeSizingClassification.LooksLikeGas(t.Name)
                    && (data.CategoriesFor(t.UniqueId)?.Categories?.Count ?? 0) == 0))
                    notes.Add("\"" + other.Name + "\" (classification Other) has no load categories, so it adds up the connectors' \"GPM\" values (a system type whose name has the word gas, propane or LPG adds up \"CFH\"). If it is GAS, set its categories first (edit_pipe_sizing_tables op set_categories, the sizing unit first, e.g. CFH) so the appliances' values count; until then they are listed in unmatchedValues.");
                // This note is only for non-drainage runs. Pipes are grouped by system type and
                // segment. A group gets a note only when at least two active tables match it, and
                // the tables are listed in SortOrder.
                if (!read.Drainage)
                {
                    // Several active tables for one system type and segment: say which
                    // developed length picks among them.
                    foreach (var group in chosen.Pipes
                        .Where(p => sections.ContainsKey(p.PipeId))
                        .GroupBy(p => (sections[p.PipeId].SystemTypeKey, sections[p.PipeId].SegmentKey)))
                    {
                        var tables = read.Input.Tables
                            .Where(x => x.Active && x.SystemTypeKey == group.Key.SystemTypeKey
                                && x.SegmentKey == group.Key.SegmentKey)
                            .OrderBy(x => x.SortOrder)
                            .ToList();
                        if (tables.Count < 2) continue;
                        // GroupBy never yields an empty group, so First always finds a pipe. Ties
                        // keep the pipe that comes first in engine order, because the sort is
                        // stable.
                        var longest = group.OrderByDescending(p => p.DevelopedLengthFt).First();
                        // A null or unnamed key falls back to a generic phrase.
                        var typeName = group.Key.SystemTypeKey != null
                                       && systemTypeNames.TryGetValue(group.Key.SystemTypeKey, out var name)
                            ? "\"" + name + "\""
                            : "This system type";
                        notes.Add($"{typeName} has {tables.Count} active sizing tables for this segment " +
                            $"({string.Join(", ", tables.Select(x => "\"" + x.Name + "\""))}). " +
                            "If they are a code table's LENGTH columns (gas), the run's longest developed " +
                            $"length is pipe {longest.PipeId}'s developedLength. Longest length method: use " +
                            "the table of the shortest length at or above it, never a shorter one " +
                            "(sizingTableId here, or set_pipes sizingTableId on the first pipe), and every " +
                            "pipe inherits it. Branch length method: set the table for each branch's own " +
                            "developedLength on its first pipe. Check each pipe's table against its developedLength.");
                    }
                }
                if (summary["fixturesWithoutLoad"] != null)
                    notes.Add("fixturesWithoutLoad: fixtures that add nothing: their connectors have no value for any of the run's load categories. Set the family's values with edit_connector_loads (Family Edit), or for a point-of-connection family (ABIM POC ...), the instance parameter its load is based on (set_parameter).");
                if (summary["connectorsOnOtherSystem"] != null)
                    notes.Add("connectorsOnOtherSystem: fixtures piped to this run through a connector of another system classification (connectorSystem; a hot water point of connection on a cold water pipe, say). Their loads ARE counted in this run, but the connection is probably drawn wrong: tell the user, and reconnect the right connector or use the right family.");
                if (summary["fixturesNotSetUp"] != null)
                    notes.Add("fixturesNotSetUp: fixtures whose family has no AeroAquaBIM load values, so they add nothing; Revit's own connector fields are not read. Set them with edit_connector_loads (Family Edit): a value per load category name on each connector.");
                if (summary["unmatchedValues"] != null)
                    notes.Add("unmatchedValues: names on fixture connectors that the run's system type has no load category for, so those values add nothing. Add the category (edit_pipe_sizing_tables set_categories) or correct the name (edit_connector_loads).");
                if (summary["unconnectedFixtures"] != null)
                    notes.Add("unconnectedFixtures: fixtures and equipment within 5 ft of the run with an open connector of its system classification, which the run doesn't reach. Loads come only from fixtures, so an unpiped one is a load the run is missing; some open connectors are on purpose (no hot water at that sink).");
                if (summary["standInsOutOfDate"] != null)
                    notes.Add("standInsOutOfDate: stand-ins in this run whose architect's fixture has changed since they were last synced (findings as check_linked_fixtures gives them: moved, rotated, typeChanged, deleted, linkMoved, linkMissing). Their loads and connections may be wrong: run check_linked_fixtures, fix them with edit_linked_fixtures (follow, accept, unlink) or delete_elements, and size again. Tell the user: they rely on you for this, and the Calculate report only says that it needs doing.");
                if (summary["linkedFixturesWithoutStandIn"] != null)
                    notes.Add("linkedFixturesWithoutStandIn: the architect's fixtures near this run (ids in the linked model) with no stand-in and no ignore mapping: loads the run is missing. Run check_linked_fixtures and place or adopt their stand-ins (edit_linked_fixtures), or map their types to ignore if they need none (edit_pipe_sizing_tables op set_fixture_mappings), then size again.");
                if (summary["fixturesWithoutTotal"] != null)
                    notes.Add("fixturesWithoutTotal: fixtures served on both cold and hot sides whose type has no total for a name both sides carry; pipes serving both add cold plus hot. Set totals with edit_connector_loads (Family Edit).");
                if (summary["connectorsWithoutValues"] != null)
                    notes.Add("connectorsWithoutValues: fixtures whose family has AeroAquaBIM values but whose type or connector matches none of them (renamed outside AeroAquaBIM?), so they added nothing. Opening the family in Family Edit matches them up.");
                if (summary["flexPipeIds"] != null)
                    notes.Add("Flex pipes pass loads through but are not sized.");
                if (summary["otherSystemElementIds"] != null)
                    notes.Add("otherSystemElementIds: where the walk met another system and stopped: a pipe of another system classification, or a fitting or accessory with a connector of another (a mixing valve, a valve between supply and return). Nothing beyond them is counted or sized.");
                if (summary["recirculationPipeIds"] != null)
                    notes.Add("recirculationPipeIds: hot water pipes marked recirculation (set_pipes recirculation) where the walk reached them. They and what lies beyond them are left out: not counted, not sized, their size and flow parameters untouched. They are sized by hand.");
                if (summary["rings"] != null)
                    notes.Add("rings: cycles in the run (a ring main, a looped header, a branch split and joined again). Every pipe on a ring (ring: its index) is sized for everything the ring serves, as if fed from one side only; the pipe feeding the ring counts each load once, and developed length goes the long way round. elementIds adds the ring's fittings.");
                if (summary["ventEndElementIds"] != null)
                    notes.Add("Vents (role vent) are sized from their ends: each ventEndElementIds element (an open end through the roof or to an existing vent, a cap, an air admittance valve, or what the last vent pipe joins) is the trunk of a tree out to where the vent ties into the drain. Each tie-in carries the fixtures drained there, each once; a vent continuing a stack upward carries the whole stack. A vent pipe on several trees has the largest size any gives. distanceFromSource is from the end; drainServed is the drain size a table's minDrainFraction is of.");
                if (summary["ventsWithoutEnd"] != null)
                    notes.Add("ventsWithoutEnd: vent pipes every end of which ties into the drain or a fixture, so there is no end to size them from; they keep their size.");
                if (summary["ventsNotSized"] != null)
                    notes.Add("ventsNotSized: the vent pipes tied into the drain. Vents are sized in AquaBIM, so only the drain was sized and the vents keep their sizes.");
                if (summary["noVent"] != null)
                    notes.Add("noVent: no vent pipe ties into the drain, so only the drain was sized. Vents are sized on a Vent system type; noVent.sanitaryOpenAtTop lists Sanitary pipes open at the top, which may be a stack drawn through the roof as Sanitary.");

                if (apply)
                {
                    var applied = Apply(uiapp, doc, read, chosen, maxResults);
                    payload["applied"] = applied;
                    // The closing note follows the Apply result: nothing resized with a
                    // flowsNotWritten memo, nothing resized without one, or pipes resized.
                    notes.Add(
                        applied.Value<int>("resizedCount") == 0
                            ? applied["flowsNotWritten"] != null
                                ? "Applied: no pipe changes size, and the flow parameters were not written (flowsNotWritten says what was left out and why)."
                                : "Applied: no pipe changes size. Only the pipes' saved loads and flow parameters were updated."
                            : "Applied in one undo entry: the pipes with changes are resized, and the fittings between them re-made (new ids in applied.refittedFittings). A fitting between a resized pipe and one that kept its size keeps its size, with a transition Revit adds.");
                    // mergedPipes exists on the result only when Revit merged pipes, so this note
                    // appears only with it.
                    if (applied["mergedPipes"] != null)
                        notes.Add(
                            "applied.mergedPipes: Revit joined these pipes into a neighbor once they were one size, so their ids are gone; pipeId rows still name them. The pipe Revit keeps (mergedInto) keeps its own sizing settings; a merged pipe's own settings (hadSizingSettings: table, locked) are gone with it, so set them again on mergedInto if they mattered.");
                }
                else
                    notes.Add(
                        "Dry run: nothing in the model changed. Pass apply true to resize.");
                payload["notes"] = notes;
                return (JToken)payload;
            });
        }

        /// <summary>
        /// Lower-cases only the first character, so "MaxVelocity" becomes "maxVelocity". Null and
        /// empty strings come back unchanged.
        /// </summary>
        private static string Camel(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s[1..];

        /// <summary>Fixtures grouped by family and type, with the pipes they hang off:
        /// a lavatory on eight toilets is one reason to look, not eight.</summary>
        private static JArray Fixtures(List<PipeSizingRead.FixtureNote> fixtures)
        {
            // Groups are sorted by family and then type, ignoring case. count is the number of
            // distinct elements, while elementIds shows at most the 20 lowest ids. For example, 35
            // elements of one type give count 35 and 20 ids.
            return new JArray(fixtures
                .GroupBy(f => (f.Family, f.Type))
                .OrderBy(g => g.Key.Family, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Key.Type, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var ids = g.Select(f => f.ElementId).Distinct().OrderBy(x => x).ToList();
                    var row = new JObject
                    {
                        ["family"] = g.Key.Family,
                        ["type"] = g.Key.Type,
                        ["count"] = ids.Count,
                        ["elementIds"] = Ids(ids.Take(20))
                    };
                    // Connector names are gathered across the whole group, with blanks dropped and
                    // each name kept once.
                    var connectors = g.Select(f => f.Connector)
                        .Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
                    if (connectors.Count > 0) row["connectors"] = new JArray(
                        connectors.Cast<object>().ToArray());
                    return row;
                })
                .ToArray());
        }

        /// <summary>Element ids as one JSON array, distinct and in order.</summary>
        private static JArray Ids(IEnumerable<long> ids) =>
            new JArray(ids.Distinct().OrderBy(x => x).Cast<object>().ToArray());

        /// <summary>The pipes that kept their size, with the size kept and the size the
        /// table wanted.</summary>
        private static JArray Kept(List<PipeSizingApply.KeptPipe> kept)
        {
            // There is one row per kept pipe. undersized is written even when false, so both kinds
            // of row have the same shape.
            return new JArray(kept.Select(k =>
            {
                var row = new JObject
                {
                    ["pipeId"] = k.PipeId,
                    ["sizeKept"] = PipeSizingShared.Size(k.KeptFt),
                    ["sizeWanted"] = PipeSizingShared.Size(k.WantedFt),
                    ["undersized"] = k.Undersized
                };
                McpUnits.SetNamedLength(row, "length", k.LengthFt);
                return (JToken)row;
            }).ToArray());
        }

        /// <summary>The elements that couldn't be changed (borrowed by another user,
        /// out of date with the central model, or in a group), on the apply result.</summary>
        private static void NotModifiable(PipeSizingApply apply, JObject applied)
        {
            // Returns without touching applied when every element could be changed, so the
            // notModifiable keys appear only when needed.
            if (apply.NotModifiable.Count == 0) return;
            // Json builds one row per element. The loop pairs rows[i] with NotModifiable[i], so it
            // depends on the rows coming back in the same order and number.
            var rows = PipeSizingBorrow.Json(apply.NotModifiable.Select(n => n.Element));
            for (var i = 0; i < rows.Count; i++)
            {
                var notChanged = apply.NotModifiable[i];
                var row = (JObject)rows[i];
                // Pipes that kept their size because of this element appear twice: as bare ids,
                // and as Kept rows with their sizes and length.
                if (notChanged.Kept.Count > 0)
                {
                    row["pipeIdsKeptSize"] = new JArray(
                        notChanged.Kept.Select(k => (object)k.PipeId).ToArray());
                    row["pipesKeptSize"] = Kept(notChanged.Kept);
                }
                if (notChanged.ResultsNotSaved) row["loadsAndFlowsNotSaved"] = true;
            }
            applied["notModifiableCount"] = rows.Count;
            applied["notModifiable"] = rows;
            // The closing advice comes from WhatToDo for these elements, with its "try again"
            // reworded to point back to sizing the run.
            applied["notModifiableNote"] =
                "These elements couldn't be changed (in a workshared model another user has them " +
                "or they changed in the central model since the last reload; in any model, they " +
                "are in a group), so they were left as they were: pipeIdsKeptSize kept their size " +
                "(undersized true: smaller than the table gives), and loadsAndFlowsNotSaved is a " +
                "pipe whose saved loads and flow parameters are the old ones. The rest of the run " +
                "was sized. " +
                PipeSizingBorrow.WhatToDo(apply.NotModifiable.Select(n => n.Element))
                    .Replace("try again", "size the run again");
        }

        // The apply half. One transaction group for the resizes and the saved results,
        // so the run is one undo entry.

        private static JObject Apply(UIApplication uiapp, Document doc,
            PipeSizingRead read, PipeSizingRunResult run, int maxResults)
        {
            // The plan is built from the read and the engine result, and Borrow is run on it
            // before SizeFor is checked.
            var plan = PipeSizingApply.Plan(
                read, run);
            plan.Borrow(doc, read, run);
            // With nothing to resize, no transaction group is opened. SaveResults still runs on
            // its own under a write scope.
            if (plan.SizeFor.Count == 0)
            {
                // Nothing to resize: still write the flow and load parameters, in their
                // own transaction.
                var nothing = new JObject { ["resizedCount"] = 0 };
                string? nothingMemo;
                var scope = new McpWriteScope(uiapp);
                using (scope)
                {
                    // The when filter lets an McpException pass through unchanged. Any other
                    // failure becomes an ErrRevitApi error with kind RevitApiFailed.
                    try { nothingMemo = plan.SaveResults(doc, "Size pipes", read, run); }
                    catch (Exception ex) when (ex is not McpException)
                    {
                        throw new McpException(McpErrorCodes.ErrRevitApi,
                            "Size pipes failed; nothing was changed (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
                // The warnings, the flows memo and the not-modifiable rows are attached after the
                // scope's using block has ended.
                scope.AttachWarnings(nothing);
                if (nothingMemo != null) nothing["flowsNotWritten"] = nothingMemo;
                NotModifiable(plan, nothing);
                return nothing;
            }
            var scope2 = new McpWriteScope(uiapp);
            JObject applied;
            using (scope2)
            {
                // Resize and SaveResults both run inside this group, and Assimilate folds them
                // into one undo entry. The using var disposes the group when the scope2 block
                // ends.
                using var group = new TransactionGroup(doc, "Size pipes");
                group.Start();
                string? flowsMemo;
                try
                {
                    plan.Resize(doc, "Size pipes");
                    flowsMemo = plan.SaveResults(doc, "Size pipes", read, run);
                    group.Assimilate();
                }
                catch (McpException) { try { group.RollBack(); } catch { } throw; }
                catch (Exception ex)
                {
                    // A failing RollBack is swallowed, so the caller sees the original error
                    // rather than the rollback's.
                    try { group.RollBack(); } catch { }
                    throw new McpException(McpErrorCodes.ErrRevitApi,
                        "Size pipes failed; nothing was changed (rolled back): " + ex.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
                // The refitted fittings are capped at maxResults, and refittedFittingsTruncated is
                // set when the list is cut. resizedCount is the number of entries in the plan's
                // SizeFor.
                var refitted = plan.RefittedFittings;
                applied = new JObject
                {
                    ["resizedCount"] = plan.SizeFor.Count,
                    ["refittedFittingCount"] = refitted.Count,
                    ["refittedFittings"] = new JArray(refitted.Take(maxResults).ToArray())
                };
                if (refitted.Count > maxResults)
                    applied["refittedFittingsTruncated"] = true;
                if (flowsMemo != null) applied["flowsNotWritten"] = flowsMemo;
            }
            // As in the no-resize path, AttachWarnings runs after scope2 has been disposed.
            scope2.AttachWarnings(applied);
            NotModifiable(plan, applied);
            // Check runs after the group has closed. The lists of fittings not remade, refused
            // pipes, kept pipes, merged pipes, sizes not taken and segment changes are read only
            // after it.
            plan.Check(doc);
            if (plan.FittingsNotRemade.Count > 0)
            {
                // Each fitting Revit could not remake lists the pipes that kept their size through
                // it, with their Kept rows.
                applied["fittingsNotRemade"] = new JArray(plan.FittingsNotRemade.Select(f =>
                    (object)new JObject
                    {
                        ["fittingId"] = f.FittingId,
                        ["kind"] = f.Kind,
                        ["pipeIdsKeptSize"] = new JArray(f.PipeIds.Cast<object>().ToArray()),
                        ["pipesKeptSize"] = Kept(f.Kept),
                        ["reason"] = f.Reason
                    }).ToArray());
                applied["fittingsNotRemadeNote"] =
                    "Revit could not make these fittings again at the new size (often " +
                    "no room: a short pipe beside a fitting that grows), so the pipes " +
                    "joined to them kept their size and the rest of the run was " +
                    "resized. Make room, or resize those pipes by hand with set_pipes.";
            }
            if (plan.PipesRefused.Count > 0)
            {
                // Each refused pipe carries its own length, so a pipe that is too short shows how
                // short it is.
                applied["pipesRefused"] = new JArray(plan.PipesRefused.Select(s =>
                {
                    var refused = new JObject { ["pipeId"] = s.PipeId };
                    McpUnits.SetNamedLength(refused, "length", s.LengthFt);
                    refused["pipeIdsKeptSize"] = new JArray(s.PipeIds.Cast<object>().ToArray());
                    refused["pipesKeptSize"] = Kept(s.Kept);
                    refused["reason"] = s.Reason;
                    return (object)refused;
                }).ToArray());
                applied["pipesRefusedNote"] =
                    "Revit refused these pipes at the new sizes around them, usually " +
                    "for being too short for the fittings and reducers those sizes need " +
                    "(length says how short), so each kept its size; where Revit still " +
                    "refused it, the pipes through the fittings at its ends kept theirs too (pipesKeptSize).";
            }
            var kept = plan.AllKept;
            if (kept.Count > 0)
            {
                // Kept pipes are split on Undersized. The note joins one sentence for each
                // non-empty side, so it holds two sentences when both sides have pipes.
                var under = kept.Where(k => k.Undersized)
                    .Select(k => k.PipeId).ToList();
                var over = kept.Where(k => !k.Undersized)
                    .Select(k => k.PipeId).ToList();
                if (under.Count > 0) applied["keptUndersizedPipeIds"] = Ids(under);
                if (over.Count > 0) applied["keptOversizedPipeIds"] = Ids(over);
                applied["keptSizeNote"] =
                    (under.Count > 0 ? "keptUndersizedPipeIds: " +
                        "left SMALLER than the table gives for their load, so they need " +
                        "attention: lengthen the short pipe or make room and size again, " +
                        "or resize them with set_pipes. " : "") +
                    (over.Count > 0 ? "keptOversizedPipeIds: left larger than the table " +
                        "gives, which carries the load; nothing needs doing unless the " +
                        "size matters for another reason." : "");
            }
            if (plan.MergedPipes.Count > 0)
                applied["mergedPipes"] = new JArray(plan.MergedPipes.Select(m =>
                {
                    var merged = new JObject
                    {
                        ["pipeId"] = m.PipeId,
                        ["mergedInto"] = m.MergedInto is long into
                            ? into : (JToken)JValue.CreateNull()
                    };
                    // The merge dropped the pipe's own sizing settings along with it.
                    if (m.HadSizingSettings) merged["hadSizingSettings"] = true;
                    return (object)merged;
                }).ToArray());
            // Each pipe is listed with the size it was meant to get and the size it has now, both
            // formatted by Size.
            if (plan.SizesNotTaken.Count > 0)
                applied["sizeNotTaken"] = new JArray(plan.SizesNotTaken.Select(s =>
                    (object)new JObject
                    {
                        ["pipeId"] = s.PipeId,
                        ["sizeWanted"] = PipeSizingShared.Size(s.WantedFt),
                        ["sizeNow"] = PipeSizingShared.Size(s.NowFt)
                    }).ToArray());
            // Each pipe's segment before and after is paired, with a note pointing to the routing
            // preferences' size ranges.
            if (plan.SegmentChanges.Count > 0)
            {
                applied["segmentChanged"] = new JArray(plan.SegmentChanges.Select(s =>
                    (object)new JObject
                    {
                        ["pipeId"] = s.PipeId,
                        ["segmentBefore"] = s.SegmentBefore,
                        ["segmentNow"] = s.SegmentNow
                    }).ToArray());
                applied["segmentChangedNote"] =
                    "The pipe type's routing preferences give another segment at the " +
                    "new size, so the pipe's segment changed, and its sizing table " +
                    "(keyed by segment) no longer covers it. Check the routing " +
                    "preferences' size ranges (describe_routing_preferences).";
            }
            return applied;
        }
    }
}
