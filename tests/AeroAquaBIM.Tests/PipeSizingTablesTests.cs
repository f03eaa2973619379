/*
 * Runs the pipe sizing tools end to end in a live Revit session shared through the Revit
 * collection, calling each tool by name with JSON arguments. Each test pipes two lavatories to a
 * copper main at its own location and creates a sizing table for the run's system type and copper
 * segment. The tests then size and resize the run, break a table rule, or draw the table and
 * change the project options it follows. Template type ids are found by probing and kept for all
 * of the class's tests.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The sizing tables, the project options and the connector loads through the pipe: a cold water table on
/// copper, the lavatory family's fixture units, two lavatories piped to a copper main, sized and sized again.</summary>
[Collection("Revit")]
public class PipeSizingTablesTests(RevitSession revit)
{
    /// <summary>
    /// Reads an id stored as a JSON number, and throws if the key is absent.
    /// </summary>
    static long Id(JsonNode n, string key) => n[key]!.GetValue<long>();

    /// <summary>
    /// The cache is static, so ids found in one test are reused by the others.
    /// </summary>
    static readonly Dictionary<string, long> _template = new();

    // A template type by "Kind:Name", read off the refusal a non-pipe id gets from size_pipes ("got PipeSegment
    // 'Copper - L'"), as MepRunTests reads them: the tools that list them belong to another area. The template's
    // elements come first, so the search stops at the one asked for.
    async Task<long> Template(string key)
    {
        // Scans a fixed window of ids and stops once the wanted key has been seen. Other kinds met
        // on the way are cached too. If the key never appears, the lookup after the loop throws
        // KeyNotFoundException.
        for (long id = 300000; !_template.ContainsKey(key) && id < 300400; id++)
        {
            // Only the refusal matters here; a call that succeeds records nothing.
            try { await revit.Call("size_pipes", $$"""{"startElementId":{{id}}}"""); }
            catch (RevitPipeException e)
            {
                // Captures the kind and name from the refusal text as "Kind:Name". TryAdd keeps
                // the first id found for a key.
                var m = System.Text.RegularExpressions.Regex.Match(e.Message, @"\(got (\w+) '(.*)'\)");
                if (m.Success) _template.TryAdd(m.Groups[1].Value + ":" + m.Groups[2].Value, id);
            }
        }
        return _template[key];
    }

    // Two lavatories piped in copper, whose pipe type's segment is Copper - L.
    async Task<(PipeSizingTests.Run Run, long Segment)> CopperRun(double x, double y) =>
        (await PipeSizingTests.PipeTwoFixtures(revit, x, y, ",\"pipeTypeId\":" + await Template("PipeType:Copper")),
         await Template("PipeSegment:Copper - L"));

    /// <summary>
    /// First throws if no plumbing fixture type belongs to that family.
    /// </summary>
    async Task<long> Lavatory() =>
        (await revit.Call("list_family_symbols", """{"category":"OST_PlumbingFixtures"}"""))["symbols"]!.AsArray()
            .First(s => s!["familyName"]!.GetValue<string>() == "Lavatory - Wall Hung")!["symbolId"]!.GetValue<long>();

    [Fact]
    public async Task A_table_and_the_fixtures_loads_size_every_pipe_of_the_run_and_an_override_sizes_it_again()
    {
        // Each test places its run at its own coordinates, so the runs in the shared session stay
        // apart.
        var (run, segment) = await CopperRun(900, 500);
        // These rows match the engine tests' table: 1/2" carries 2, 3/4" carries 5, and 1" carries
        // 10.
        var made = await revit.Call("edit_pipe_sizing_tables", $$"""
            {"op":"create_table","systemTypeId":{{run.SystemTypeId}},"segmentId":{{segment}},"name":"Cold copper",
             "rows":[{"nominalInches":0.5,"maxHorizontal":2,"maxVertical":2},{"nominalInches":0.75,"maxHorizontal":5,"maxVertical":6},
                     {"nominalInches":1,"maxHorizontal":10,"maxVertical":12}]}
            """);
        string table = made["table"]!["tableId"]!.GetValue<string>();
        // Fixture Units, the only category, is the unit the table's capacities are read in.
        await revit.Call("edit_pipe_sizing_tables", $$"""{"op":"set_categories","systemTypeId":{{run.SystemTypeId}},"categories":[{"name":"Fixture Units"}]}""");
        // Three dollar signs let single braces stay literal JSON. Each connector gets 1.5 fixture
        // units.
        var loads = await revit.Call("edit_connector_loads", $$$"""
            {"typeId":{{{await Lavatory()}}},"types":"all","connectors":[{"connector":"Cold Water","values":{"Fixture Units":1.5}},
             {"connector":"Hot Water","values":{"Fixture Units":1.5}}],"totals":{"Fixture Units":2}}
            """);
        Assert.True(loads["loaded"]!.GetValue<bool>());

        // apply true writes the sizes into the model, and sourceElementId marks the open end of
        // the run.
        var sized = await revit.Call("size_pipes", $$"""{"startElementId":{{run.Main}},"sourceElementId":{{run.Source}},"apply":true}""");
        var rows = sized["pipes"]!.AsArray();
        Assert.All(rows, r => Assert.Equal("Cold copper", r!["table"]!.GetValue<string>()));
        double Size(JsonNode s, long id) => s["pipes"]!.AsArray().Single(r => Id(r!, "pipeId") == id)!["sizeAfter"]!["value"]!.GetValue<double>();
        double Load(JsonNode s, long id) => s["pipes"]!.AsArray().Single(r => Id(r!, "pipeId") == id)!["baseLoad"]!.GetValue<double>();
        // The main from its open end to the first tee carries both lavatories; each branch carries one.
        long source = run.Pipes.Single(id => Load(sized, id) == 3);
        // Last picks one of the pipes that carries a single lavatory's 1.5, which fits in 1/2".
        long branch = run.Pipes.Last(id => Load(sized, id) == 1.5);
        Assert.Equal(0.75, Size(sized, source));
        Assert.Equal(0.5, Size(sized, branch));
        // Every sized pipe was written, and no flows were left unwritten.
        Assert.Equal(sized["pipeCount"]!.GetValue<int>(), sized["applied"]!["resizedCount"]!.GetValue<int>());
        Assert.Null(sized["applied"]!["flowsNotWritten"]);

        var listed = await revit.Call("list_pipe_sizing_tables", $$"""{"systemTypeId":{{run.SystemTypeId}}}""");
        Assert.Contains(listed["tables"]!.AsArray(), t => t!["tableId"]!.GetValue<string>() == table);

        // One fixture's cold water load raised on the fixture: its branch and the main grow.
        var described = await revit.Call("describe_connector_loads", $$"""{"instanceIds":[{{run.FixtureB}}]}""");
        Assert.Equal(1.5, described["fixtures"]![0]!["connectors"]!.AsArray()
            .Single(c => c!["description"]!.GetValue<string>() == "Cold Water")!["values"]![0]!["resolved"]!.GetValue<double>());
        // Raising one fixture to 8 gives the main 1.5 + 8 = 9.5, past 3/4"'s 5 but within 1"'s 10,
        // so it grows to 1".
        await revit.Call("edit_connector_loads", $$$"""{"instanceIds":[{{{run.FixtureB}}}],"connectors":[{"connector":"Cold Water","values":{"Fixture Units":8}}]}""");
        var again = await revit.Call("size_pipes", $$"""{"startElementId":{{run.Main}},"sourceElementId":{{run.Source}},"apply":true}""");
        Assert.Equal(9.5, Load(again, source));
        Assert.Equal(1.0, Size(again, source));
    }

    [Fact]
    public async Task A_row_that_breaks_the_tables_rules_is_refused_with_the_rule_named()
    {
        var (run, segment) = await CopperRun(900, 560);
        // The table starts out valid, so the edit that follows is the only thing refused.
        var made = await revit.Call("edit_pipe_sizing_tables", $$"""
            {"op":"create_table","systemTypeId":{{run.SystemTypeId}},"segmentId":{{segment}},"name":"Rules",
             "rows":[{"nominalInches":0.5,"maxHorizontal":2},{"nominalInches":1,"maxHorizontal":10}]}
            """);
        // The edit sets the 1" row to 1, below the 1/2" row's 2, so the flow falls as the size
        // grows.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_pipe_sizing_tables", $$"""
            {"op":"edit_table","tableId":"{{made["table"]!["tableId"]!.GetValue<string>()}}","rows":[{"nominalInches":1,"maxHorizontal":1}]}
            """));
        Assert.Equal("TableRuleBroken", e.ErrorData!["kind"]!.GetValue<string>());
        Assert.Contains("must increase", e.Message);
    }

    [Fact]
    public async Task A_drawn_table_follows_the_project_options()
    {
        var (run, segment) = await CopperRun(900, 620);
        var made = await revit.Call("edit_pipe_sizing_tables", $$"""
            {"op":"create_table","systemTypeId":{{run.SystemTypeId}},"segmentId":{{segment}},"name":"Drawn","rows":[{"nominalInches":0.5,"maxHorizontal":2}]}
            """);
        var drawn = await revit.Call("edit_pipe_sizing_tables", $$$"""
            {"op":"insert_schedule","tableId":"{{{made["table"]!["tableId"]!.GetValue<string>()}}}","location":{"x":900,"y":700,"z":0}}
            """);
        // A count above zero shows the table was drawn.
        Assert.True(drawn["elementCount"]!.GetValue<int>() > 0);

        // The current width is read first, so the value set next is sure to differ from it.
        var options = await revit.Call("describe_project_options", """{"options":["pipeSizingTableFlowColumnWidth"]}""");
        double width = options["sections"]![0]!["options"]![0]!["value"]!.GetValue<double>();
        var set = await revit.Call("set_project_options", $$$"""{"values":{"pipeSizingTableFlowColumnWidth":{{{width + 0.5}}}}}""");
        // Changing the option redraws the tables already drawn, including the one inserted above.
        Assert.True(set["drawnTables"]!["redrawn"]!.GetValue<int>() >= 1);
        // 99 is past the 20-inch limit the options dialog applies, and the refusal comes back as a
        // SetValidation error.
        var bad = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("set_project_options", """{"values":{"pipeSizingTableFlowColumnWidth":99}}"""));
        Assert.Equal("SetValidation", bad.ErrorData!["kind"]!.GetValue<string>());
    }
}
