/*
 * Calls cmd_AI_ConfigureAgent.Configure and Status on host configuration files in a temporary
 * folder. xUnit builds a new instance for each test, so every test gets its own folder and shim
 * file. Configure adds an "aeroaquabim" server entry pointing at the shim path to JSON or TOML
 * files, keeps everything else in them, and creates the file when it is absent. Status reports
 * whether that entry is present.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix;
using ZallaNix.AI;

namespace AeroAquaBIM.Tests;

// The MCP configuration the Configure AI Agent command writes for each agent, through its own code (the dialog that
// picks the agent is Revit's). Each test has its own folder with a stand-in mcp-shim file.
public class ConfigureAgentTests
{
    readonly string _dir = Directory.CreateTempSubdirectory("aab-agent-").FullName;
    readonly string _shim;

    /// <summary>
    /// The shim only has to exist: Configure refuses a shim path that has no file, as the last test
    /// shows.
    /// </summary>
    public ConfigureAgentTests()
    {
        _shim = Path.Combine(_dir, "mcp-shim");
        File.WriteAllText(_shim, "");
    }

    [Fact]
    public void Claude_Desktop_gets_the_shim_and_keeps_its_other_servers_and_settings()
    {
        string config = Path.Combine(_dir, "Claude", "claude_desktop_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // Besides another server, the file holds an unrelated setting and a date-like string, and
        // both must survive the rewrite.
        File.WriteAllText(config, """{"globalShortcut":"Ctrl+Space","since":"2025-01-02T03:04:05Z","mcpServers":{"files":{"command":"npx","args":["-y","files"]}}}""");
        Assert.Equal(McpHostState.NotConfigured, cmd_AI_ConfigureAgent.Status(McpHost.ClaudeDesktop, config).State);

        McpConfigureResult result = cmd_AI_ConfigureAgent.Configure(McpHost.ClaudeDesktop, config, _shim);

        Assert.True(result.Success, result.Detail);
        JObject json = JObject.Parse(File.ReadAllText(config), new JsonLoadSettings());
        Assert.Equal(("Ctrl+Space", "npx"), ((string?)json["globalShortcut"], (string?)json["mcpServers"]!["files"]!["command"]));
        // The raw text is checked rather than the parsed tree, so a date string written back in
        // another form would fail. The space after the colon means the file is written back
        // indented.
        Assert.Contains("\"since\": \"2025-01-02T03:04:05Z\"", File.ReadAllText(config));
        // The entry must be exactly a command and an empty args array, with no other keys.
        Assert.Equal(new JObject { ["command"] = _shim, ["args"] = new JArray() }, json["mcpServers"]!["aeroaquabim"]);
        Assert.Equal(McpHostState.Configured, cmd_AI_ConfigureAgent.Status(McpHost.ClaudeDesktop, config).State);
    }

    [Fact]
    public void Claude_Code_without_a_configuration_gets_one_with_a_stdio_server()
    {
        // No file exists at this path, and Configure creates it.
        string config = Path.Combine(_dir, ".claude.json");

        Assert.True(cmd_AI_ConfigureAgent.Configure(McpHost.ClaudeCode, config, _shim).Success);

        var server = JObject.Parse(File.ReadAllText(config))["mcpServers"]!["aeroaquabim"]!;
        Assert.Equal(("stdio", _shim), ((string?)server["type"], (string?)server["command"]));
    }

    [Fact]
    public void Codex_gets_one_aeroaquabim_table_in_place_of_the_old_one_and_keeps_the_others()
    {
        string config = Path.Combine(_dir, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The old aeroaquabim table has its own .env subtable, and both sit between "model" and
        // the files table.
        File.WriteAllText(config, "model = \"o3\"\n\n[mcp_servers.aeroaquabim]\ncommand = \"old\"\n\n[mcp_servers.aeroaquabim.env]\nX = \"1\"\n\n"
            + "[mcp_servers.files]\ncommand = \"npx\"\n");

        Assert.True(cmd_AI_ConfigureAgent.Configure(McpHost.Codex, config, _shim).Success);

        // The old table and its .env subtable are both removed, the files table moves up, and one
        // new table with the shim command and an empty args list is added at the end.
        Assert.Equal("model = \"o3\"\n\n[mcp_servers.files]\ncommand = \"npx\"\n\n[mcp_servers.aeroaquabim]\ncommand = \"" + _shim + "\"\nargs = []\n",
            File.ReadAllText(config));
        Assert.Equal(McpHostState.Configured, cmd_AI_ConfigureAgent.Status(McpHost.Codex, config).State);
    }

    [Fact]
    public void A_configuration_is_left_unchanged_when_it_is_not_JSON_or_the_shim_is_not_installed()
    {
        string config = Path.Combine(_dir, "claude_desktop_config.json");
        File.WriteAllText(config, "{ not json");

        // Both calls use the same unparsable file: once with the installed shim, and once with a
        // shim path that has no file.
        McpConfigureResult notJson = cmd_AI_ConfigureAgent.Configure(McpHost.ClaudeDesktop, config, _shim);
        McpConfigureResult noShim = cmd_AI_ConfigureAgent.Configure(McpHost.ClaudeDesktop, config, Path.Combine(_dir, "missing"));

        Assert.Equal((false, false), (notJson.Success, noShim.Success));
        Assert.Contains("isn't valid JSON", notJson.Detail);
        Assert.Contains("isn't installed", noShim.Detail);
        // Neither failure writes to the file.
        Assert.Equal("{ not json", File.ReadAllText(config));
    }
}
