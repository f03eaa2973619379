using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// <c>set_pipes</c>: the editable settings of one or more existing pipes, in one call.
///
/// <para><b>diameter</b> resizes through <c>RBS_PIPE_DIAMETER_PARAM</c>, keeping the fittings
/// joined.</para>
/// <para><b>slope</b> sets <c>RBS_PIPE_SLOPE</c>; where the parameter cannot be set, the low end is
/// moved so the high end stays put.</para>
/// <para><b>offsetFromLevel</b> raises or lowers the run, optionally measured from the level given
/// by <c>offsetLevelId</c>.</para>
/// <para><b>pipeTypeId / systemTypeId</b> retype the pipe and its system classification.</para>
/// </summary>
internal static class SetPipesTool
{
    /// <summary>
    /// Every argument is parsed and checked here, on the calling thread, so bad input is refused
    /// before any Revit work is queued or any transaction opens.
    /// </summary>
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

        var ids = ArgParse.RequireElementIds(args, "pipeIds");
        var diameterFt = PipeShared.ReadDiameterFeet(args, out var unit);
        var slope = PipeShared.ReadSlope(args);
        var offset = ArgParse.ReadNamedLength(args, "offsetFromLevel");
        var fromLevelId = args.Value<long?>("offsetLevelId");
        // offsetLevelId only says where offsetFromLevel is measured from, so on its own it is
        // refused rather than ignored.
        if (fromLevelId.HasValue && !offset.HasValue)
            throw new McpException(McpErrorCodes.InvalidParams,
                "offsetLevelId is the level offsetFromLevel is measured from; pass offsetFromLevel too.");
        var pipeTypeId = args.Value<long?>("pipeTypeId");
        var systemTypeId = args.Value<long?>("systemTypeId");
        var sizing = PipeSettingsEdit.Read(args);
        var compact = FieldEngine.ParseCompactResponse(args.Value<string>("response"));

        // At least one edit is required, so a call never opens a transaction that changes nothing.
        if (!diameterFt.HasValue && !slope.HasValue && !offset.HasValue && !pipeTypeId.HasValue
            && !systemTypeId.HasValue && !sizing.Any)
            throw new McpException(McpErrorCodes.InvalidParams,
                "Nothing to set: pass at least one of diameter (or diameterInches/diameterMm), "
                + "slopePercent/slopeInchesPerFoot, offsetFromLevel (or offsetFromLevelFeet/Meters), "
                + "pipeTypeId, systemTypeId, sizingTableId, sizeLocked, recirculation.");

        return RevitDispatcher.RunAsync(ui =>
        {
            var doc = ui.ActiveUIDocument?.Document
                ?? throw new McpException(McpErrorCodes.NoActiveView, "No active Revit document.");

            // All pipes are resolved before the transaction starts, so a bad id fails the call
            // before anything has been edited.
            var pipes = ids.Select(id => PipeShared.RequirePipe(doc, id, "pipeIds entry")).ToList();

            PipingSystemType newSystem = systemTypeId.HasValue
                ? PipeShared.ResolveSystemType(doc, systemTypeId.Value) : null;
            PipeType newType = pipeTypeId.HasValue ? PipeShared.ResolvePipeType(doc, pipeTypeId.Value) : null;
            Level fromLevel = fromLevelId.HasValue
                ? doc.GetElement(new ElementId(fromLevelId.Value)) as Level : null;

            // Snapshots are taken before any edit. A repeated id reaching this point makes
            // ToDictionary throw, still before the transaction starts.
            var before = pipes.ToDictionary(p => p.Id, PipeShared.PipeJson);

            // A system-type change can retype connected pieces too. Snapshot them before the
            // retype so the report can say what changed along with the pipes asked for.
            Dictionary<ElementId, ElementId> systemBefore = newSystem is not null
                ? SystemTypeReach.Snapshot(pipes) : null;

            // The project's pipe sizing data, read once up-front so every pipe is edited off the
            // same state. Only needed when the edit changes the sizing settings.
            PipeSizingProjectData sizingProjectData =
                sizing.Any ? PipeSizingShared.Read(doc) : null;

            // Disposal runs in reverse order, so the transaction is disposed before the scope. If
            // tx is disposed without being committed, Revit rolls it back, so any exception below
            // undoes every pipe's edits.
            using var scope = new McpWriteScope(ui);
            using var tx = new Transaction(doc, "Set pipes");
            tx.Start();

            // Phase 1 -- pipe type and system type.
            foreach (var pipe in pipes)
            {
                // Pipes already of the requested type are skipped, so they get no needless type
                // change.
                if (newType is not null && pipe.GetTypeId() != newType.Id)
                    pipe.ChangeTypeId(newType.Id);

                if (newSystem is not null)
                    MepCurveShared.SetOrFail(pipe, PipeShared.Kind, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
                        "the system type", prm => prm.Set(newSystem.Id));
            }

            // Resize the whole batch before any slope or offset movement, keeping the fittings
            // joined.
            var sizeFor = new Dictionary<ElementId, double>();
            // Every pipe gets the same diameter. The callback below looks it up by pipe id, which
            // is why it is a per-pipe map.
            if (diameterFt.HasValue)
                foreach (var pipe in pipes) sizeFor[pipe.Id] = diameterFt.Value;

            // With no diameter, the resize is skipped entirely and no migrations are reported.
            var resizeMigrations = sizeFor.Count == 0 ? new JArray()
                : MepCurveShared.ResizeKeepingFittings(doc, PipeShared.Kind,
                    pipes.Cast<MEPCurve>().ToList(), m => MepCurveShared.SetOrFail(m, PipeShared.Kind,
                        BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "the diameter",
                        prm => prm.Set(sizeFor[m.Id])),
                    null);

            // Regenerate so the slope and offset pass reads the resized geometry and connector
            // positions.
            doc.Regenerate();
            var results = new List<MepCurveShared.SetRow>();

            foreach (var pipe in pipes)
            {
                var notes = new JArray();

                // Slope: a vertical pipe is left alone and saying so is more useful than writing a
                // slope that means nothing.
                if (slope.HasValue)
                {
                    var slopeParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                    // The fallback moves geometry only when the slope parameter is missing,
                    // read-only, or refuses the value.
                    if (slopeParam is null || slopeParam.IsReadOnly || !slopeParam.Set(slope.Value))
                    {
                        var curve = MepCurveShared.CurveOf(pipe);
                        var p0 = curve.GetEndPoint(0);
                        var p1 = curve.GetEndPoint(1);
                        // On a level pipe the two Z values tie, and end 0 is taken as the high
                        // end.
                        var high = p0.Z >= p1.Z ? p0 : p1;
                        var low = p0.Z >= p1.Z ? p1 : p0;
                        // The plan length ignores Z, so it stays the same after the move.
                        var horizontal = Math.Sqrt((low.X - high.X) * (low.X - high.X)
                                                   + (low.Y - high.Y) * (low.Y - high.Y));
                        // A plan run under 1e-6 ft is treated as vertical.
                        if (horizontal < 1e-6)
                            notes.Add("Vertical pipe: slope does not apply.");
                        else
                            // The HIGH end stays put.
                            ((LocationCurve)pipe.Location).Curve = Line.CreateBound(high,
                                new XYZ(low.X, low.Y, high.Z - slope.Value * horizontal));
                    }
                    // Regenerate after each pipe, so the next pipe in the batch sees joined
                    // geometry that has already moved.
                    doc.Regenerate();
                }

                // Offset from a level (see MepCurveShared.SetMiddleElevation).
                if (offset.HasValue)
                    MepCurveShared.SetMiddleElevation(doc, pipe, PipeShared.Kind, offset.Value, fromLevel);
                // Regenerate before PipeJson, so After reports the final position.
                doc.Regenerate();

                var row = new MepCurveShared.SetRow
                {
                    Id = pipe.Id.GetIdValue(),
                    Before = before[pipe.Id],
                    After = PipeShared.PipeJson(pipe),
                    Notes = notes,
                };

                // Sizing settings, done after the geometry pass so they apply to the final geometry.
                if (sizing.Any)
                {
                    var (beforeS, afterS) = sizing.Apply(doc, sizingProjectData, pipe);
                    row.Before["sizing"] = beforeS;
                    row.After["sizing"] = afterS;
                }

                results.Add(row);
            }

            var fields = new List<MepCurveShared.SetField>();
            if (diameterFt.HasValue) fields.Add(new MepCurveShared.SetField("diameter"));
            if (slope.HasValue) fields.Add(new MepCurveShared.SetField("slopePercent",
                new JValue("vertical")));   // a vertical pipe leaves it alone, and says so per item
            if (newType is not null) fields.Add(new MepCurveShared.SetField("pipeTypeId"));
            if (newSystem is not null) fields.Add(new MepCurveShared.SetField("systemTypeId"));
            if (sizing.SetTable) fields.Add(new MepCurveShared.SetField("sizing.sizingTableId"));
            if (sizing.SizeLocked.HasValue) fields.Add(new MepCurveShared.SetField("sizing.sizeLocked"));
            if (sizing.Recirculation.HasValue) fields.Add(new MepCurveShared.SetField("sizing.recirculation", new JValue(false)));

            var changed = MepCurveShared.SetResult(PipeShared.Kind, pipes.Count, results, resizeMigrations, compact, fields);

            // What the system-type change dragged along, reported so it is not silent.
            if (systemBefore is not null)
            {
                // The report is read after every edit and before the commit, so it compares
                // against the retyped state. Null means there is nothing extra to report.
                var reach = SystemTypeReach.Report(doc, systemBefore);
                if (reach is not null) changed["alsoRetyped"] = reach;
            }

            // The commit comes last, so a failure while building the response still rolls back all
            // edits.
            scope.Commit(tx, "Set pipes");
            return (JToken)changed;
        });
    }

    /// <summary>
    /// Describes the pipes whose slope change would move an end that is joined at both ends.
    /// Returns one item per such pipe, or an empty array.
    /// </summary>
    private static JArray SlopeBlockers(List<Pipe> pipes, double slope)
    {
        var blockers = new JArray();
        foreach (var p in pipes)
        {
            // Any exception while describing one pipe drops only that pipe from the list.
            try
            {
                var curve = MepCurveShared.CurveOf(p);
                var p0 = curve.GetEndPoint(0);
                var p1 = curve.GetEndPoint(1);
                var planLength = Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y));
                if (planLength < 1e-6) continue; // vertical pipe, slope doesn't apply
                
                // Both values are unsigned rise over plan run. slopeDelta is how far one end
                // moves. For example, a 10 ft run going from 0.01 to 0.02 moves an end 0.1 ft.
                var currentSlope = Math.Abs(p0.Z - p1.Z) / planLength;
                var slopeDelta = Math.Abs(slope - currentSlope) * planLength;
                if (slopeDelta < 1e-4) continue; // no real effect
                
                var ends = MepCurveShared.EndConnectors(p, Domain.DomainPiping);
                var endInfos = ends.Select(c => (connector: c, partners: MepCurveShared.Partners(c))).ToList();
                
                // Only when both ends are joined
                if (endInfos.Count < 2 || endInfos.Any(h => h.partners.Count == 0)) continue;
                
                var high = p0.Z >= p1.Z ? p0 : p1;
                var endMoves = new JArray();
                var partnerSummary = new List<string>();
                foreach (var (connector, partners) in endInfos)
                {
                    // A level pipe has no high or low end, so its ends are named start and end by
                    // the nearest endpoint. A sloped pipe's ends are named high and low.
                    var label = Math.Abs(p0.Z - p1.Z) < 1e-6 ? (connector.Origin.DistanceTo(p0) < connector.Origin.DistanceTo(p1) ? "start" : "end")
                              : (connector.Origin.DistanceTo(high) < connector.Origin.DistanceTo(p0.Z >= p1.Z ? p1 : p0) ? "high" : "low");
                    var partnerItems = new JArray();
                    var partnerNames = new List<string>();
                    foreach (var q in partners)
                    {
                        var owner = q.Owner;
                        var partnerJson = new JObject { ["elementId"] = owner.Id.GetIdValue(), ["category"] = owner.Category?.Name };
                        var partnerPhrase = $"{owner.Category?.Name} {owner.Id.GetIdValue()}";
                        if (owner is FamilyInstance fi && MepCurveShared.PartTypeOf(fi) is PartType kind)
                        {
                            partnerJson["kind"] = kind.ToString();
                            try { partnerJson["familyName"] = fi.Symbol?.FamilyName; } catch { }
                            partnerPhrase = $"{kind.ToString().ToLowerInvariant()} {owner.Id.GetIdValue()}";
                            // Other elements joined through this fitting
                            var also = MepCurveShared.EndConnectors(fi, Domain.DomainPiping)
                                .SelectMany(MepCurveShared.Partners).Select(x => x.Owner)
                                .Where(x => x.Id != p.Id).Select(x => x.Id.GetIdValue()).Distinct().ToList();
                            if (also.Count > 0)
                            {
                                partnerJson["alsoJoins"] = new JArray(also.Cast<object>().ToArray());
                                partnerPhrase += " (also joining " + string.Join(", ", also) + ")";
                            }
                        }
                        partnerItems.Add(partnerJson);
                        partnerNames.Add(partnerPhrase);
                    }
                    endMoves.Add(new JObject
                    {
                        ["end"] = label,
                        ["point"] = McpGeom.Point(connector.Origin),
                        ["connectedTo"] = partnerItems,
                    });
                    // This gives "its start" and "its end", but "its high end" and "its low end".
                    partnerSummary.Add((label == "start" || label == "end" ? $"its {label}" : $"its {label} end") + " to " + string.Join(", ", partnerNames));
                }
                
                var row = new JObject { ["pipeId"] = p.Id.GetIdValue(), ["ends"] = endMoves };
                McpUnits.SetNamedLength(row, "endMoves", slopeDelta);
                row["text"] = $"pipe {p.Id.GetIdValue()} is joined at {string.Join(" and at ", partnerSummary)}, and its new slope moves one end {MepCurveShared.LenText(slopeDelta)} up or down";
                blockers.Add(row);
            }
            catch { continue; }
        }
        return blockers;
    }
}
