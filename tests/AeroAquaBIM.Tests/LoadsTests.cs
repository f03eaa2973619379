/*
 * Each test calls Revit tools through the shared session and asserts on the JSON replies. A
 * refusal arrives as a RevitPipeException carrying a numeric code and a kind string. Space ids are
 * looked up again in each test through Spaces, so a test finds a space whichever zone earlier
 * tests moved it to. Quantities come back as objects with a value and a unit, and Value reads the
 * value.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

// The energy model, load settings, zones and load analysis on the new project's four spaces (101-103 on Level 1,
// 201 above 101). The tests share the session, so each keeps to its own spaces: the zones 101 and 102, the space
// type and zone equipment 103, the construction set 201, and the report reads the zone of 201, which no test moves.
[Collection("Revit")]
public class LoadsTests(RevitSession revit)
{
    // Space ids by number, read off the zones (every space is in one, if only its level's default zone).
    async Task<Dictionary<string, long>> Spaces()
    {
        // includeDefault is needed because spaces outside a named zone sit only in their level's
        // default zone. The complete detail is needed because it carries the per-zone spaces
        // arrays.
        var zones = (await revit.Call("list_zones", """{"includeDefault":true,"detail":"complete"}"""))["zones"]!.AsArray();
        // ToDictionary throws on a repeated number, so a space listed in two zones would fail
        // every test that calls this.
        return zones.SelectMany(z => z!["spaces"]!.AsArray())
            .ToDictionary(s => s!["number"]!.GetValue<string>(), s => s!["spaceId"]!.GetValue<long>());
    }

    /// <summary>
    /// The unit is ignored here. A test that cares about the unit reads it separately, as the
    /// space-type test does for SF.
    /// </summary>
    static double Value(JsonNode? quantity) => quantity!["value"]!.GetValue<double>();

    [Fact]
    public async Task Describe_energy_model_rebuilds_the_model_from_the_spaces()
    {
        long s201 = (await Spaces())["201"];
        // Rebuilding from a single space id limits the model to 201, so the reply holds exactly
        // one space.
        var model = await revit.Call("describe_energy_model", $$"""{"rebuild":"spaces","spaceIds":[{{s201}}]}""");
        Assert.True(model["hasEnergyModel"]!.GetValue<bool>());
        var space = Assert.Single(model["spaces"]!.AsArray())!;
        Assert.Equal(300, Value(space["area"]));
        // 201 stands on 101: its floor is an interior floor, its top the roof.
        Assert.Equal(300, Value(space["surfaces"]!["InteriorFloor"]!["area"]));
        Assert.NotNull(space["surfaces"]!["Roof"]);
    }

    [Fact]
    public async Task Describe_load_settings_gives_a_space_type_complete_with_its_schedules()
    {
        // The names filter narrows the section to one space type, which Assert.Single then
        // requires.
        var types = (await revit.Call("describe_load_settings", """{"sections":["space_types"],"names":["Office - Enclosed"]}"""))["spaceTypes"]!;
        var office = Assert.Single(types["types"]!.AsArray())!;
        Assert.Equal((200.0, "SF"), (Value(office["areaPerPerson"]), office["areaPerPerson"]!["unit"]!.GetValue<string>()));
        Assert.Equal("Common Office Occupancy - 8 AM to 5 PM", office["occupancySchedule"]!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task Edit_load_settings_creates_a_space_type_for_a_space_and_edits_a_building_type()
    {
        long s103 = (await Spaces())["103"];
        // The duplicate keeps its source's other figures. Only the area per person is overridden,
        // from the string "25 SF" to 25, while the lighting density of 1.23 is inherited.
        var created = await revit.Call("edit_load_settings",
            $$"""{"op":"space_type","action":"create","name":"Conference B","duplicateFrom":"Conference Meeting/Multipurpose","areaPerPerson":"25 SF","assignSpaceIds":[{{s103}}]}""");
        Assert.Equal(25, Value(created["after"]!["areaPerPerson"]));
        Assert.Equal(1.23, Value(created["after"]!["lightingLoadDensity"]), 6);

        // Values are sent as strings with units. For example, "80 °F" comes back as 80 in the
        // after object.
        var edited = await revit.Call("edit_load_settings", """{"op":"building_type","action":"edit","name":"Warehouse","coolingSetPoint":"80 °F","closingTime":"19:00"}""");
        Assert.Equal(80, Value(edited["after"]!["coolingSetPoint"]), 6);

        var read = await revit.Call("describe_load_settings", """{"sections":["space_types","building_types"],"names":["Conference B","Warehouse"]}""");
        // usedBy is 1 because the create call assigned space 103 to the new type.
        Assert.Equal(1, read["spaceTypes"]!["types"]![0]!["usedBy"]!.GetValue<int>());
        Assert.Equal("19:00", read["buildingTypes"]!["types"]![0]!["closingTime"]!.GetValue<string>());
    }

    // Energy Settings fields are written with Revit's own range checks; a name in use, a type in use and an
    // unknown op are refused.
    [Fact]
    public async Task Edit_load_settings_refusals()
    {
        // 35 is inside Revit's range and comes back as the change's after value. 99 is outside it
        // and is refused with the invalid-params code.
        var glazing = await revit.Call("edit_load_settings", """{"op":"energy_settings","glazingPercent":35}""");
        Assert.Equal(35, Value(glazing["changes"]![0]!["after"]));
        var range = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_load_settings", """{"op":"energy_settings","glazingPercent":99}"""));
        Assert.Equal((-32602, "BadValue"), (range.Code, range.Kind));

        var taken = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_load_settings", """{"op":"space_type","action":"create","name":"Lobby"}"""));
        Assert.Equal("NameTaken", taken.Kind);
        // Deleting a building type that is still in use is refused as InUse rather than performed.
        var inUse = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_load_settings", """{"op":"building_type","action":"delete","name":"Office"}"""));
        Assert.Equal((-32003, "InUse"), (inUse.Code, inUse.Kind));
        var op = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_load_settings", """{"op":"lighting"}"""));
        Assert.Equal("UnknownOp", op.Kind);
    }

    [Fact]
    public async Task Edit_load_settings_puts_a_space_in_zone_equipment_on_a_water_loop()
    {
        long s103 = (await Spaces())["103"];
        // The loop is created first because the fan coil refers to it by the analyticalSystemId
        // this call returns.
        var loop = await revit.Call("edit_load_settings", """{"op":"analytical_system","action":"create","name":"HW Loop","domain":"WaterLoop","loopType":"HotWater"}""");
        long loopId = loop["after"]!["analyticalSystemId"]!.GetValue<long>();
        var fcu = await revit.Call("edit_load_settings",
            $$"""{"op":"zone_equipment","action":"create","name":"Unit Heater 1","equipmentType":"FourPipeFanCoil","hotWaterLoopId":{{loopId}},"assignSpaceIds":[{{s103}}]}""");
        // moved counts the spaces moved into the new equipment: one, space 103.
        Assert.Equal(1, fcu["move"]!["moved"]!.GetValue<int>());
        Assert.Equal("HW Loop", fcu["after"]!["hotWaterLoop"]!["name"]!.GetValue<string>());
        Assert.True(fcu["after"]!["dataComplete"]!.GetValue<bool>());

        var listed = (await revit.Call("describe_load_settings", """{"sections":["zone_equipment"]}"""))["zoneEquipment"]!["zoneEquipment"]!.AsArray();
        var row = listed.Single(z => z!["name"]!.GetValue<string>() == "Unit Heater 1")!;
        // The listing is searched by name because other zone equipment may exist.
        Assert.Equal(s103, row["spaces"]![0]!["spaceId"]!.GetValue<long>());
    }

    [Fact]
    public async Task Edit_load_settings_gives_a_space_a_construction_set_of_its_own()
    {
        long s201 = (await Spaces())["201"];
        var set = await revit.Call("edit_load_settings",
            $$"""{"op":"building_construction","action":"create","name":"Upper Floor Set","constructions":{"Roof":"High Insulation - Cool Roof"},"assignSpaceIds":[{{s201}}]}""");
        var roof = set["after"]!["constructions"]!["Roof"]!;
        // override is true because the set names its own Roof construction instead of inheriting
        // one.
        Assert.True(roof["override"]!.GetValue<bool>());
        Assert.Equal("High Insulation - Cool Roof", roof["construction"]!["name"]!.GetValue<string>());

        var sets = (await revit.Call("describe_load_settings", """{"sections":["constructions"]}"""))["constructions"]!["spaceConstructionSets"]!.AsArray();
        Assert.Equal(1, sets.Single(s => s!["name"]!.GetValue<string>() == "Upper Floor Set")!["usedBy"]!.GetValue<int>());
        // An unknown construction name is refused as BadValue.
        var missing = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_load_settings",
            """{"op":"building_construction","action":"edit","constructions":{"Roof":"Thatch"}}"""));
        Assert.Equal("BadValue", missing.Kind);
    }

    [Fact]
    public async Task Create_zone_groups_two_spaces_edit_zone_renames_it_and_list_zones_lists_it()
    {
        var spaces = await Spaces();
        var zone = await revit.Call("create_zone", $$"""{"spaceIds":[{{spaces["101"]}},{{spaces["102"]}}],"name":"West Offices"}""");
        long zoneId = zone["zoneId"]!.GetValue<long>();
        // The area is the sum of the two spaces' areas.
        Assert.Equal((2, 600.0), (zone["spaceCount"]!.GetValue<int>(), Value(zone["area"])));

        var edited = await revit.Call("edit_zone", $$"""{"zoneId":{{zoneId}},"name":"Open Office Zone"}""");
        // before keeps the name from create_zone, which shows that the edit replaced it.
        Assert.Equal("West Offices", edited["before"]!["name"]!.GetValue<string>());

        var listed = Assert.Single((await revit.Call("list_zones", """{"nameFilter":"Open Office Zone"}"""))["zones"]!.AsArray())!;
        // The ids are sorted before comparing, because the listing's order is not relied on.
        Assert.Equal(new[] { spaces["101"], spaces["102"] }, listed["spaceIds"]!.AsArray().Select(i => i!.GetValue<long>()).Order());
        Assert.Equal("Level 1", listed["levelName"]!.GetValue<string>());
    }

    // A space taken out of a zone goes back to its level's default zone; ids that are no space or no zone are refused.
    [Fact]
    public async Task Zone_rules()
    {
        var spaces = await Spaces();
        long zoneId = (await revit.Call("create_zone", $$"""{"spaceIds":[{{spaces["102"]}}],"name":"Corner"}"""))["zoneId"]!.GetValue<long>();
        // Removing the zone's only space leaves the zone itself in place, with a count of zero.
        var after = (await revit.Call("edit_zone", $$"""{"zoneId":{{zoneId}},"removeSpaceIds":[{{spaces["102"]}}]}"""))["after"]!;
        Assert.Equal(0, after["spaceCount"]!.GetValue<int>());
        // The "Default" name filter with includeDefault finds the level default zones, and one of
        // them must now hold 102.
        var defaults = (await revit.Call("list_zones", """{"includeDefault":true,"nameFilter":"Default","detail":"complete"}"""))["zones"]!.AsArray();
        Assert.Contains(defaults, z => z!["spaces"]!.AsArray().Any(s => s!["spaceId"]!.GetValue<long>() == spaces["102"]));

        var noSpace = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("create_zone", """{"spaceIds":[987654321]}"""));
        Assert.Equal((-32002, "NotFound"), (noSpace.Code, noSpace.Kind));
        // A space id names an element that exists but is not a zone, so the kind is NotAZone
        // rather than NotFound.
        var noZone = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_zone", $$"""{"zoneId":{{spaces["101"]}},"name":"x"}"""));
        Assert.Equal("NotAZone", noZone.Kind);
    }

    [Fact]
    public async Task Run_load_analysis_then_read_load_report_gives_the_zones_and_spaces_with_the_models_figures()
    {
        var run = await revit.Call("run_load_analysis", """{"engine":"systems","reportName":"Loads Test"}""");
        Assert.True(run["completed"]!.GetValue<bool>());
        // The report view id returned by the run is what read_load_report takes.
        long reportId = run["reportViewId"]!.GetValue<long>();

        var report = await revit.Call("read_load_report", $$"""{"reportViewId":{{reportId}},"includeSpaces":true,"includeComponents":true}""");
        // 201 (300 SF) is alone in Level 2's default zone and has no space type: the Office building type gives
        // 275 SF a person and 0.82 W/SF of lighting.
        var upper = report["zones"]!.AsArray().Single(z => z!["zone"]!.GetValue<string>().Contains("Level 2"))!;
        // 300 SF divided by 275 SF a person gives about 1.091 people, checked to three decimals.
        Assert.Equal(300 / 275.0, upper["numberOfPeople"]!.GetValue<double>(), 3);
        // 0.82 W/SF over 300 SF is 246 W. Times 3.412141633 Btu/h per W, that is about 839.39
        // Btu/h.
        Assert.Equal(0.82 * 300 * 3.412141633, Value(upper["cooling"]!["components"]!["lights"]), 2);
        Assert.Equal(74, Value(upper["cooling"]!["zoneDryBulb"]), 3);
        Assert.Contains(report["spaces"]!.AsArray(), s => s!["number"]!.GetValue<string>() == "201");
        Assert.Contains("201 Office", report["content"]!.GetValue<string>());
    }

    // The Heating and Cooling Loads engine came with Revit 2027; a view that is no report is not read.
    [Fact]
    public async Task Load_analysis_refusals()
    {
        var loads = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("run_load_analysis", """{"engine":"loads"}"""));
        Assert.Equal((-32003, "AnalysisRefused"), (loads.Code, loads.Kind));
        var engine = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("run_load_analysis", """{"engine":"fast"}"""));
        // An engine name the tool doesn't know fails argument checking with -32602, not with an
        // analysis refusal.
        Assert.Equal(-32602, engine.Code);

        // The first level's id names an element that is no report view, which is what the refusal
        // below needs.
        long level1 = (await revit.Call("list_levels"))["levels"]![0]!["id"]!.GetValue<long>();
        var notReport = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("read_load_report", $$"""{"reportViewId":{{level1}}}"""));
        Assert.Equal((-32002, "NotAReportView"), (notReport.Code, notReport.Kind));
    }
}
