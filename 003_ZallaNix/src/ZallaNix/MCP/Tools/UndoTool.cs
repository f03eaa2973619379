using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Posts Revit's Undo and reports what it reverted, waiting for the DocumentChanged event because
/// posting returns before anything happens.
/// </summary>
internal static class UndoTool
{
    /// Upper bound on how long to wait for Revit to confirm the undo. `PostCommand` only queues, so the tool waits for
    /// the document change rather than reporting success the instant the command has been queued.
    private static readonly TimeSpan WaitForUndo = TimeSpan.FromSeconds(10);

    public static async Task<JToken> ExecuteAsync(JObject args)
    {
        // Arm the listener on the UI thread, THEN post: however quickly Revit performs the undo, the listener is
        // already listening, with no gap in which it could be missed.
        Task<JObject>? undone = null;

        var posted = await RevitDispatcher.RunAsync(uiapp =>
        {
            var uidoc = uiapp.ActiveUIDocument
                        ?? throw new McpException(-32001, "No active document to undo.",
                            new JObject { ["kind"] = "NoActiveDocument" });

            // Read before posting: this is the document active when undo was asked for; the event
            // supplies the one actually changed.
            var active = uidoc.Document?.Title ?? "";

            var undo = RevitCommandId.LookupPostableCommandId(PostableCommand.Undo)
                       ?? throw new McpException(McpErrorCodes.ErrRevitApi,
                           "Revit did not provide the Undo command id.",
                           new JObject { ["kind"] = "RevitReturnedNothing" });

            undone = Watcher.Arm(uiapp);
            uiapp.PostCommand(undo);

            return (JToken)new JObject { ["posted"] = true, ["activeDocument"] = active };
        }).ConfigureAwait(false);

        var result = (JObject)posted;

        // The dispatched callback has completed by this await, so undone is always assigned here.
        var waited = await Task.WhenAny(undone!, Task.Delay(WaitForUndo)).ConfigureAwait(false);
        // Checking Status keeps a faulted report out of this branch, so a handler exception
        // becomes "not undone" instead of rethrowing from Result.
        if (ReferenceEquals(waited, undone) && undone!.Status == TaskStatus.RanToCompletion)
        {
            // What was actually reverted is the point of these extra fields: the transaction name says WHAT step went,
            // and which document. Without it an agent can only count how many times it asked.
            foreach (var kv in undone.Result) result[kv.Key] = kv.Value;
            result["message"] =
                "Undo ran: transactionNames is what it reverted (each MCP call is one entry, named after its tool's " +
                "work; anything else is the user's own). removedElementIds are elements that undo deleted (the undone " +
                "step had made them), restoredElements ones it brought back. Call undo again for the step before.";
        }
        else
        {
            // Nothing undone. Two different causes look alike from outside, and the answer to both is "check, do not
            // call again": `PostCommand` only queues, so Revit can still be busy (an edit mode, a dialog) when the
            // wait ends, and the undo then lands LATER. Or there really was nothing to undo.
            Watcher.Disarm(null);
            result["undone"] = false;
            result["message"] =
                $"Undo was posted but Revit reported no undone change within {WaitForUndo.TotalSeconds:0} s: there " +
                $"may have been nothing to undo, or Revit is busy (an edit mode or a dialog). Check before calling " +
                $"it again.";
        }

        return result;
    }

    /// Hears the document change.
    private static class Watcher
    {
        /// <summary>
        /// The handler is added on the first Arm only, so repeated undos do not stack
        /// subscriptions.
        /// </summary>
        private static bool _subscribed;

        /// The current undo's report, or null when no undo is being watched.
        private static TaskCompletionSource<JObject>? _pending;

        public static Task<JObject> Arm(UIApplication uiapp)
        {
            if (!_subscribed)
            {
                uiapp.Application.DocumentChanged += OnChanged;
                _subscribed = true;
            }

            // Continuations run asynchronously, so the awaiting tool code never runs inline inside
            // Revit's DocumentChanged handler.
            var source = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A new Arm replaces any earlier pending report; that earlier task never completes and
            // its caller ends on the timeout.
            _pending = source;
            return source.Task;
        }

        public static void Disarm(TaskCompletionSource<JObject>? tcs) => _pending = null;

        private static void OnChanged(object? sender, DocumentChangedEventArgs e)
        {
            var source = _pending;
            if (source == null) return;

            try
            {
                // Other operations leave the report pending, so the next undone transaction still
                // completes it.
                if (e.Operation != UndoOperation.TransactionUndone) return;

                // Only the one undo this tool asked for. Revit can throw other changes on the way past, and two undos
                // posted close together would otherwise both claim the first.
                _pending = null;

                var doc = e.GetDocument();
                var report = new JObject
                {
                    ["undone"] = true,
                    ["document"] = doc?.Title,

                    // What Revit says was reverted. The name is the point: it is how a caller tells which of several
                    // steps it just removed without having to count undos.
                    ["transactionNames"] = new JArray(e.GetTransactionNames().Cast<object>().ToArray()),
                };

                // What the undone step had CREATED is what undo deletes, and what it had deleted is what it brings back.
                // Deleted elements are not in the document, so they are reported as ids only.
                var removed = e.GetDeletedElementIds().Select(i => i.GetIdValue()).ToList();
                var added = e.GetAddedElementIds().Select(i => i.GetIdValue()).ToList();

                report["removedElementCount"] = removed.Count;
                // Lists are capped at 200 ids here and 100 restored elements below, while the
                // counts stay full; 350 deletions give removedElementCount 350 with 200 ids.
                report["removedElementIds"] = new JArray(removed.Take(200).Cast<object>().ToArray());
                report["restoredElementCount"] = added.Count;
                report["restoredElements"] = new JArray(added.Take(100).Select(id =>
                {
                    // Restored elements are back in the document, so their category can be read;
                    // null when the lookup finds nothing.
                    var element = doc?.GetElement(id.MakeElementId());
                    return (object)new JObject { ["elementId"] = id, ["category"] = element?.Category?.Name };
                }).ToArray());
                report["modifiedElementCount"] = e.GetModifiedElementIds().Count;

                source.TrySetResult(report);
            }
            catch (Exception ex)
            {
                // A failure while building the report faults the task; the pending report is
                // already cleared by then, so the next undo is not claimed.
                source.TrySetException(ex);
            }
        }
    }
}
