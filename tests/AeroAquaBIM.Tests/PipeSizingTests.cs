/*
 * Checks the pipe sizing, connector and linked-fixture tools over the shared session's pipe.
 * PipeTwoFixtures builds a small cold water run, two lavatories, a main and a branch teed into it,
 * and returns all its ids. Every test in the collection edits the same project, so each test
 * builds at its own y, 40 apart, and reads back only its own pipes through Row.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The pipe sizing tools on the Revit stand-in. Each test pipes its own two lavatories to a main, in a
/// corner of the model of its own, and reads back only its own pipes.</summary>
[Collection("Revit")]
public class PipeSizingTests(RevitSession revit)
{
    /// <summary>
    /// Main is the main's second pipe, the one the branch joins. Source is the piece split off it.
    /// Pipes holds every pipe of the run, Source included.
    /// </summary>
    internal sealed record Run(long FixtureA, long FixtureB, long Main, long Source, long[] Pipes, long SystemTypeId);

    // Two lavatories at (x, y) and (x + 10, y), their cold water connectors piped to a main 5 ft behind them that
    // runs on to an open end at x + 20: the source, the piece of the main the second lavatory's tee split off. The
    // system type comes from the fixtures' connectors.
    internal static async Task<Run> PipeTwoFixtures(RevitSession revit, double x, double y, string pipeType = "")
    {
        // First throws if no wall-hung lavatory symbol exists, so the test fails before anything
        // is placed.
        var symbol = (await revit.Call("list_family_symbols", """{"category":"OST_PlumbingFixtures"}"""))["symbols"]!.AsArray()
            .First(s => s!["familyName"]!.GetValue<string>() == "Lavatory - Wall Hung")!["symbolId"]!.GetValue<long>();
        var level = (await revit.Call("list_levels"))["levels"]!.AsArray().First(l => l!["name"]!.GetValue<string>() == "Level 1")!["id"]!.GetValue<long>();
        // For x = 500 and y = 500, the two requests place lavatories at (500, 500) and (510, 500)
        // on Level 1.
        var requests = new JsonArray(new[] { x, x + 10 }.Select(at => (JsonNode)new JsonObject
        {
            ["symbolId"] = symbol, ["levelId"] = level, ["location"] = new JsonObject { ["x"] = at, ["y"] = y, ["z"] = 0 },
        }).ToArray());
        var placed = await revit.Call("insert_family_instances_batch", new JsonObject { ["requests"] = requests }.ToJsonString());
        long a = placed["results"]![0]!["elementId"]!.GetValue<long>(), b = placed["results"]![1]!["elementId"]!.GetValue<long>();
        // The main runs from the first lavatory's connector 1 through (x - 0.25, y + 5) to (x +
        // 20, y + 5), all at z 1.75. pipeType is spliced in raw, so it must be empty or start with
        // a comma.
        var main = await revit.Call("insert_pipes", $$"""
            {"startElementId":{{a}},"startConnectorId":1,"points":[{"x":{{x - 0.25}},"y":{{y + 5}},"z":1.75},{"x":{{x + 20}},"y":{{y + 5}},"z":1.75}]{{pipeType}}}
            """);
        long[] mainPipes = main["pipes"]!.AsArray().Select(p => p!["elementId"]!.GetValue<long>()).ToArray();
        // The branch runs from the second lavatory to mainPipes[1] and tees into it. At x = 500 it
        // goes from (509.75, 500.75) to (509.75, 505).
        var branch = await revit.Call("insert_pipes", $$"""
            {"startElementId":{{b}},"startConnectorId":1,"points":[{"x":{{x + 9.75}},"y":{{y + 0.75}},"z":1.75},{"x":{{x + 9.75}},"y":{{y + 5}},"z":1.75}],"endElementId":{{mainPipes[1]}}{{pipeType}}}
            """);
        // OfType drops the connections without a splitNewId, and Single throws unless exactly one
        // join split a pipe.
        long source = branch["connections"]!.AsArray().Select(c => c!["splitNewId"]?.GetValue<long>()).OfType<long>().Single();
        long[] pipes = mainPipes.Concat(branch["pipes"]!.AsArray().Select(p => p!["elementId"]!.GetValue<long>())).Append(source).ToArray();
        return new Run(a, b, mainPipes[1], source, pipes, main["systemTypeId"]!.GetValue<long>());
    }

    /// <summary>
    /// Single throws if the pipe has no row or has more than one.
    /// </summary>
    static JsonNode Row(JsonNode sized, long pipeId) =>
        sized["pipes"]!.AsArray().Single(p => p!["pipeId"]!.GetValue<long>() == pipeId)!;

    [Fact]
    public async Task Size_pipes_reads_the_run_from_its_source_and_reports_each_pipe()
    {
        var run = await PipeTwoFixtures(revit, 500, 500);
        // No dryRun is sent, so the assertion below checks that sizing defaults to a dry run.
        var sized = await revit.Call("size_pipes", $$"""{"startElementId":{{run.Main}},"sourceElementId":{{run.Source}}}""");
        Assert.True(sized["dryRun"]!.GetValue<bool>());
        Assert.Equal(run.Source, sized["source"]!["elementId"]!.GetValue<long>());
        Assert.Equal(2, sized["fixtureCount"]!.GetValue<int>());
        // pipeCount must equal this run's own pipe count, so the walk from the source may not
        // stray into other tests' pipes.
        Assert.Equal(run.Pipes.Length, sized["pipeCount"]!.GetValue<int>());
        Assert.Equal("Fixture Units", sized["systemTypes"]![0]!["baseLoadUnit"]!.GetValue<string>());
        // No sizing table for these steel pipes: each keeps its size, and says why.
        Assert.All(run.Pipes, id => Assert.Equal("noTable", Row(sized, id)["governedBy"]!.GetValue<string>()));
        Assert.Contains("Dry run", sized["notes"]!.ToJsonString());
    }

    [Fact]
    public async Task Size_pipes_refuses_an_element_that_is_not_a_pipe()
    {
        var run = await PipeTwoFixtures(revit, 500, 540);
        // A lavatory id given where a pipe is expected is refused with kind NotAPipe.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("size_pipes", $$"""{"startElementId":{{run.FixtureA}}}"""));
        Assert.Equal("NotAPipe", e.ErrorData!["kind"]!.GetValue<string>());
    }

    [Fact]
    public async Task List_pipe_sizing_tables_gives_each_system_type_its_base_load_unit()
    {
        var listed = await revit.Call("list_pipe_sizing_tables", """{"includeRows":false}""");
        var coldWater = listed["systemTypes"]!.AsArray().Single(t => t!["name"]!.GetValue<string>() == "Domestic Cold Water")!;
        Assert.Equal("DomesticColdWater", coldWater["classification"]!.GetValue<string>());
        Assert.Equal("Fixture Units", coldWater["baseLoadUnit"]!.GetValue<string>());
        Assert.Contains("never from memory", listed["note"]!.GetValue<string>());
    }

    [Fact]
    public async Task Set_pipes_locks_a_size_that_size_pipes_then_keeps_and_refuses_a_missing_table()
    {
        var run = await PipeTwoFixtures(revit, 500, 580);
        var set = await revit.Call("set_pipes", $$"""{"pipeIds":[{{run.Main}}],"sizeLocked":true}""");
        Assert.Equal(new[] { run.Main }, set["changedPipeIds"]!.AsArray().Select(x => x!.GetValue<long>()));
        var sized = await revit.Call("size_pipes", $$"""{"startElementId":{{run.Main}},"sourceElementId":{{run.Source}}}""");
        // The lock set just before outranks the missing table, so this pipe reports locked rather
        // than noTable.
        Assert.Equal("locked", Row(sized, run.Main)["governedBy"]!.GetValue<string>());
        Assert.True(Row(sized, run.Main)["sizeLocked"]!.GetValue<bool>());

        // An unknown sizing table id is refused, and the kind comes back in ErrorData.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("set_pipes", $$"""{"pipeIds":[{{run.Main}}],"sizingTableId":"no-such-table"}"""));
        Assert.Equal("TableNotFound", e.ErrorData!["kind"]!.GetValue<string>());
    }

    [Fact]
    public async Task Get_connectors_reports_a_fixture_connector_with_its_loads_and_what_it_is_joined_to()
    {
        var run = await PipeTwoFixtures(revit, 500, 620);
        var read = await revit.Call("get_connectors", $$"""{"elementIds":[{{run.FixtureB}}]}""");
        // The second lavatory's cold water connector is the one the branch starts from, so it
        // should read as connected.
        var cold = read["results"]![0]!["connectors"]!.AsArray().Single(c => c!["description"]!.GetValue<string>() == "Cold Water")!;
        Assert.Equal("DomesticColdWater", cold["systemType"]!.GetValue<string>());
        Assert.True(cold["isConnected"]!.GetValue<bool>());
        Assert.NotNull(cold["resolvedLoads"]);
    }

    [Fact]
    public async Task Check_linked_fixtures_without_links_counts_the_fixtures_as_the_engineers_own()
    {
        await PipeTwoFixtures(revit, 500, 660);
        var checkd = await revit.Call("check_linked_fixtures");
        Assert.Empty(checkd["links"]!.AsArray());
        // The check uses Contains rather than a count, because other tests in the shared project
        // leave their own lavatories behind.
        Assert.Contains(checkd["engineerFixtures"]!.AsArray(), f => f!["family"]!.GetValue<string>() == "Lavatory - Wall Hung");
    }

    [Fact]
    public async Task Edit_linked_fixtures_unlinks_nothing_from_an_unlinked_fixture_and_refuses_a_pipe()
    {
        var run = await PipeTwoFixtures(revit, 500, 700);
        var unlinked = await revit.Call("edit_linked_fixtures", $$"""{"op":"unlink","standInIds":[{{run.FixtureA}}]}""");
        // Unlinking a fixture that has no link still answers, and the reply names the fixture's id
        // somewhere.
        Assert.Contains(run.FixtureA.ToString(), unlinked.ToJsonString());
        var e = await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("edit_linked_fixtures", $$"""{"op":"accept","standInIds":[{{run.Main}}]}"""));
        Assert.Equal("NotAFixture", e.ErrorData!["kind"]!.GetValue<string>());
    }
}
