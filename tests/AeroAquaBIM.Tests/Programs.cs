using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace AeroAquaBIM.Tests;

/// <summary>Starts the solution's programs (copied beside the tests) as processes,
/// each with its own LocalApplicationData, where the discovery files live.</summary>
internal static class Programs
{
    /// <summary>
    /// Each call gives a new empty temp directory, so a program started with it finds no discovery
    /// files from other runs or tests.
    /// </summary>
    public static string NewDataHome() => Directory.CreateTempSubdirectory("aab-").FullName;

    public static string McpDir(string dataHome) => Path.Combine(dataHome, "DorleRa Software", "MCP");

    /// <summary>
    /// The dll path is quoted so that a base directory with spaces stays one argument to dotnet.
    /// </summary>
    public static Process Start(string program, string args, string dataHome, StringBuilder? stderr = null) =>
        Run(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, program + ".dll")}\" {args}"), dataHome, stderr);

    // The Revit stand-in runs as its own executable: the shim counts only a process named Revit as alive.
    public static Process StartRevit(string dataHome, StringBuilder? stderr = null) =>
        Run(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Revit")), dataHome, stderr);

    static Process Run(ProcessStartInfo psi, string dataHome, StringBuilder? stderr)
    {
        // Standard input is redirected so a test can close it to ask the program to end;
        // RevitSession.DisposeAsync relies on this.
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so this gives the
        // process its own MCP directory.
        psi.Environment["XDG_DATA_HOME"] = dataHome;
        var p = Process.Start(psi)!;
        // ErrorDataReceived fires on a pool thread; the lock keeps appends to a shared builder
        // from interleaving. With no builder the lines are still read and dropped.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (p) stderr?.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    public static async Task<string> WaitForFile(string dir, string pattern, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            // The directory may not exist until the program writes its first file. Any file
            // matching the pattern ends the wait.
            if (Directory.Exists(dir) && Directory.GetFiles(dir, pattern).FirstOrDefault() is { } f) return f;
            await Task.Delay(100);
        }
        throw new TimeoutException($"no {pattern} in {dir}");
    }
}

/// <summary>The add-in's end of the pipe, played by the test: one connection,
/// one JSON object per line; <c>answer</c> maps a request to its reply body
/// ({"result":…} or {"error":…}), or null to close the pipe.</summary>
internal sealed class TestPipeServer : IAsyncDisposable
{
    public string Name { get; } = "aab-test-" + Guid.NewGuid().ToString("N");
    readonly NamedPipeServerStream _server;
    readonly Task _loop;

    public TestPipeServer(Func<JsonObject, JsonObject?> answer)
    {
        _server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _loop = Task.Run(async () =>
        {
            await _server.WaitForConnectionAsync();
            using var reader = new StreamReader(_server, leaveOpen: true);
            using var writer = new StreamWriter(_server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                var request = JsonNode.Parse(line)!.AsObject();
                var reply = answer(request);
                if (reply == null) { _server.Disconnect(); return; }
                reply["id"] = request["id"]!.GetValue<long>();
                await writer.WriteLineAsync(reply.ToJsonString());
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        try { await _loop; } catch { }
    }
}
