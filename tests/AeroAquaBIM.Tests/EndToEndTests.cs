/*
 * Runs the whole chain as separate processes. It starts Revit against a fresh data home, waits up
 * to 90 seconds for the bridge's discovery file, then drives the shim with newline-framed JSON-RPC
 * over its standard input and output. Every request gets exactly one reply line, read in order, so
 * Ask reads just the next line. Closing both inputs must end Revit and remove the discovery file.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace AeroAquaBIM.Tests;

public class EndToEndTests
{
    // An MCP client runs the shim; the shim finds the bridge Revit's add-in launched; closing Revit ends both.
    [Fact]
    public async Task A_tool_call_travels_shim_bridge_addin_Revit_and_back()
    {
        string home = Programs.NewDataHome();
        using var revit = Programs.StartRevit(home);
        string discovery = await Programs.WaitForFile(Programs.McpDir(home), "Bridge-AeroAquaBIM-*.json", TimeSpan.FromSeconds(90));

        using var shim = Programs.Start("mcp-shim", "", home);
        async Task<JsonNode> Ask(int id, string method, string paramsJson)
        {
            await shim.StandardInput.WriteLineAsync($"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"method\":\"{method}\",\"params\":{paramsJson}}}");
            string? line = await shim.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            // Only the result member is read, so refusals are checked in the text of the result's
            // content, as the third request does.
            return JsonNode.Parse(line!)!["result"]!;
        }

        var tools = (await Ask(1, "tools/list", "{}"))["tools"]!.AsArray();
        Assert.Contains(tools, t => t!["name"]!.GetValue<string>() == "list_levels" && t["inputSchema"]!["type"]!.GetValue<string>() == "object");

        var levels = JsonNode.Parse((await Ask(2, "tools/call", """{"name":"list_levels","arguments":{}}"""))["content"]![0]!["text"]!.GetValue<string>())!;
        Assert.Equal(2, levels["count"]!.GetValue<int>());

        var bad = await Ask(3, "tools/call", """{"name":"list_levels","arguments":{"levelName":"x"}}""");
        Assert.Contains("UnknownArgument", bad["content"]![0]!["text"]!.GetValue<string>());

        shim.StandardInput.Close();
        revit.StandardInput.Close();
        Assert.True(revit.WaitForExit(30000));
        // Polls up to 100 times at 100 ms, so the discovery file has about ten seconds after Revit
        // exits to disappear.
        for (int i = 0; i < 100 && File.Exists(discovery); i++) await Task.Delay(100);
        Assert.False(File.Exists(discovery));
    }
}
