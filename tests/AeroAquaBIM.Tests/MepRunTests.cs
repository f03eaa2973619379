/*
 * Drives the pipe and duct run tools through the shared RevitSession and checks what they answer.
 * Each test builds its JSON arguments as raw strings, sends them with revit.Call, and reads
 * element ids, connection lists, sizes and fitting kinds back out of the returned JsonNode. Id
 * looks up template ids by name through the listing tools. Pipes and Ducts draw on Level 1 with a
 * fixed system type, and Ids and Joined pull ids out of the results. Each test draws at its own y
 * offset so that its runs never touch another test's runs. Refusals are checked by the Kind on the
 * RevitPipeException that revit.Call throws.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The MEP run tools on the Revit stand-in: pipe and duct runs, their fittings, splits, accessories,
/// terminals, caps, flex runs and placeholders. Each test draws its own runs, apart from the others'.</summary>
[Collection("Revit")]
public class MepRunTests(RevitSession revit)
{
    // The template's MEP types, levels and family types by "Kind:Name", read off the tools that list them.
    async Task<long> Id(string key)
    {
        // The key is split at its first colon, so "PipingSystemType:Domestic Cold Water" gives the
        // kind "PipingSystemType" and the name "Domestic Cold Water". A key without a colon makes
        // IndexOf return -1, and the slicing then throws instead of returning an id.
        string kind = key[..key.IndexOf(':')], name = key[(key.IndexOf(':') + 1)..];
        // Picks the first entry whose "name" equals name exactly and reads its idKey as a long.
        // First throws when nothing matches, so a misspelled name fails the test at lookup rather
        // than later.
        static long Named(JsonNode list, string idKey, string name) =>
            list.AsArray().First(t => t!["name"]!.GetValue<string>() == name)![idKey]!.GetValue<long>();
        // Each listed kind maps to the tool that lists it and to that list's id field.
        // MechanicalSystemType and DuctType both call list_duct_types but read different arrays.
        // Any other kind, such as "Type", falls through to list_family_symbols filtered by the
        // name and takes the first symbol's id; the kind text itself is then ignored.
        return kind switch
        {
            "PipingSystemType" => Named((await revit.Call("list_piping_types"))["pipingSystemTypes"]!, "systemTypeId", name),
            "MechanicalSystemType" => Named((await revit.Call("list_duct_types"))["mechanicalSystemTypes"]!, "systemTypeId", name),
            "DuctType" => Named((await revit.Call("list_duct_types"))["ductTypes"]!, "ductTypeId", name),
            "Level" => Named((await revit.Call("list_levels"))["levels"]!, "id", name),
            _ => (await revit.Call("list_family_symbols", $$"""{"familyNameFilter":"{{name}}","detail":"ids"}"""))["symbols"]![0]!["symbolId"]!.GetValue<long>(),
        };
    }

    /// <summary>
    /// Draws through the JSON points array on Level 1 in Domestic Cold Water. extra is spliced
    /// straight after levelId, so it must begin with a comma, as in ","diameter":2". The empty
    /// default leaves every other setting to the tool.
    /// </summary>
    async Task<JsonNode> Pipes(string points, string extra = "")
    {
        // Both ids are looked up again on every call, which costs two listing calls per run drawn.
        long dcw = await Id("PipingSystemType:Domestic Cold Water"), level = await Id("Level:Level 1");
        // The $$ raw string interpolates only with doubled braces, so single braces stay literal
        // JSON.
        return await revit.Call("insert_pipes", $$"""{"points":{{points}},"systemTypeId":{{dcw}},"levelId":{{level}}{{extra}}}""");
    }

    /// <summary>
    /// Does the same as Pipes, but in Supply Air through insert_ducts.
    /// </summary>
    async Task<JsonNode> Ducts(string points, string extra = "")
    {
        long sa = await Id("MechanicalSystemType:Supply Air"), level = await Id("Level:Level 1");
        return await revit.Call("insert_ducts", $$"""{"points":{{points}},"systemTypeId":{{sa}},"levelId":{{level}}{{extra}}}""");
    }

    /// <summary>
    /// Reads each entry's elementId from run[key], such as "pipes" or "ducts", keeping the tool's
    /// order.
    /// </summary>
    static long[] Ids(JsonNode run, string key) => run[key]!.AsArray().Select(p => p!["elementId"]!.GetValue<long>()).ToArray();
    /// <summary>
    /// Gives the ids joined at one end ("start" or "end") of a record's connectedTo; an empty array
    /// means that end is open.
    /// </summary>
    static long[] Joined(JsonNode rec, string end) => rec["connectedTo"]![end]!.AsArray().Select(x => x!.GetValue<long>()).ToArray();

    [Fact]
    public async Task Insert_pipes_draws_three_pipes_joined_by_two_elbows_in_one_system()
    {
        // Four points make three 2-inch segments with two right-angle bends, at (20,0) and
        // (20,15).
        var run = await Pipes("""[{"x":0,"y":0,"z":10},{"x":20,"y":0,"z":10},{"x":20,"y":15,"z":10},{"x":35,"y":15,"z":10}]""", ""","diameter":2""");
        var pipes = run["pipes"]!.AsArray();
        var elbows = run["fittings"]!.AsArray().Select(f => f!["fittingId"]!.GetValue<long>()).ToArray();
        Assert.Equal(3, pipes.Count);
        Assert.Equal(new[] { "elbow", "elbow" }, run["fittings"]!.AsArray().Select(f => f!["kind"]!.GetValue<string>()));
        // Each bend: the pipes on both sides end at the same elbow; the run's two ends are open.
        Assert.Equal(Joined(pipes[0]!, "end"), Joined(pipes[1]!, "start"));
        Assert.Equal(Joined(pipes[1]!, "end"), Joined(pipes[2]!, "start"));
        // The fitting ids come back in run order: the first fitting sits at the first pipe's end,
        // and the second at the second pipe's end.
        Assert.Equal(elbows, new[] { Joined(pipes[0]!, "end").Single(), Joined(pipes[1]!, "end").Single() });
        Assert.Empty(Joined(pipes[0]!, "start"));
        Assert.Empty(Joined(pipes[2]!, "end"));
        // All three pipes report one systemId, so the run forms a single system.
        Assert.Single(pipes.Select(p => p!["systemId"]!.GetValue<long>()).Distinct());
        // The elbow check that follows uses this 2-inch diameter: 1.5 × 2 in = 3 in = 0.25 ft, so
        // the first pipe stops at x 19.75 rather than at the corner at 20.
        Assert.All(pipes, p => Assert.Equal(2.0, p!["diameter"]!["value"]!.GetValue<double>()));
        // The elbow takes its room out of the pipes: 1.5 x 2" radius at a right angle.
        Assert.Equal(19.75, pipes[0]!["end"]!["x"]!.GetValue<double>(), 6);
    }

    [Fact]
    public async Task Insert_ducts_draws_a_rectangular_run_with_its_elbows()
    {
        // Width and height are in inches. Three points give two 14 × 10 ducts and one elbow at
        // (20,200).
        var run = await Ducts("""[{"x":0,"y":200,"z":9},{"x":20,"y":200,"z":9},{"x":20,"y":220,"z":9}]""", ""","width":14,"height":10""");
        var ducts = run["ducts"]!.AsArray();
        Assert.Equal(2, ducts.Count);
        Assert.Equal("Rectangular Elbow - Radius", run["fittings"]![0]!["familyName"]!.GetValue<string>());
        Assert.Equal(Joined(ducts[0]!, "end"), Joined(ducts[1]!, "start"));
        // The shape and both sizes are read back off the first duct as one tuple.
        Assert.Equal(("rectangular", 14.0, 10.0), (ducts[0]!["shape"]!.GetValue<string>(),
            ducts[0]!["width"]!["value"]!.GetValue<double>(), ducts[0]!["height"]!["value"]!.GetValue<double>()));
    }

    [Fact]
    public async Task Set_ducts_resizes_a_duct_and_places_its_elbows_again()
    {
        // Three ducts: the middle one, ducts[1], meets an elbow at each end.
        var ducts = Ids(await Ducts("""[{"x":0,"y":300,"z":9},{"x":20,"y":300,"z":9},{"x":20,"y":320,"z":9},{"x":40,"y":320,"z":9}]""", ""","width":14,"height":10"""), "ducts");
        // Only the middle duct is resized. "response":"full" is what makes the answer carry the
        // per-duct "after" record read below.
        var set = await revit.Call("set_ducts", $$"""{"ductIds":[{{ducts[1]}}],"width":18,"height":12,"response":"full"}""");
        // Both elbows touching the resized duct are placed again, one at each of its ends.
        Assert.Equal(2, set["refittedFittings"]!.AsArray().Count);
        var after = set["ducts"]![0]!["after"]!;
        Assert.Equal(18.0, after["width"]!["value"]!.GetValue<double>());
        // After the refit the duct is still joined once at each end, 1 + 1 = 2.
        Assert.Equal(2, Joined(after, "start").Length + Joined(after, "end").Length);
    }

    [Fact]
    public async Task Split_run_leaves_two_pieces_joined_by_a_union()
    {
        var pipe = Ids(await Pipes("""[{"x":0,"y":400,"z":10},{"x":20,"y":400,"z":10}]"""), "pipes")[0];
        // The 20 ft pipe is split 8 ft from its start at x 0, giving pieces of 8 ft and 12 ft.
        var split = await revit.Call("split_run", $$"""{"elementId":{{pipe}},"distanceFromStart":8}""");
        Assert.Equal("union", split["joint"]!.GetValue<string>());
        long union = split["fitting"]!["fittingId"]!.GetValue<long>();
        var pieces = split["pipes"]!.AsArray();
        // The union is the only element at the first piece's end and at the second piece's start.
        Assert.Equal(new[] { union }, Joined(pieces[0]!, "end"));
        Assert.Equal(new[] { union }, Joined(pieces[1]!, "start"));
        Assert.Equal(8.0, pieces[0]!["lengthFeet"]!.GetValue<double>(), 6);
    }

    [Fact]
    public async Task Insert_inline_accessory_puts_a_valve_between_two_pieces_of_the_pipe()
    {
        var pipe = Ids(await Pipes("""[{"x":0,"y":500,"z":10},{"x":20,"y":500,"z":10}]"""), "pipes")[0];
        // "Type:Gate Valve" takes Id's family-symbol branch. The valve goes 7 ft along a pipe that
        // starts at x 0 and runs along x.
        var valve = await revit.Call("insert_inline_accessory", $$"""{"curveId":{{pipe}},"symbolId":{{await Id("Type:Gate Valve")}},"distanceFromStart":7}""");
        long id = valve["accessoryId"]!.GetValue<long>();
        var pieces = valve["pipes"]!.AsArray();
        Assert.Equal(new[] { id }, Joined(pieces[0]!, "end"));
        Assert.Equal(new[] { id }, Joined(pieces[1]!, "start"));
        // Because the pipe starts at the origin and runs along x, the valve's point has x equal to
        // the 7 ft distance.
        Assert.Equal(7.0, valve["point"]!["x"]!.GetValue<double>(), 6);
    }

    [Fact]
    public async Task Cap_open_ends_caps_the_run_ends_and_skips_a_pipe_with_none()
    {
        // Three pipes with two elbows; the only open ends are the first pipe's start and the last
        // pipe's end.
        var pipes = Ids(await Pipes("""[{"x":0,"y":600,"z":10},{"x":20,"y":600,"z":10},{"x":20,"y":615,"z":10},{"x":35,"y":615,"z":10}]"""), "pipes");
        // An ordinary interpolated string: the doubled braces are literal JSON braces, and the ids
        // are comma-joined into the array.
        var capped = await revit.Call("cap_open_ends", $"{{\"elementIds\":[{string.Join(",", pipes)}]}}");
        // Two caps, one for each open end; the middle pipe's ends both meet elbows.
        Assert.Equal(2, capped["cappedCount"]!.GetValue<int>());
        Assert.All(capped["caps"]!.AsArray(), c => Assert.Equal("Cap - Generic", c!["familyName"]!.GetValue<string>()));
        // The middle pipe is reported as skipped with the reason text "no open end".
        Assert.Equal((pipes[1], "no open end"), (capped["skipped"]![0]!["elementId"]!.GetValue<long>(), capped["skipped"]![0]!["reason"]!.GetValue<string>()));
        // The ends are now joined, so a second call has nothing to cap.
        Assert.Equal(0, (await revit.Call("cap_open_ends", $"{{\"elementIds\":[{pipes[0]}]}}"))["cappedCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task Cap_open_ends_caps_a_duct_with_a_cap_of_its_shape()
    {
        // A single duct drawn with no type or size has two open ends, and both are capped.
        var duct = Ids(await Ducts("""[{"x":0,"y":700,"z":9},{"x":20,"y":700,"z":9}]"""), "ducts")[0];
        var capped = await revit.Call("cap_open_ends", $"{{\"elementIds\":[{duct}]}}");
        Assert.Equal(2, capped["cappedCount"]!.GetValue<int>());
        // The test expects a rectangular endcap for a duct drawn without a type given.
        Assert.All(capped["caps"]!.AsArray(), c => Assert.Equal("Rectangular Endcap", c!["familyName"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Insert_air_terminal_on_duct_joins_a_diffuser_under_the_duct()
    {
        // The duct's centreline is at z 9 ft, and it is 14 in wide and 10 in high.
        var duct = Ids(await Ducts("""[{"x":0,"y":800,"z":9},{"x":20,"y":800,"z":9}]""", ""","width":14,"height":10"""), "ducts")[0];
        var term = await revit.Call("insert_air_terminal_on_duct", $$"""{"ductId":{{duct}},"symbolId":{{await Id("Type:Supply Diffuser")}},"distanceFromStart":8}""");
        // The terminal's first connection is the duct itself. For the z check below, 10 in halves
        // to 5 in = 5/12 ft, so the connector sits near z 8.5833, compared to 5 places.
        Assert.Equal(duct, term["connectedTo"]![0]!["elementId"]!.GetValue<long>());
        // On the bottom face: half the duct's 10" height under its centreline.
        Assert.Equal(9 - 5.0 / 12, term["connectorPoint"]!["z"]!.GetValue<double>(), 5);

        // Placing the same diffuser on the duct's left face, at 4 ft, is refused with the kind
        // NotWorkPlaneBased.
        long diffuser = await Id("Type:Supply Diffuser");
        var side = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("insert_air_terminal_on_duct",
            $$"""{"ductId":{{duct}},"symbolId":{{diffuser}},"distanceFromStart":4,"face":"left"}"""));
        Assert.Equal("NotWorkPlaneBased", side.Kind);
    }

    [Fact]
    public async Task Connect_runs_tees_a_branch_into_the_middle_of_a_main()
    {
        // The main is a 2-inch pipe, 30 ft long, along y 900.
        var main = Ids(await Pipes("""[{"x":0,"y":900,"z":10},{"x":30,"y":900,"z":10}]""", ""","diameter":2"""), "pipes")[0];
        // The 1-inch branch runs down at x 12 and stops 0.5 ft short of the main's centreline.
        var branch = Ids(await Pipes("""[{"x":12,"y":915,"z":10},{"x":12,"y":900.5,"z":10}]""", ""","diameter":1"""), "pipes")[0];
        var tee = await revit.Call("connect_runs", $$"""{"elementId":{{branch}},"targetId":{{main}}}""");
        Assert.Equal("tee", tee["kind"]!.GetValue<string>());
        long fitting = tee["fitting"]!["fittingId"]!.GetValue<long>();
        // The branch's end, the main's end and the start of the new piece all meet the one tee, so
        // the main is cut in two at x 12.
        Assert.Equal(new[] { fitting }, Joined(tee["run"]!, "end"));
        Assert.Equal(new[] { fitting }, Joined(tee["targetRun"]!, "end"));
        Assert.Equal(new[] { fitting }, Joined(tee["splitNewRun"]!, "start"));
    }

    [Fact]
    public async Task Resize_fittings_places_a_pipes_elbows_again()
    {
        // Two pipes with one elbow at (20,1000).
        var pipes = Ids(await Pipes("""[{"x":0,"y":1000,"z":10},{"x":20,"y":1000,"z":10},{"x":20,"y":1015,"z":10}]"""), "pipes");
        // Only the first pipe is named; the elbow at its end is what gets placed again.
        var refit = await revit.Call("resize_fittings", $"{{\"elementIds\":[{pipes[0]}]}}");
        var placed = Assert.Single(refit["refitted"]!.AsArray())!;
        Assert.Equal("elbow", placed["kind"]!.GetValue<string>());
        // The old and new fitting ids differ, so the elbow is replaced rather than kept.
        Assert.NotEqual(placed["oldFittingId"]!.GetValue<long>(), placed["newFittingId"]!.GetValue<long>());
        Assert.Empty(refit["skipped"]!.AsArray());
    }

    [Fact]
    public async Task Placeholders_convert_to_pipes_joined_by_an_elbow()
    {
        // Placeholders are drawn without fittings.
        var run = await Pipes("""[{"x":0,"y":1100,"z":10},{"x":20,"y":1100,"z":10},{"x":20,"y":1115,"z":10}]""", ""","placeholder":true""");
        var ids = Ids(run, "pipes");
        Assert.Empty(run["fittings"]!.AsArray());
        // The first placeholder's end is joined directly to the second placeholder.
        Assert.Equal(new[] { ids[1] }, Joined(run["pipes"]![0]!, "end"));
        var conv = await revit.Call("convert_pipe_placeholders", $"{{\"pipeIds\":[{ids[0]},{ids[1]}]}}");
        Assert.Equal(2, conv["placeholders"]!.GetValue<int>());
        // Once real, the two are joined through a fitting, not to each other.
        var split = await revit.Call("split_run", $$"""{"elementId":{{ids[0]}},"distanceFromStart":5}""");
        Assert.DoesNotContain(ids[1], Joined(split["pipes"]![1]!, "end"));
        Assert.Single(Joined(split["pipes"]![1]!, "end"));
    }

    [Fact]
    public async Task Flex_pipe_and_flex_duct_join_the_open_ends_they_start_and_end_at()
    {
        // Pipe a ends at (10,1200), and pipe b starts 5 ft further along x and 5 ft over in y, at
        // (15,1205).
        var a = Ids(await Pipes("""[{"x":0,"y":1200,"z":10},{"x":10,"y":1200,"z":10}]"""), "pipes")[0];
        var b = Ids(await Pipes("""[{"x":15,"y":1205,"z":10},{"x":25,"y":1205,"z":10}]"""), "pipes")[0];
        // The flex pipe runs from a's open end, through the one given point, to b's open end.
        var flex = await revit.Call("insert_flex_pipe", $$"""{"startElementId":{{a}},"endElementId":{{b}},"points":[{"x":12,"y":1202,"z":10}]}""");
        // The connections come back in the order start element, then end element.
        Assert.Equal(new[] { a, b }, flex["connections"]!.AsArray().Select(c => c!["elementId"]!.GetValue<long>()));
        // Neither pipe was given a diameter, and the flex pipe reports 1 inch.
        Assert.Equal(1.0, flex["diameter"]!["value"]!.GetValue<double>());

        // A duct of the "Taps" type, given a 12-inch diameter; the test expects round for it
        // below.
        var duct = Ids(await Ducts("""[{"x":0,"y":1300,"z":9},{"x":10,"y":1300,"z":9}]""", $$""","ductTypeId":{{await Id("DuctType:Taps")}},"diameter":12"""), "ducts")[0];
        // Only a start element is given, so the flex duct ends free at the single point.
        var flexDuct = await revit.Call("insert_flex_duct", $$"""{"startElementId":{{duct}},"points":[{"x":15,"y":1303,"z":9}]}""");
        // The flex duct takes the duct's round shape and its 12-inch size.
        Assert.Equal(("round", 12.0), (flexDuct["shape"]!.GetValue<string>(), flexDuct["diameter"]!["value"]!.GetValue<double>()));
        Assert.Equal(duct, flexDuct["connections"]![0]!["elementId"]!.GetValue<long>());
    }

    [Fact]
    public async Task Duct_placeholders_convert_with_their_elbow()
    {
        var ids = Ids(await Ducts("""[{"x":0,"y":1400,"z":9},{"x":20,"y":1400,"z":9},{"x":20,"y":1420,"z":9}]""", ""","placeholder":true"""), "ducts");
        // The converted ids are reported in the same order they were given.
        var conv = await revit.Call("convert_duct_placeholders", $"{{\"ductIds\":[{ids[0]},{ids[1]}]}}");
        Assert.Equal(new[] { ids[0], ids[1] }, conv["converted"]!.AsArray().Select(x => x!.GetValue<long>()));
    }

    // A level, a type or a system type that is not there answers its own refusal, before anything is drawn.
    [Fact]
    public async Task Runs_naming_a_missing_level_or_type_are_refused_by_kind()
    {
        // One 20 ft line is shared by every refused call below.
        const string line = """[{"x":0,"y":1500,"z":10},{"x":20,"y":1500,"z":10}]""";
        // The ids are resolved before the assertions, so each throwing lambda makes only the one
        // tool call under test.
        long dcw = await Id("PipingSystemType:Domestic Cold Water"), taps = await Id("DuctType:Taps"), san = await Id("PipingSystemType:Sanitary");
        // A levelId that the tool does not find to be a level is refused as NotALevel.
        Assert.Equal("NotALevel", (await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("insert_pipes", $$"""{"points":{{line}},"systemTypeId":{{dcw}},"levelId":1}"""))).Kind);
        // Passing a duct type's id as pipeTypeId is refused as NotAPipeType.
        Assert.Equal("NotAPipeType", (await Assert.ThrowsAsync<RevitPipeException>(() =>
            Pipes(line, $$""","pipeTypeId":{{taps}}"""))).Kind);
        // A piping system type, Sanitary, is refused by insert_ducts.
        Assert.Equal("NotAMechanicalSystemType", (await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("insert_ducts", $$"""{"points":{{line}},"systemTypeId":{{san}}}"""))).Kind);
        // Points alone, with no system type and no start element, are refused as
        // SystemTypeRequired.
        Assert.Equal("SystemTypeRequired", (await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("insert_pipes", $$"""{"points":{{line}}}"""))).Kind);
    }

    [Fact]
    public async Task Sizes_the_type_does_not_have_are_refused()
    {
        const string line = """[{"x":0,"y":1600,"z":10},{"x":20,"y":1600,"z":10}]""";
        // 2.2 in is not a size of the type, and the message lists the sizes around it: 1.5, 2 and
        // 2.5.
        var size = await Assert.ThrowsAsync<RevitPipeException>(() => Pipes(line, ""","diameter":2.2"""));
        Assert.Equal("SizeNotAvailable", size.Kind);
        Assert.Contains("1.5, 2, 2.5", size.Message);
        // A round diameter on a duct drawn without a type is refused as not fitting its shape.
        Assert.Equal("SizeDoesNotFitShape", (await Assert.ThrowsAsync<RevitPipeException>(() => Ducts(line, ""","diameter":12"""))).Kind);
    }

    [Fact]
    public async Task A_split_or_an_accessory_at_a_runs_end_is_refused()
    {
        var pipe = Ids(await Pipes("""[{"x":0,"y":1700,"z":10},{"x":20,"y":1700,"z":10}]"""), "pipes")[0];
        // The $$$ delimiter needs triple braces to interpolate, which leaves the nested object's
        // closing "}}" literal. A point 0.05 ft from the start counts as being at the run's end.
        Assert.Equal("SplitAtEnd", (await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("split_run", $$$"""{"elementId":{{{pipe}}},"point":{"x":0.05,"y":1700,"z":10}}"""))).Kind);
        // The lambda is async because the valve's symbol id is awaited inside it. A valve 0.2 ft
        // from the start is refused as not fitting.
        Assert.Equal("AccessoryDoesNotFit", (await Assert.ThrowsAsync<RevitPipeException>(async () =>
            await revit.Call("insert_inline_accessory", $$"""{"curveId":{{pipe}},"symbolId":{{await Id("Type:Gate Valve")}},"distanceFromStart":0.2}"""))).Kind);
        // The refused accessory left the pipe whole.
        var split = await revit.Call("split_run", $$"""{"elementId":{{pipe}},"distanceFromStart":10}""");
        // A whole 20 ft pipe split at 10 ft leaves 10 ft for the second piece, so any cut left
        // behind by the refused valve would change this length.
        Assert.Equal(10.0, split["pipes"]![1]!["lengthFeet"]!.GetValue<double>(), 6);
    }

    [Fact]
    public async Task A_fitting_that_does_not_fit_its_legs_is_refused_with_the_room_it_needs()
    {
        // The first leg is 0.2 ft long. At 1.5 × 4 in = 6 in = 0.5 ft, a 4-inch elbow needs more
        // room than that leg gives.
        var err = await Assert.ThrowsAsync<RevitPipeException>(() =>
            Pipes("""[{"x":0,"y":1800,"z":10},{"x":0.2,"y":1800,"z":10},{"x":0.2,"y":1810,"z":10}]""", ""","diameter":4"""));
        Assert.Equal("LegTooShort", err.Kind);
        // The error's ErrorData names the fitting kind that did not fit.
        Assert.Equal("elbow", err.ErrorData!["fittingKind"]!.GetValue<string>());
    }
}
