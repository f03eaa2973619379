using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Suppresses Revit dialogs raised during an agent edit.
    /// Hooks <see cref="UIApplication.DialogBoxShowing"/> and answers
    /// dialogs with a stored result (default 1, OK);
    /// messages are captured for the JSON result.
    /// </summary>
    internal sealed class SuppressRevitDialogs : IDisposable
    {
        private readonly UIApplication _uiapp;
        private readonly int _overrideResult;
        /// <summary>
        /// Keeps at most 20 distinct messages. InterceptedCount keeps counting past the cap.
        /// </summary>
        private const int MaxMessages = 20;
        private readonly List<string> _messages = new List<string>();

        /// <summary>Messages of every intercepted dialog (capped).</summary>
        public IReadOnlyList<string> InterceptedMessages => _messages;

        /// <summary>How many dialogs were answered by the agent.</summary>
        public int InterceptedCount { get; private set; }

        /// <summary>DialogId of the most recent intercepted dialog.</summary>
        public string? LastDialogId { get; private set; }

        /// <summary>JSON array of captured dialog messages, or null if none.</summary>
        public JArray? WarningsOrNull()
        {
            return _messages.Count == 0 ? null : new JArray(_messages.ToArray());
        }

        /// <summary>
        /// Attach captured dialog messages and suppression details to a tool
        /// result so the agent can read what was decided.
        /// </summary>
        public void AttachWarnings(JObject? result)
        {
            if (result == null) return;
            if (_messages.Count > 0)
            {
                // Merges into any existing "warnings" array and skips exact ordinal duplicates.
                // Running after SuppressRevitWarnings.AttachWarnings therefore yields one combined
                // list.
                var existing = result["warnings"] as JArray ?? new JArray();
                foreach (string msg in _messages)
                {
                    if (!existing.Any(t => string.Equals((string)t!, msg, StringComparison.Ordinal)))
                        existing.Add(msg);
                }
                result["warnings"] = existing;
            }
            if (InterceptedCount > 0)
            {
                result["suppressedDialogCount"] = InterceptedCount;
                if (!string.IsNullOrEmpty(LastDialogId))
                    result["lastDialogId"] = LastDialogId;
            }
        }

        public SuppressRevitDialogs(UIApplication uiapp, int overrideResult = 1)
        {
            _uiapp = uiapp;
            _overrideResult = overrideResult;
            // With a null uiapp nothing is hooked, so the count stays zero and no messages are
            // captured.
            if (_uiapp != null)
                _uiapp.DialogBoxShowing += OnDialogBoxShowing;
        }

        public void Dispose()
        {
            if (_uiapp != null)
                _uiapp.DialogBoxShowing -= OnDialogBoxShowing;
        }

        private void OnDialogBoxShowing(object? sender, DialogBoxShowingEventArgs e)
        {
            // Counted before any property read, so a dialog whose properties throw is still
            // counted.
            InterceptedCount++;
            string? dialogId = null;
            try { dialogId = e.DialogId; } catch { }
            string? message = null;
            try
            {
                if (e is TaskDialogShowingEventArgs td)
                    message = td.Message;
            }
            catch { }
            // Overwritten even with null when reading DialogId failed.
            LastDialogId = dialogId;

            // Prefers the message, then the dialog id, then a placeholder. Every intercepted
            // dialog therefore yields a non-blank entry, subject to the cap and to de-duplication.
            string capture = !string.IsNullOrWhiteSpace(message) ? message!
                : !string.IsNullOrWhiteSpace(dialogId) ? dialogId!
                : "(dialog)";
            if (_messages.Count < MaxMessages && !_messages.Contains(capture))
                _messages.Add(capture);

            // Some dialogs reject an override. The failure is swallowed so the handler never
            // throws back into Revit.
            try { e.OverrideResult(_overrideResult); } catch { /* non-overridable */ }
        }
    }
}
