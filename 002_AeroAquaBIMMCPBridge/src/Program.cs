using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorleRa.MCPBridge;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

// Out-of-process MCP bridge for AeroAquaBIM. It connects to the in-Revit pipe
// server, loads the tool catalog from the pipe's `$manifest` request, and
// serves those tools over HTTP on IPv4 loopback, forwarding every tool call
// to the pipe.
//
// argv is `AeroAquaBIMMCPBridge.exe --pipe <name> [--port <n>] [--year <y>] [--revit-pid <pid>]`.
// Diagnostics go to `stderr`.
//
// There is no fallback catalog. If the first `$manifest` comes back empty,
// the bridge retries it before serving whatever it has.
//
// Every request must pass the guards in `CheckRequest`: no `Origin`, a
// loopback `Host` on the bridge's own port, and the bearer token that is
// published in the discovery file.

internal class Program
{
    /// <summary>
    /// Sent into the pipe as the client-activity signal.
    /// </summary>
    internal const string ClientConnectedRequest = "$clientConnected";

    // The connected Revit pipe client, read by the manifest loader and the
    // tool handlers.
    internal static RevitPipeClient? RevitPipe { get; set; }

    // The Revit process ID this bridge companions (its `--revit-pid`).
    internal static int RevitPid { get; set; }

    // Decide whether an incoming request passes the bridge's guards. Returns
    // null when the request is allowed past, or the plain-text reason when it
    // must be refused, with `status` set to 403 or 401. Pass
    // `hostPort == null` for a request without a port in its `Host` header.
    internal static string? CheckRequest(string? origin, string? host, int? hostPort,
        int localPort, string? authorization, byte[] expectedAuth, out int status)
    {
        // Browsers attach an Origin header to cross-origin requests. Refusing any non-empty Origin
        // keeps a web page from driving the loopback port.
        if (!string.IsNullOrEmpty(origin))
        {
            status = 403;
            return "Requests from a web page are not accepted.";
        }

        var hostIsLoopbackName =
            string.Equals(host, "127.0.0.1", StringComparison.Ordinal) ||
            string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, "[::1]", StringComparison.Ordinal);
        // A Host without a port (`hostPort == null`) never equals `localPort`, so it is refused.
        if (!hostIsLoopbackName || hostPort != localPort)
        {
            status = 403;
            return "Host not accepted.";
        }

        // Constant-time byte compare.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(authorization ?? ""), expectedAuth))
        {
            // Also reached when the header is absent: empty bytes differ in length from
            // `expectedAuth`, and FixedTimeEquals returns false.
            status = 401;
            return "Missing or wrong sign-in token; connect through the DorleRa MCP shim";
        }

        status = 200;
        return null;
    }

    private static async Task<int> Main(string[] args)
    {
        string? pipeName = Argv(args, "--pipe");
        // A fresh 32-byte token per run, as 64 hex characters. Clients can learn it only from the
        // discovery file.
        string authToken =
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Defaults when absent: port 0 (OS-chosen), year "0", Revit pid 0.
        string portStr = Argv(args, "--port") ?? "0";
        string productYear = Argv(args, "--year") ?? "0";
        string revitPidStr = Argv(args, "--revit-pid") ?? "0";

        if (string.IsNullOrWhiteSpace(pipeName))
        {
            Console.Error.WriteLine("ERROR: --pipe <name> is required.");
            // Exit code 2 means bad arguments; 3 means the pipe failed.
            return 2;
        }

        if (!int.TryParse(portStr, out int port) || port < 0 || port > 65535)
        {
            Console.Error.WriteLine($"ERROR: --port must be an integer 0..65535 (got '{portStr}').");
            return 2;
        }

        // Port 0 means "let the OS pick one"; the bound port is read back
        // once Kestrel has started.
        bool dynamicPort = port == 0;

        // The Revit process this bridge companions, stamped on the
        // discovery file so guest readers rooted at one Revit don't pick
        // up another Revit's bridge.
        if (!int.TryParse(revitPidStr, out int revitPid) || revitPid < 0)
        {
            Console.Error.WriteLine($"ERROR: --revit-pid must be a non-negative integer (got '{revitPidStr}').");
            return 2;
        }

        RevitPid = revitPid;

        // Connect to the Revit pipe within a 15 s budget.
        var pipeClient = new RevitPipeClient(pipeName);
        try
        {
            // The connect timeout and the token are both 15 s; whichever fires first ends the
            // attempt.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await pipeClient.ConnectAsync(TimeSpan.FromSeconds(15), connectCts.Token);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"ERROR: failed to connect to Revit pipe '{pipeName}': {ex.Message}");
            return 3;
        }

        // Expose the client to the manifest loader and the tool handlers.
        RevitPipe = pipeClient;

        // Pipe-death state: a pipe death during startup exits non-zero; a
        // death while serving stops the app.
        bool pipeDeadDuringStartup = false;
        object pipeDeadLock = new();
        Action? onPipeDead = null;
        // Runs on the pipe's read loop. The flag is set even while serving, but it is only read
        // before RunAsync; afterwards, `onPipeDead` stops the app.
        pipeClient.Disconnected += () =>
        {
            lock (pipeDeadLock)
            {
                pipeDeadDuringStartup = true;
                try { onPipeDead?.Invoke(); } catch { }
            }
        };

        // Fetch the tool catalog from the pipe's `$manifest` request. An
        // empty catalog is retried up to 10 times, 500 ms apart, rather than
        // silently registering zero tools.
        var tools = new List<McpServerTool>();
        // Each attempt has its own 15 s budget, and LoadAsync already falls back to the cache
        // inside it. After 10 empty attempts the server starts with zero tools.
        for (int attempt = 1; attempt <= 10; attempt++)
        {
            using var fetchCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            tools = await ManifestLoader.LoadAsync("AeroAquaBIM", productYear, fetchCts.Token);
            if (tools.Count > 0) break;
            try { await Task.Delay(TimeSpan.FromMilliseconds(500)); } catch { }
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(dynamicPort ? "http://127.0.0.1:0" : $"http://127.0.0.1:{port}");

        // The tool list is registered once here; a changed manifest is not picked up while the
        // bridge runs.
        builder.Services
            .AddMcpServer(o =>
            {
                // The version comes from the assembly version; "0.0.0" when
                // the assembly carries none.
                o.ServerInfo = new()
                {
                    Name = $"DorleRa.AeroAquaBIM.{productYear}.Bridge",
                    Version = typeof(Program).Assembly.GetName().Version?.ToString()
                              ?? "0.0.0",
                };
            })
            .WithHttpTransport(o =>
            {
                // No per-session HTTP state.
                o.Stateless = true;
            })
            .WithTools(tools);

        var app = builder.Build();

        // Refuse requests before the MCP endpoints see them:
        //   403 Forbidden    — an `Origin` header, or a `Host` that is not
        //                      127.0.0.1, localhost or [::1] on the bound port
        //   401 Unauthorized — `Authorization: Bearer <token>` missing or wrong
        byte[] expectedAuth = Encoding.ASCII.GetBytes("Bearer " + authToken);

        // Registered before the activity middleware and MapMcp, so a refused request neither
        // reaches MCP nor counts as client activity.
        app.Use(async (context, next) =>
        {
            string? refusal = CheckRequest(
                context.Request.Headers.Origin.ToString(),
                context.Request.Host.Host,
                context.Request.Host.Port,
                context.Connection.LocalPort,
                context.Request.Headers.Authorization.ToString(),
                expectedAuth, out int status);
            if (refusal != null)
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync(refusal);
                return;
            }
            await next();
        });

        // Client-activity signal for the pipe's idle watchdog: the first
        // request, or the first one after 30 minutes of silence, fires one
        // fire-and-forget `$clientConnected` call into the pipe.
        var clientIdleWindow = TimeSpan.FromMinutes(30);
        // 0 means no request has been seen yet; real UTC ticks are never 0.
        long lastClientRequestTicks = 0;
        app.Use(async (context, next) =>
        {
            try
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                // The exchange stores now and reads the previous value atomically. Of two
                // simultaneous first requests, only one sees 0 and sends the signal.
                long last = Interlocked.Exchange(ref lastClientRequestTicks, nowTicks);
                if (last == 0 || nowTicks - last > clientIdleWindow.Ticks)
                {
                    // Fire-and-forget with its own 10 s token, so the request never waits on
                    // Revit; any failure is ignored.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using var signalCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                            await pipeClient.CallAsync(
                                ClientConnectedRequest,
                                null,
                                signalCts.Token,
                                null);
                        }
                        catch { }
                    });
                }
            }
            catch { }
            // Outside the try, so exceptions from later middleware still propagate.
            await next();
        });

        app.MapMcp();

        // Publish the discovery file once the listener knows its real
        // loopback port. A background loop retries every 10 s and rewrites
        // the file if it has gone missing.
        string? discoveryPath = null;
        // 0 means the port is not known yet; WriteDiscoveryIfNeeded does nothing until it is set.
        int discoveryPort = 0;
        bool stopping = false;
        object discoveryLock = new();

        void WriteDiscoveryIfNeeded()
        {
            lock (discoveryLock)
            {
                // Once stopping begins, nothing is written, so the deleted file stays deleted.
                if (stopping || discoveryPort == 0) return;
                // An existing file is left as is; only a missing one is rewritten with a new
                // `startedUtc`.
                if (discoveryPath != null && File.Exists(discoveryPath)) return;
                discoveryPath = WriteDiscovery(
                    "AeroAquaBIM", productYear, discoveryPort, pipeName,
                    revitPid, authToken);
            }
        }

        // The bound addresses are known by ApplicationStarted. If the port cannot be read or the
        // write fails, the app stops rather than serving undiscoverably.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            try
            {
                int boundPort = dynamicPort ? BoundPort(app) : port;
                lock (discoveryLock) { discoveryPort = boundPort; }
                WriteDiscoveryIfNeeded();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"ERROR: could not publish discovery file: {ex.Message}");
                app.Lifetime.StopApplication();
            }
        });

        // Runs until stopping is seen. It fills in a dynamic port still unknown and recreates the
        // discovery file if it has been deleted.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
                catch { break; }
                lock (discoveryLock) { if (stopping) break; }
                try
                {
                    bool needsPortRead;
                    lock (discoveryLock) { needsPortRead = discoveryPort == 0; }
                    if (needsPortRead && dynamicPort)
                    {
                        int p = ReadBoundPort(app);
                        if (p > 0)
                            lock (discoveryLock) { if (discoveryPort == 0) discoveryPort = p; }
                    }
                    WriteDiscoveryIfNeeded();
                }
                catch { }
            }
        });

        // Deletes under the same lock as the writer, so the loop cannot rewrite the file between
        // the delete and the flag.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            lock (discoveryLock)
            {
                stopping = true;
                try
                {
                    if (discoveryPath != null && File.Exists(discoveryPath)) File.Delete(discoveryPath);
                }
                catch { }
            }
        });

        // Stop serving when the pipe dies (after initial connect) — set
        // before RunAsync so a startup death stays a hard non-zero exit.
        lock (pipeDeadLock)
        {
            // Setting the callback and reading the flag under the Disconnected handler's lock
            // means a pipe death is seen either here or through StopApplication, never missed.
            onPipeDead = () =>
            {
                try { app.Lifetime.StopApplication(); } catch { }
            };
            // The pipe may have died already: exit non-zero rather than
            // lingering as an orphan bridge that answers nothing.
            if (pipeDeadDuringStartup)
            {
                Console.Error.WriteLine("ERROR: the Revit pipe died during startup; exiting rather than lingering as an orphan bridge.");
                return 3;
            }
        }

        // Run the listener (blocks until the host shuts down).
        await app.RunAsync();

        // Dispose the pipe client once the host has shut down.
        await pipeClient.DisposeAsync();
        return 0;
    }

    private static string? Argv(string[] argv, string name)
    {
        // Stops one short of the end, so a flag given last without a value reads as absent. The
        // first occurrence wins.
        for (int i = 0; i < argv.Length - 1; i++)
        {
            if (string.Equals(argv[i], name, StringComparison.Ordinal))
                return argv[i + 1];
        }
        return null;
    }

    // The port Kestrel actually bound; throws when it bound no address.
    internal static int BoundPort(WebApplication app)
    {
        int boundPort = ReadBoundPort(app);
        if (boundPort > 0)
            return boundPort;
        throw new InvalidOperationException("Kestrel bound no address; cannot determine the port.");
    }

    // The port Kestrel actually bound, or 0 when none is known yet.
    internal static int ReadBoundPort(WebApplication app)
    {
        try
        {
            var addresses = app.Services.GetRequiredService<IServer>()
                .Features.Get<IServerAddressesFeature>()?.Addresses;
            foreach (string address in addresses ?? Array.Empty<string>())
            {
                if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Port > 0)
                    return uri.Port;
            }
        }
        catch { }
        return 0;
    }

    // Writes the discovery record for this bridge (atomically, through a
    // temp file) and returns its path.
    internal static string WriteDiscovery(string product, string year, int port,
        string pipeName, int revitPid, string authToken)
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa Software", "MCP");
        Directory.CreateDirectory(dir);
        // One file per product, year and Revit pid, e.g. "Bridge-AeroAquaBIM-<year>-1234.json". A
        // second bridge for the same Revit overwrites it.
        string path = Path.Combine(dir, $"Bridge-{product}-{year}-{revitPid}.json");
        var record = new
        {
            product,
            revitYear = year,
            port,
            url = $"http://127.0.0.1:{port}/",
            pipeName,
            bridgePid = Environment.ProcessId,
            revitPid,
            startedUtc = DateTime.UtcNow.ToString("o"),
            authToken,
        };
        // The bridge pid in the temp name keeps two bridges from sharing one temp file. The
        // overwriting move means readers see the old file or the new one, never a partial write.
        string tempPath = path + "." + Environment.ProcessId.ToString() + ".tmp";
        File.WriteAllText(tempPath,
            JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, path, true);
        return path;
    }
}
