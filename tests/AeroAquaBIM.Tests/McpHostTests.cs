using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Customization;
using ZallaNix.MCP;

namespace AeroAquaBIM.Tests;

/// <summary>
/// Shares the one Revit session of the "Revit" collection with the other test classes.
/// </summary>
[Collection("Revit")]
public class McpHostTests(RevitSession revit)
{
    [Fact]
    public async Task Get_running_revit_instances_gives_the_Revit_pid_and_the_active_document()
    {
        var row = (await revit.Call("get_running_revit_instances"))[0]!;
        // revit.Revit is the Revit process started for the session, so its Id is the expected pid.
        Assert.Equal(revit.Revit.Id, row["processId"]!.GetValue<int>());
        Assert.Equal("Project1", row["activeDocument"]!["title"]!.GetValue<string>());
        Assert.False(row["readOnly"]!.GetValue<bool>());
    }

    [Fact]
    public async Task List_documents_lists_the_open_project()
    {
        var docs = (await revit.Call("list_documents"))["documents"]!.AsArray();
        Assert.Equal("Project1", Assert.Single(docs)!["title"]!.GetValue<string>());
    }

    [Fact]
    public async Task List_levels_orders_the_levels_by_elevation()
    {
        var levels = (await revit.Call("list_levels"))["levels"]!.AsArray();
        Assert.Equal(new[] { "Level 1", "Level 2" }, levels.Select(l => l!["name"]!.GetValue<string>()));
        Assert.Equal(new[] { 0.0, 10.0 }, levels.Select(l => l!["elevation"]!.GetValue<double>()));
        // Formatted in feet and inches: 10.0 ft is shown as 10' - 0".
        Assert.Equal("10' - 0\"", levels[1]!["elevationFormatted"]!.GetValue<string>());
    }

    // An error reply carries code, message, kind and data; the document argument is checked before Revit runs.
    [Fact]
    public async Task Refusals_come_back_as_code_kind_and_data()
    {
        var unknown = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("no_such_tool"));
        // -32601 is the JSON-RPC code for an unknown method; the kind is also repeated inside the
        // error data.
        Assert.Equal((-32601, "UnknownTool"), (unknown.Code, unknown.Kind));
        Assert.Equal("UnknownTool", unknown.ErrorData!["kind"]!.GetValue<string>());

        var doc = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("list_levels", """{"document":"Nope.rvt"}"""));
        Assert.Equal((-32002, "DocumentNotFound"), (doc.Code, doc.Kind));
        // The message names the documents that are open, quoted, so the caller can pick a valid
        // one.
        Assert.Contains("'Project1'", doc.Message);
    }

    // Op help describes only the ops named in `ops` (all when none is named).
    [Fact]
    public async Task Op_help_describes_only_the_ops_named()
    {
        var help = await revit.Call("annotate", """{"op":"help","ops":["tag"]}""");
        Assert.Equal("tag", Assert.Single(help["ops"]!.AsArray())!["op"]!.GetValue<string>());
    }
}

// The user's settings of this process (read-only mode, the dangerous-tools gate): tests that change them take turns.
[CollectionDefinition("Settings")]
public class SettingsCollection { }

/// <summary>
/// UserOptions is settings state shared by the whole process, so these tests take turns with the
/// others in "Settings".
/// </summary>
[Collection("Settings")]
public class ReadOnlyModeTests
{
    // Read-only mode refuses a tool that changes the model before Revit is asked to run it.
    [Fact]
    public async Task Read_only_mode_refuses_a_tool_that_changes_the_model()
    {
        // Reset in finally, so a failed assert does not leave read-only mode on for later tests.
        UserOptions.McpReadOnly = true;
        try
        {
            // Called on McpServerHost directly, with no Revit behind it: the refusal comes before
            // Revit is asked, so element 1 need not exist.
            var e = await Assert.ThrowsAsync<McpException>(() => McpServerHost.CallAsync("delete_elements", JObject.Parse("""{"elementIds":[1]}""")));
            Assert.Equal((-32011, "ReadOnly"), (e.Code, (string)e.ErrorData["kind"]!));
        }
        finally
        {
            UserOptions.McpReadOnly = false;
        }
    }
}
