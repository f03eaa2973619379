/*
 * Drives RevitPipeClient against a TestPipeServer on one connection. The server answers
 * list_levels with a result and bad with an error reply, and closes the pipe on any other method.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

public class RevitPipeClientTests
{
    [Fact]
    public async Task Results_errors_and_the_pipe_closing_come_back_to_the_caller()
    {
        await using var server = new TestPipeServer(req => req["method"]!.GetValue<string>() switch
        {
            "list_levels" => new JsonObject { ["result"] = new JsonArray("Level 1", "Level 2") },
            "bad" => new JsonObject { ["error"] = new JsonObject { ["code"] = -32011, ["message"] = "read-only", ["kind"] = "ReadOnly", ["data"] = new JsonObject { ["kind"] = "ReadOnly" } } },
            _ => null,
        });
        await using var client = new RevitPipeClient(server.Name);
        var disconnected = new TaskCompletionSource();
        client.Disconnected += () => disconnected.TrySetResult();
        await client.ConnectAsync(TimeSpan.FromSeconds(10), CancellationToken.None);

        var levels = await client.CallAsync("list_levels", new JsonObject(), CancellationToken.None);
        Assert.Equal("Level 2", levels[1]!.GetValue<string>());

        var error = await Assert.ThrowsAsync<RevitPipeException>(() => client.CallAsync("bad", null, CancellationToken.None));
        Assert.Equal((-32011, "ReadOnly", "read-only"), (error.Code, error.Kind, error.Message));
        Assert.Equal("ReadOnly", error.ErrorData!["kind"]!.GetValue<string>());

        // The server disconnects on close instead of replying, so the pending call fails with
        // IOException, and the Disconnected event must fire within 10 seconds.
        await Assert.ThrowsAsync<IOException>(() => client.CallAsync("close", null, CancellationToken.None));
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
