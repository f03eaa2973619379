/*
 * Tests rehosting doors through transform_elements over the shared session. WallsAndDoor builds
 * two parallel walls and a door on the first, and Rehost turns a plain argument object into a
 * rehost call. One test moves the door and checks its new id and placement. The other checks that
 * each refusal leaves the door where it was.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>transform_elements op rehost through the pipe: a door taken from one wall onto another, and the refusals
/// that stop a rehost before anything changes.</summary>
[Collection("Revit")]
public class RehostTests(RevitSession revit)
{
    // Two parallel walls along x at y and y + 10, and a door on the first at x0 + 5; their ids.
    async Task<(long A, long B, long Door)> WallsAndDoor(double x0, double y)
    {
        // Both walls run 20 along x, 10 apart in y, and stand 10 high. For x0 = 400 and y = 400
        // they sit at y 400 and y 410.
        var walls = (await revit.Call("edit_model_geometry", $$"""
            {"op":"wall","walls":[{"points":[{"x":{{x0}},"y":{{y}}},{"x":{{x0 + 20}},"y":{{y}}}]},
                                  {"points":[{"x":{{x0}},"y":{{y + 10}}},{"x":{{x0 + 20}},"y":{{y + 10}}}]}],"height":10}
            """))["walls"]!.AsArray();
        long a = walls[0]!["wallId"]!.GetValue<long>(), b = walls[1]!["wallId"]!.GetValue<long>();
        // Any door type will do, so the first one listed is used.
        long symbol = (await revit.Call("list_family_symbols", """{"category":"OST_Doors","detail":"ids"}"""))["symbols"]![0]!["symbolId"]!.GetValue<long>();
        long level = (await revit.Call("list_levels"))["levels"]!.AsArray().First(l => l!["name"]!.GetValue<string>() == "Level 1")!["id"]!.GetValue<long>();
        // The door sits 5 along the first wall and is hosted by it.
        var placed = await revit.Call("insert_family_instances_batch", $$"""
            {"requests":[{"symbolId":{{symbol}},"levelId":{{level}},"location":{"x":{{x0 + 5}},"y":{{y}},"z":0},"hostElementId":{{a}}}]}
            """);
        return (a, b, placed["results"]![0]!["elementId"]!.GetValue<long>());
    }

    /// <summary>
    /// Splices the op into the arguments, so {"elementIds":[7]} becomes
    /// {"op":"rehost","elementIds":[7]}. args must begin with its opening brace.
    /// </summary>
    Task<JsonNode> Rehost(string args) => revit.Call("transform_elements", "{\"op\":\"rehost\"," + args.TrimStart('{'));

    [Fact]
    public async Task Rehost_rebuilds_a_door_on_another_wall_under_a_new_id_facing_as_before()
    {
        var (_, b, door) = await WallsAndDoor(400, 400);

        var dry = await Rehost($$"""{"elementIds":[{{door}}],"hostElementId":{{b}},"dryRun":true }""");
        // A dry run reports the rehost but changes nothing.
        Assert.Equal(0, dry["rehostedCount"]!.GetValue<int>());

        var moved = await Rehost($$"""{"elementIds":[{{door}}],"hostElementId":{{b}} }""");
        var element = moved["elements"]![0]!;
        long fresh = element["newElementId"]!.GetValue<long>();
        Assert.Equal(fresh, moved["idMap"]![door.ToString()]!.GetValue<long>());
        var placement = element["newPlacement"]!;
        Assert.Equal(b, placement["hostId"]!.GetValue<long>());
        // The door keeps its x of 405 and moves onto the second wall's line at y 410.
        Assert.Equal((405.0, 410.0), (placement["location"]!["x"]!.GetValue<double>(), placement["location"]!["y"]!.GetValue<double>()));
        Assert.Equal(1.0, placement["facing"]!["y"]!.GetValue<double>(), 9);

        // Rehosting rebuilt the door under a new id, so the old id no longer names any element.
        var gone = await Assert.ThrowsAsync<RevitPipeException>(() => Rehost($$"""{"elementIds":[{{door}}],"hostElementId":{{b}} }"""));
        Assert.Equal("NotFound", gone.Kind);
    }

    [Fact]
    public async Task Rehost_refuses_a_missing_host_a_host_it_deletes_and_an_element_that_takes_no_host()
    {
        var (a, b, door) = await WallsAndDoor(400, 450);

        var noHost = await Assert.ThrowsAsync<RevitPipeException>(() => Rehost($$"""{"elementIds":[{{door}}] }"""));
        Assert.Equal((-32602, "HostRequired"), (noHost.Code, noHost.Kind));
        var onItself = await Assert.ThrowsAsync<RevitPipeException>(() => Rehost($$"""{"elementIds":[{{door}}],"hostElementId":{{door}} }"""));
        Assert.Equal("HostIsRehosted", onItself.Kind);
        var wall = await Assert.ThrowsAsync<RevitPipeException>(() => Rehost($$"""{"elementIds":[{{a}}],"hostElementId":{{b}} }"""));
        Assert.Equal("NotAFamilyInstance", wall.Kind);

        // Nothing changed: the door is still there to rehost.
        var moved = await Rehost($$"""{"elementIds":[{{door}}],"hostElementId":{{b}} }""");
        // A rehost that succeeds after three refusals shows that none of them deleted or moved the
        // door.
        Assert.Equal(1, moved["rehostedCount"]!.GetValue<int>());
    }
}
