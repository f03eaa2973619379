/*
 * Tests the MCP bridge in three ways: the static request filter Program.CheckRequest, the process
 * exit when no Revit pipe answers, and a full round trip in which a TestPipeServer answers as the
 * Revit end. The round trip reads the discovery file the bridge writes, takes its url and
 * authToken from it, and posts JSON-RPC requests over HTTP. The bridge lists the pipe's $manifest
 * as MCP tools and forwards tool calls to the pipe after checking them against each tool's schema.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

public class BridgeTests
{
    /// <summary>
    /// The whole Authorization header value, as bytes, that CheckRequest compares the incoming
    /// header against; "Bearer abd" below differs from it in its last byte only.
    /// </summary>
    static readonly byte[] Expected = Encoding.ASCII.GetBytes("Bearer abc");

    [Fact]
    public void CheckRequest_refuses_web_pages_foreign_hosts_and_wrong_tokens()
    {
        // Arguments are origin, host, port, expected port, Authorization header and expected
        // bytes. A non-null return means refused, with the HTTP status in the out parameter. Any
        // Origin header gives 403, even with the right token.
        Assert.NotNull(Program.CheckRequest("http://evil.example", "127.0.0.1", 5000, 5000, "Bearer abc", Expected, out int status));
        Assert.Equal(403, status);
        Assert.NotNull(Program.CheckRequest(null, "evil.example", 5000, 5000, "Bearer abc", Expected, out status));
        Assert.Equal(403, status);
        // Port 5001 against the expected 5000 is refused with 403, like a foreign host, and not as
        // a bad token.
        Assert.NotNull(Program.CheckRequest(null, "localhost", 5001, 5000, "Bearer abc", Expected, out status));
        Assert.Equal(403, status);
        Assert.NotNull(Program.CheckRequest(null, "127.0.0.1", 5000, 5000, null, Expected, out status));
        Assert.Equal(401, status);
        // "[::1]" gets 401 and not 403, so the bracketed IPv6 loopback passes the host check and
        // only the one-character token change fails.
        Assert.NotNull(Program.CheckRequest(null, "[::1]", 5000, 5000, "Bearer abd", Expected, out status));
        Assert.Equal(401, status);
        Assert.Null(Program.CheckRequest(null, "localhost", 5000, 5000, "Bearer abc", Expected, out status));
        Assert.Equal(200, status);
    }

    [Fact]
    public async Task Exits_with_code_3_when_no_pipe_answers()
    {
        var stderr = new StringBuilder();
        // The pipe name is made unique with a fresh Guid, so nothing is listening on it; stderr is
        // captured for the message check.
        using var bridge = Programs.Start("AeroAquaBIMMCPBridge", "--pipe aab-nobody-" + Guid.NewGuid().ToString("N"), Programs.NewDataHome(), stderr);
        await bridge.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(3, bridge.ExitCode);
        Assert.Contains("failed to connect to Revit pipe", stderr.ToString());
    }

    // The bridge serves the pipe's catalog over HTTP and forwards calls to the pipe;
    // the passthrough tool refuses what the schema does not declare and another Revit's id.
    [Fact]
    public async Task Serves_the_manifest_and_forwards_tool_calls_through_the_pipe()
    {
        // The pipe server answers by method name. $manifest returns one read-only tool, echo,
        // whose schema allows only text and revitInstanceId because additionalProperties is false;
        // echo returns its text argument; any other method gets an empty result object.
        await using var pipe = new TestPipeServer(req => req["method"]!.GetValue<string>() switch
        {
            "$manifest" => new JsonObject { ["result"] = JsonNode.Parse("""
                [{"name":"echo","title":"Echo","description":"Echoes.","readOnly":true,"destructive":false,
                  "inputSchema":{"type":"object","properties":{"text":{"type":"string"},"revitInstanceId":{"type":"integer"}},"additionalProperties":false}}]
                """) },
            "echo" => new JsonObject { ["result"] = new JsonObject { ["echo"] = req["params"]!["text"]!.DeepClone() } },
            _ => new JsonObject { ["result"] = new JsonObject() },
        });
        string home = Programs.NewDataHome();
        // With --port 0 the test does not fix the port and reads the real url from the discovery
        // file instead; the year and pid given here reappear in that file's name.
        using var bridge = Programs.Start("AeroAquaBIMMCPBridge", $"--pipe {pipe.Name} --port 0 --year 2025 --revit-pid 4242", home);
        try
        {
            string file = await Programs.WaitForFile(Programs.McpDir(home), "Bridge-AeroAquaBIM-2025-4242.json", TimeSpan.FromSeconds(60));
            var discovery = JsonNode.Parse(File.ReadAllText(file))!;
            Assert.Equal("2025", discovery["revitYear"]!.GetValue<string>());

            using var http = new HttpClient();
            async Task<JsonNode> Post(string method, string paramsJson)
            {
                var msg = new HttpRequestMessage(HttpMethod.Post, discovery["url"]!.GetValue<string>())
                {
                    Content = new StringContent($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\",\"params\":{paramsJson}}}", Encoding.UTF8, "application/json"),
                };
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", discovery["authToken"]!.GetValue<string>());
                msg.Headers.Accept.ParseAdd("application/json");
                msg.Headers.Accept.ParseAdd("text/event-stream");
                string body = await (await http.SendAsync(msg)).Content.ReadAsStringAsync();
                // In an event-stream body, the first line that starts with "data: " holds the
                // JSON, and [6..] drops that six-character prefix. A plain JSON body has no such
                // line and is parsed whole.
                string json = body.Split('\n').FirstOrDefault(l => l.StartsWith("data: "))?[6..] ?? body;
                return JsonNode.Parse(json)!["result"]!;
            }
            string Text(JsonNode result) => result["content"]![0]!["text"]!.GetValue<string>();

            var list = await Post("tools/list", "{}");
            Assert.Equal("echo", list["tools"]![0]!["name"]!.GetValue<string>());

            var echoed = await Post("tools/call", """{"name":"echo","arguments":{"text":"hi"}}""");
            Assert.Equal("hi", JsonNode.Parse(Text(echoed))!["echo"]!.GetValue<string>());

            // "txt" is not in echo's schema, so the bridge returns an error result with kind
            // UnknownArgument.
            var unknown = await Post("tools/call", """{"name":"echo","arguments":{"txt":"hi"}}""");
            Assert.True(unknown["isError"]!.GetValue<bool>());
            Assert.Equal("UnknownArgument", JsonNode.Parse(Text(unknown))!["error"]!["kind"]!.GetValue<string>());

            // 999 differs from the --revit-pid 4242 the bridge was started with, so the call is
            // refused with PidMismatch.
            var otherRevit = await Post("tools/call", """{"name":"echo","arguments":{"text":"hi","revitInstanceId":999}}""");
            Assert.Equal("PidMismatch", JsonNode.Parse(Text(otherRevit))!["error"]!["kind"]!.GetValue<string>());
        }
        finally
        {
            // The bridge keeps serving until it is killed, so finally stops it whether or not the
            // asserts pass.
            bridge.Kill();
        }
    }
}
