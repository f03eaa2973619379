using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// <c>get_running_revit_instances</c>. Returns the current process's PID,
    /// the active document snapshot, and the open-modal-dialog name when a
    /// dialog is showing. When this server is in read-only mode the result also
    /// carries a <c>readOnly</c> flag and a human-readable note so the agent
    /// learns of the restriction before it plans edits.
    /// </summary>
    internal static class GetRunningRevitInstancesTool
    {
        /// <summary>
        /// This never waits on the Revit main thread while a modal dialog or an async job holds it;
        /// it returns the cached snapshot instead.
        /// </summary>
        public static Task<JToken> ExecuteAsync()
        {
            int pid = Process.GetCurrentProcess().Id;

            // A modal dialog blocks the main thread; marshalling in via the
            // dispatcher would hang for the duration, so answer from cache.
            if (RevitModalState.IsModalDialogOpen(out string dialogName))
            {
                JArray modal = BuildResult(pid, McpServerHost.ActiveDocSnapshotJson());
                ((JObject)modal[0])["dialogOpen"] = dialogName.Length > 0 ? dialogName : "(untitled)";
                return Task.FromResult((JToken)modal);
            }

            // While an async job is running the main thread is busy, so answer
            // from the cache instead of waiting on the dispatcher.
            if (AsyncJob.IsRunning)
                return Task.FromResult((JToken)BuildResult(pid, McpServerHost.ActiveDocSnapshotJson()));

            // Only this path captures a fresh snapshot, on the Revit thread.
            return RevitDispatcher.RunAsync(uiapp =>
                (JToken)BuildResult(pid, McpServerHost.CaptureActiveDocSnapshot(uiapp)));
        }

        /// <summary>
        /// The result is always a one-element array holding this process.
        /// </summary>
        private static JArray BuildResult(int processId, JToken activeDocument)
        {
            JObject result = new JObject { ["processId"] = processId };
            // Surface host read-only mode so a client can see the restriction
            // before it plans a round of edits.
            bool readOnly = McpReadOnly.IsReadOnly();
            result["readOnly"] = readOnly;
            if (readOnly)
                result["readOnlyNote"] = "This MCP server is in READ-ONLY mode: every model"
                    + "-modifying tool will be rejected with error -32011 (kind=ReadOnly). Only"
                    + " a human can change it, in " + McpServerHost.Product + "'s Customization >"
                    + " User Options. Plan read-only work, or ask the user to switch it off.";
            JObject trial = McpServerHost.TrialModeWarning();
            if (trial != null) result["trialModeWarning"] = trial;
            // List every feature flag that is switched on.
            System.Collections.Generic.IReadOnlyList<FeatureFlag> flags = FeatureFlags.AllOn();
            // featureFlagsOn is left out entirely when no flag is on.
            if (flags.Count > 0)
            {
                JArray names = new JArray();
                foreach (FeatureFlag f in flags) names.Add(FeatureFlags.RegistryName(f));
                result["featureFlagsOn"] = names;
            }
            result["activeDocument"] = activeDocument;
            return new JArray { result };
        }
    }
}
