using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace ZallaNix.MCP
{
    internal sealed partial class McpException : Exception
    {
        public int Code { get; }
        public JToken ErrorData { get; }
        public McpException(int code, string message, JToken data = null)
            : base(message) { Code = code; ErrorData = data; }
    }

    /// <summary>
    /// Detects a BLOCKING Revit modal so a tool call can fail fast instead of
    /// hanging. Revit runs no add-in work while a modal window is up, so every
    /// tool call would queue until it is dismissed. The add-in cannot dismiss
    /// it, so it detects it and tells the user.
    /// Enumerates windows of Revit's own threads, so it never reads another
    /// process.
    /// </summary>
    internal static class RevitModalState
    {
        private static IntPtr _mainWindow;

        public static void NoteMainWindow(UIApplication uiapp)
        {
            try
            {
                // MainWindowHandle can throw or be zero outside a valid UI context. Only a
                // non-zero handle is stored, so a failed read never replaces a good one.
                var h = uiapp?.MainWindowHandle ?? IntPtr.Zero;
                if (h != IntPtr.Zero) _mainWindow = h;
            }
            catch { }
        }

        public static bool IsModalDialogOpen(out string title)
        {
            var found = FindBlockingWindow();
            // Title is empty, never null, when nothing blocks.
            title = found?.Title ?? "";
            return found != null;
        }

        /// <summary>
        /// Snapshot for the "a Revit prompt is waiting" error, or null when
        /// nothing blocks. The button texts tell the agent what to press.
        /// </summary>
        public static BlockingWindow FindBlockingWindow()
        {
            try
            {
                var main = MainWindow();
                // An enabled main window means nothing modal is up.
                if (main == IntPtr.Zero || !IsWindow(main) || IsWindowEnabled(main))
                    return null;

                var found = new BlockingWindow();
                // GetLastActivePopup returns the main window itself when no popup is active, hence
                // the popup != main test.
                var popup = GetLastActivePopup(main);
                if (popup != IntPtr.Zero && popup != main && IsWindowVisible(popup))
                {
                    found.Title = WindowText(popup);
                    EnumChildWindows(popup, (child, _) =>
                    {
                        // Returning false stops EnumChildWindows, which caps the snapshot at 12
                        // distinct texts.
                        if (found.Texts.Count >= 12) return false;
                        if (!IsWindowVisible(child)) return true;
                        var cls = ClassName(child);
                        if (cls == "Static" || cls == "Button")
                        {
                            // '&' marks a keyboard mnemonic in Win32 captions, so "&Yes" is
                            // reported as "Yes".
                            var t = WindowText(child).Replace("&", "").Trim();
                            if (t.Length > 0 && !found.Texts.Contains(t))
                                found.Texts.Add(t);
                        }
                        return true;
                    }, IntPtr.Zero);
                }
                // Still blocked but with no titled popup: the thread scan supplies the title,
                // which may stay empty.
                if (found.Title.Length == 0)
                    found.Title = UnownedDialogTitle(main);
                return found;
            }
            catch { return null; }
        }

        internal sealed class BlockingWindow
        {
            public string DialogId;
            public string Message;
            public string Title = "";
            public List<string> Texts = new List<string>();
        }

        private static IntPtr MainWindow()
        {
            var stored = _mainWindow;
            // A stored handle can outlive its window, so IsWindow is checked before it is reused.
            // Otherwise the process's own main window handle is used.
            if (stored != IntPtr.Zero && IsWindow(stored)) return stored;
            using (var proc = System.Diagnostics.Process.GetCurrentProcess())
                return proc.MainWindowHandle;
        }

        // GetLastActivePopup misses some dialogs, so fall back to scanning
        // the main window's thread for a visible, enabled, titled window.
        private static string UnownedDialogTitle(IntPtr main)
        {
            uint thread = GetWindowThreadProcessId(main, out _);
            var found = "";
            EnumThreadWindows(thread, (hwnd, _) =>
            {
                // Windows disabled by the modal are skipped along with the main window. Returning
                // false stops at the first titled match.
                if (hwnd == main || !IsWindowVisible(hwnd) || !IsWindowEnabled(hwnd))
                    return true;
                var title = WindowText(hwnd);
                if (title.Length == 0) return true;
                found = title;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        private static string WindowText(IntPtr hwnd)
        {
            var len = GetWindowTextLength(hwnd);
            if (len <= 0) return "";
            // One extra slot for the terminating null, so the whole text fits in the buffer.
            var sb = new StringBuilder(len + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString().Trim();
        }

        private static string ClassName(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            GetClassName(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetLastActivePopup(IntPtr hwnd);

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);
    }

    /// <summary>
    /// Detects an open Revit EDIT MODE (sketch, Edit Profile, Edit Boundary and
    /// the like) so a tool call can fail fast instead of hanging.
    ///
    /// Revit runs no add-in work while such a mode is open. Finishing a sketch
    /// is what commits it, so this REPORTS and tells the caller what to press
    /// instead.
    ///
    /// Evidence is the Finish Edit Mode ribbon buttons, the contextual tabs
    /// those modes add, and the 'Mode' panel's buttons. Walking the ribbon
    /// must run ON the UI thread, so the probe dispatches with a hard timeout:
    /// when Revit cannot service the dispatcher the probe gives up.
    /// </summary>
    internal static class RevitEditModeProbe
    {
        /// <summary>How long an add-in invocation must be unanswered before the
        /// busy log tells the caller.</summary>
        public static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(4);
        static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1500);

        static System.Windows.Threading.Dispatcher _ui;

        /// <summary>Call on Revit's UI thread so the probe has a dispatcher to
        /// post to.</summary>
        public static void NoteUiThread()
        {
            // CurrentDispatcher belongs to the calling thread, so this is only useful when called
            // on Revit's UI thread.
            try { _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher; }
            catch { }
        }

        public static async Task<Mode> ProbeAsync()
        {
            var ui = _ui;
            // Null means the probe cannot tell, e.g. before NoteUiThread ran or while the
            // dispatcher shuts down.
            if (ui == null || ui.HasShutdownStarted) return null;
            try
            {
                // Send priority puts the ribbon read ahead of other queued UI work, so it is not
                // starved behind that work.
                var op = ui.InvokeAsync(ReadRibbon, System.Windows.Threading.DispatcherPriority.Send);
                // ConfigureAwait(false): the caller is not on the UI thread, and resuming there
                // could wait behind the very stall being probed.
                var done = await Task.WhenAny(op.Task, Task.Delay(ProbeTimeout)).ConfigureAwait(false);
                if (!ReferenceEquals(done, op.Task))
                {
                    // The run is still queued: drop it so it does not run later.
                    // Abort() on a running operation does nothing, which is fine here.
                    try { op.Abort(); } catch { }
                    return null;
                }
                // The task has completed here, so Result does not block. A fault throws and falls
                // to the catch as null.
                return op.Task.Result;
            }
            catch { return null; }
        }

        internal sealed class Mode
        {
            public bool HasFinishEditMode;
            /// <summary>Contextual tabs currently shown, in ribbon order; the
            /// last one names the mode being edited.</summary>
            public List<string> ContextualTabs = new List<string>();
            /// <summary>The 'Mode' panel's buttons.</summary>
            public List<string> ModeButtons = new List<string>();
        }

        // Runs on the UI thread; any element of the tree may come back null
        // mid-change, hence the guards.
        static Mode ReadRibbon()
        {
            var m = new Mode();
            try
            {
                var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                if (ribbon == null) return m;
                foreach (Autodesk.Windows.RibbonTab tab in ribbon.Tabs)
                {
                    // Only visible contextual tabs count; the permanent tabs say nothing about an
                    // edit mode.
                    if (tab == null || !tab.IsContextualTab || !tab.IsVisible) continue;
                    var tabTitle = (tab.Title ?? tab.Name ?? "").Trim();
                    if (tabTitle.Length > 0 && !m.ContextualTabs.Contains(tabTitle))
                        m.ContextualTabs.Add(tabTitle);
                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {
                        // Panels without items or hidden panels are skipped, as are null tabs and
                        // items; the tree can change while it is walked.
                        if (panel?.Source?.Items == null || !panel.IsVisible) continue;
                        foreach (var item in Flatten(panel.Source.Items))
                        {
                            var id = item.Id ?? "";
                            var text = item.Text ?? "";
                            // ToolTip may be a non-string object; that counts as no tooltip.
                            var tip = item.ToolTip as string ?? "";
                            // An item id "ID_FINISH_SKETCH" gives a blob containing FINISH and
                            // SKETCH, which sets the flag.
                            var blob = (id + " " + text + " " + tip).ToUpperInvariant();
                            if (blob.Contains("FINISH") &&
                                (blob.Contains("EDIT") || blob.Contains("SKETCH") || blob.Contains("MODE")))
                                m.HasFinishEditMode = true;
                            var panelTitle = panel.Source.Title ?? "";
                            // At most 6 Mode buttons are listed, each label once.
                            if (panelTitle.Equals("Mode", StringComparison.OrdinalIgnoreCase) &&
                                m.ModeButtons.Count < 6)
                            {
                                // Label preference is tooltip, then text, then id.
                                var label = !string.IsNullOrWhiteSpace(tip) ? tip : (!string.IsNullOrWhiteSpace(text) ? text : id);
                                if (label.Length > 0 && !m.ModeButtons.Contains(label))
                                    m.ModeButtons.Add(label);
                            }
                        }
                    }
                }
            }
            catch { }
            return m;
        }

        static IEnumerable<Autodesk.Windows.RibbonItem> Flatten(System.Collections.Generic.IEnumerable<Autodesk.Windows.RibbonItem> items)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                yield return item;
                // The container item is yielded before its children, and row panels and list
                // buttons are walked recursively.
                if (item is Autodesk.Windows.RibbonRowPanel row && row.Items != null)
                    foreach (var sub in Flatten(row.Items)) yield return sub;
                else if (item is Autodesk.Windows.RibbonListButton list && list.Items != null)
                    foreach (var sub in Flatten(list.Items)) yield return sub;
            }
        }

        /// <summary>The JSON-RPC error for a call that needs Revit idle: the
        /// user must commit or cancel the edit mode, then the call retries.</summary>
        public static McpException BlockedError(Mode m)
        {
            // The last contextual tab is taken as the mode being edited; it is null when none is
            // shown.
            var tab = m.ContextualTabs.Count > 0 ? m.ContextualTabs[m.ContextualTabs.Count - 1] : null;
            var sb = new StringBuilder();
            if (m.HasFinishEditMode)
                sb.Append("Revit is in an edit mode" + (tab != null ? " (the ribbon shows '" + tab + "')" : "")
                    + ": a sketch, Edit Profile, Edit Boundary or similar. Revit runs no add-in work until it is "
                    + "finished or cancelled, so nothing was done. ");
            else
                sb.Append("Revit is waiting on the person at it" + (tab != null ? " (the ribbon shows '" + tab + "')" : "")
                    + ": an edit mode, or a command waiting for picks. Revit runs no add-in work until that ends, "
                    + "so nothing was done. ");
            sb.Append("Tell the user to finish (Finish Edit Mode, the green check) or cancel (Esc / Cancel Edit Mode) in Revit, "
                + "then retry. The agent cannot end it.");
            // Callers tell this error apart by data.kind, which FailFrom also copies onto a job
            // result.
            var data = new JObject { ["kind"] = "RevitInEditMode", ["finishEditModeShown"] = m.HasFinishEditMode };
            if (m.ContextualTabs.Count > 0) data["contextualTabs"] = new JArray(m.ContextualTabs.ToArray());
            if (m.ModeButtons.Count > 0) data["modeButtons"] = new JArray(m.ModeButtons.ToArray());
            return new McpException(-32016, sb.ToString().Trim(), data);
        }
    }

    /// <summary>
    /// Tells tool responses when a document was synchronized with central or
    /// reloaded latest. Both bring OTHER people's committed work in: a sizing
    /// table, a fixture load or pipe and duct size can all move while the
    /// agent planned from the state it read earlier.
    /// Subscribed once from the UI thread, drained into the next response.
    /// </summary>
    internal static class McpSyncWatcher
    {
        static readonly object _lock = new object();
        /// <summary>
        /// Keyed by document title, case-insensitively, so repeated events for one document
        /// collapse to its latest one.
        /// </summary>
        static readonly Dictionary<string, (DateTime at, string how)> _pending =
            new Dictionary<string, (DateTime, string)>(StringComparer.OrdinalIgnoreCase);
        static Autodesk.Revit.ApplicationServices.Application _app;
        static bool _subscribed;
        const string WhatMoves = "pipe and duct sizes, sizing tables and fixture loads";

        /// <summary>Subscribe once from the UI thread.</summary>
        public static void EnsureSubscribed(UIApplication uiapp)
        {
            if (_subscribed) return;
            try
            {
                var app = uiapp?.Application;
                if (app == null) return;
                _app = app;
                _subscribed = true;
                app.DocumentSynchronizedWithCentral += OnSynchronized;
                app.DocumentReloadedLatest += OnReloadedLatest;
            }
            catch { }
        }

        /// <summary>Unsubscribe from the application events (add-in shutdown).</summary>
        public static void Unsubscribe()
        {
            // State is cleared even if never subscribed, so EnsureSubscribed can attach again
            // afterwards.
            if (_subscribed && _app != null)
            {
                try { _app.DocumentSynchronizedWithCentral -= OnSynchronized; } catch { }
                try { _app.DocumentReloadedLatest -= OnReloadedLatest; } catch { }
            }
            _subscribed = false;
            _app = null;
        }

        static void OnSynchronized(object sender, Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs e)
        {
            try { Record(e.Status, e.Document, "sync"); } catch { }
        }

        static void OnReloadedLatest(object sender, Autodesk.Revit.DB.Events.DocumentReloadedLatestEventArgs e)
        {
            try { Record(e.Status, e.Document, "reloadLatest"); } catch { }
        }

        static void Record(Autodesk.Revit.DB.Events.RevitAPIEventStatus status, Autodesk.Revit.DB.Document doc, string how)
        {
            // Failed or cancelled syncs and reloads bring nothing in and are not reported.
            if (status != Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded) return;
            var title = doc?.Title;
            // A document without a title cannot be named in the notice, so it is dropped.
            if (string.IsNullOrEmpty(title)) return;
            // Local time (DateTime.Now), matching the clock the notice text shows the user.
            lock (_lock) { _pending[title] = (DateTime.Now, how); }
        }

        /// <summary>
        /// Stamps the drained sync notice into a tool result, so the agent
        /// reviews what moved under it before going further.
        /// </summary>
        public static void AttachPendingNotice(JObject result)
        {
            if (result == null) return;
            List<KeyValuePair<string, (DateTime at, string how)>> batch;
            lock (_lock)
            {
                // Copy and clear under the lock so each notice is delivered exactly once. An event
                // arriving while the response is built waits for the next call.
                if (_pending.Count == 0) return;
                batch = new List<KeyValuePair<string, (DateTime at, string how)>>(_pending);
                _pending.Clear();
            }
            var arr = new JArray();
            var parts = new List<string>();
            foreach (var kv in batch)
            {
                arr.Add(new JObject
                {
                    ["document"] = kv.Key,
                    ["how"] = kv.Value.how,
                    ["syncedAt"] = kv.Value.at.ToString("yyyy-MM-dd HH:mm:ss"),
                });
                // E.g. "'Tower' (synchronized at 14:05)"; any value other than "sync" reads as
                // reloaded latest.
                parts.Add("'" + kv.Key + "' (" +
                    (kv.Value.how == "sync" ? "synchronized" : "reloaded latest") +
                    " at " + kv.Value.at.ToString("HH:mm") + ")");
            }
            result["modelSynced"] = arr;
            result["modelSyncedNote"] = "Synchronized with central or reloaded since your last call: "
                + string.Join(", ", parts) +
                ". Both bring in other people's changes, so " + WhatMoves + " read "
                + "before it may have moved. Re-read anything you are about to change from an earlier plan before writing.";
        }
    }

    /// <summary>
    /// One background operation at a time. Its state is polled through
    /// Status; completion, reset and abandonment are reported to analytics,
    /// and a registry marker lets a job that died with Revit be reported by
    /// a later session.
    /// </summary>
    internal static class AsyncJob
    {
        static readonly object _lock = new object();
        static bool _running;
        static DateTime _startUtc;
        static string _operation;
        static string _op;
        static JObject _startInfo;
        static JObject _lastResult;
        static bool? _isWorkshared;
        static bool _resetWhileRunning;

        // Registry marker so an abandoned job is reported on the next session
        // even when it died with Revit. The value name is the process id.
        static readonly TimeSpan MarkerStaleAfter = TimeSpan.FromDays(7);
        /// <summary>
        /// Per user, under HKCU, and per product, so separate products keep separate markers.
        /// </summary>
        static string MarkerKeyPath => "Software\\DorleRa Software\\" + McpServerHost.Product + "\\McpAsyncJobs";
        static string MarkerName => System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

        public static bool IsRunning { get { lock (_lock) return _running; } }

        /// <summary>Why a job's result never came back.</summary>
        public static class AbandonReason
        {
            public const string Reset = "reset";
            public const string RevitClosed = "revit_closed";
            public const string RevitEnded = "revit_ended";
            public const string AfterReset = "after_reset";
        }

        public static void Start(string operation, JObject startInfo = null, bool? isWorkshared = null, string op = null)
        {
            lock (_lock)
            {
                _running = true;
                _startUtc = DateTime.UtcNow;
                _operation = operation;
                _op = op;
                // Cloned so later changes by the caller do not alter what Status echoes.
                _startInfo = startInfo != null ? (JObject)startInfo.DeepClone() : null;
                _lastResult = null;
                _isWorkshared = isWorkshared;
                _resetWhileRunning = false;
                // Called inside the lock so the marker records the fields just set.
                WriteMarker(_startUtc);
            }
        }

        public static void Complete(JObject result)
        {
            // Runs before the result is stored, so Status never shows a result without it.
            Tools.McpUnits.AttachReport(result);
            string operation, op;
            DateTime startUtc;
            bool? isWs;
            bool afterReset;
            lock (_lock)
            {
                _running = false;
                _lastResult = result;
                operation = _operation;
                op = _op;
                startUtc = _startUtc;
                isWs = _isWorkshared;
                // A reset-then-completed job keeps the after_reset reason for its completion
                // report. The flag is cleared so it cannot carry over.
                afterReset = _resetWhileRunning;
                _resetWhileRunning = false;
                DeleteMarker();
            }
            // Analytics is reported outside the lock so it never holds up Status or Start.
            TrackCompletion(operation, op, startUtc, result, isWs, afterReset);
        }

        static void TrackCompletion(string operation, string op, DateTime startUtc, JObject result, bool? isWorkshared, bool afterReset)
        {
            try
            {
                // Failure is a null result, any "error" member, or a boolean success of false. A
                // non-boolean success is not read as failure.
                var failed = result == null
                    || result["error"] != null
                    || (result["success"] != null && result["success"].Type == JTokenType.Boolean && !result["success"].Value<bool>());
                var p = McpServerHost.NewAnalyticsProps();
                p["result"] = failed ? "error" : "ok";
                p["duration_ms"] = (long)(DateTime.UtcNow - startUtc).TotalMilliseconds;
                // Kind comes from the result, as FailFrom copies it; otherwise "JobFailed".
                if (failed) p["error_type"] = (result?["kind"]?.ToString() ?? "JobFailed");
                if (isWorkshared.HasValue) p["is_workshared"] = isWorkshared.Value;
                if (afterReset) p["reason"] = AbandonReason.AfterReset;
                if (!string.IsNullOrEmpty(op)) p["op"] = op;
                DMAnalytics.TrackAsyncJob(operation ?? "(unknown)", p);
            }
            catch { }
        }

        static void TrackAbandoned(string operation, string op, long durationMs, bool? isWorkshared, string reason)
        {
            try
            {
                var p = McpServerHost.NewAnalyticsProps();
                p["result"] = "abandoned";
                p["reason"] = reason;
                // Clamped so a clock change or a lastSeen before start never reports a negative
                // duration.
                p["duration_ms"] = Math.Max(0L, durationMs);
                if (isWorkshared.HasValue) p["is_workshared"] = isWorkshared.Value;
                if (!string.IsNullOrEmpty(op)) p["op"] = op;
                DMAnalytics.TrackAsyncJob(operation ?? "(unknown)", p);
            }
            catch { }
        }

        /// <summary>Called when Revit closes: a still-running job is reported
        /// as abandoned instead of silently dropped.</summary>
        public static void OnShutdown()
        {
            string operation, op;
            DateTime startUtc;
            bool? isWs;
            lock (_lock)
            {
                // Nothing running means nothing to report, so repeated shutdown calls are no-ops.
                if (!_running) return;
                _running = false;
                operation = _operation;
                op = _op;
                startUtc = _startUtc;
                isWs = _isWorkshared;
                DeleteMarker();
            }
            TrackAbandoned(operation, op, (long)(DateTime.UtcNow - startUtc).TotalMilliseconds, isWs, AbandonReason.RevitClosed);
        }

        static void WriteMarker(DateTime lastSeenUtc)
        {
            try
            {
                var marker = new JObject
                { ["operation"] = _operation, ["startUtcTicks"] = _startUtc.Ticks, ["lastSeenUtcTicks"] = lastSeenUtc.Ticks };
                if (_isWorkshared.HasValue) marker["isWorkshared"] = _isWorkshared.Value;
                if (_op != null) marker["op"] = _op;
                // CreateSubKey creates the path on first use. Failures are swallowed; the marker
                // only feeds reporting.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MarkerKeyPath))
                    key?.SetValue(MarkerName, marker.ToString(Formatting.None));
            }
            catch { }
        }

        static void DeleteMarker()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarkerKeyPath, true))
                    key?.DeleteValue(MarkerName, throwOnMissingValue: false);
            }
            catch { }
        }

        /// <summary>
        /// Reports markers left by other Revit processes that are gone, then
        /// deletes them. Markers of a live Revit are left alone.
        /// </summary>
        public static void ReportAbandonedFromPreviousSessions()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(MarkerKeyPath, true))
                {
                    if (key == null) return;
                    var self = System.Diagnostics.Process.GetCurrentProcess().Id;
                    foreach (var name in key.GetValueNames())
                    {
                        // Names that are not process ids are skipped, and so is this process's own
                        // marker, which belongs to a live job.
                        if (!int.TryParse(name, out var pid) || pid == self) continue;
                        JObject marker = null;
                        // An unreadable marker stays null: it is deleted below but not reported.
                        try { marker = JObject.Parse(key.GetValue(name) as string ?? "{}"); } catch { }
                        // Missing start ticks give 0, and lastSeen falls back to start, so such a
                        // marker reports a duration of 0.
                        var startUtc = marker?.Value<long?>("startUtcTicks") ?? 0;
                        var lastSeenUtc = marker?.Value<long?>("lastSeenUtcTicks") ?? startUtc;
                        var alive = IsProcessAlive(pid);
                        if (alive == true) continue;
                        // When it cannot be told, wait until the marker has gone stale.
                        if (alive == null && DateTime.UtcNow.Ticks - lastSeenUtc < MarkerStaleAfter.Ticks) continue;
                        if (marker != null)
                            TrackAbandoned(marker.Value<string>("operation"), marker.Value<string>("op"),
                                (long)TimeSpan.FromTicks(lastSeenUtc - startUtc).TotalMilliseconds,
                                marker.Value<bool?>("isWorkshared"),
                                AbandonReason.RevitEnded);
                        // Deleted whether or not it was reported, so a marker is reported at most
                        // once.
                        try { key.DeleteValue(name, throwOnMissingValue: false); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>null = cannot tell. A process id that now belongs to
        /// something other than Revit counts as not alive.</summary>
        static bool? IsProcessAlive(int pid)
        {
            try
            {
                // The name check covers a reused process id. GetProcessById throws
                // ArgumentException when no process has that id, which counts as gone; other
                // failures such as access denied mean cannot tell.
                using (var proc = System.Diagnostics.Process.GetProcessById(pid))
                    return !proc.HasExited && string.Equals(proc.ProcessName, "Revit", StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch { return null; }
        }

        /// <summary>
        /// Empty before any job started, never null. The name of the last job is kept after it
        /// ends.
        /// </summary>
        public static string PolledOperation { get { lock (_lock) return _operation ?? ""; } }

        /// <summary>Breaks the busy state for a job that outlived the poll
        /// window. A late result from the orphaned work still lands in
        /// lastResult unless the next job overwrites it.</summary>
        public static void ForceReset()
        {
            string operation, op;
            DateTime startUtc;
            bool? isWs;
            lock (_lock)
            {
                // Only a running job can be reset; otherwise nothing is reported.
                if (!_running) return;
                _running = false;
                // Lets the orphaned work's late Complete report with reason after_reset instead of
                // as a normal completion.
                _resetWhileRunning = true;
                operation = _operation;
                op = _op;
                startUtc = _startUtc;
                isWs = _isWorkshared;
                // The marker goes now so a later session does not report this job again as
                // revit_ended.
                DeleteMarker();
            }
            TrackAbandoned(operation, op, (long)(DateTime.UtcNow - startUtc).TotalMilliseconds, isWs, AbandonReason.Reset);
        }

        public static JObject Status()
        {
            lock (_lock)
            {
                var step = new JObject
                {
                    ["state"] = _running ? "running" : "idle",
                };
                if (_running)
                {
                    // The poll itself is proof the observer is alive, so a
                    // running job keeps its marker fresh and stays distinguishable
                    // from one left behind by a crashed session.
                    WriteMarker(DateTime.UtcNow);
                    step["operation"] = _operation;
                    if (_op != null) step["op"] = _op;
                    if (_startInfo != null)
                    {
                        // Start info is merged at the top level after operation and op, so a
                        // same-named key replaces them.
                        foreach (var p in _startInfo.Properties())
                            step[p.Name] = p.Value.DeepClone();
                    }
                    // Truncated to whole seconds.
                    step["elapsedSeconds"] = (int)(DateTime.UtcNow - _startUtc).TotalSeconds;
                }
                else if (_lastResult != null)
                {
                    // Cloned so the caller cannot alter the stored result.
                    step["lastResult"] = _lastResult.DeepClone();
                }
                return step;
            }
        }
    }

    /// <summary>
    /// Shared start-and-poll boilerplate for background Revit tools. Starts
    /// exactly one AsyncJob, detaches the Revit work, and returns the
    /// "started" envelope to poll with the status tool.
    /// </summary>
    internal static class AsyncToolRunner
    {
        /// <summary>The tool to poll while a run is started or underway.</summary>
        public const string StatusTool = "async_status";

        /// <summary>The status value every started operation reports.</summary>
        public const string StartedStatus = "started";

        public static async Task<JToken> StartAsync(string operation, JObject startInfo, Func<Autodesk.Revit.UI.UIApplication, Autodesk.Revit.DB.Document> validate, Func<Autodesk.Revit.UI.UIApplication, JObject> work, string op = null)
        {
            // Validation runs on the Revit thread before the job starts, so a
            // failure reaches the caller with nothing changed.
            var isWorkshared = await RevitDispatcher.RunAsync(uiapp => validate?.Invoke(uiapp)?.IsWorkshared).ConfigureAwait(false);
            // Started only after validation succeeded, so the job records exist only for work that
            // is dispatched.
            AsyncJob.Start(operation, startInfo, isWorkshared, op);

            RevitDispatcher.RunDetached(
                uiapp =>
                {
                    JObject result;
                    try { result = work(uiapp); }
                    catch (Exception ex)
                    {
                        // An exception must still COMPLETE the job: until it does the
                        // job stays marked running in the registry, and a later session
                        // would report it as abandoned even though it returned a real error.
                        result = FailFrom(operation, startInfo, ex);
                    }
                    // Runs on the Revit thread, clearing the running state and the marker whether
                    // the work succeeded or failed.
                    AsyncJob.Complete(result);
                },
                // The dispatcher itself failed to accept the work, so the job
                // must not stay marked running.
                ex => AsyncJob.Complete(Fail(operation, startInfo, "The operation did not run: " + ex.Message)));

            // Built after detaching, so the call returns without waiting for the work.
            var ack = new JObject
            {
                ["status"] = StartedStatus,
                ["operation"] = operation,
            };
            if (op != null) ack["op"] = op;
            if (startInfo != null)
            {
                // Copied after status and operation, so a same-named start-info key replaces them.
                foreach (var p in startInfo.Properties())
                    ack[p.Name] = p.Value.DeepClone();
            }
            // Set last so the start info can never replace the poll target.
            ack["poll"] = StatusTool;
            return ack;
        }

        /// <summary>Completes a background job with an error result, echoing the
        /// operation's start info.</summary>
        public static JObject Fail(string operation, JObject startInfo, string error)
        {
            var step = new JObject
            {
                ["success"] = false,
                ["operation"] = operation,
                ["error"] = error,
            };
            if (startInfo != null)
            {
                // Copied after success, operation and error, so a same-named start-info key
                // replaces them.
                foreach (var p in startInfo.Properties())
                    step[p.Name] = p.Value.DeepClone();
            }
            return step;
        }

        /// <summary>
        /// Fail for an exception that may be an McpException: keeps the JSON-RPC
        /// code and the error data's kind on the job result.
        /// </summary>
        public static JObject FailFrom(string operation, JObject startInfo, Exception ex)
        {
            var step = Fail(operation, startInfo, ex.Message);
            if (ex is McpException mcp)
            {
                step["code"] = mcp.Code;
                // Kind is copied only when the error data is an object with a kind. E.g.
                // BlockedError gives code -32016 and kind "RevitInEditMode".
                if (mcp.ErrorData is JObject data && data["kind"] != null)
                    step["kind"] = data["kind"].DeepClone();
            }
            return step;
        }
    }
}
