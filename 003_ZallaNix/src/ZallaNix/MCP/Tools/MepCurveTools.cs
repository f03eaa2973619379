/*
 * Converts placeholder pipes or ducts into real runs and fittings, refits fittings, and sends run
 * tools to a pipe or duct handler. ConvertPlaceholderRuns groups placeholders by a caller-supplied
 * key and converts each group through a supplied delegate. It then reports the created runs and
 * fittings, plus the joints where runs still have open connectors. RunKinds.RouteAsync finds the
 * element on Revit's dispatcher, classifies it as pipe or duct, and only after that lookup calls
 * the handler chosen for that kind. ConnectRunsTool and SplitRunTool supply only that choice of
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // =====================================================================
    // Routed runs: pipes and ducts.
    //
    // A Revit refusal while converting placeholders surfaces whole: the ids of the batch,
    // Revit's message and the tools that inspect and edit the routing preferences.
    // =====================================================================

    // ---------------------------------------------------------------- shared core
    internal static partial class MepCurveShared
    {
        /// <summary>
        /// Converts the placeholders into real runs and fittings, one batch per key, and
        /// reports the runs, the fittings and every joint whose runs stayed unconnected.
        /// </summary>
        internal static JObject ConvertPlaceholderRuns<T>(Document doc, List<T> placeholders, List<XYZ> joints,
            MepCurveKind kind, string editTool,
            Func<Document, ICollection<ElementId>, ICollection<ElementId>> convert,
            Func<T, long> batchKey, Func<T, bool> isStillPlaceholder,
            Func<MEPCurve, JToken> describeRun, Func<FamilyInstance, JToken> describeFitting,
            Func<MEPCurve, IEnumerable<Connector>> connectorsOf)
            where T : MEPCurve
        {
            // Collects every id returned by every batch; runs and fittings are mixed here and
            // separated later by element type.
            List<ElementId> created = new List<ElementId>();
            // One convert call per distinct key, e.g. five placeholders keyed 1,1,2,2,2 give two
            // calls with two and three ids.
            foreach (IGrouping<long, T> batch in placeholders.GroupBy(batchKey))
            {
                List<ElementId> batchIds = batch.Select(p => p.Id).ToList();
                try
                {
                    // A null result from convert counts as nothing created instead of failing.
                    created.AddRange(convert(doc, batchIds) ?? new List<ElementId>());
                }
                catch (Exception ex)
                {
                    // Any exception from convert becomes error -32000 with kind ConvertFailed,
                    // naming only the ids of the batch that failed.
                    throw new McpException(-32000,
                        $"Revit could not convert the {kind.Noun} placeholders [{string.Join(",", batchIds.Select(id => id.Value))}]: {ex.Message} " +
                        $"Usually a fitting the {kind.Noun} type's routing preferences cannot supply at some joint — check them with " +
                        $"describe_routing_preferences / {kind.ListTool} and add the missing rule with {editTool}. Nothing was changed.",
                        new JObject { ["kind"] = "ConvertFailed" });
                }
                // Regenerates after each batch so the model is updated before the next batch is
                // converted.
                doc.Regenerate();
            }
            doc.Regenerate();

            // convertedCount is the total minus these, e.g. five placeholders with one still
            // flagged gives 4.
            List<long> stillPlaceholders = placeholders.Where(isStillPlaceholder).Select(p => p.Id.Value).ToList();
            // Only created elements of type T count as runs; anything else returned by convert is
            // left out of the runs list.
            List<MEPCurve> runs = created.Select(id => doc.GetElement(id)).OfType<T>().Cast<MEPCurve>().ToList();
            JArray runArray = new JArray(runs.Select(describeRun).ToArray());
            // Fittings are the created elements that are family instances.
            JArray fittings = new JArray(created.Select(id => doc.GetElement(id))
                .OfType<FamilyInstance>().Select(describeFitting).ToArray());

            // A joint is reported when a run still has an open connector there.
            JArray unjoined = new JArray();
            // Each joint is checked against every connector of every created run, not only the
            // runs near it.
            foreach (XYZ joint in joints)
            {
                List<long> open = runs.SelectMany(connectorsOf)
                    .Where(c =>
                    {
                        // A connector is open at the joint when it is unconnected and its origin
                        // lies less than 1 internal length unit away; connectors that throw while
                        // being read are ignored.
                        try { return !c.IsConnected && c.Origin.DistanceTo(joint) < 1d; }
                        catch { return false; }
                    })
                    .Select(c => c.Owner.Id.Value)
                    .Distinct()
                    .ToList();
                // Owner ids are de-duplicated, so a run with two open connectors near one joint is
                // listed once.
                if (open.Count > 0)
                    unjoined.Add(new JObject
                    {
                        ["point"] = McpGeom.Point(joint),
                        [kind.Id + "Ids"] = McpJson.Ids(open)
                    });
            }

            // Key names come from kind.Id, e.g. an id of "pipe" gives pipeCount and pipes.
            JObject result = new JObject
            {
                ["convertedCount"] = placeholders.Count - stillPlaceholders.Count,
                [kind.Id + "Count"] = runArray.Count,
                [kind.Id + "s"] = runArray,
                ["fittingCount"] = fittings.Count,
                ["fittings"] = fittings,
                ["unjoined"] = unjoined
            };
            // stillPlaceholders and note appear only when non-empty, so callers must treat them as
            // optional.
            if (stillPlaceholders.Count > 0) result["stillPlaceholders"] = McpJson.Ids(stillPlaceholders);
            if (unjoined.Count > 0)
                result["note"] =
                    $"{unjoined.Count} joint(s) got no fitting, so the {kind.Noun}s there are not connected — usually a fitting the " +
                    $"{kind.Noun} type's routing preferences cannot supply (that kind, size or angle). Check describe_routing_preferences, add the " +
                    $"rule with {editTool}, then join each with {kind.ConnectTool}.";
            return result;
        }
    }

    // ---------------------------------------------------------------- connect_ducts / connect_pipes
    internal static class ConnectRunsTool
    {
        /// <summary>Dispatches to the pipe or duct <see cref="MepCurveShared.ConnectRunAsync{T}"/>.</summary>
        public static Task<JToken> ExecuteAsync(JObject args) =>
            RunKinds.RouteAsync(args, "connect_runs", kind => kind switch
            {
                "pipe" => a => MepCurveShared.ConnectRunAsync<Pipe>(a, PipeShared.Kind, null),
                "duct" => a => MepCurveShared.ConnectRunAsync<Duct>(a, DuctShared.Kind, null),
                _ => throw new McpException(-32603, "connect_runs: no implementation for " + kind)
            });
    }

    // ---------------------------------------------------------------- resize_fittings
    internal static class ResizeFittingsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null request is rejected before any Revit work is queued.
            if (args is null) throw new McpException(-32602, "request is required.");
            // Ids are parsed before dispatch, so a malformed list fails without touching the
            // document.
            List<long> ids = ArgParse.RequireElementIds(args, "elementIds");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Duplicate ids are removed first, so each element is resolved and refitted once.
                List<Element> elements = ids.Distinct()
                    .Select(id => MepCurveShared.RequireElement(doc, id, "elementIds entry")).ToList();
                // The refit runs inside a write scope labelled "Resize fittings".
                return McpWriteScope.Write(uiapp, doc, "Resize fittings",
                    () => MepCurveShared.RefitFittings(doc, elements));
            });
        }
    }

    // ---------------------------------------------------------------- shared run resolution
    /// <summary>
    /// A run is either a duct or a pipe; this resolves whichever the id names and hands
    /// it to the kind's own handler.
    /// </summary>
    internal static class RunKinds
    {
        /// <summary>
        /// Used only in the NotARun message.
        /// </summary>
        private const string Kinds = "pipe or duct";
        public static async Task<JToken> RouteAsync(JObject args, string tool,
            Func<string, Func<JObject, Task<JToken>>> byKind)
        {
            if (args is null) throw new McpException(-32602, "request is required.");
            // Read as a nullable long so a missing elementId becomes a -32602 error rather than a
            // conversion failure.
            long? maybe = args.Value<long?>("elementId");
            if (maybe is not { } id) throw new McpException(-32602, "elementId is required.");
            // Only the kind string leaves the dispatcher call; the handler is started after that
            // call completes.
            string kind = await RevitDispatcher.RunAsync(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;
                Element e = doc.GetElement(DmExtensions.MakeElementId(id));
                // A missing element is reported as -32002 with kind NotFound.
                if (e is null)
                    throw new McpException(-32002, $"elementId {id} does not exist.",
                        new JObject { ["kind"] = "NotFound" });
                // Any element other than a pipe or duct is rejected as NotARun, described by its
                // category name or, when it has no category, its type name.
                return KindOf(e) ?? throw new McpException(-32002,
                    $"{tool}: elementId {id} ({e.Category?.Name ?? e.GetType().Name}) is not a {Kinds}.",
                    new JObject { ["kind"] = "NotARun", ["elementId"] = id });
            }).ConfigureAwait(false);
            // The chosen handler receives the same args, including elementId.
            return await byKind(kind)(args).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps Pipe to "pipe" and Duct to "duct"; anything else gives null, which the caller turns
        /// into NotARun.
        /// </summary>
        private static string? KindOf(Element e) => e switch
        {
            Pipe => "pipe",
            Duct => "duct",
            _ => null,
        };
    }

    // ---------------------------------------------------------------- split_run
    internal static class SplitRunTool
    {
        /// <summary>Dispatches to the pipe or duct <see cref="MepCurveShared.SplitRunAsync{T}"/>.</summary>
        public static Task<JToken> ExecuteAsync(JObject args) =>
            RunKinds.RouteAsync(args, "split_run", kind => kind switch
            {
                "pipe" => a => MepCurveShared.SplitRunAsync<Pipe>(a, PipeShared.Kind),
                "duct" => a => MepCurveShared.SplitRunAsync<Duct>(a, DuctShared.Kind),
                _ => throw new McpException(-32603, "split_run: no implementation for " + kind)
            });
    }
}
