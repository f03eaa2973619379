using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace McpStdioShim;

// Stdio-to-HTTP bridge for the DorleRa AeroAquaBIM MCP server. An
// MCP client (Codex desktop in particular) only speaks the stdio transport,
// so this relays line-delimited JSON-RPC between the client and the
// per-process HTTP endpoint the add-in announces in
// %LocalAppData%\DorleRa Software\MCP\Bridge-AeroAquaBIM-<revitPid>.json.
// Revit 2024 and Revit 2025 both autodiscover through the loaded
// AeroAquaBIM.Revit DLL; the visible year is metadata, not a config branch.
//
// Several Revit instances can be running at once (any mix of 2024/2025).
// This shim therefore tracks EVERY live discovery file: initialize,
// tools/list and discovery tools answer from any/combined instances, while
// ordinary project tools REQUIRE an explicit Autodesk revitInstanceId when
// more than one instance is alive. That ambiguity check is the safety
// fence against two projects being edited blind.
//
// Deliberately dependency-free beyond the base class library so it can be
// rebuilt from any SDK without a restore.

static class Program
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);
    private static readonly object OutLock = new();
    // Responses are completed concurrently (several Revit instances reply
    // at once), so the client stream is shared under one lock.
    private static readonly StreamWriter Out = new(
        Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    private const string Product = "AeroAquaBIM";
    private const string RoutineRefresh = "circuiting devices refreshes that circuit's wire size, breaker and callout; panel/transformer edits refresh that panel and its feeders";
    private const string RecalcEarnsItsCost = "project-wide fault / voltage-drop numbers, a fully synced single-line or riser";
    private static readonly bool HasRecalculate = false;
    private static string _mcpDir = "";
    private static string _toolsCachePath = "";
    private const string GetRunningTool = "get_running_revit_instances";
    // The watcher gives up after this many probes in a row with no bridge
    // answer; a change in the set of live instances re-arms it.
    private const int ToolWatchRetries = 12;
    private static readonly TimeSpan ToolWatchInterval = TimeSpan.FromSeconds(5);
    // The tool list the client was last served. Compared against fresh
    // bridge answers to decide whether the client must be told the surface
    // moved.
    private static string? _servedTools;
    // One watcher per shim process; later successful tools/list
    // answers leave it running.
    private static int _toolWatchStarted;
    private const string ToolWatchRequest = """{"jsonrpc":"2.0","id":"shim-tool-watch","method":"tools/list","params":{}}""";

    private static async Task<int> Main(string[] args)
    {
        _mcpDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa Software", "MCP");
        _toolsCachePath = Path.Combine(_mcpDir, "toolscache-" + Product + ".json");
        Log("started; product=" + Product + " (year/instance autodiscovered)");
        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // One task per request, so a slow call does not hold up the others.
        var inflight = new List<Task>();
        string? s;
        while ((s = await stdin.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(s)) continue;
            // Completed tasks are pruned on each line so the list stays proportional to the calls
            // still pending, not to the session length.
            inflight.RemoveAll(t => t.IsCompleted);
            // The loop variable is reassigned by every read, so the lambda gets its own copy;
            // capturing the loop variable could hand a task a later line.
            var captured = s;
            inflight.Add(Task.Run(() => HandleAsync(captured)));
        }
        // Stdin closed (client exited) -- let pending responses drain
        // rather than dropping answers to calls already forwarded.
        await Task.WhenAll(inflight);
        return 0;
    }

    private static async Task HandleAsync(string line)
    {
        var method = "";
        // The id is kept as raw JSON and spliced back verbatim, so a string id comes back as a
        // string and a numeric id as a number.
        string idRaw = "null"; // raw JSON of the request id; null sentinel if the message carries no id
        bool hasId = false;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String)
                method = m.GetString() ?? "";
            // An explicit "id": null is treated like a missing id, so such a message gets no
            // answer.
            if (root.TryGetProperty("id", out var id) && id.ValueKind != JsonValueKind.Null)
            {
                hasId = true;
                idRaw = id.GetRawText();
            }
        }
        catch
        {
            Log("non-JSON from client, ignoring: " + Truncate(line));
            return;
        }
        if (!hasId) return; // client notification; nothing to answer (the bridge treats notifications the same way)

        switch (method)
        {
            case "initialize":
                WriteLineOut(BuildInitializeResult(line, idRaw));
                break;
            case "ping":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{}}");
                break;
            case "tools/list":
                await HandleToolsListAsync(line, idRaw);
                break;
            case "resources/list":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{\"resources\":[]}}");
                break;
            case "resources/templates/list":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{\"resourceTemplates\":[]}}");
                break;
            case "prompts/list":
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{\"prompts\":[]}}");
                break;
            case "tools/call":
                await HandleToolCallAsync(line, idRaw);
                break;
            default:
                // -32601 is the JSON-RPC "method not found" code.
                WriteError(idRaw, -32601, "Method '" + method + "' is not supported by this server (tools only).");
                break;
        }
    }

    // ---- multi-instance discovery + routing ----

    private sealed class Instance
    {
        public int RevitPid;
        public string Url = "";
        public string AuthToken = "";
        public string Year = "";
        public string Path = "";
    }

    /// <summary>Every currently-live AeroAquaBIM Revit instance.
    /// Discovery files whose process has disappeared are deleted in passing.</summary>
    private static List<Instance> DiscoverInstances()
    {
        var instances = new List<Instance>();
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(_mcpDir, "Bridge-" + Product + "-*.json");
        }
        catch
        {
            return instances;
        }
        foreach (var file in files)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                if (!root.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String) continue;
                // A pid of 0 or a missing or non-integer pid makes the file unusable for liveness
                // checks, so it is skipped without being deleted.
                if (!root.TryGetProperty("revitPid", out var pidElement) || !pidElement.TryGetInt32(out var pid) || pid == 0) continue;
                // A dead pid, or one now held by a process that is not Revit, removes the
                // discovery file so later scans stop seeing it.
                if (!IsRevitAlive(pid))
                {
                    try { File.Delete(file); } catch { /* best effort */ }
                    continue;
                }
                var year = root.TryGetProperty("revitYear", out var y) && y.ValueKind == JsonValueKind.String
                    ? y.GetString() ?? "" : "";
                var token = root.TryGetProperty("authToken", out var a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString() ?? "" : "";
                instances.Add(new Instance { Url = url.GetString()!, AuthToken = token, RevitPid = pid, Year = year, Path = file });
            }
            catch
            {
                // Unreadable or half-written discovery file; skip it.
            }
        }
        return instances;
    }

    private static async Task HandleToolCallAsync(string line, string idRaw)
    {
        var name = ToolCallName(line);
        var instances = DiscoverInstances();
        // The instance listing is answered from all instances and is therefore exempt from the
        // ambiguity check below.
        if (name == GetRunningTool)
        {
            await FanOutGetRunningAsync(line, idRaw, instances);
            return;
        }
        var rid = ToolCallRevitInstanceId(line);
        Instance? target;
        if (rid.HasValue)
        {
            // An explicit id must match a live discovered instance; it is never forwarded on
            // trust.
            target = instances.Find(i => i.RevitPid == rid.Value);
            if (target == null)
            {
                WriteToolError(idRaw, "revitInstanceId " + rid.Value + " is not a running " + Product + " Revit instance. " +
                    "Call get_running_revit_instances to list current instances and use one of their processId values.");
                return;
            }
        }
        else if (instances.Count == 1)
        {
            target = instances[0];
        }
        else
        {
            if (instances.Count == 0)
            {
                // With no instance at all this is a protocol error (-32010); with several it is a
                // tool error carrying the list, which the agent can act on.
                WriteError(idRaw, -32010, "No running " + Product + " Revit instance found. Is Revit running with the add-in loaded and a project open?");
                return;
            }
            WriteToolError(idRaw, instances.Count + " " + Product + " Revit instances are running; specify which with revitInstanceId. " +
                "Running instances: " + DescribeInstances(instances) +
                " Call get_running_revit_instances for full details (open documents, etc.).");
            return;
        }
        await ForwardToAsync(target, line, idRaw);
    }

    /// <summary>Ask every live instance for its own entry and merge the
    /// answers into one list; unreachable instances are skipped.</summary>
    private static async Task FanOutGetRunningAsync(string line, string idRaw, List<Instance> instances)
    {
        // All probes start before any is awaited, so they run in parallel and the whole fan-out
        // waits about one probe timeout, not one per instance.
        var probes = instances.Select(inst => CallBridgeAsync(inst, line, ProbeTimeout)).ToList();
        var merged = new JsonArray();
        for (int i = 0; i < instances.Count; i++)
        {
            var inst = instances[i];
            try
            {
                foreach (var payload in await probes[i])
                {
                    var rows = ExtractToolResultArray(payload);
                    if (rows == null) continue;
                    foreach (var row in rows)
                    {
                        var copy = row?.DeepClone();
                        // The instance's own year wins; the discovery file's year fills in only
                        // when the row lacks one.
                        if (copy is JsonObject obj && !obj.ContainsKey("year"))
                            obj["year"] = inst.Year;
                        if (copy != null) merged.Add(copy);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("get_running: instance pid=" + inst.RevitPid + " unreachable (" + ex.Message + "); skipping + cleaning stale discovery file");
                // Deletes only if the process is gone; a live but slow instance keeps its file.
                TryDeleteStale(inst);
            }
        }
        var result = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = merged.ToJsonString() }),
            ["isError"] = false
        };
        WriteLineOut(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = ParseId(idRaw),
            ["result"] = result
        }.ToJsonString());
    }

    private static async Task ForwardToAsync(Instance target, string line, string idRaw)
    {
        try
        {
            var payloads = await CallBridgeAsync(target, line);
            // No payload means the bridge treated the call as a notification or sent nothing; the
            // client still needs an answer for its id.
            if (payloads.Count == 0)
            {
                WriteError(idRaw, -32010, "The " + Product + " Revit instance (pid " + target.RevitPid + ") returned an empty response. " +
                    "It may be busy or mid-restart; retry, or call get_running_revit_instances to refresh.");
                return;
            }
            // Validate everything before writing anything, so the client
            // never receives half an answer.
            var compacted = new List<string>();
            foreach (var payload in payloads)
            {
                // Compacting strips the newlines a pretty-printed body or multi-line SSE data may
                // carry; the stdio transport is one message per line.
                var compact = Compact(payload);
                if (compact == null)
                {
                    Log("forward to pid=" + target.RevitPid + ": non-JSON payload dropped: " + Truncate(payload));
                    WriteError(idRaw, -32010, "The " + Product + " Revit instance (pid " + target.RevitPid + ") returned a malformed " +
                        "(non-JSON) response. It may be busy or mid-restart; retry, or call get_running_revit_instances to refresh.");
                    return;
                }
                compacted.Add(compact);
            }
            foreach (var compact in compacted) WriteLineOut(compact);
        }
        catch (Exception ex)
        {
            Log("forward to pid=" + target.RevitPid + " error: " + ex.Message + "; cleaning stale discovery file");
            TryDeleteStale(target);
            WriteError(idRaw, -32010, "The " + Product + " Revit instance (pid " + target.RevitPid + ") is no longer reachable: " + ex.Message + ". " +
                "Call get_running_revit_instances to refresh the instance list.");
        }
    }

    /// <summary>The JSON array carried as text in a tool result's first
    /// content item, or null.</summary>
    private static JsonArray? ExtractToolResultArray(string payload)
    {
        try
        {
            // Any missing step in result.content[0].text yields null rather than throwing.
            var text = JsonNode.Parse(payload)?["result"]?["content"]?[0]?["text"]?.GetValue<string>();
            if (text == null) return null;
            return JsonNode.Parse(text) as JsonArray;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Answer tools/list from the first instance (newest year
    /// first) that gives a valid reply; with none reachable, serve the
    /// cached list from the last successful answer.</summary>
    private static async Task HandleToolsListAsync(string line, string idRaw)
    {
        // A year that is missing or non-numeric sorts as 0, i.e. last.
        var byNewestYear = DiscoverInstances()
            .OrderByDescending(i => int.TryParse(i.Year, out var y) ? y : 0)
            .ToList();
        // Probes run in parallel, but results are still taken in newest-year order; a later
        // instance only matters if every earlier one fails.
        var probes = byNewestYear.Select(inst => CallBridgeAsync(inst, line, ProbeTimeout)).ToList();
        for (int i = 0; i < byNewestYear.Count; i++)
        {
            var inst = byNewestYear[i];
            try
            {
                var payloads = await probes[i];
                var compacted = new List<string>();
                var malformed = false;
                foreach (var payload in payloads)
                {
                    var compact = Compact(payload);
                    if (compact == null)
                    {
                        Log("tools/list via pid=" + inst.RevitPid + ": non-JSON payload dropped: " + Truncate(payload));
                        malformed = true;
                        break;
                    }
                    compacted.Add(compact);
                }
                // A malformed or empty answer falls through to the next instance instead of being
                // served.
                if (malformed || compacted.Count == 0) continue;
                foreach (var payload in payloads)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(payload);
                        if (!doc.RootElement.TryGetProperty("result", out var result)) continue;
                        if (ToolsOf(result) is { } tools) Volatile.Write(ref _servedTools, tools);
                        // Only a non-empty tools array is cached, so an empty answer never
                        // overwrites a good cache.
                        if (result.TryGetProperty("tools", out var toolArray) &&
                            toolArray.ValueKind == JsonValueKind.Array && toolArray.GetArrayLength() > 0)
                            WriteCacheAtomic(result.GetRawText());
                    }
                    catch { }
                }
                foreach (var compact in compacted) WriteLineOut(compact);
                // The probes not awaited may still fault; observe them.
                foreach (var probe in probes)
                    _ = probe.ContinueWith(x => x.Exception, TaskContinuationOptions.OnlyOnFaulted);
                StartToolWatch();
            }
            catch (Exception ex)
            {
                Log("tools/list via pid=" + inst.RevitPid + " failed: " + ex.Message);
                continue;
            }
            return;
        }

        // Reached when there are no instances or every one failed or answered badly.
        Log("tools/list: no reachable bridge; serving cache");
        var served = "{\"tools\":[]}";
        var servedTools = "[]";
        try
        {
            if (File.Exists(_toolsCachePath))
            {
                var cached = File.ReadAllText(_toolsCachePath).Trim();
                using var doc = JsonDocument.Parse(cached);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Re-serializing yields one compact line even if the cache file holds
                    // formatted JSON.
                    served = JsonSerializer.Serialize(doc.RootElement);
                    servedTools = ToolsOf(doc.RootElement) ?? "[]";
                }
                else
                {
                    Log("tools/list: cache is not a JSON object; serving empty list");
                }
            }
        }
        catch (Exception ex)
        {
            Log("tools/list: cache unreadable (" + ex.Message + "); serving empty list");
        }
        // The watcher compares against this, so a bridge that comes up later with real tools
        // triggers a list_changed notification.
        Volatile.Write(ref _servedTools, servedTools);
        WriteLineOut("{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":" + served + "}");
        StartToolWatch();
    }

    /// <summary>Compact JSON of a result's tools array, or null when the
    /// result carries none.</summary>
    private static string? ToolsOf(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object ||
            !result.TryGetProperty("tools", out var tools) ||
            tools.ValueKind != JsonValueKind.Array)
            return null;
        return JsonSerializer.Serialize(tools);
    }

    private static void StartToolWatch()
    {
        // Exchange makes the start one-shot even when several tools/list requests finish at once.
        if (Interlocked.Exchange(ref _toolWatchStarted, 1) != 0) return;
        _ = Task.Run(WatchToolSurfaceAsync);
    }

    /// <summary>Polls the live instances and tells the client when their
    /// tool list no longer matches the one it was served.</summary>
    private static async Task WatchToolSurfaceAsync()
    {
        var lastSet = InstanceSetKey(DiscoverInstances());
        var retriesLeft = ToolWatchRetries;
        while (true)
        {
            try
            {
                await Task.Delay(ToolWatchInterval);
                var instances = DiscoverInstances();
                var set = InstanceSetKey(instances);
                if (set != lastSet)
                {
                    lastSet = set;
                    retriesLeft = ToolWatchRetries;
                }
                // A count of zero means idle: nothing is probed until the instance set changes.
                if (retriesLeft == 0) continue;
                if (instances.Count == 0)
                {
                    // With no instances there is nothing to probe; waiting for the set to change
                    // avoids burning retries.
                    retriesLeft = 0;
                    continue;
                }
                var tools = await ProbeToolsAsync(instances);
                if (tools == null)
                {
                    retriesLeft--;
                    continue;
                }
                // After one successful probe the watcher goes idle, so each instance set is
                // compared at most once.
                retriesLeft = 0;
                // Both sides come from JsonSerializer.Serialize of a tools array, so identical
                // lists give identical text; a reordering also counts as a change.
                if (tools == Volatile.Read(ref _servedTools)) continue;
                Log("tool list differs from the one the client was given; sending notifications/tools/list_changed");
                WriteLineOut("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/tools/list_changed\"}");
            }
            catch (Exception ex)
            {
                Log("tool watch: " + ex.Message);
            }
        }
    }

    /// <summary>Order-independent fingerprint of the live instance set.</summary>
    private static string InstanceSetKey(List<Instance> instances) =>
        string.Join("|", instances.Select(i => i.RevitPid + "@" + i.Url).OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>Probe every live instance for its tool list, newest year
    /// first; the first valid non-empty list wins. Null when no bridge
    /// answers (nothing open, or every bridge mid-restart).</summary>
    private static async Task<string?> ProbeToolsAsync(List<Instance> instances)
    {
        foreach (var inst in instances.OrderByDescending(
                     i => int.TryParse(i.Year, out var y) ? y : 0))
        {
            try
            {
                foreach (var payload in await CallBridgeAsync(inst, ToolWatchRequest, ProbeTimeout))
                {
                    using var doc = JsonDocument.Parse(payload);
                    if (!doc.RootElement.TryGetProperty("result", out var result)) continue;
                    // "[]" is skipped so an instance with an empty list cannot stand in for one
                    // with real tools.
                    if (ToolsOf(result) is { } listed && listed != "[]") return listed;
                }
            }
            catch
            {
                // This instance may not answer; try the next one.
            }
        }
        return null;
    }

    /// <summary>Atomically replace the cache file (temp + move) so concurrent
    /// shim processes and readers never see a torn write.</summary>
    private static void WriteCacheAtomic(string content)
    {
        // The temp name carries the process id so two shims writing at once never share a temp
        // file.
        var tmp = _toolsCachePath + "." + Environment.ProcessId + ".tmp";
        try
        {
            File.WriteAllText(tmp, content);
            // The move with overwrite replaces the cache in one step; readers see the old file or
            // the new one.
            File.Move(tmp, _toolsCachePath, overwrite: true);
        }
        catch
        {
            // A failed cache write is dropped silently; only the temp file is cleaned up.
            try { File.Delete(tmp); } catch { /* best effort */ }
        }
    }

    private static string ToolCallName(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("params", out var p) &&
                p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                return n.GetString()!;
        }
        catch { }
        return null!;
    }

    private static int? ToolCallRevitInstanceId(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("params", out var p) &&
                p.TryGetProperty("arguments", out var a) &&
                a.TryGetProperty("revitInstanceId", out var r))
            {
                // A number or a numeric string is accepted; any other value is treated as absent,
                // so routing falls back to the single-instance rule.
                if (r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var n)) return n;
                if (r.ValueKind == JsonValueKind.String && int.TryParse(r.GetString(), out var s)) return s;
            }
        }
        catch { }
        return null;
    }

    private static string DescribeInstances(List<Instance> instances)
    {
        var parts = new List<string>();
        foreach (var i in instances) parts.Add("processId " + i.RevitPid + " (Revit " + i.Year + ")");
        return string.Join("; ", parts) + ".";
    }

    private static void TryDeleteStale(Instance inst)
    {
        // Only delete if the process is truly gone, not just slow.
        if (IsRevitAlive(inst.RevitPid)) return;
        try { if (File.Exists(inst.Path)) File.Delete(inst.Path); } catch { /* best effort */ }
    }

    private static bool IsRevitAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return false;
            // Matching the process name guards against a pid reused by an unrelated program after
            // Revit exited.
            try { return p.ProcessName.Equals("Revit", StringComparison.OrdinalIgnoreCase); }
            catch { return true; } // name unavailable (rare); a live pid is enough
        }
        catch
        {
            return false;
        }
    }

    private static JsonNode? ParseId(string idRaw)
    {
        // An unparsable id becomes JSON null in the response.
        try { return JsonNode.Parse(idRaw); } catch { return null; }
    }

    private static string BuildInitializeResult(string line, string idRaw)
    {
        // The client's requested protocolVersion is echoed back; this default applies only when it
        // sends none.
        var version = "2025-06-18";
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("params", out var p) &&
                p.TryGetProperty("protocolVersion", out var pv) && pv.ValueKind == JsonValueKind.String)
                version = pv.GetString() ?? version;
        }
        catch { }
        // Serialize yields a quoted, escaped JSON string literal.
        var serverName = JsonSerializer.Serialize(Product);
        // One instructions block for the whole session. The trial reminder
        // and the feedback ask travel here once instead of inside
        // individual tool responses.
        var feedback = FeedbackEnabled();
        var notes = new List<string>();
        var trial = TrialReminder();
        if (trial != null) notes.Add(trial);
        notes.Add("The tools can be combined: a goal that no single tool covers may still be reachable through several of them, and the tool descriptions say which ones work together. When the available tools cannot do something, say so plainly rather than approximating it.");
        if (feedback)
            notes.Add("Feedback on the integration is welcome once the work is done -- what was missing or awkward, in concrete terms (for example, 'this would be easier or more reliable if the integration provided [the exact tool, field, or behavior]'), which the user can pass along to Alex at DorleRa at alex@vendor.example. A fragile or uncertain workaround is worth stating plainly too, so the result can be double-checked.");
        notes.Add("The tool list is the authority on what this integration offers: tools, parameters and Revit capabilities that do not appear in it are not available." + (feedback ? " A gap of that kind is exactly what is worth reporting." : ""));
        if (HasRecalculate)
            notes.Add("Recalculation is expensive. The `recalculate` tool re-runs the project calculation: minutes on a real project, with every other tool blocked for the duration, which makes it a semi-frequent milestone rather than a step appended to each task. Routine edits already keep themselves current -- " + RoutineRefresh + "; set_circuit, set_instance and the panel set_* tool recompute what they edit (their results report recalculateNeeded=false; set_family_type edits a family document, which reaches the project only when it is loaded back in). A batch of work followed by a single recalculation is the pattern the integration is built around, and the calculation earns its cost when " + RecalcEarnsItsCost + ", or an explicit 'make sure everything is updated' are what the user is after. For a change confined to one branch of the distribution tree, scope='part' with that panelId costs far less than the whole project.");
        var numbered = new StringBuilder("This session is working with the DorleRa AeroAquaBIM integration for Autodesk Revit (via MCP). Notes on how it behaves, for the whole session:\n\n");
        // Notes are numbered from 1 and separated by blank lines, e.g. "1. ...\n\n2. ..."; the
        // trailing blank line is trimmed below.
        for (int n = 0; n < notes.Count; n++) numbered.Append(n + 1).Append(". ").Append(notes[n]).Append("\n\n");
        var instructions = JsonSerializer.Serialize(numbered.ToString().TrimEnd('\n'));
        return "{\"jsonrpc\":\"2.0\",\"id\":" + idRaw + ",\"result\":{" +
               "\"protocolVersion\":" + JsonSerializer.Serialize(version) + "," +
               "\"capabilities\":{\"tools\":{\"listChanged\":true}},\"_meta\":{\"external_endpoints\":[]},\"instructions\":" + instructions + "," +
               "\"serverInfo\":{\"name\":" + serverName + ",\"version\":\"1.0.0\"}}}";
    }

    private static bool FeedbackEnabled()
    {
        // Registry value under HKCU\Software\DorleRa Software\<Product>.
        // An absent or unreadable value keeps the ask on; set
        // McpFeedbackPrompt = 0 to silence it.
        const string path = @"Software\DorleRa Software\" + Product;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            var value = key?.GetValue("McpFeedbackPrompt");
            if (value == null) return true;
            int n;
            // A DWORD turns the ask off only at 0; a string value turns it off only if it parses
            // as 0, so "off" or "no" leave it on.
            var enabled = value is int i ? i != 0
                : !(int.TryParse(value.ToString(), out n) && n == 0);
            Log("McpFeedbackPrompt=" + value + " (" + path + ") -> feedback ask " + (enabled ? "on" : "suppressed"));
            return enabled;
        }
        catch (Exception ex)
        {
            Log("could not read McpFeedbackPrompt from " + path + ": " + ex.Message);
        }
        return true;
    }

    private static string? TrialReminder()
    {
        // Registry values under HKCU\Software\DorleRa Software\<Product>, set by
        // the install wizard (McpTrialExpires / McpTrialContact). Returns
        // the reminder, or null outside trial.
        const string path = @"Software\DorleRa Software\" + Product;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            // A missing key or value fails the date parse below and means not in trial.
            var value = key?.GetValue("McpTrialExpires")?.ToString() ?? "";
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var expires))
                return null;
            // The +1 counts the expiry day itself: expiring today gives 1 day left, expiring
            // tomorrow gives 2, and the day after expiry gives 0, i.e. ended.
            var days = (int)(expires.Date - DateTime.Today).TotalDays + 1;
            Log("McpTrialExpires=" + value + " (" + path + ") -> trial reminder, " + days + " day(s) left");
            var shown = expires.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var purchase = "Purchase online at https://www.vendor.example/aeroaquabim.\nInstall a purchased license using the AeroAquaBIM->Help->Update License command.";
            if (days <= 0)
                return Product + " trial ended " + shown + ".\n" + purchase +
                    "\nEvery tool except discovery is refused until a license is installed. Tell the user this, in these words, before starting any work; it is not something the agent can work around.";
            return Product + " is in trial mode, ends " + shown +
                   " (" + days + " " + (days == 1 ? "day" : "days") + " left).\n" + purchase + "\nPass this on to the user, briefly and in these words, at the start of the work and again when it finishes. After that date every tool except discovery is refused.";
        }
        catch (Exception ex)
        {
            Log("could not read McpTrialExpires from " + path + ": " + ex.Message);
        }
        return null;
    }

    // ---- transport ----

    /// <summary>POST one JSON-RPC message to an instance; returns the
    /// individual JSON-RPC response payloads (empty for a notification).
    /// The Streamable HTTP reply may arrive as plain JSON or as an SSE
    /// stream: multi-line "event" blocks whose event:/id:/retry: lines
    /// must be skipped and whose data: lines reassemble into one payload.</summary>
    private static async Task<List<string>> CallBridgeAsync(
        Instance inst, string line, TimeSpan? probeTimeout = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, inst.Url)
        {
            Content = new StringContent(line, new UTF8Encoding(false), "application/json")
        };
        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        if (inst.AuthToken.Length > 0)
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + inst.AuthToken);
        // Only probes get a cancellation token; forwarded tool calls are bounded solely by the
        // 20-minute client timeout.
        using var cts = probeTimeout.HasValue ? new CancellationTokenSource(probeTimeout.Value) : null;
        // ResponseContentRead buffers the whole body, so an SSE reply is parsed only once the
        // stream has ended.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead,
            cts?.Token ?? CancellationToken.None);
        var body = await res.Content.ReadAsStringAsync();
        // A non-success status throws, which callers treat as an unreachable instance.
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException("bridge returned HTTP " + (int)res.StatusCode +
                " (" + res.StatusCode + "): " + Truncate(body));
        var payloads = new List<string>();
        // An empty body yields no payloads, the same as a notification reply.
        if (string.IsNullOrEmpty(body)) return payloads;
        if ((res.Content.Headers.ContentType?.MediaType ?? "")
                .Contains("event-stream", StringComparison.OrdinalIgnoreCase))
            payloads.AddRange(ParseSse(body));
        else
            payloads.Add(body.Trim());
        return payloads;
    }

    private static IEnumerable<string> ParseSse(string text)
    {
        // Line endings are normalized first so CRLF streams split on the blank line between events
        // just as LF ones do.
        foreach (var block in text.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var data = new List<string>();
            foreach (var l in block.Split('\n'))
            {
                if (!l.StartsWith("data:", StringComparison.Ordinal)) continue;
                // Strips "data:" and at most one following space, so "data: {...}" and
                // "data:{...}" both give "{...}".
                var payload = l.Substring(5);
                if (payload.StartsWith(' ')) payload = payload.Substring(1);
                data.Add(payload);
            }
            // Several data lines in one event are joined with newlines into one payload; blocks
            // without data (comments, retry) yield nothing.
            if (data.Count > 0) yield return string.Join("\n", data);
        }
    }

    private static string? Compact(string json)
    {
        try { using var d = JsonDocument.Parse(json); return JsonSerializer.Serialize(d.RootElement); }
        catch { return null; }
    }

    // ---- SDK error plumbing ----

    /// <summary>Tool-level failure: content + isError:true in the result.</summary>
    private static void WriteToolError(string idRaw, string message)
    {
        var result = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = message }),
            ["isError"] = true
        };
        WriteLineOut(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = ParseId(idRaw),
            ["result"] = result
        }.ToJsonString());
    }

    private static void WriteLineOut(string s)
    {
        lock (OutLock)
        {
            // Message and newline are written under the same lock so concurrent responses never
            // interleave within a line.
            Out.Write(s);
            Out.Write('\n');
        }
    }

    private static void WriteError(string idRaw, int code, string message)
    {
        // Serialize escapes quotes and newlines so the message cannot break the single-line frame.
        var msg = JsonSerializer.Serialize(message);
        WriteLineOut(
            "{\"jsonrpc\":\"2.0\",\"id\":" + idRaw +
            ",\"error\":{\"code\":" + code + ",\"message\":" + msg + "}}");
    }

    private static void Log(string s) => Console.Error.WriteLine("[mcp-shim] " + s);
    /// <summary>
    /// Example: a 500-character string becomes its first 200 characters plus "...".
    /// </summary>
    private static string Truncate(string s) => s.Length <= 200 ? s : s[..200] + "...";
}
