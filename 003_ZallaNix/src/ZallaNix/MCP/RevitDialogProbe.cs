using System;
using System.Text;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Observes Revit's dialogs through the UIApplication's DialogBoxShowing event, so that a blocking
    /// window found later can be reported with the dialog's id and message.
    /// </summary>
    internal static class RevitDialogProbe
    {
        /// <summary>
        /// Guards the last dialog's id, message and time, and the work-end time. The subscription
        /// fields are not read or written under it.
        /// </summary>
        static readonly object _lock = new object();
        static bool _subscribed;
        static UIApplication _uiapp;
        static string _lastDialogId;
        static string _lastMessage;
        static DateTime _lastDialogUtc = DateTime.MinValue;
        /// <summary>
        /// Both times start at MinValue, so the strict comparison in FindBlockingWindow attaches
        /// nothing until a dialog has been recorded.
        /// </summary>
        static DateTime _lastMcpWorkEndedUtc = DateTime.MinValue;
        public static void EnsureSubscribed(UIApplication uiapp)
        {
            // Only the first successful subscription counts. A later call with another
            // UIApplication is ignored until Unsubscribe.
            if (_subscribed || uiapp == null) return;
            try
            {
                uiapp.DialogBoxShowing += OnDialogBoxShowing;
                _uiapp = uiapp;
                // This is set only after the handler attaches, so a failed attach leaves it false
                // and the next call tries again.
                _subscribed = true;
            }
            catch
            {
                // A subscriber that cannot attach simply observes nothing.
            }
        }

        /// <summary>Detaches the handler.</summary>
        public static void Unsubscribe()
        {
            try { if (_subscribed && _uiapp != null) _uiapp.DialogBoxShowing -= OnDialogBoxShowing; }
            catch { }
            // The flags reset even when detaching throws, so a later EnsureSubscribed can attach
            // afresh.
            _subscribed = false;
            _uiapp = null;
        }

        /// <summary>End of one MCP work unit (RevitDispatcher.Execute's finally). See OnDialogBoxShowing.</summary>
        public static void NoteMcpWorkEnded()
        {
            lock (_lock) _lastMcpWorkEndedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Records the id and message of the latest dialog shown outside MCP work.
        /// </summary>
        static void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            try
            {
                // Dialogs shown during our own MCP work are not recorded.
                if (RevitDispatcher.InMcpCall) return;
                string dialogId = null;
                string message = null;
                // Each property is read on its own, so a failure on one does not lose the other. A
                // dialog that is not a task dialog records a null message, which replaces any
                // earlier message.
                try { dialogId = e.DialogId; } catch { }
                try { if (e is TaskDialogShowingEventArgs td) message = td.Message; } catch { }
                // All three are written under one lock, so a reader never pairs one dialog's id
                // with another's message.
                lock (_lock) { _lastDialogId = dialogId; _lastMessage = message; _lastDialogUtc = DateTime.UtcNow; }
            }
            catch
            {
                // Never let an observer throw back up through Revit's dialog service.
            }
        }

        /// <summary>
        /// FindBlockingWindow with the event channel's message attached when it is strictly newer than
        /// the last MCP work unit: Revit can destroy the window before the detection runs, which left
        /// the gate reporting a title with no reason — the failed call is exactly when the reason is
        /// needed.
        /// </summary>
        public static RevitModalState.BlockingWindow FindBlockingWindow()
        {
            try
            {
                var w = RevitModalState.FindBlockingWindow();
                if (w == null) return null;
                lock (_lock)
                {
                    // The dialog must be strictly newer than the last work end. For example, a
                    // dialog at t=5s is attached if work ended at t=3s but not if it ended at
                    // t=7s.
                    if (_lastDialogUtc > _lastMcpWorkEndedUtc) { w.DialogId = _lastDialogId; w.Message = _lastMessage; }
                }
                return w;
            }
            catch
            {
                // A failing detection reads as no blocking window.
                return null;
            }
        }

        /// <summary>
        /// The error for a call that a blocking window kept from running: which window, its text, and
        /// how to proceed.
        /// </summary>
        public static McpException BlockedError(RevitModalState.BlockingWindow w)
        {
            string title = !string.IsNullOrWhiteSpace(w.Title) ? "a window titled '" + w.Title + "'" : "a window";
            var sb = new StringBuilder();
            sb.Append($"Revit is showing {title} that keeps it from running this call, so nothing was done. ");
            // The event's message wins over the window's own texts in the sentence, while the data
            // object below carries both.
            if (!string.IsNullOrWhiteSpace(w.Message))
                sb.Append($"Revit's message: \"{w.Message.Trim()}\". ");
            else if (w.Texts.Count > 0)
                sb.Append($"It reads: {string.Join(" | ", w.Texts)}. ");
            sb.Append("It is waiting for the person at Revit (a dialog to answer, or a progress window of Revit's own), and the agent cannot answer it. " +
                      "Tell the user to switch to Revit and deal with it (it may be behind another window), then retry. ");
            if (IsSyncReminder(w))
                sb.Append("This looks like Revit's Synchronize with Central reminder: it appears on a timer the user sets in " +
                          "Revit (Options > General > Notifications, where it can also be turned off). Whether to synchronize is the user's choice.");
            var data = new JObject
            {
                ["kind"] = "RevitDialogOpen",
                ["windowTitle"] = w.Title ?? ""
            };
            if (w.Texts.Count > 0) data["windowText"] = new JArray(w.Texts.ToArray());
            if (!string.IsNullOrEmpty(w.DialogId)) data["dialogId"] = w.DialogId;
            if (!string.IsNullOrWhiteSpace(w.Message)) data["message"] = w.Message.Trim();
            return new McpException(-32015, sb.ToString().Trim(), data);
        }

        static bool IsSyncReminder(RevitModalState.BlockingWindow w)
        {
            // A null Title or Message joins as empty text. "synchroniz" matches synchronize,
            // synchronizing and synchronization, and "central" must also appear.
            string t = (w.Title + " " + w.Message + " " + string.Join(" ", w.Texts))
                .ToLowerInvariant();
            return t.Contains("synchroniz") && t.Contains("central");
        }
    }
}
