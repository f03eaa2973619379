/*
 * Runs the Revit side of the agent link. Start sets up a cancellation source, starts ListenAsync
 * on the thread pool and launches the bridge process. Stop cancels that source, disposes every
 * open pipe, waits up to five seconds for the bridge and kills it if it is still running.
 * ListenAsync creates a fresh pipe instance after each connection, and ServeAsync hands each line
 * read to AnswerAsync on its own task, locking only the writes. AnswerAsync wraps CallAsync's
 * result or exception in a reply that carries the request's id. _lock guards _cts, _connections,
 * _bridge and _stopping, which Start, Stop, the listener, the bridge restart and the log all
 * share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The AI agent's way into Revit. Start() opens a named pipe and launches the MCP bridge
    /// (AeroAquaBIMMCPBridge, beside this assembly), which serves the tools over HTTP and forwards each call
    /// here. Framing: UTF-8, one JSON object per line; a request is {"id","method","params"}, the reply
    /// {"id","result"} or {"id","error":{code,message,kind,data}}. Requests are answered as they finish,
    /// several at a time; `$manifest` answers the tool catalog and `$clientConnected` notes client activity.
    /// Each tool call passes the manifest's gates (known tool, feature on, dangerous tools allowed, read-only
    /// mode) before its handler runs, within the tool's timeout.
    /// </summary>
    internal static partial class McpServerHost
    {
        /// <summary>
        /// Used in the pipe name, the log file name, the analytics properties and the user-facing
        /// error messages.
        /// </summary>
        public const string Product = "AeroAquaBIM";

        /// <summary>
        /// These two method names are the bridge's own requests; CallAsync answers them before any
        /// tool gate runs.
        /// </summary>
        const string ManifestRequest = "$manifest";
        const string ClientConnectedRequest = "$clientConnected";
        /// <summary>
        /// The expiry date, read as text in yyyy-MM-dd form by TrialModeWarning.
        /// </summary>
        const string TrialExpiresKey = "McpTrialExpires";
        /// <summary>
        /// The only tools still served once the trial has ended; names are compared
        /// case-sensitively.
        /// </summary>
        static readonly HashSet<string> DiscoveryTools = new HashSet<string>(StringComparer.Ordinal) { "get_running_revit_instances", "list_documents" };

        static readonly object _lock = new object();
        /// <summary>
        /// Non-null exactly while the host runs: Start returns early when it is set, Stop clears
        /// it, and LaunchBridge does nothing while it is null.
        /// </summary>
        static CancellationTokenSource _cts;
        /// <summary>
        /// Kept so Stop can dispose each stream and end its pending read; ServeAsync removes its
        /// own stream when it exits.
        /// </summary>
        static readonly List<NamedPipeServerStream> _connections = new List<NamedPipeServerStream>();
        static Process _bridge;
        /// <summary>
        /// Set by Stop so that a bridge exiting during shutdown is not started again.
        /// </summary>
        static bool _stopping;
        /// <summary>
        /// Written by CaptureActiveDocSnapshot and read by ActiveDocSnapshotJson, so an answer can
        /// report the active document without calling into Revit.
        /// </summary>
        static JToken _activeDoc;

        /// <summary>The Revit year this add-in runs in, from the Revit API assembly ("2025").</summary>
        public static string RevitYear { get; } = (2000 + (typeof(UIApplication).Assembly.GetName().Version?.Major ?? 0)).ToString();

        /// <summary>The pipe of this Revit process.</summary>
        public static string PipeName { get; } = $"{Product}-MCP-{RevitYear}-{Environment.ProcessId}";

        /// <summary>When a client last showed activity (`$clientConnected`).</summary>
        public static DateTime LastClientUtc { get; private set; }

        /// <summary>
        /// Repeated calls return at the first check until Stop has cleared _cts; _stopping is reset
        /// so a start after a Stop can launch the bridge again.
        /// </summary>
        public static void Start()
        {
            lock (_lock)
            {
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                _stopping = false;
            }
            try
            {
                RevitDispatcher.Initialize();
            }
            catch (Exception ex)
            {
                // The edit-mode probe it ends with is optional; the ExternalEvent exists by then.
                Log("edit-mode probe unavailable: " + ex.Message);
            }
            AsyncJob.ReportAbandonedFromPreviousSessions();
            CancellationToken ct = _cts.Token;
            // The listener gets the token captured here, and Stop's cancellation ends its wait for
            // a connection.
            _ = Task.Run(() => ListenAsync(ct));
            // The bridge receives PipeName on its command line, and the listener is already
            // started by the time it launches.
            LaunchBridge();
        }

        public static void Stop()
        {
            // Returns at once when the host isn't running. State is cleared under the lock, but
            // the five-second wait happens outside it, so the bridge's Exited handler, which takes
            // the same lock, is not blocked meanwhile.
            try
            {
                Process bridge;
                lock (_lock)
                {
                    if (_cts == null) return;
                    // Set before cancelling so that OnBridgeExited, seeing it, schedules no
                    // relaunch.
                    _stopping = true;
                    _cts.Cancel();
                    _cts = null;
                    // Disposing a stream ends its ServeAsync read, whose finally then removes it
                    // from the list already cleared here.
                    foreach (NamedPipeServerStream s in _connections) { try { s.Dispose(); } catch { } }
                    _connections.Clear();
                    bridge = _bridge;
                    _bridge = null;
                }
                // The bridge stops by itself once the pipe closes, and takes its discovery file with it.
                if (bridge != null && !bridge.WaitForExit(5000))
                {
                    // Failures of Kill, for instance when the process has just exited, are
                    // ignored.
                    try { bridge.Kill(); } catch { }
                }
                AsyncJob.OnShutdown();
                McpSyncWatcher.Unsubscribe();
                RevitDialogProbe.Unsubscribe();
            }
            catch (Exception ex)
            {
                Log("stop: " + ex.Message);
            }
        }

        // ---- the pipe ----

        static async Task ListenAsync(CancellationToken ct)
        {
            // Each pass creates a new pipe instance and waits for one client; once connected, the
            // instance goes to ServeAsync without being awaited, and the loop offers the next
            // instance right away.
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // CurrentUserOnly limits connections to the same user account, and
                    // MaxAllowedServerInstances lets several instances of this name exist at once.
                    server = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    lock (_lock) _connections.Add(server);
                    _ = ServeAsync(server, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation arrives here while waiting for a connection; the unconnected
                    // instance is disposed and the loop ends.
                    server?.Dispose();
                    return;
                }
                catch (Exception ex)
                {
                    server?.Dispose();
                    Log("pipe listen: " + ex.Message);
                    // After any other failure the loop waits one second before retrying, so a
                    // persistent error doesn't spin; a cancellation during that wait ends the
                    // loop.
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch { return; }
                }
            }
        }

        static async Task ServeAsync(NamedPipeServerStream stream, CancellationToken ct)
        {
            // Replies from concurrent requests share one writer, and the semaphore keeps each
            // reply line whole.
            var writeLock = new SemaphoreSlim(1, 1);
            // UTF-8 without a byte-order mark; AutoFlush sends each reply line as soon as it is
            // written.
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            try
            {
                // leaveOpen is true, so the finally below disposes the stream, not the reader.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        // Blank lines get no reply.
                        if (line.Trim().Length == 0) continue;
                        string request = line;
                        // Each request runs on its own task, so a slow tool doesn't hold up later
                        // requests on this connection and replies may come out of order; the id in
                        // each reply pairs it with its request.
                        _ = Task.Run(async () =>
                        {
                            string reply = await AnswerAsync(request).ConfigureAwait(false);
                            await writeLock.WaitAsync().ConfigureAwait(false);
                            try { await writer.WriteLineAsync(reply).ConfigureAwait(false); }
                            catch (Exception ex) { Log("pipe write: " + ex.Message); }
                            finally { writeLock.Release(); }
                        });
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Read errors are logged only while the host is running; the bare catch below
                // drops those raised after cancellation.
                Log("pipe read: " + ex.Message);
            }
            catch { }
            finally
            {
                lock (_lock) _connections.Remove(stream);
                try { stream.Dispose(); } catch { }
            }
        }

        // One request line in, one reply line out.
        internal static async Task<string> AnswerAsync(string line)
        {
            // id stays null until the line is parsed, so a line that isn't JSON still gets an
            // error reply, with a null id.
            JToken id = null;
            try
            {
                JObject request = JObject.Parse(line);
                id = request["id"];
                // Missing or non-object params become an empty object, so handlers can read
                // arguments without a null check.
                JToken result = await CallAsync((string)request["method"], request["params"] as JObject ?? new JObject()).ConfigureAwait(false);
                // A null result is sent as JSON null, so a successful reply always has a result
                // key.
                return new JObject { ["id"] = id, ["result"] = result ?? JValue.CreateNull() }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject { ["id"] = id, ["error"] = ErrorJson(ex) }.ToString(Formatting.None);
            }
        }

        /// <summary>The error object of a failed request: code, message, kind and data.</summary>
        internal static JObject ErrorJson(Exception ex)
        {
            // A lone wrapped exception is unwrapped so its own code and kind are reported.
            if (ex is AggregateException agg && agg.InnerExceptions.Count == 1) ex = agg.InnerException;
            // A malformed request line throws JsonReaderException from JObject.Parse, a
            // JsonException, so its reply carries code -32700 and kind JsonReaderException; any
            // other non-McpException gets -32000.
            var error = new JObject
            {
                ["code"] = (ex as McpException)?.Code ?? (ex is JsonException ? -32700 : -32000),
                ["message"] = ex.Message,
                ["kind"] = ErrorKindOf(ex),
            };
            // Cloned so the reply shares no tokens with the exception's data.
            if ((ex as McpException)?.ErrorData is JToken data) error["data"] = data.DeepClone();
            return error;
        }

        /// <summary>The kind of an error: its data's kind, else the exception's type.</summary>
        public static string ErrorKindOf(Exception ex) =>
            (string)((ex as McpException)?.ErrorData as JObject)?["kind"] ?? ex.GetType().Name;

        /// <summary>Runs one request: the bridge's own requests, or a tool call through the gates.</summary>
        internal static async Task<JToken> CallAsync(string method, JObject args)
        {
            // Gates run in this order: a known, enabled tool with a handler, the dangerous-tool
            // switch, the trial, op help, read-only mode, then unit capture and the timed handler
            // run.
            switch (method)
            {
                case ManifestRequest:
                    return ToolManifest.Build();
                case ClientConnectedRequest:
                    LastClientUtc = DateTime.UtcNow;
                    return new JObject();
            }

            // An unknown tool, a tool whose feature is off and a listed tool without a registered
            // handler all get the same UnknownTool error.
            if (method == null || !ToolManifest.IsKnownTool(method) || ToolManifest.IsFeatureOff(method) || !Handlers.TryGetValue(method, out var handler))
                throw new McpException(McpErrorCodes.MethodNotFound, $"Unknown tool '{method}'. tools/list lists the tools this Revit serves.",
                    new JObject { ["kind"] = "UnknownTool" });
            if (ToolManifest.IsDangerousTool(method) && !ToolManifest.AreDangerousToolsEnabled())
                throw new McpException(McpErrorCodes.Refused, $"{method} is one of the dangerous tools, which are off. Only a human can allow them, in the registry directly: "
                    + @"the DWORD value bMcpDangerousTools = 1 under HKEY_CURRENT_USER\Software\DorleRa Software\" + Product + ".", new JObject { ["kind"] = "DangerousToolsDisabled" });
            // Once the trial has ended, only the discovery tools pass, and the refusal reuses the
            // trial notice's message.
            if (TrialEnded() && !DiscoveryTools.Contains(method))
                throw new McpException(McpErrorCodes.Refused, (string)TrialModeWarning()["message"], new JObject { ["kind"] = "TrialEnded" });

            string op = args.Value<string>("op");
            IReadOnlyList<JObject> ops = ToolManifest.OpsOf(method);
            // Help is answered from the manifest without running the handler and before the
            // read-only gate, so it also works for tools that change the model. An ops array
            // narrows it: ops ["a","b"] returns only those entries, in manifest order.
            if (ops.Count > 0 && op == "help")
            {
                string[] named = args["ops"] is JArray list ? list.Values<string>().ToArray() : new string[0];
                return new JObject { ["tool"] = method, ["ops"] = new JArray(ops.Where(o => named.Length == 0 || named.Contains((string)o["op"]))
                    .Select(o => o.DeepClone()).ToArray()) };
            }

            if (McpReadOnly.IsReadOnly() && ToolManifest.ChangesModel(method))
                throw new McpException(McpErrorCodes.ReadOnly, $"{method} changes the model, and this MCP server is in READ-ONLY mode. Only a human can change that, in "
                    + Product + "'s Customization > User Options.", new JObject { ["kind"] = "ReadOnly" });

            // The call's units are fixed before its handler reads its arguments: those of the document Revit last ran
            // a call on (the first call of a session asks Revit for them).
            McpUnits.CallState units = McpUnits.CaptureCall();
            units.Profile ??= McpUnits.LastDocument;
            // The no-op dispatch is skipped when the dispatcher isn't initialized, an async job
            // runs or a modal dialog is open; the call then goes on with whatever profile the
            // state holds.
            if (units.Profile == null && RevitDispatcher.IsInitialized && !AsyncJob.IsRunning && !RevitModalState.IsModalDialogOpen(out _))
                await RevitDispatcher.RunAsync(uiapp => true).ConfigureAwait(false);

            // Marked before the handler starts.
            RevitDispatcher.MarkReadOnlyCall(ToolManifest.IsReadOnlyTool(method));
            double seconds = ToolManifest.TimeoutSecondsFor(method);
            Task<JToken> work = handler(args);
            // The handler races a delay; it isn't cancelled. With a 30 s timeout, a handler still
            // running at 30 s yields a Timeout error while it keeps running.
            if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(seconds))).ConfigureAwait(false) != work)
            {
                // Observes a later fault of the abandoned task, so its exception is not left
                // unobserved.
                _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw new McpException(-32000, $"{method} did not finish within {seconds:0} s; Revit may still be working on it, so read the model back before calling it again.",
                    new JObject { ["kind"] = "Timeout", ["timeoutSeconds"] = seconds });
            }
            // Awaiting rethrows a handler's exception, which AnswerAsync turns into the error
            // reply.
            JToken result = await work.ConfigureAwait(false);
            McpSyncWatcher.AttachPendingNotice(result as JObject);
            return result;
        }

        // A consolidated tool: its `op` picks the handler.
        static Func<JObject, Task<JToken>> Ops(string tool, params (string Op, Func<JObject, Task<JToken>> Run)[] ops) => args =>
        {
            // The request's op is matched exactly and case-sensitively against the listed names,
            // and the first match wins; a missing op matches none and gets UnknownOp.
            string op = args.Value<string>("op");
            foreach (var o in ops)
                if (o.Op == op) return o.Run(args);
            throw new McpException(McpErrorCodes.InvalidParams, $"{tool}: op '{op}' is not one of {string.Join(", ", ops.Select(o => o.Op))} (op 'help' describes them).",
                new JObject { ["kind"] = "UnknownOp" });
        };

        // ---- the active document, for answers that must not wait on Revit ----

        /// <summary>Reads the active document and view; the answer is kept for ActiveDocSnapshotJson.</summary>
        public static JToken CaptureActiveDocSnapshot(UIApplication uiapp)
        {
            // Reads Revit objects, so it runs in Revit's API context; the kept copy lets
            // ActiveDocSnapshotJson answer from any thread.
            UIDocument uidoc = uiapp?.ActiveUIDocument;
            JToken snapshot = JValue.CreateNull();
            if (uidoc != null)
            {
                var doc = uidoc.Document;
                var view = doc.ActiveView;
                snapshot = new JObject
                {
                    ["title"] = doc.Title,
                    ["path"] = doc.PathName ?? "",
                    ["isFamily"] = doc.IsFamilyDocument,
                    ["activeView"] = view == null ? JValue.CreateNull() : new JObject
                    {
                        ["id"] = view.Id.Value,
                        ["name"] = view.Name,
                        ["viewType"] = view.ViewType.ToString(),
                    },
                };
            }
            // The stored token and the returned copy are separate, so a caller that changes its
            // copy doesn't alter what later readers get.
            _activeDoc = snapshot;
            return snapshot.DeepClone();
        }

        /// <summary>The active document as last read on Revit's main thread; null before any read.</summary>
        public static JToken ActiveDocSnapshotJson() => _activeDoc?.DeepClone() ?? JValue.CreateNull();

        // ---- trial ----

        /// <summary>The trial notice while the product runs on a trial licence; null otherwise.</summary>
        public static JObject TrialModeWarning()
        {
            // Without a parseable expiry value there is no notice, and TrialEnded is false.
            if (!DateTime.TryParseExact(DMUtil.RegGetStr(TrialExpiresKey), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime expires))
                return null;
            // The expiry day itself counts. Expiry tomorrow gives 2, today gives 1 and yesterday
            // gives 0, which TrialEnded treats as ended.
            int days = (int)(expires.Date - DateTime.Today).TotalDays + 1;
            string shown = expires.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            return new JObject
            {
                ["expires"] = expires.ToString("yyyy-MM-dd"),
                ["daysLeft"] = Math.Max(0, days),
                ["message"] = days <= 0
                    ? $"{Product} trial ended {shown}. Every tool except discovery is refused until a license is installed (Help > Update License)."
                    : $"{Product} is in trial mode, ends {shown} ({days} {(days == 1 ? "day" : "days")} left). After that date every tool except discovery is refused.",
            };
        }

        /// <summary>
        /// The registry is read on every call, so an expiry value changed while Revit runs applies
        /// to the next tool call.
        /// </summary>
        static bool TrialEnded() => TrialModeWarning() is JObject t && (int)t["daysLeft"] <= 0;

        // ---- analytics ----

        /// <summary>The properties every analytics event of the MCP server carries.</summary>
        public static Dictionary<string, object> NewAnalyticsProps() => new Dictionary<string, object>
        {
            ["product"] = Product,
            ["revit_year"] = RevitYear,
        };

        // ---- the bridge ----

        static void LaunchBridge()
        {
            // Runs under _lock so Stop can't clear state between the check and storing the new
            // process; a relaunch scheduled before Stop returns here and starts nothing.
            lock (_lock)
            {
                if (_stopping || _cts == null) return;
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                // The executable sits beside this assembly; the .exe suffix is added only on
                // Windows.
                string exe = Path.Combine(dir, "AeroAquaBIMMCPBridge" + (OperatingSystem.IsWindows() ? ".exe" : ""));
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                // Each argument is added separately through ArgumentList, so the values need no
                // quoting.
                foreach (string a in new[] { "--pipe", PipeName, "--port", "0", "--year", RevitYear, "--revit-pid", Environment.ProcessId.ToString() })
                    psi.ArgumentList.Add(a);
                try
                {
                    var bridge = new Process { StartInfo = psi, EnableRaisingEvents = true };
                    // The bridge's output and error lines go to this host's log with a [bridge]
                    // prefix; the asynchronous reads begin only after Start.
                    bridge.ErrorDataReceived += (s, e) => { if (e.Data != null) Log("[bridge] " + e.Data); };
                    bridge.OutputDataReceived += (s, e) => { if (e.Data != null) Log("[bridge] " + e.Data); };
                    // The handler captures this process object, so OnBridgeExited can tell whether
                    // it is still the current bridge.
                    bridge.Exited += (s, e) => OnBridgeExited(bridge);
                    bridge.Start();
                    bridge.BeginErrorReadLine();
                    bridge.BeginOutputReadLine();
                    // Stored only after a successful start; on failure the field is left unchanged
                    // and no retry is scheduled.
                    _bridge = bridge;
                }
                catch (Exception ex)
                {
                    Log("could not start the MCP bridge " + exe + ": " + ex.Message);
                }
            }
        }

        // The bridge ends when its pipe dies or it fails; while Revit is up, start another.
        static void OnBridgeExited(Process bridge)
        {
            // Reading ExitCode can throw; -1 is logged then.
            int code = -1;
            try { code = bridge.ExitCode; } catch { }
            lock (_lock)
            {
                // An exit during Stop, or of a bridge already replaced, is ignored, so only the
                // current bridge leads to a relaunch.
                if (_stopping || _bridge != bridge) return;
                _bridge = null;
            }
            Log($"the MCP bridge exited ({code}); starting it again");
            // Relaunches after two seconds; LaunchBridge checks _stopping again, so a Stop in the
            // meantime prevents it.
            Task.Delay(2000).ContinueWith(_ => LaunchBridge());
        }

        static void Log(string message)
        {
            // Every message goes to Trace; the file write is best effort and its failures are
            // swallowed.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            Trace.WriteLine("[mcp] " + line);
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleRa Software", "MCP");
                Directory.CreateDirectory(dir);
                // Appends under _lock so lines from concurrent tasks don't interleave; when
                // LaunchBridge calls Log it already holds this lock, which C#'s lock allows
                // because it is reentrant.
                lock (_lock) File.AppendAllText(Path.Combine(dir, $"{Product}-{RevitYear}-mcp.log"), line + Environment.NewLine);
            }
            catch { }
        }
    }
}
