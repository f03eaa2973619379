/*
 * Validates the `requests` array and then, on Revit's thread, places each request through
 * `InsertFamilyInstanceTool.InsertOneCore` inside one transaction group. It collects one result
 * object per index. A failure with `stopOnError` rolls the group back, rewrites the items already
 * placed as rolled back and fills the remaining indexes with Skipped entries. Otherwise the group
 * is assimilated. The counts are then derived from the result objects, so those markers must stay
 * consistent with the tallies below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Places many family instances in one transaction group and one dispatcher round-trip.
    /// <c>insert_family_instances_batch</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each <c>requests[]</c> item is the argument object of a single placement; every item goes
    /// through <see cref="InsertFamilyInstanceTool.InsertOneCore"/> inside one
    /// <see cref="McpWriteScope"/>.
    /// </para>
    /// <para>
    /// The whole batch is one <see cref="TransactionGroup"/>. <c>stopOnError</c> defaults to true:
    /// when an item fails, <see cref="TransactionGroup.RollBack"/> undoes every placement made so
    /// far, the remaining items are reported as skipped and <c>insertedCount</c> is 0. With
    /// <c>stopOnError=false</c> the batch goes on and each failed item carries its own
    /// <c>{"error", "errorKind"}</c>.
    /// </para>
    /// </remarks>
    internal static class InsertFamilyInstancesBatchTool
    {
        /// <summary>Request cap per call.</summary>
        private const int MaxRequests = 500;

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A missing or null `stopOnError` means true; null `args` also yields true, and the
            // next line then throws.
            bool stopOnError = args?.Value<bool?>("stopOnError") ?? true;
            var requests = args?["requests"] as JArray ?? throw new McpException(-32602,
                "requests array is required.", null);
            if (requests.Count == 0)
                throw new McpException(-32602, "requests is empty — pass at least one placement request.", null);
            // Both size checks throw before anything is dispatched, so an empty or oversized batch
            // never touches the document.
            if (requests.Count > MaxRequests)
                throw new McpException(-32602,
                    $"requests holds {requests.Count} items; the per-call limit is {MaxRequests}. " +
                    "Revit's main thread (and this connection) is held for the whole batch, so split it " +
                    "into several calls.", new JObject
                {
                    ["kind"]        = "TooManyRequests",
                    ["maxRequests"] = MaxRequests,
                });

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The target document is resolved once, and every item in the batch is placed into
                // it.
                Document doc = DocumentTarget.ResolveAny(uiapp, args).Document;

                // One write scope serves the whole batch: it is handed to each item and its
                // warnings are attached to the response body at the end.
                using var scope = new McpWriteScope(uiapp);
                using var tg = new TransactionGroup(doc, "Insert family instances batch");
                tg.Start();

                var results = new JArray();
                bool rolledBack = false;

                // Result index `i` always equals the request index, because each iteration adds
                // exactly one entry, and the skip loop continues the numbering from `i + 1`.
                for (int i = 0; i < requests.Count; i++)
                {
                    // A non-object item becomes null here and is passed on as is.
                    var req = requests[i] as JObject;
                    List<string> warnings = new List<string>();
                    try
                    {
                        FamilyInstance fi = InsertFamilyInstanceTool.InsertOneCore(
                            doc, req, scope, warnings, out JObject json, batch: true);
                        // The `elementId` key marks a successful placement; the `inserted` tally
                        // and the rollback rewrite both look for it.
                        var item = new JObject { ["index"] = i, ["elementId"] = fi.Id.GetIdValue() };
                        item.Merge(json);
                        if (warnings.Count > 0)
                            item["warnings"] = new JArray(warnings.Select(w => (JToken)w).ToArray());
                        results.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // Warnings gathered before a failure only survive if the exception is an
                        // `McpException` whose `ErrorData` is a `JObject` holding a `warnings`
                        // array.
                        var data = (ex as McpException)?.ErrorData as JObject;
                        var item = new JObject
                        {
                            ["index"]     = i,
                            ["error"]     = ex.Message,
                            ["errorKind"] = McpServerHost.ErrorKindOf(ex),
                        };
                        // Surface whatever warnings the item gathered before it failed.
                        if (data?["warnings"] is JArray w0) item["warnings"] = w0;
                        results.Add(item);

                        if (stopOnError)
                        {
                            // Failures from `RollBack` are swallowed so the per-item reporting
                            // below still runs.
                            try { tg.RollBack(); } catch { /* transaction may be gone */ }
                            rolledBack = true;
                            // Items that did place are undone too — say so per item.
                            foreach (var done in results.OfType<JObject>())
                            {
                                // Failed items have no `elementId` and are left as they are; only
                                // successes are rewritten.
                                if (done["elementId"] == null) continue;
                                var placed = done["elementId"];
                                // Removing `elementId` makes the later count treat this item as
                                // not inserted, which gives `insertedCount` 0 after a rollback.
                                done.Remove("elementId");
                                done["rolledBack"]           = true;
                                done["rolledBackElementId"]  = placed;
                                done["note"] =
                                    "This item was placed successfully, then DESTROYED when a later item " +
                                    "failed and stopOnError=true rolled the whole batch back. Nothing was " +
                                    "created; the id it was given no longer exists.";
                            }
                            // Every request after the failing one gets a Skipped entry; none of
                            // them was attempted.
                            for (int j = i + 1; j < requests.Count; j++)
                                results.Add(new JObject
                                {
                                    ["index"]     = j,
                                    ["error"]     = "Skipped: prior request failed and stopOnError=true; " +
                                                    "entire batch rolled back.",
                                    ["errorKind"] = "Skipped",
                                });
                            // Leaves the loop at once, because the transaction group has already
                            // been rolled back.
                            break;
                        }
                    }
                }

                // Assimilate merges the group's transactions into one undo step. It is skipped
                // after a rollback because the group has already ended.
                if (!rolledBack) tg.Assimilate();

                int inserted  = results.OfType<JObject>().Count(o => o["elementId"] != null);
                int skipped   = results.OfType<JObject>().Count(o => (string)o["errorKind"] == "Skipped");
                // Skipped items also carry `error`, so they are subtracted. Example: 5 requests
                // and stopOnError, with item 2 failing: inserted 0, `error` on 3 items, skipped 2,
                // failed 1. With stopOnError=false, the same batch gives inserted 4, failed 1,
                // skipped 0.
                int failed    = results.OfType<JObject>().Count(o => o["error"] != null) - skipped;

                var body = new JObject
                {
                    ["requestCount"]  = requests.Count,
                    ["insertedCount"] = inserted,
                    ["failedCount"]   = failed,
                    ["skippedCount"]  = skipped,
                    ["rolledBack"]    = rolledBack,
                    ["stopOnError"]   = stopOnError,
                    ["results"]       = results,
                };
                // The note is added only when the whole batch was undone.
                if (rolledBack) body["note"] =
                    "stopOnError=true and an item failed, so the ENTIRE batch was rolled back — " +
                    "insertedCount is 0 and nothing was created. Items that had already been placed are " +
                    "marked rolledBack:true. Fix the failing request, or pass stopOnError=false to keep " +
                    "the ones that work.";
                scope.AttachWarnings(body);
                return body;
            });
        }
    }
}
