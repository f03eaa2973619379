/*
 * Tests the listing, system and settings tools through the shared RevitSession, reading their JSON
 * answers and RevitPipeException kinds. SystemType, Level1 and Segment look up template ids and
 * records by exact name. Pipes draws a two-pipe, one-elbow run at a chosen y. The settings tests
 * chain calls: one makes a segment, fluid, type or copy, a later call edits or describes it, and a
 * listing confirms the change. Names beginning with "Test" keep the tests' own types apart from
 * the template's. Several tests feed one tool's returned id straight into the next call, so the
 * order of calls inside a test matters.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The MEP system, type and settings tools on the Revit stand-in: listing the template's types, segments,
/// fluids and insulation; making, describing, editing and moving systems; and edit_mep_settings' ops. Each test
/// draws its own runs (at y 3000 and beyond) and makes its own types, apart from the others'.</summary>
[Collection("Revit")]
public class MepSystemsTests(RevitSession revit)
{
    /// <summary>
    /// Looks only among piping system types, so a duct system type name makes First throw.
    /// </summary>
    async Task<long> SystemType(string name) =>
        (await revit.Call("list_piping_types"))["pipingSystemTypes"]!.AsArray()
            .First(t => t!["name"]!.GetValue<string>() == name)!["systemTypeId"]!.GetValue<long>();

    /// <summary>
    /// Finds the level by its exact name "Level 1" and returns its id.
    /// </summary>
    async Task<long> Level1() =>
        (await revit.Call("list_levels"))["levels"]!.AsArray().First(l => l!["name"]!.GetValue<string>() == "Level 1")!["id"]!.GetValue<long>();

    /// <summary>
    /// includeSizes is passed so that the returned segment carries the "sizes" that Nominals reads.
    /// </summary>
    async Task<JsonNode> Segment(string name) =>
        (await revit.Call("list_pipe_segments", """{"includeSizes":true}"""))["segments"]!.AsArray().First(s => s!["name"]!.GetValue<string>() == name)!;

    /// <summary>
    /// Draws from (0,y) to (20,y) to (20,y+15) in Domestic Cold Water. At y 3000 this gives two
    /// pipes and one elbow at (20,3000).
    /// </summary>
    async Task<JsonNode> Pipes(double y, string extra = "")
    {
        long dcw = await SystemType("Domestic Cold Water"), level = await Level1();
        // The y value is interpolated into the JSON through the double's default formatting.
        return await revit.Call("insert_pipes", $$"""{"points":[{"x":0,"y":{{y}},"z":10},{"x":20,"y":{{y}},"z":10},{"x":20,"y":{{y + 15}},"z":10}],"systemTypeId":{{dcw}},"levelId":{{level}}{{extra}}}""");
    }

    /// <summary>
    /// Gives the pipe element ids in the order the run lists them.
    /// </summary>
    static long[] PipeIds(JsonNode run) => run["pipes"]!.AsArray().Select(p => p!["elementId"]!.GetValue<long>()).ToArray();
    /// <summary>
    /// Gives each size's nominal value, in the segment's listed order.
    /// </summary>
    static double[] Nominals(JsonNode segment) => segment["sizes"]!.AsArray().Select(s => s!["nominal"]!["value"]!.GetValue<double>()).ToArray();

    [Fact]
    public async Task List_piping_types_lists_the_template_pipe_types_with_segment_sizes_and_fittings()
    {
        var types = await revit.Call("list_piping_types");
        // "Standard" is expected to be the default pipe type.
        var standard = types["pipeTypes"]!.AsArray().First(t => t!["name"]!.GetValue<string>() == "Standard")!;
        Assert.True(standard["isDefault"]!.GetValue<bool>());
        Assert.Equal("Carbon Steel - Schedule 40", standard["segments"]![0]!["name"]!.GetValue<string>());
        // The type's sizes include the half-inch size.
        Assert.Contains(0.5, standard["sizes"]!["values"]!.AsArray().Select(v => v!.GetValue<double>()));
        Assert.Equal("Elbow - Generic", standard["fittings"]!["elbow"]!["familyName"]!.GetValue<string>());
        Assert.Contains("Sanitary", types["pipingSystemTypes"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
    }

    [Fact]
    public async Task List_pipe_segments_lists_each_segment_with_its_material_schedule_and_sizes()
    {
        // The segment's name joins its material and schedule: "Copper" and "L".
        var copper = await Segment("Copper - L");
        Assert.Equal("Copper", copper["material"]!["name"]!.GetValue<string>());
        Assert.Equal("L", copper["schedule"]!["name"]!.GetValue<string>());
        // The first listed size's outside diameter is compared to 6 places.
        Assert.Equal(0.625, copper["sizes"]![0]!["outside"]!["value"]!.GetValue<double>(), 6);
        // The roughness value comes from a separate record, Carbon Steel - Schedule 40.
        Assert.Equal(0.0018, (await Segment("Carbon Steel - Schedule 40"))["roughness"]!["value"]!.GetValue<double>(), 6);
    }

    [Fact]
    public async Task List_duct_types_gives_the_shapes_and_with_include_sizes_the_duct_sizes()
    {
        // Only with includeSizes does the answer carry ductSizes, keyed by shape.
        var ducts = await revit.Call("list_duct_types", """{"includeSizes":true}""");
        var shapes = ducts["ductTypes"]!.AsArray().Select(t => t!["shape"]!.GetValue<string>()).ToList();
        Assert.Contains("round", shapes);
        Assert.Contains("rectangular", shapes);
        Assert.Contains(12.0, ducts["ductSizes"]!["round"]!["values"]!.AsArray().Select(v => v!.GetValue<double>()));
        Assert.Contains("Supply Air", ducts["mechanicalSystemTypes"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
    }

    [Fact]
    public async Task List_fluid_types_gives_each_fluids_temperature_rows()
    {
        // Water is expected to be marked as in use.
        var water = (await revit.Call("list_fluid_types"))["fluidTypes"]!.AsArray().First(f => f!["name"]!.GetValue<string>() == "Water")!;
        Assert.True(water["inUse"]!.GetValue<bool>());
        var first = water["temperatures"]![0]!;
        // The first temperature row's value is compared together with its unit string.
        Assert.Equal((39.2, "°F"), (first["temperature"]!["value"]!.GetValue<double>(), first["temperature"]!["unit"]!.GetValue<string>()));
        Assert.Equal(1.568, first["viscosity"]!["value"]!.GetValue<double>(), 3);
    }

    [Fact]
    public async Task List_insulation_types_lists_pipe_and_duct_insulation_and_lining()
    {
        var types = await revit.Call("list_insulation_types");
        // The first entry in each of the three insulation and lining lists is named Fiberglass.
        foreach (var key in new[] { "pipeInsulationTypes", "ductInsulationTypes", "ductLiningTypes" })
            Assert.Equal("Fiberglass", types[key]![0]!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task Describe_routing_preferences_gives_each_group_its_rules_in_order()
    {
        // Routing preferences are looked up by the pipe type's pipeTypeId, passed as curveTypeId.
        long standard = (await revit.Call("list_piping_types"))["pipeTypes"]!.AsArray().First(t => t!["name"]!.GetValue<string>() == "Standard")!["pipeTypeId"]!.GetValue<long>();
        var rp = await revit.Call("describe_routing_preferences", $$"""{"curveTypeId":{{standard}}}""");
        Assert.Equal("tee", rp["preferredJunction"]!.GetValue<string>());
        Assert.Equal("Tee - Generic: Standard", rp["groups"]!["junctions"]![0]!["partName"]!.GetValue<string>());
        // A junction rule with no size limit gives maxSize as the string "all".
        Assert.Equal("all", rp["groups"]!["junctions"]![0]!["maxSize"]!.GetValue<string>());
        // A segment rule gives maxSize as a value object, here 12.
        Assert.Equal(12.0, rp["groups"]!["segments"]![0]!["maxSize"]!["value"]!.GetValue<double>());
    }

    [Fact]
    public async Task Edit_mep_settings_pipe_segment_makes_a_segment_and_adds_a_size_list_pipe_segments_then_shows()
    {
        // Reuses Copper - L's material, so the new segment differs from it only by schedule.
        long copper = (await Segment("Copper - L"))["material"]!["id"]!.GetValue<long>();
        // A material plus the schedule name "K" makes the segment "Copper - K". This size is given
        // with the *Inches keys.
        var made = await revit.Call("edit_mep_settings", $$"""{"op":"pipe_segment","materialId":{{copper}},"scheduleName":"K","addSizes":[{"nominalInches":1,"insideInches":0.995,"outsideInches":1.125}]}""");
        long segment = made["after"]!["segmentId"]!.GetValue<long>();
        Assert.Equal("Copper - K", made["after"]!["name"]!.GetValue<string>());

        // The second call names the new segment by segmentId and adds a size with the plain
        // nominal, inside and outside keys.
        await revit.Call("edit_mep_settings", $$"""{"op":"pipe_segment","segmentId":{{segment}},"addSizes":[{"nominal":2,"inside":1.959,"outside":2.125}]}""");
        var listed = (await revit.Call("list_pipe_segments", $$"""{"segmentIds":[{{segment}}]}"""))["segments"]![0]!;
        // Both sizes are listed in nominal order, 1 then 2, so both key spellings were taken.
        Assert.Equal(new[] { 1.0, 2.0 }, Nominals(listed));
        Assert.Equal(1.959, listed["sizes"]![1]!["inside"]!["value"]!.GetValue<double>(), 6);
    }

    [Fact]
    public async Task Edit_mep_settings_fluid_type_adds_a_temperature_and_keeps_a_row_a_system_type_rides_on()
    {
        long water = (await revit.Call("list_fluid_types"))["fluidTypes"]!.AsArray().First(f => f!["name"]!.GetValue<string>() == "Water")!["fluidTypeId"]!.GetValue<long>();
        // Water is copied as "Test Water", so the edits below leave the template's Water alone.
        var made = await revit.Call("edit_mep_settings", $$"""{"op":"fluid_type","name":"Test Water","duplicateFromFluidTypeId":{{water}}}""");
        long fluid = made["after"]!["fluidTypeId"]!.GetValue<long>();

        var added = await revit.Call("edit_mep_settings", $$"""
            {"op":"fluid_type","fluidTypeId":{{fluid}},"addTemperatures":[{"temperatureFahrenheit":100,"viscosityCentipoise":0.68,"densityKgPerCubicMeter":993}]}
            """);
        // Single demands exactly one row at 100°F.
        var row = added["after"]!["temperatures"]!.AsArray().Single(t => t!["temperature"]!["value"]!.GetValue<double>() == 100)!;
        Assert.Equal(0.68, row["viscosity"]!["value"]!.GetValue<double>(), 6);
        // The count reported after the add includes the new 100°F row.
        Assert.Equal(5, added["after"]!["temperatureCount"]!.GetValue<int>());

        // A system type on the new row: the row cannot go, and a temperature the fluid has no row at is refused.
        long dhw = await SystemType("Domestic Hot Water");
        // The new hot water system type is set on the fluid at 100°F, so that row is now in use.
        await revit.Call("edit_mep_settings", $$"""{"op":"system_type","duplicateFromSystemTypeId":{{dhw}},"name":"Test Hot Water","fluidTypeId":{{fluid}},"fluidTemperatureFahrenheit":100}""");
        var inUse = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_mep_settings",
            $$"""{"op":"fluid_type","fluidTypeId":{{fluid}},"removeTemperaturesFahrenheit":[100]}"""));
        Assert.Equal("TemperatureInUse", inUse.Kind);
        // The new type's id is looked up by name, since the call that made it does not read it
        // back.
        long testType = await SystemType("Test Hot Water");
        var noRow = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_mep_settings",
            $$"""{"op":"system_type","systemTypeId":{{testType}},"fluidTemperatureFahrenheit":77}"""));
        Assert.Equal("TemperatureNotInFluid", noRow.Kind);
    }

    [Fact]
    public async Task Edit_mep_settings_system_type_makes_a_type_of_a_classification_with_its_graphics()
    {
        // The type is made from a classification with no type to copy. The line colour is given as
        // a hex string and the line weight as an integer.
        var made = await revit.Call("edit_mep_settings", """{"op":"system_type","classification":"OtherAir","name":"Test Transfer Air","abbreviation":"TA","lineColor":"#00FF00","lineWeight":3}""");
        var after = made["after"]!;
        Assert.True(made["created"]!.GetValue<bool>());
        // The OtherAir classification puts the new type in the duct domain.
        Assert.Equal(("duct", "OtherAir", "TA", "#00FF00", 3), (after["domain"]!.GetValue<string>(), after["classification"]!.GetValue<string>(),
            after["abbreviation"]!.GetValue<string>(), after["lineColor"]!.GetValue<string>(), after["lineWeight"]!.GetValue<int>()));
        // The new type is then listed among the mechanical system types.
        Assert.Contains("Test Transfer Air", (await revit.Call("list_duct_types"))["mechanicalSystemTypes"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Edit_mep_settings_routing_preferences_changes_a_copy_and_leaves_the_type()
    {
        var types = (await revit.Call("list_piping_types"))["pipeTypes"]!.AsArray();
        long copper = types.First(t => t!["name"]!.GetValue<string>() == "Copper")!["pipeTypeId"]!.GetValue<long>();
        // newTypeName makes the edit apply to a copy of Copper. The one change clears every elbow
        // rule.
        var edited = await revit.Call("edit_mep_settings", $$"""
            {"op":"routing_preferences","curveTypeId":{{copper}},"newTypeName":"Test Copper Tap","preferredJunction":"tap","changes":[{"group":"elbows","action":"clear"}]}
            """);
        long copy = edited["createdTypeId"]!.GetValue<long>();
        var after = await revit.Call("describe_routing_preferences", $$"""{"curveTypeId":{{copy}}}""");
        // The copy has the tap junction and no elbow rules.
        Assert.Equal(("tap", 0), (after["preferredJunction"]!.GetValue<string>(), after["groups"]!["elbows"]!.AsArray().Count));
        // The original Copper type still has its one elbow rule.
        Assert.Single((await revit.Call("describe_routing_preferences", $$"""{"curveTypeId":{{copper}}}"""))["groups"]!["elbows"]!.AsArray());
    }

    [Fact]
    public async Task Edit_mep_settings_duct_sizes_adds_and_removes_a_size_of_a_shape()
    {
        // Adds a 7-inch oval duct size.
        var added = await revit.Call("edit_mep_settings", """{"op":"duct_sizes","shape":"oval","addInches":[7]}""");
        Assert.Contains(7.0, added["sizes"]!["values"]!.AsArray().Select(v => v!.GetValue<double>()));
        // Removes 7 and 9; 9 was not among the sizes, so it is reported under notFound rather than
        // failing the call.
        var removed = await revit.Call("edit_mep_settings", """{"op":"duct_sizes","shape":"oval","removeInches":[7,9]}""");
        Assert.DoesNotContain(7.0, removed["sizes"]!["values"]!.AsArray().Select(v => v!.GetValue<double>()));
        Assert.Equal(9.0, removed["notFound"]!["values"]![0]!.GetValue<double>());
    }

    [Fact]
    public async Task Edit_mep_settings_gas_preset_makes_a_gas_system_type_and_a_steel_pipe_type()
    {
        var gas = await revit.Call("edit_mep_settings", """{"op":"gas_preset","systemTypeName":"Test Gas","pipeTypeName":"Test Gas Pipe"}""");
        // The gas pipe type is copied from Standard.
        Assert.Equal("Standard", gas["pipeType"]!["copiedFrom"]!["name"]!.GetValue<string>());
        Assert.Equal("Carbon Steel - Schedule 40", gas["pipeType"]!["segments"]![0]!["name"]!.GetValue<string>());
        // The gas system type takes the given name and the abbreviation "G".
        Assert.Equal(("Test Gas", "G"), (gas["systemType"]!["name"]!.GetValue<string>(), gas["systemType"]!["abbreviation"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Edit_mep_settings_answers_an_unknown_op_with_the_ops_and_help_describes_them()
    {
        // "pipe_sizes" is not an op, and the refusal's message lists all six ops.
        var unknown = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_mep_settings", """{"op":"pipe_sizes"}"""));
        Assert.Equal("UnknownOp", unknown.Kind);
        Assert.Contains("routing_preferences, pipe_segment, fluid_type, system_type, duct_sizes, gas_preset", unknown.Message);
        var help = await revit.Call("edit_mep_settings", """{"op":"help"}""");
        // The help op returns the same six ops in the same order.
        Assert.Equal(new[] { "routing_preferences", "pipe_segment", "fluid_type", "system_type", "duct_sizes", "gas_preset" },
            help["ops"]!.AsArray().Select(o => o!["op"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Create_mep_system_makes_a_system_of_drawn_pipes_which_describe_mep_system_lists()
    {
        // Two pipes and their elbow, at y 3000.
        var pipes = PipeIds(await Pipes(3000));
        long hws = await SystemType("Hydronic Supply");
        // The run's pipes are put into a new Hydronic Supply system named "Test Loop".
        var made = await revit.Call("create_mep_system", $$"""{"systemTypeId":{{hws}},"elementIds":[{{string.Join(",", pipes)}}],"name":"Test Loop"}""");
        long system = made["systemId"]!.GetValue<long>();
        // The network count of 3 is the two pipes plus their elbow.
        Assert.Equal(("Test Loop", "SupplyHydronic", 3), (made["name"]!.GetValue<string>(), made["classification"]!.GetValue<string>(), made["networkElementCount"]!.GetValue<int>()));

        var described = await revit.Call("describe_mep_system", $$"""{"systemId":{{system}}}""");
        // The members' categories are sorted, so their order in the answer does not matter here.
        Assert.Equal(new[] { "Pipe Fitting", "Pipes", "Pipes" }, described["members"]!.AsArray().Select(m => m!["category"]!.GetValue<string>()).OrderBy(c => c));
        // The drawn pipes are among the members, and the elbow is the third member.
        Assert.Subset(described["members"]!.AsArray().Select(m => m!["elementId"]!.GetValue<long>()).ToHashSet(), pipes.ToHashSet());
        // Every member, fitting included, reports the name "Standard".
        Assert.All(described["members"]!.AsArray(), m => Assert.Equal("Standard", m!["name"]!.GetValue<string>()));
        // The run's two free ends are its open ends.
        Assert.Equal(2, described["openEnds"]!.AsArray().Count);
        Assert.Contains("no base equipment", described["sectionsNote"]!.GetValue<string>());
        // list_mep_systems, filtered by the new name, finds the new system's id.
        Assert.Contains(system, (await revit.Call("list_mep_systems", """{"nameFilter":"Test Loop"}"""))["systems"]!.AsArray().Select(s => s!["systemId"]!.GetValue<long>()));
    }

    [Fact]
    public async Task Create_mep_system_refuses_a_system_of_only_its_base_equipment()
    {
        long pipe = PipeIds(await Pipes(3100))[0], dcw = await SystemType("Domestic Cold Water");
        // The pipe is both the only element and the base equipment, which leaves no member to make
        // a system of.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("create_mep_system",
            $$"""{"systemTypeId":{{dcw}},"elementIds":[{{pipe}}],"baseEquipmentId":{{pipe}}}"""));
        Assert.Equal("NoMembers", e.Kind);
    }

    [Fact]
    public async Task Create_mep_system_takes_a_fixture_by_its_connector_of_the_type_and_edit_reports_it_a_member_already()
    {
        long symbol = (await revit.Call("list_family_symbols", """{"familyNameFilter":"Lavatory","detail":"ids"}"""))["symbols"]![0]!["symbolId"]!.GetValue<long>();
        // One Lavatory instance is placed on Level 1 at (0,3600,0).
        var placed = await revit.Call("insert_family_instances_batch", $$$"""{"requests":[{"symbolId":{{{symbol}}},"levelId":{{{await Level1()}}},"location":{"x":0,"y":3600,"z":0}}]}""");
        long lavatory = placed["results"]![0]!["elementId"]!.GetValue<long>();

        var made = await revit.Call("create_mep_system", $$"""{"systemTypeId":{{await SystemType("Domestic Cold Water")}},"elementIds":[{{lavatory}}]}""");
        // The fixture counts as a member but not as a network element, since nothing is piped to
        // it.
        Assert.Equal((1, 0), (made["memberCount"]!.GetValue<int>(), made["networkElementCount"]!.GetValue<int>()));
        Assert.Null(made["baseEquipment"]);
        // Adding the fixture a second time is reported under alreadyMembers rather than refused.
        // The systemId node is interpolated directly as its JSON number text.
        var again = await revit.Call("edit_mep_system", $$"""{"systemId":{{made["systemId"]}},"addElementIds":[{{lavatory}}]}""");
        Assert.Equal(lavatory, again["alreadyMembers"]![0]!.GetValue<long>());
        // Its open hot water connector is in no system of its own: a pipe from it takes that connector's type.
        var hot = await revit.Call("insert_pipes", $$"""{"startElementId":{{lavatory}},"startConnectorId":2,"points":[{"x":0.25,"y":3600.75,"z":1.75},{"x":0.25,"y":3604,"z":1.75}]}""");
        Assert.Equal("Domestic Hot Water", hot["systemTypeName"]!.GetValue<string>());

        long hws = await SystemType("Hydronic Supply");
        // The lavatory cannot join a Hydronic Supply system, so creating one from it is refused.
        var mismatch = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("create_mep_system", $$"""{"systemTypeId":{{hws}},"elementIds":[{{lavatory}}]}"""));
        Assert.Equal("ClassificationMismatch", mismatch.Kind);
    }

    [Fact]
    public async Task Edit_mep_system_renames_and_refuses_removing_a_piped_member_or_a_stranger()
    {
        var run = await Pipes(3200);
        // The system is read off the run's first pipe.
        long system = run["pipes"]![0]!["systemId"]!.GetValue<long>(), pipe = PipeIds(run)[0];
        var renamed = await revit.Call("edit_mep_system", $$"""{"systemId":{{system}},"name":"Test Renamed"}""");
        Assert.Equal("Test Renamed", renamed["after"]!["name"]!.GetValue<string>());

        // A pipe still piped into the system's network cannot be removed from it.
        var piped = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_mep_system", $$"""{"systemId":{{system}},"removeElementIds":[{{pipe}}]}"""));
        Assert.Equal("MemberConnectedToNetwork", piped.Kind);
        // This pipe belongs to another run's system, so removing it from this one is refused as
        // not a member.
        long other = PipeIds(await Pipes(3300))[0];
        var stranger = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_mep_system", $$"""{"systemId":{{system}},"removeElementIds":[{{other}}]}"""));
        Assert.Equal("NotAMember", stranger.Kind);
    }

    [Fact]
    public async Task Move_to_mep_system_cuts_a_branch_off_at_its_tee_and_gives_it_a_system_of_its_own()
    {
        long dcw = await SystemType("Domestic Cold Water"), level = await Level1();
        // The main is one 30 ft pipe along y 3400.
        long main = PipeIds(await revit.Call("insert_pipes", $$"""{"points":[{"x":0,"y":3400,"z":10},{"x":30,"y":3400,"z":10}],"systemTypeId":{{dcw}},"levelId":{{level}}}"""))[0];
        // The branch starts on the main at x 10, which puts a tee there. Its system comes from the
        // main, since no system type is given.
        var branch = await revit.Call("insert_pipes", $$"""{"startElementId":{{main}},"points":[{"x":10,"y":3400,"z":10},{"x":10,"y":3420,"z":10}]}""");
        long branchPipe = PipeIds(branch)[0], tee = branch["fittings"]![0]!["fittingId"]!.GetValue<long>();
        long source = branch["pipes"]![0]!["systemId"]!.GetValue<long>();
        // args is left without its closing brace so the two calls below can end it differently.
        // The space before the closing quotes keeps the JSON's last quote apart from the
        // raw-string delimiter.
        string args = $$"""{"startElementId":{{branchPipe}},"boundaryElementId":{{tee}},"systemTypeId":{{await SystemType("Domestic Hot Water")}},"name":"Test Branch" """;

        // With no dryRun given, the call only plans the move: dryRun is true and one cut is
        // planned.
        var plan = await revit.Call("move_to_mep_system", args + "}");
        Assert.Equal((true, 1), (plan["dryRun"]!.GetValue<bool>(), plan["cutCount"]!.GetValue<int>()));
        // dryRun false carries out the move.
        var moved = await revit.Call("move_to_mep_system", args + ",\"dryRun\":false}");
        var part = Assert.Single(moved["resultingSystems"]!.AsArray())!;
        // The branch becomes its own Domestic Hot Water system, with its one pipe as its only
        // network element.
        Assert.Equal(("Test Branch", "DomesticHotWater", 1), (part["name"]!.GetValue<string>(), part["classification"]!.GetValue<string>(), part["networkElementCount"]!.GetValue<int>()));
        // The cut is made at the tee, the boundary element given in args.
        Assert.Equal(tee, moved["cuts"]![0]!["fromElementId"]!.GetValue<long>());
        var rest = Assert.Single(moved["remainingSystems"]!.AsArray())!;
        // The main keeps its original system and classification.
        Assert.Equal((source, "DomesticColdWater"), (rest["systemId"]!.GetValue<long>(), rest["classification"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Move_to_mep_system_refuses_a_piping_part_onto_a_duct_system_type_and_two_targets()
    {
        var pipes = PipeIds(await Pipes(3500));
        long supplyAir = (await revit.Call("list_duct_types"))["mechanicalSystemTypes"]!.AsArray().First(t => t!["name"]!.GetValue<string>() == "Supply Air")!["systemTypeId"]!.GetValue<long>();
        // A pipe cannot be moved onto a duct system type.
        var domain = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("move_to_mep_system", $$"""{"elementIds":[{{pipes[0]}}],"systemTypeId":{{supplyAir}}}"""));
        Assert.Equal("DomainMismatch", domain.Kind);
        // Naming a system type and a system together is refused, and this is checked by Code
        // rather than by Kind.
        var both = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("move_to_mep_system", $$"""{"elementIds":[{{pipes[0]}}],"systemTypeId":{{supplyAir}},"systemId":1}"""));
        Assert.Equal(-32602, both.Code);
    }

    [Fact]
    public async Task Describe_mep_system_refuses_an_id_that_is_no_piping_or_duct_system()
    {
        long level = await Level1();
        // A level's id is not an MEP system, so describing it is refused.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("describe_mep_system", $$"""{"systemId":{{level}}}"""));
        Assert.Equal("NotAnMepSystem", e.Kind);
    }
}
