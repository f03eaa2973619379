/*
 * Covers the dialog tools in three classes. Through the shared Revit session, each tool call
 * should fail with a known code and kind. -32602 marks refused arguments, -32003 a closed gate,
 * and -32000 an exception thrown inside the handler, with the exception type returned as the kind.
 * In-process, edit_label's row checks run through McpServerHost.CallAsync with the dangerous-tools
 * setting switched on. DialogLayoutPreset's load, save and summary are checked on files in
 * temporary folders.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.MCP;
using ZallaNix.MCP.DialogCapture;

namespace AeroAquaBIM.Tests;

// The tools that drive Revit's own windows. WPF and user32 do not load here, so each is followed through the
// pipe to where it stops on this machine; the rules that need no window are tested in-process.
[Collection("Revit")]
public class DialogCaptureTests(RevitSession revit)
{
    [Fact]
    public async Task The_dialog_tools_are_listed_with_their_schemas_and_edit_label_not_while_its_gate_is_closed()
    {
        // Keys the manifest by tool name; if two tools shared a name, ToDictionary would throw.
        var tools = (await revit.Call("$manifest")).AsArray().ToDictionary(t => t!["name"]!.GetValue<string>(), t => t!);
        Assert.Equal("dialog", tools["capture_dialog"]["inputSchema"]!["required"]![0]!.GetValue<string>());
        // The op enum is compared element by element and in order.
        Assert.Equal(new[] { "list", "save", "apply", "help" },
            tools["dialog_layout"]["inputSchema"]!["properties"]!["op"]!["enum"]!.AsArray().Select(o => o!.GetValue<string>()));
        Assert.Contains("half", tools["capture_ribbon"]["inputSchema"]!["properties"]!.AsObject().Select(p => p.Key));
        // edit_label is absent from the manifest while the gate is closed, and calling it anyway
        // is refused in this class's last test.
        Assert.False(tools.ContainsKey("edit_label"));
    }

    // The handler's first method names WPF's GridLengthConverter, so the call stops before any dialog is looked up.
    [Fact]
    public async Task Capture_dialog_reaches_its_handler_and_stops_where_WPF_is_needed()
    {
        // The message names the PresentationFramework assembly that failed to load.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("capture_dialog", """{"dialog":"NoSuchDialog"}"""));
        Assert.Equal((-32000, "FileNotFoundException"), (e.Code, e.Kind));
        Assert.Contains("PresentationFramework", e.Message);
    }

    // The catalog's entries hold WPF delegates, so the catalog cannot load here; an op that is not one is refused first.
    [Fact]
    public async Task Dialog_layout_refuses_an_unknown_op_and_stops_at_the_catalog()
    {
        // An unknown op is refused as invalid params before the catalog is touched, so this
        // refusal is reached even without WPF.
        var op = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("dialog_layout", """{"op":"resize"}"""));
        Assert.Equal(-32602, op.Code);
        Assert.Contains("op must be list, save or apply (got 'resize')", op.Message);

        // "list" passes the op check and fails in DialogCatalog's static initializer, which is
        // reported as TypeInitializationException.
        var list = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("dialog_layout", """{"op":"list"}"""));
        Assert.Equal((-32000, "TypeInitializationException"), (list.Code, list.Kind));
        Assert.Contains("DialogCatalog", list.Message);
    }

    // Its arguments are checked before Revit; the capture itself starts on WPF's dispatcher (WindowsBase).
    [Fact]
    public async Task Capture_ribbon_refuses_a_bad_half_and_stops_at_the_dispatcher_for_a_tab_that_is_not_there()
    {
        // "top" is not one of left, right or whole, so it is refused as invalid params before any
        // Revit work.
        var half = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("capture_ribbon", """{"half":"top"}"""));
        Assert.Equal(-32602, half.Code);
        Assert.Contains("half: 'top' is not left, right or whole.", half.Message);

        // Even with dryRun true, a well-formed call reaches WPF's dispatcher and fails loading the
        // WindowsBase assembly.
        var tab = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("capture_ribbon", """{"tab":"No Such Tab","dryRun":true}"""));
        Assert.Equal((-32000, "FileNotFoundException"), (tab.Code, tab.Kind));
        Assert.Contains("WindowsBase", tab.Message);
    }

    [Fact]
    public async Task Edit_label_is_refused_while_the_dangerous_tools_are_off()
    {
        // A gated tool is refused with -32003 and kind DangerousToolsDisabled, not with the -32602
        // used for bad arguments.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_label", """{"op":"read"}"""));
        Assert.Equal((-32003, "DangerousToolsDisabled"), (e.Code, e.Kind));
    }
}

// edit_label's rows are parsed before Revit is reached: with the gate opened in this process, each bad row is refused.
[Collection("Settings")]
public class EditLabelRowTests
{
    /// <summary>
    /// Each case pairs an argument string with text expected in the message or in the kind. The
    /// cases are: rows missing or empty, a row that is a string, a missing or blank parameter, a
    /// spaces field, a suffix with a line break, and breakAfter on the final row. In the last case
    /// the second row's parameter is the number -1002, and the refusal concerns the last row's
    /// breakAfter.
    /// </summary>
    [Theory]
    [InlineData("""{"op":"set"}""", "rows is required")]
    [InlineData("""{"op":"set","rows":[]}""", "rows is required")]
    [InlineData("""{"op":"set","rows":["Name"]}""", "rows[0] must be an object.")]
    [InlineData("""{"op":"set","rows":[{"prefix":"A"}]}""", "rows[0].parameter is required")]
    [InlineData("""{"op":"set","rows":[{"parameter":"  "}]}""", "rows[0].parameter is required")]
    [InlineData("""{"op":"set","rows":[{"parameter":"Name","spaces":2}]}""", "SpacesNotSupported")]
    [InlineData("""{"op":"set","rows":[{"parameter":"Name","suffix":"a\nb"}]}""", "rows[0].suffix contains a line break")]
    [InlineData("""{"op":"set","rows":[{"parameter":"Name","breakAfter":true},{"parameter":-1002,"breakAfter":true}]}""", "NoBreakOnLastRow")]
    public async Task Edit_label_refuses_a_bad_row_before_Revit_runs(string args, string refusal)
    {
        // Turns the dangerous-tools setting on in this process; finally turns it off again so
        // later tests see the gate closed.
        ZallaNix.DMUtil.RegPut("bMcpDangerousTools", true);
        try
        {
            var e = await Assert.ThrowsAsync<McpException>(() => McpServerHost.CallAsync("edit_label", JObject.Parse(args)));
            Assert.Equal(-32602, e.Code);
            // Message and kind are joined so one Contains covers refusals whose name appears only
            // in ErrorData's kind, such as SpacesNotSupported.
            Assert.Contains(refusal, e.Message + (string?)e.ErrorData?["kind"]);
        }
        finally
        {
            ZallaNix.DMUtil.RegPut("bMcpDangerousTools", false);
        }
    }
}

// A dialog's layout preset: the file it is saved to and read from, and its summary. No DialogEntry can be made here
// (its constructor names WPF), so only the refusals that come before the entry is read are reached.
public class DialogLayoutPresetTests
{
    [Fact]
    public void A_preset_file_that_is_not_there_or_not_json_is_refused()
    {
        string dir = Directory.CreateTempSubdirectory("aab-preset-").FullName;
        // The entry is passed as null because both refusals come before it is read; a path with no
        // file gives PresetNotFound.
        var missing = Assert.Throws<McpException>(() => DialogLayoutPreset.Load(Path.Combine(dir, "none.json"), null!));
        Assert.Equal((-32602, "PresetNotFound"), (missing.Code, (string?)missing.ErrorData!["kind"]));

        string bad = Path.Combine(dir, "bad.json");
        File.WriteAllText(bad, "not a preset");
        // A file that exists but is not JSON gives PresetInvalid, also as invalid params.
        var invalid = Assert.Throws<McpException>(() => DialogLayoutPreset.Load(bad, null!));
        Assert.Equal((-32602, "PresetInvalid"), (invalid.Code, (string?)invalid.ErrorData!["kind"]));
    }

    [Fact]
    public void A_saved_preset_carries_its_dialog_and_raw_values()
    {
        var preset = new DialogLayoutPreset { Dialog = "ConfigureAiAgent", Product = "AeroAquaBIM", WindowType = "AIConfigureAgentDialog" };
        // One DWord and one Binary value, so the test shows how each kind is written.
        preset.Values.Add(new DialogLayoutPreset.RegValue { Name = "GridPlacement:AIConfigureAgentDialog:Main", Kind = Microsoft.Win32.RegistryValueKind.DWord, Value = 240 });
        preset.Values.Add(new DialogLayoutPreset.RegValue { Name = "GridPlacement:AIConfigureAgentDialog:Side", Kind = Microsoft.Win32.RegistryValueKind.Binary, Value = new byte[] { 1, 2 } });
        // The "sub" folder does not exist yet; Save has to create it, or the read below would
        // fail.
        string path = Path.Combine(Directory.CreateTempSubdirectory("aab-preset-").FullName, "sub", "p.json");
        preset.Save(path);

        var saved = JsonNode.Parse(File.ReadAllText(path))!;
        // The file records format 1 and the window type. Each value's kind is written as the enum
        // name, and the Binary value is written as a string.
        Assert.Equal((1, "AIConfigureAgentDialog"), (saved["format"]!.GetValue<int>(), saved["windowType"]!.GetValue<string>()));
        Assert.Equal(new[] { "DWord", "Binary" }, saved["values"]!.AsArray().Select(v => v!["kind"]!.GetValue<string>()));
        Assert.Equal("AQI=", saved["values"]![1]!["value"]!.GetValue<string>());
    }

    [Fact]
    public void The_summary_names_the_grids_once_and_reads_the_saved_window_size()
    {
        var preset = new DialogLayoutPreset { WindowType = "W" };
        // A WINDOWPLACEMENT XML string with a leading byte-order mark; its normalPosition spans
        // Left 100 to Right 900 and Top 50 to Bottom 650.
        preset.Values.Add(new DialogLayoutPreset.RegValue { Name = "WindowPlacement:W", Kind = Microsoft.Win32.RegistryValueKind.String,
            Value = "\uFEFF<WINDOWPLACEMENT><normalPosition><Left>100</Left><Top>50</Top><Right>900</Right><Bottom>650</Bottom></normalPosition></WINDOWPLACEMENT>" });
        preset.Values.Add(new DialogLayoutPreset.RegValue { Name = "GridPlacement:W:Main:Columns", Kind = Microsoft.Win32.RegistryValueKind.String, Value = "*" });
        preset.Values.Add(new DialogLayoutPreset.RegValue { Name = "GridPlacement:W:Main:Rows", Kind = Microsoft.Win32.RegistryValueKind.String, Value = "*" });

        // The summary counts all three values and sees the placement. It lists Main once, although
        // Main has both a Columns and a Rows entry. It derives the size from normalPosition: 900 -
        // 100 = 800 wide and 650 - 50 = 600 high.
        JObject summary = preset.Summary();
        Assert.Equal(3, (int)summary["valueCount"]!);
        Assert.True((bool)summary["hasWindowPlacement"]!);
        Assert.Equal(new[] { "Main" }, summary["grids"]!.Select(g => (string)g!));
        Assert.Equal((800, 600), ((int)summary["savedWindowSize"]!["width"]!, (int)summary["savedWindowSize"]!["height"]!));
    }
}
