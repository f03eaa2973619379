using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The Revit stand-in with the add-in loaded and a new project open, as Revit starts it; the tests
/// call tools over the add-in's pipe, beside the bridge the add-in launched. Tests sharing it build their
/// own elements and read back only those.</summary>
public sealed class RevitSession : IAsyncLifetime
{
    public string DataHome { get; } = Programs.NewDataHome();
    public readonly StringBuilder Log = new();
    public Process Revit { get; private set; } = null!;
    public string DiscoveryFile { get; private set; } = "";
    RevitPipeClient _pipe = null!;

    public async Task InitializeAsync()
    {
        Revit = Programs.StartRevit(DataHome, Log);
        DiscoveryFile = await Programs.WaitForFile(Programs.McpDir(DataHome), "Bridge-AeroAquaBIM-*.json", TimeSpan.FromSeconds(90));
        // The discovery file's pipeName is the add-in's pipe, which the tests use directly.
        string pipeName = JsonNode.Parse(File.ReadAllText(DiscoveryFile))!["pipeName"]!.GetValue<string>();
        _pipe = new RevitPipeClient(pipeName);
        await _pipe.ConnectAsync(TimeSpan.FromSeconds(15), CancellationToken.None);
    }

    /// <summary>Calls a tool with JSON arguments; an error reply throws RevitPipeException.</summary>
    public Task<JsonNode> Call(string tool, string args = "{}") =>
        _pipe.CallAsync(tool, JsonNode.Parse(args)!.AsObject(), CancellationToken.None, TimeSpan.FromSeconds(120));

    public async Task DisposeAsync()
    {
        await _pipe.DisposeAsync();
        Revit.StandardInput.Close();
        if (!Revit.WaitForExit(20000)) Revit.Kill(true);
    }
}

/// <summary>
/// One RevitSession serves every class in the "Revit" collection, and xUnit runs those classes one
/// after another.
/// </summary>
[CollectionDefinition("Revit")]
public class RevitCollection : ICollectionFixture<RevitSession> { }
