using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Silences and collects Revit warnings around agent-driven edits by
    /// hooking <see cref="Application.FailuresProcessing"/>, so failures are
    /// answered non-interactively.
    ///
    /// Policy per failure accessor:
    ///   • allow-listed non-warning failure with resolutions → resolved.
    ///   • any other non-warning failure → push to captured warnings, leave alone
    ///     (let Revit roll back; the agent gets a list of what went wrong).
    ///   • warning at WARNING severity → captured, and deleted when enabled.
    ///
    /// Dispose unhooks the event. Always wrap a write block in a
    /// <c>using (new SuppressRevitWarnings(app))</c> so the handler is
    /// guaranteed to be detached even when the body throws.
    /// </summary>
    internal sealed class SuppressRevitWarnings : IDisposable
    {
        private readonly Application _app;
        private readonly bool _deleteWarnings;
        /// <summary>
        /// Keeps at most 20 distinct messages. Further ones are dropped silently.
        /// </summary>
        private const int MaxMessages = 20;

        private readonly List<string> _messages = new List<string>();

        /// <summary>Messages of every warning / error seen during the block.</summary>
        public IReadOnlyList<string> InterceptedMessages => _messages;

        /// <summary>
        /// JSON array of captured warnings, or null when none were seen. Use
        /// at the end of a tool method to attach warnings to the outgoing
        /// result so the agent can self-correct on subsequent turns.
        /// </summary>
        public JArray? WarningsOrNull()
        {
            return _messages.Count == 0 ? null : new JArray(_messages.ToArray());
        }

        /// <summary>
        /// Attach captured warnings to a tool result so the agent sees what
        /// Revit actually complained about and can fix the next attempt.
        /// </summary>
        public void AttachWarnings(JObject? result)
        {
            // Merges into an existing "warnings" array without ordinal duplicates, so the dialog
            // scope can append to the same array afterwards.
            if (result == null || _messages.Count == 0) return;
            var existing = result["warnings"] as JArray ?? new JArray();
            foreach (string msg in _messages)
            {
                if (!existing.Any(t => string.Equals((string)t!, msg, StringComparison.Ordinal)))
                    existing.Add(msg);
            }
            result["warnings"] = existing;
        }

        /// <summary>
        /// Optional: messages matching <see cref="ResolveErrorsWhere"/> are
        /// resolved (first suggested resolution) instead of rolled back, while
        /// every other error still aborts the transaction.
        /// </summary>
        public Func<string, bool>? ResolveErrorsWhere { get; set; }

        public SuppressRevitWarnings(Application app, bool deleteWarnings = true)
        {
            _app = app;
            _deleteWarnings = deleteWarnings;
            // With a null app nothing is hooked and nothing is captured.
            if (_app != null)
                _app.FailuresProcessing += OnFailuresProcessing;
        }

        public void Dispose()
        {
            if (_app != null)
                _app.FailuresProcessing -= OnFailuresProcessing;
        }

        private void OnFailuresProcessing(object? sender, FailuresProcessingEventArgs e)
        {
            FailuresAccessor accessor = e.GetFailuresAccessor();
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();

            bool resolvedAny = false;
            foreach (var f in failures)
            {
                // Allow-listed errors are RESOLVED instead of rolled back.
                if (f.GetSeverity() != FailureSeverity.Warning
                    && ResolveErrorsWhere != null)
                {
                    string? desc = null;
                    try { desc = f.GetDescriptionText(); } catch { }
                    bool allow = false;
                    // A throwing predicate or accessor counts as not allowed. HasResolutions keeps
                    // ResolveFailure from being tried on failures that offer nothing to apply.
                    try { allow = desc != null && ResolveErrorsWhere(desc) && f.HasResolutions(); }
                    catch { }
                    if (allow)
                    {
                        // Captured before the attempt. If ResolveFailure throws, the failure drops
                        // to the error branch and is captured a second time with "Error: ".
                        Capture(f, "Resolved: ");
                        try { accessor.ResolveFailure(f); resolvedAny = true; continue; }
                        catch { /* fall through → roll back */ }
                    }
                }

                // Non-warning failures get no action here, including those whose resolution threw.
                if (f.GetSeverity() != FailureSeverity.Warning)
                {
                    // Don't touch — let Revit roll back cleanly. Capture for
                    // the JSON result so the agent sees what blocked.
                    Capture(f, "Error: ");
                    continue;
                }
                Capture(f);
                // With deleteWarnings false, warnings are still captured but stay in the accessor.
                if (_deleteWarnings)
                {
                    accessor.DeleteWarning(f);
                }
            }

            // Only resolutions set an explicit result; otherwise Revit keeps
            // its default handling.
            if (resolvedAny)
                e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
        }

        private void Capture(FailureMessageAccessor failure, string prefix = "")
        {
            string? desc = null;
            try { desc = failure.GetDescriptionText(); } catch { }
            // A blank description drops the whole entry, including its element ids.
            if (string.IsNullOrWhiteSpace(desc)) return;
            desc = prefix + desc;

            // Append up to 10 element ids so the agent can target them on a
            // follow-up edit instead of guessing.
            try
            {
                // Example: with 12 failing ids the suffix lists the first 10 values, then ", …",
                // inside "(elements …)".
                var ids = failure.GetFailingElementIds();
                if (ids != null && ids.Count > 0)
                    desc += " (elements " + string.Join(", ", ids.Take(10).Select(i => i.GetIdValue())) + (ids.Count > 10 ? ", …" : "") + ")";
            }
            catch { }

            // De-duplication compares the full string, including prefix and ids. The same text on
            // different elements therefore gives separate entries.
            if (_messages.Count < MaxMessages && !_messages.Contains(desc))
                _messages.Add(desc);
        }
    }

    /// <summary>
    /// One write scope around an MCP edit: a
    /// <see cref="SuppressRevitWarnings"/> failure handler (captures the
    /// warnings/errors list for the agent) combined with
    /// a <see cref="SuppressRevitDialogs"/> hook (suppresses host task dialogs
    /// and remembers the last dialog id) — so a blocking modal does not appear
    /// during an agent edit and the tool result still reports what
    /// Revit complained about.
    /// </summary>
    internal sealed class McpWriteScope : IDisposable
    {
        private readonly SuppressRevitWarnings _warnings;
        private readonly SuppressRevitDialogs _dialogs;

        /// <summary>
        /// Forwarded to <see cref="SuppressRevitWarnings.ResolveErrorsWhere"/> —
        /// allow-listed non-fatal errors are resolved instead of rolled back.
        /// </summary>
        public Func<string, bool>? ResolveErrorsWhere
        {
            get => _warnings.ResolveErrorsWhere;
            set => _warnings.ResolveErrorsWhere = value;
        }

        public McpWriteScope(UIApplication uiapp, int dialogResult = 1 /* IDOK */)
        {
            // A null uiapp makes both helpers inert through the null-conditional access.
            _warnings = new SuppressRevitWarnings(uiapp?.Application);
            _dialogs = new SuppressRevitDialogs(uiapp, dialogResult);
        }

        /// <summary>Messages intercepted during the scope.</summary>
        public IReadOnlyList<string> InterceptedMessages => _warnings.InterceptedMessages;

        /// <summary>Attach warnings/dialog details to a tool result.</summary>
        public void AttachWarnings(JObject? result)
        {
            _warnings.AttachWarnings(result);
            _dialogs.AttachWarnings(result);
        }

        /// <summary>
        /// Commit a transaction; when Revit does not commit it (returns a status
        /// instead of throwing) surface it as an MCP error so
        /// the agent sees the captured failure messages and nothing silently
        /// changes.
        /// </summary>
        public void Commit(Transaction t, string what)
        {
            // Commit reports a rollback through its returned status instead of throwing, so the
            // status must be checked.
            var status = t.Commit();
            if (status == TransactionStatus.Committed) return;
            // The error data carries the status plus the captured warnings and dialog details, so
            // the agent can see why the transaction rolled back.
            var data = new JObject { ["kind"] = "TransactionRolledBack", ["status"] = status.ToString() };
            AttachWarnings(data);
            throw new McpException(-32000,
                $"Revit rolled back '{what}' ({status}) — usually an error it could not resolve (see warnings); nothing was changed.",
                data);
        }

        /// <summary>
        /// Wrap a whole MCP edit in one rollback-capable transaction group.
        /// The inner Revit transaction runs with the write scope's
        /// noninteractive failure handling, and after the edit succeeds the
        /// group is assimilated into one single Revit undo point. If the edit
        /// fails, the group rolls back.
        /// </summary>
        public static JObject Write(UIApplication uiapp, Document doc, string name, Func<JObject> work)
        {
            using (McpWriteScope scope = new McpWriteScope(uiapp, 1))
            using (TransactionGroup group = new TransactionGroup(doc, name))
            {
                // The scope is created before the group, so both handlers stay attached for the
                // whole group. Disposal runs in reverse: the group first, then the scope.
                group.Start();
                try
                {
                    JObject result;
                    using (Transaction t = new Transaction(doc, name))
                    {
                        t.Start();
                        result = work();
                        // Regenerate runs while the transaction is still open, so any exception it
                        // throws is caught below and rolls back the group.
                        doc.Regenerate();
                        // Throws McpException (rolled-back transaction) when Revit
                        // couldn't resolve a failure — fail loudly instead.
                        scope.Commit(t, name);
                    }

                    // Reached only after a successful commit. The group becomes one undo entry
                    // under name.
                    group.Assimilate();

                    // Attached after the commit, so the result also includes messages raised while
                    // committing.
                    scope.AttachWarnings(result);
                    return result;
                }
                catch (McpException)
                {
                    // A failing rollback is ignored so the original McpException propagates
                    // unchanged.
                    try { group.RollBack(); } catch { }
                    throw;
                }
                catch (Exception e)
                {
                    try { group.RollBack(); } catch { }
                    // Only the original exception's Message survives in the wrapped McpException.
                    throw new McpException(-32000,
                        name + " failed; nothing was changed (rolled back): " + e.Message,
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
            }
        }

        public void Dispose()
        {
            // Dialogs are unhooked first. The finally block still detaches the failure handler if
            // that first Dispose throws.
            try { _dialogs.Dispose(); }
            finally { _warnings.Dispose(); }
        }
    }
}
