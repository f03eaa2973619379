/*
 * Sends tool calls to Revit over a local named pipe, one JSON line each, and matches every reply
 * to its caller by a numeric id. ConnectAsync must run first: it opens the pipe, creates the
 * shared writer and starts the single background read loop. Each CallAsync registers a completion
 * source under a fresh id, writes its line under a lock and waits. The read loop completes that
 * source with the result or a RevitPipeException. When reading stops for any reason, the calls
 * still pending fail and Disconnected fires.
 */
global using RevitPipe = DorleRa.MCPBridge.RevitPipeClient;

using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace DorleRa.MCPBridge;

/// <summary>
/// The bridge's end of the in-Revit named pipe. Framing: UTF-8, one JSON
/// object per line. A request is `{"id":n,"method":"&lt;tool&gt;","params":{…}|null}`;
/// the reply is `{"id":n,"result":…}` or
/// `{"id":n,"error":{"code":int,"message":str,"kind":str,"data":…}}`.
/// Replies are matched by id, so several calls can be in flight at once.
/// </summary>
internal sealed class RevitPipeClient : IAsyncDisposable
{
    /// <summary>
    /// Used when CallAsync is given no timeout.
    /// </summary>
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    readonly NamedPipeClientStream _stream;
    /// <summary>
    /// Calls awaiting a reply, keyed by request id; filled by CallAsync and drained by the read
    /// loop, by CallAsync's own cleanup and by OnDisconnected.
    /// </summary>
    readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode>> _pending = new();
    readonly SemaphoreSlim _writeLock = new(1, 1);
    StreamWriter? _writer;
    Task? _readLoop;
    /// <summary>
    /// Incremented atomically, so the first id is 1 and an id of 0 never matches a pending call.
    /// </summary>
    long _nextId;
    /// <summary>
    /// 0 while connected and 1 afterwards; an int so Interlocked.Exchange can flip it once.
    /// </summary>
    int _disconnected;

    /// <summary>Raised once, when the pipe breaks or Revit closes it.</summary>
    public event Action? Disconnected;

    public RevitPipeClient(string pipeName)
    {
        _stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    }

    /// <summary>Connects to the pipe; throws when no server answers within the timeout.</summary>
    public async Task ConnectAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Before this completes, _writer is null and CallAsync throws IOException.
        await _stream.ConnectAsync((int)timeout.TotalMilliseconds, ct);
        // Encoding without a BOM, so no marker bytes precede the first JSON line; AutoFlush sends
        // each line as soon as it is written.
        _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { AutoFlush = true };
        _readLoop = Task.Run(ReadLoopAsync);
    }

    /// <summary>Sends one request and returns the reply's result; an error
    /// reply throws <see cref="RevitPipeException"/>.</summary>
    public async Task<JsonNode> CallAsync(string name, JsonObject? args, CancellationToken ct, TimeSpan? timeout = null)
    {
        long id = Interlocked.Increment(ref _nextId);
        // Runs the caller's continuation off the read-loop thread, so completing a reply does not
        // hold up reading the next line.
        var reply = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the connection check, so a disconnect that follows the check still
        // finds this entry and fails it.
        _pending[id] = reply;
        try
        {
            if (_writer == null || Volatile.Read(ref _disconnected) != 0)
                throw new IOException("The Revit pipe is not connected.");
            // A JsonNode can have only one parent, so args is cloned before it goes into the
            // request.
            string line = new JsonObject { ["id"] = id, ["method"] = name, ["params"] = args?.DeepClone() }.ToJsonString();
            // Serialises writers so concurrent calls cannot interleave their lines.
            await _writeLock.WaitAsync(ct);
            try { await _writer.WriteLineAsync(line.AsMemory(), ct); }
            finally { _writeLock.Release(); }
            TimeSpan wait = timeout ?? DefaultTimeout;
            try { return await reply.Task.WaitAsync(wait, ct); }
            catch (TimeoutException)
            {
                throw new TimeoutException($"Revit did not answer '{name}' within {wait.TotalSeconds:0} s.");
            }
        }
        finally
        {
            // Removes the entry on success, error, timeout or cancellation alike; a late reply
            // then finds no entry and is dropped by the read loop.
            _pending.TryRemove(id, out _);
        }
    }

    async Task ReadLoopAsync()
    {
        try
        {
            // leaveOpen keeps the stream usable by the writer when the reader is disposed.
            using var reader = new StreamReader(_stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (JsonNode.Parse(line) is not JsonObject msg) continue;
                // A reply with no id looks up 0, which no call uses.
                if (!_pending.TryRemove(msg["id"]?.GetValue<long>() ?? 0, out var reply)) continue;
                if (msg["error"] is JsonObject err)
                {
                    reply.TrySetException(new RevitPipeException(
                        err["code"]?.GetValue<int>() ?? -32603,
                        err["message"]?.GetValue<string>() ?? "Revit returned an error.",
                        err["kind"]?.GetValue<string>() ?? "Error",
                        err["data"]?.DeepClone()));
                }
                else
                {
                    // A missing or JSON-null result completes the call with null.
                    reply.TrySetResult(msg["result"]?.DeepClone()!);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a line that is not valid JSON, ends the loop and is treated
            // as a disconnect.
            Console.Error.WriteLine($"[bridge] Revit pipe read failed: {ex.Message}");
        }
        OnDisconnected();
    }

    void OnDisconnected()
    {
        // The read loop and DisposeAsync both call this; the exchange lets only the first one
        // proceed.
        if (Interlocked.Exchange(ref _disconnected, 1) != 0) return;
        foreach (var reply in _pending.Values)
            reply.TrySetException(new IOException("The Revit pipe closed."));
        try { Disconnected?.Invoke(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Closing the stream first lets the read loop's pending read end, so the await below can
        // finish.
        await _stream.DisposeAsync();
        if (_readLoop != null)
        {
            try { await _readLoop; } catch { }
        }
        OnDisconnected();
    }
}
