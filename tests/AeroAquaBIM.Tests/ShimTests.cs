/*
 * Runs the shim as its own process with a fresh data home and no live Revit. It checks the shim's
 * answers to initialize, tools/call and tools/list. Ask sends one request and returns the first
 * line written back.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AeroAquaBIM.Tests;

public class ShimTests
{
    static async Task<JsonNode> Ask(string dataHome, string method)
    {
        using var shim = Programs.Start("mcp-shim", "", dataHome);
        // Doubled braces are literal in this interpolated string. The params naming list_levels
        // are sent whatever the method is.
        await shim.StandardInput.WriteLineAsync($"{{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"{method}\",\"params\":{{\"name\":\"list_levels\",\"arguments\":{{}}}}}}");
        // Closing stdin ends the shim's input after this single request.
        shim.StandardInput.Close();
        string? reply = await shim.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await shim.WaitForExitAsync();
        return JsonNode.Parse(reply!)!;
    }

    [Fact]
    public async Task Initialize_answers_with_server_info_and_instructions()
    {
        var reply = await Ask(Programs.NewDataHome(), "initialize");
        Assert.Equal(7, reply["id"]!.GetValue<int>());
        Assert.Equal("AeroAquaBIM", reply["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        Assert.Contains("AeroAquaBIM integration for Autodesk Revit", reply["result"]!["instructions"]!.GetValue<string>());
    }

    [Fact]
    public async Task Tool_call_with_no_live_Revit_is_error_32010()
    {
        var reply = await Ask(Programs.NewDataHome(), "tools/call");
        Assert.Equal(-32010, reply["error"]!["code"]!.GetValue<int>());
    }

    [Fact]
    public async Task Tools_list_with_no_live_Revit_serves_the_cache_else_an_empty_list()
    {
        var empty = await Ask(Programs.NewDataHome(), "tools/list");
        Assert.Empty(empty["result"]!["tools"]!.AsArray());

        string home = Programs.NewDataHome();
        Directory.CreateDirectory(Programs.McpDir(home));
        // With no live Revit, the shim serves its tool list from this cache file in the data
        // home's MCP folder.
        File.WriteAllText(Path.Combine(Programs.McpDir(home), "toolscache-AeroAquaBIM.json"),
            "{\"tools\":[{\"name\":\"list_levels\",\"inputSchema\":{\"type\":\"object\"}}]}");
        var cached = await Ask(home, "tools/list");
        Assert.Equal("list_levels", cached["result"]!["tools"]![0]!["name"]!.GetValue<string>());

        // A cache written from an indented reply is still served on one line.
        File.WriteAllText(Path.Combine(Programs.McpDir(home), "toolscache-AeroAquaBIM.json"),
            "{\n  \"tools\": [\n    {\"name\": \"list_levels\"}\n  ]\n}");
        // Ask reads only one line, so the indented cache has to come back compacted onto a single
        // line to parse.
        Assert.Equal("list_levels", (await Ask(home, "tools/list"))["result"]!["tools"]![0]!["name"]!.GetValue<string>());
    }
}
