/*
 * Drives a live Revit document through RevitSession.Call, which sends a tool name and a JSON
 * argument string over the pipe. Call returns the parsed result, or throws RevitPipeException
 * carrying the error code, kind and data. Every test in the "Revit" collection shares that
 * document, so placed elements, renamed types and bound parameters carry over between tests.
 * Placements use a different x for each test. Lengths come back in feet, so millimetre inputs are
 * checked as millimetres divided by 304.8.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The element tools through the pipe: placing family instances, writing parameters, transforms,
/// deleting and undoing, family types, project parameters and project settings.</summary>
[Collection("Revit")]
public class ElementToolsTests(RevitSession revit)
{
    /// <summary>
    /// Finds the first symbol of a named family in a category, using the compact "ids" detail;
    /// indexing throws if the filter matches nothing.
    /// </summary>
    async Task<long> Symbol(string family, string category)
    {
        var symbols = (await revit.Call("list_family_symbols", $$"""{"category":"{{category}}","familyNameFilter":"{{family}}","detail":"ids"}"""))["symbols"]!.AsArray();
        return symbols[0]!["symbolId"]!.GetValue<long>();
    }

    /// <summary>
    /// Resolves a level id by exact name; First throws if no level has that name.
    /// </summary>
    async Task<long> Level(string name) =>
        (await revit.Call("list_levels"))["levels"]!.AsArray().First(l => l!["name"]!.GetValue<string>() == name)!["id"]!.GetValue<long>();

    /// <summary>
    /// Places one instance of the family's first symbol for each x value, all on Level 1 at y = 50
    /// and z = 0, in a single batch call. For example, Place("Desk", "OST_Furniture", 120, 124)
    /// returns two ids in the order of the results array.
    /// </summary>
    async Task<long[]> Place(string family, string category, params double[] xs)
    {
        long symbol = await Symbol(family, category), level = await Level("Level 1");
        var requests = new JsonArray(xs.Select(x => (JsonNode)new JsonObject
        {
            ["symbolId"] = symbol, ["levelId"] = level, ["location"] = new JsonObject { ["x"] = x, ["y"] = 50, ["z"] = 0 },
        }).ToArray());
        var result = await revit.Call("insert_family_instances_batch", new JsonObject { ["requests"] = requests }.ToJsonString());
        return result["results"]!.AsArray().Select(r => r!["elementId"]!.GetValue<long>()).ToArray();
    }

    [Fact]
    public async Task Edit_model_geometry_draws_a_wall_splits_it_in_two_and_sleeves_a_pipe_through_it()
    {
        // A 20-foot wall from x = -200 to x = -180 along y = -200, 10 feet high.
        var drawn = await revit.Call("edit_model_geometry", """{"op":"wall","walls":[{"points":[{"x":-200,"y":-200},{"x":-180,"y":-200}]}],"height":10}""");
        long wall = drawn["walls"]![0]!["wallId"]!.GetValue<long>();
        // Splitting 8 feet from the start leaves the original wall 8 long (x -200 to -192) and a
        // new wall 12 long (x -192 to -180).
        var split = await revit.Call("edit_model_geometry", $$"""{"op":"split_wall","wallId":{{wall}},"distanceFromStart":8}""");
        Assert.Equal((8.0, 12.0), (split["originalWall"]!["length"]!.GetValue<double>(), split["newWall"]!["length"]!.GetValue<double>()));
        long dcw = (await revit.Call("list_piping_types"))["pipingSystemTypes"]![0]!["systemTypeId"]!.GetValue<long>();
        // The pipe runs along y from -205 to -195 at x = -190 and crosses the wall line y = -200.
        // At x = -190 it is 10 feet from the wall's start, which is past the split, so it passes
        // through the new wall.
        var pipe = await revit.Call("insert_pipes", $$"""{"points":[{"x":-190,"y":-205,"z":5},{"x":-190,"y":-195,"z":5}],"systemTypeId":{{dcw}},"levelId":{{await Level("Level 1")}}}""");
        string sleeve = $$"""{"op":"sleeve","elementIds":[{{pipe["pipes"]![0]!["elementId"]}}]}""";
        // The sleeve's host must therefore be the new wall's id.
        Assert.Equal(split["newWall"]!["wallId"]!.GetValue<long>(), (await revit.Call("edit_model_geometry", sleeve))["sleeves"]![0]!["host"]!["elementId"]!.GetValue<long>());
        // A second sleeve call on the same pipe is skipped with the reason "already sleeved" and
        // adds no second sleeve.
        Assert.Equal("already sleeved", (await revit.Call("edit_model_geometry", sleeve))["skipped"]![0]!["reason"]!.GetValue<string>());
        var bad = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_model_geometry", """{"op":"bend_wall"}"""));
        Assert.Equal(-32602, bad.Code);
    }

    [Fact]
    public async Task Insert_family_instances_batch_places_each_request_and_stop_on_error_rolls_all_back()
    {
        // Two desks at x = 100 and x = 104: the first is rotated 90 degrees, and the second gets a
        // Drawer Offset in millimetres.
        long symbol = await Symbol("Desk", "OST_Furniture"), level = await Level("Level 1");
        var placed = await revit.Call("insert_family_instances_batch", $$"""
            {"requests":[{"symbolId":{{symbol}},"levelId":{{level}},"location":{"x":100,"y":0,"z":0},"rotationZDegrees":90},
                         {"symbolId":{{symbol}},"levelId":{{level}},"location":{"x":104,"y":0,"z":0},"parameters":[{"name":"Drawer Offset","value":"150 mm"}]}]}
            """);
        Assert.Equal(2, placed["insertedCount"]!.GetValue<int>());
        Assert.Equal(90.0, placed["results"]![0]!["rotationDegrees"]!.GetValue<double>(), 6);
        // 150 mm is stored in feet: 150 / 304.8 ≈ 0.49213, compared to five decimals.
        Assert.Equal(150 / 304.8, placed["results"]![1]!["appliedParameters"]![0]!["applied"]!["value"]!.GetValue<double>(), 5);

        // Three-dollar interpolation is used because the JSON contains "}}" runs. The second
        // request passes the level id as its symbolId, which is not a family symbol.
        var failed = await revit.Call("insert_family_instances_batch", $$$"""
            {"requests":[{"symbolId":{{{symbol}}},"levelId":{{{level}}},"location":{"x":108,"y":0,"z":0}},
                         {"symbolId":{{{level}}},"levelId":{{{level}}},"location":{"x":112,"y":0,"z":0}}]}
            """);
        // With no option set in the request, one failing row rolls back the whole batch: nothing
        // is inserted, and even the valid first row is marked rolledBack.
        Assert.True(failed["rolledBack"]!.GetValue<bool>());
        Assert.Equal(0, failed["insertedCount"]!.GetValue<int>());
        Assert.Equal("NotAFamilySymbol", failed["results"]![1]!["errorKind"]!.GetValue<string>());
        Assert.True(failed["results"]![0]!["rolledBack"]!.GetValue<bool>());
    }

    [Fact]
    public async Task List_family_symbols_filters_by_category_and_counts_families()
    {
        var families = await revit.Call("list_family_symbols", """{"category":"OST_Doors","detail":"families"}""");
        // Exactly one door family is expected in the document, and it has two types.
        var door = Assert.Single(families["families"]!.AsArray())!;
        Assert.Equal("Single-Flush", door["familyName"]!.GetValue<string>());
        Assert.Equal(2, door["typeCount"]!.GetValue<int>());
        // An unknown category name is refused as invalid params.
        var bad = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("list_family_symbols", """{"category":"OST_Nope"}"""));
        Assert.Equal(-32602, bad.Code);
    }

    [Fact]
    public async Task Set_parameter_writes_a_length_with_its_unit_and_refuses_a_read_only_parameter()
    {
        var ids = await Place("Desk", "OST_Furniture", 120, 124);
        var rows = await revit.Call("set_parameter", $$"""{"elementIds":[{{ids[0]}},{{ids[1]}}],"parameter":"Drawer Offset","value":"300 mm"}""");
        Assert.Equal(2, rows["count"]!.GetValue<int>());
        foreach (var row in rows["elements"]!.AsArray())
        {
            // 300 mm reads back as 300 / 304.8 ≈ 0.98425 ft, with unitApplied "as written" because
            // the value carried its own unit.
            Assert.Equal(300 / 304.8, row!["value"]!["value"]!.GetValue<double>(), 5);
            Assert.Equal("ft", row["value"]!["unit"]!.GetValue<string>());
            Assert.Equal("as written", row["unitApplied"]!.GetValue<string>());
        }
        // Writing the same value again reports unchanged.
        var again = await revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"Drawer Offset","value":"300 mm"}""");
        Assert.True(again["unchanged"]!.GetValue<bool>());
        // A value given in feet is stored as given, so 2 ft reads back as 2.
        var feet = await revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"Drawer Offset","value":"2 ft"}""");
        Assert.Equal(2, feet["value"]!["value"]!.GetValue<double>(), 6);

        // Family is read-only, so the write is refused with kind ReadOnly.
        var readOnly = await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"Family","value":"Box"}"""));
        Assert.Equal((-32602, "ReadOnly"), (readOnly.Code, readOnly.Kind));
    }

    [Fact]
    public async Task Set_parameter_edits_refuse_the_same_slot_twice_and_report_a_missing_element()
    {
        var ids = await Place("Box", "OST_GenericModel", 130);
        // Mark and ALL_MODEL_MARK on the same element are treated as the same parameter slot, so
        // the pair of edits is refused as DuplicateEdit.
        var dup = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("set_parameter",
            $$"""{"edits":[{"elementId":{{ids[0]}},"parameter":"Mark","value":"A"},{"elementId":{{ids[0]}},"parameter":"ALL_MODEL_MARK","value":"B"}]}"""));
        Assert.Equal("DuplicateEdit", dup.Kind);

        // One real id and one id with no element: the real element is written (count 1), and the
        // other id is listed in notFoundElementIds without failing the call.
        var result = await revit.Call("set_parameter", $$"""{"elementIds":[{{ids[0]}},999999999],"parameter":"Finish","value":"Oak"}""");
        Assert.Equal(1, result["count"]!.GetValue<int>());
        Assert.Equal(999999999, result["notFoundElementIds"]![0]!.GetValue<long>());
    }

    [Fact]
    public async Task Transform_elements_rotates_copies_to_a_level_mirrors_and_flips()
    {
        // Two desks at x = 140 and x = 150; the first is rotated, and the second is copied,
        // mirrored and flipped.
        var ids = await Place("Desk", "OST_Furniture", 140, 150);
        var rotated = await revit.Call("transform_elements", $$"""{"op":"rotate","elementIds":[{{ids[0]}}],"angleDegrees":45}""");
        Assert.Equal(45.0, rotated["elements"]![0]!["rotationDegrees"]!.GetValue<double>(), 6);

        long level2 = await Level("Level 2");
        // The copy on Level 2 names its source element, and the test expects it at z = 10.
        var copied = await revit.Call("transform_elements", $$"""{"op":"copy_to_levels","elementIds":[{{ids[1]}}],"targetLevels":[{{level2}}]}""");
        var copy = copied["results"]![0]!["copies"]![0]!;
        Assert.Equal(ids[1], copy["sourceElementId"]!.GetValue<long>());
        Assert.Equal(10.0, copy["location"]!["z"]!.GetValue<double>(), 6);

        // The mirror plane passes through x = 160 with a normal along x, so the desk at x = 150
        // lands at 160 + (160 - 150) = 170. With mirrorCopies true, the result is reported as a
        // copy.
        var mirrored = await revit.Call("transform_elements", $$"""
            {"op":"mirror","elementIds":[{{ids[1]}}],"planeOrigin":{"x":160,"y":0,"z":0},"planeNormal":{"x":1,"y":0,"z":0},"mirrorCopies":true}
            """);
        Assert.Equal(170.0, mirrored["copies"]![0]!["location"]!["x"]!.GetValue<double>(), 6);

        // Flipping "hand" sets handFlipped on the element.
        var flipped = await revit.Call("transform_elements", $$"""{"op":"flip","elementIds":[{{ids[1]}}],"flip":"hand"}""");
        Assert.True(flipped["elements"]![0]!["handFlipped"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Transform_elements_moves_and_copies_by_a_translation_without_a_target_view()
    {
        var ids = await Place("Desk", "OST_Furniture", 145);
        // The desk placed at x = 145 and moved 5 along x ends at x = 150, with verified true.
        var moved = await revit.Call("transform_elements", $$$"""{"op":"move","elementIds":[{{{ids[0]}}}],"translation":{"x":5,"y":0,"z":0}}""");
        Assert.Equal((150.0, true), (moved["elements"]![0]!["location"]!["x"]!.GetValue<double>(), moved["elements"]![0]!["verified"]!.GetValue<bool>()));

        // A text note at (4, 4) created through annotate, so that copying is also tested on an
        // annotation element.
        long note = (await revit.Call("annotate", """{"op":"add_text","text":"COPY ME","point":{"x":4,"y":4}}"""))["textNoteId"]!.GetValue<long>();
        // count 2 with a y step of 3 puts the copies at 4 + 3 = 7 and 4 + 6 = 10; each copy names
        // the original note as its source.
        var copied = await revit.Call("transform_elements", $$$"""{"op":"copy","elementIds":[{{{note}}}],"translation":{"x":0,"y":3,"z":0},"count":2}""");
        var copies = copied["copies"]!.AsArray();
        Assert.Equal([7.0, 10.0], copies.Select(c => c!["location"]!["y"]!.GetValue<double>()));
        Assert.All(copies, c => Assert.Equal(note, c!["sourceElementId"]!.GetValue<long>()));

        // A move with no translation is refused as MissingArgument.
        var missing = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("transform_elements", $$"""{"op":"move","elementIds":[{{ids[0]}}]}"""));
        Assert.Equal("MissingArgument", missing.Kind);
    }

    [Fact]
    public async Task Transform_elements_refuses_an_unknown_op_and_a_unitless_angle()
    {
        // The UnknownOp message lists the valid ops, including copy_to_levels.
        var op = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("transform_elements", """{"op":"spin","elementIds":[1]}"""));
        Assert.Equal("UnknownOp", op.Kind);
        Assert.Contains("copy_to_levels", op.Message);
        // "angle" has no unit, so it is refused as UnitlessAngle; rotate takes angleDegrees, as
        // the earlier rotate call sends.
        var angle = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("transform_elements", """{"op":"rotate","elementIds":[1],"angle":90}"""));
        Assert.Equal("UnitlessAngle", angle.Kind);
    }

    [Fact]
    public async Task Delete_elements_removes_and_undo_brings_back()
    {
        var ids = await Place("Box", "OST_GenericModel", 180);
        var deleted = await revit.Call("delete_elements", $$"""{"elementIds":[{{ids[0]}}]}""");
        Assert.Equal(ids[0], deleted["deletedElementIds"]![0]!.GetValue<long>());

        // undo reverts the last transaction, named "Delete elements", and lists the restored
        // element under its old id.
        var undone = await revit.Call("undo");
        Assert.True(undone["undone"]!.GetValue<bool>());
        Assert.Equal("Delete elements", undone["transactionNames"]![0]!.GetValue<string>());
        Assert.Equal(ids[0], undone["restoredElements"]![0]!["elementId"]!.GetValue<long>());
        // Writing Mark on the same id afterwards shows the element is back in the document.
        var mark = await revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"Mark","value":"back"}""");
        Assert.Equal("back", mark["value"]!.GetValue<string>());
    }

    [Fact]
    public async Task Delete_elements_dry_run_lists_the_dependents_and_deletes_nothing()
    {
        var ids = await Place("Box", "OST_GenericModel", 190);
        // A dry run with one real id and one absent id counts one element that would be deleted,
        // lists the absent id, and deletes nothing.
        var probe = await revit.Call("delete_elements", $$"""{"elementIds":[{{ids[0]}},999999998],"dryRun":true}""");
        Assert.True(probe["dryRun"]!.GetValue<bool>());
        Assert.Equal(1, probe["wouldDeleteCount"]!.GetValue<int>());
        Assert.Equal(999999998, probe["notFoundElementIds"]![0]!.GetValue<long>());
        // This write on the same id is expected to succeed because the dry run left the element in
        // place.
        await revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"Mark","value":"still here"}""");
    }

    [Fact]
    public async Task Edit_family_creates_renames_and_deletes_a_type_in_the_family_opened_from_the_project()
    {
        // The family is opened from the project for editing. The new type copies the type named
        // 60" x 30" (its quotes escaped in the JSON) and becomes the current type.
        var created = await revit.Call("edit_family", """{"op":"create_type","familyDocument":"Desk","name":"Desk 84","copyFrom":"60\" x 30\""}""");
        Assert.True(created["openedFromProject"]!.GetValue<bool>());
        Assert.Contains(created["familyTypes"]!.AsArray(), t => t!["name"]!.GetValue<string>() == "Desk 84" && t["current"]!.GetValue<bool>());

        // rename_type reports the name it replaced.
        var renamed = await revit.Call("edit_family", """{"op":"rename_type","familyDocument":"Desk","familyType":"Desk 84","newName":"Desk 96"}""");
        Assert.Equal("Desk 84", renamed["previousName"]!.GetValue<string>());

        // Creating a type with a name that now exists is refused as FamilyTypeExists.
        var clash = await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("edit_family", """{"op":"create_type","familyDocument":"Desk","name":"Desk 96"}"""));
        Assert.Equal("FamilyTypeExists", clash.Kind);

        // The family document can also be named by its file name, "Desk.rfa".
        var deleted = await revit.Call("edit_family", """{"op":"delete_type","familyDocument":"Desk.rfa","familyType":"Desk 96"}""");
        Assert.DoesNotContain(deleted["familyTypes"]!.AsArray(), t => t!["name"]!.GetValue<string>() == "Desk 96");
    }

    [Fact]
    public async Task Manage_parameters_binds_a_shared_parameter_that_set_parameter_then_writes()
    {
        string file = Path.Combine(revit.DataHome, "shared.txt");
        // A tab-separated shared parameter file with CRLF line ends. It has META, GROUP and PARAM
        // sections and one LENGTH parameter, Service Clearance, in group 1.
        File.WriteAllText(file, "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\nGROUP\t1\tGeneral\r\n" +
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n" +
            "PARAM\t0b6f2a52-1c3d-4e5f-8a9b-0c1d2e3f4a5b\tService Clearance\tLENGTH\t\t1\t1\t\t1\t0\r\n");
        // JsonObject builds this argument so that the file path is escaped as JSON requires.
        var set = await revit.Call("manage_parameters", new JsonObject { ["op"] = "set_shared_file", ["filePath"] = file }.ToJsonString());
        // Setting the file reports how many parameters it holds, which here is the single PARAM
        // row.
        Assert.Equal(1, set["parameterCount"]!.GetValue<int>());

        // Binds that parameter per instance to generic models and pipes.
        var bound = await revit.Call("manage_parameters",
            """{"op":"bind","sharedParameterName":"Service Clearance","bindingType":"Instance","categories":["OST_GenericModel","OST_PipeCurves"]}""");
        Assert.True(bound["bound"]!.GetValue<bool>());

        var ids = await Place("Box", "OST_GenericModel", 200);
        // The bound parameter is written by its GUID string; 900 mm reads back as 900 / 304.8 ≈
        // 2.95276 ft.
        var written = await revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"0b6f2a52-1c3d-4e5f-8a9b-0c1d2e3f4a5b","value":"900 mm"}""");
        Assert.Equal(900 / 304.8, written["value"]!["value"]!.GetValue<double>(), 5);

        // Binding the same parameter again as Type is refused as BindingTypeChange.
        var type = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("manage_parameters",
            """{"op":"bind","sharedParameterName":"Service Clearance","bindingType":"Type","categories":["OST_GenericModel"]}"""));
        Assert.Equal("BindingTypeChange", type.Kind);

        // After unbinding, writing the parameter by name fails as invalid params.
        await revit.Call("manage_parameters", """{"op":"unbind","parameter":"Service Clearance"}""");
        var gone = await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("set_parameter", $$"""{"elementId":{{ids[0]}},"parameter":"Service Clearance","value":"1"}"""));
        Assert.Equal(-32602, gone.Code);
    }

    [Fact]
    public async Task Manage_parameters_names_what_is_missing()
    {
        // An unknown category name is refused as UnknownCategory.
        var cats = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("manage_parameters",
            """{"op":"bind","sharedParameterName":"x","bindingType":"Instance","categories":["OST_NoSuchThing"]}"""));
        Assert.Equal("UnknownCategory", cats.Kind);
        // Unbinding a parameter the project does not have gives -32002 with
        // ProjectParameterNotFound, a code distinct from -32602.
        var param = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("manage_parameters", """{"op":"unbind","parameter":"No Such Parameter"}"""));
        Assert.Equal((-32002, "ProjectParameterNotFound"), (param.Code, param.Kind));
    }

    [Fact]
    public async Task Rename_type_renames_a_project_type_and_refuses_a_name_revit_cannot_hold()
    {
        // A project type is named by family and type name; the result lists the family's types
        // after the rename.
        var renamed = await revit.Call("rename_type", """{"familyName":"Box","typeName":"2' x 2'","newName":"Box 2"}""");
        Assert.True(renamed["renamed"]!.GetValue<bool>());
        Assert.Contains(renamed["types"]!.AsArray(), t => t!["name"]!.GetValue<string>() == "Box 2");
        // A colon makes the name invalid, so it is refused as NameInvalid.
        var bad = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("rename_type", """{"familyName":"Box","typeName":"Box 2","newName":"a:b"}"""));
        Assert.Equal("NameInvalid", bad.Kind);
        // The Copper pipe type is named by id this time. The message reports "Standard" as already
        // in use.
        long copper = (await revit.Call("list_piping_types"))["pipeTypes"]!.AsArray().First(t => t!["name"]!.GetValue<string>() == "Copper")!["pipeTypeId"]!.GetValue<long>();
        var taken = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("rename_type", $$"""{"typeId":{{copper}},"newName":"Standard"}"""));
        Assert.Contains("already in use", taken.Message);
    }

    [Fact]
    public async Task Get_face_references_orders_an_instances_faces_by_distance()
    {
        // Box placed at x = 210, y = 50; the near point lies 2 feet further along x at the same
        // height.
        var ids = await Place("Box", "OST_GenericModel", 210);
        var faces = await revit.Call("get_face_references", $$$"""{"elementId":{{{ids[0]}}},"nearPoint":{"x":212,"y":50,"z":0}}""");
        var nearest = faces["faces"]![0]!;
        Assert.Equal(1.0, nearest["normal"]!["x"]!.GetValue<double>(), 6);
        // The first face in the list points along +x and lies 1.5 feet from the near point, so
        // faces come sorted by that distance, nearest first.
        Assert.Equal(1.5, nearest["distanceToNearPoint"]!.GetValue<double>(), 6);
        Assert.EndsWith(":SURFACE", nearest["faceId"]!.GetValue<string>());
    }

    [Fact]
    public async Task Edit_project_settings_sets_volumes_the_location_and_the_keynote_file()
    {
        // Each op reports the settings after the change under "after".
        var volumes = await revit.Call("edit_project_settings", """{"op":"area_volume","computeVolumes":true}""");
        Assert.True(volumes["after"]!["computeVolumes"]!.GetValue<bool>());

        var location = await revit.Call("edit_project_settings", """{"op":"location","latitudeDegrees":48.85,"longitudeDegrees":2.35,"angleToTrueNorthDegrees":10}""");
        Assert.Equal(48.85, location["after"]!["latitudeDegrees"]!.GetValue<double>(), 6);
        Assert.Equal(10.0, location["after"]!["angleToTrueNorthDegrees"]!.GetValue<double>(), 6);

        string keynotes = Path.Combine(revit.DataHome, "keynotes.txt");
        // A keynote file with CRLF line ends holding a 01 entry and a 01.1 entry under it, so two
        // entries.
        File.WriteAllText(keynotes, "01\tGeneral\t\r\n01.1\tSeal all joints\t01\r\n");
        var loaded = await revit.Call("edit_project_settings", new JsonObject { ["op"] = "keynote_file", ["path"] = keynotes }.ToJsonString());
        Assert.Equal(2, loaded["after"]!["entryCount"]!.GetValue<int>());

        // The file is rewritten with bare LF line ends. A reload with no path reads the file set
        // before, fails as KeynoteLoadFailed, and puts a lineEndingHint in the error data.
        File.WriteAllText(keynotes, "02\tLF ends\t\n");
        var unix = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_project_settings", """{"op":"keynote_file","reload":true}"""));
        Assert.Equal("KeynoteLoadFailed", unix.Kind);
        Assert.NotNull(unix.ErrorData!["lineEndingHint"]);
    }

    [Fact]
    public async Task Edit_project_settings_text_type_makes_a_text_type_and_refuses_a_bad_color()
    {
        // A new text type 1/8 inch high, bold and red, with a named leader arrowhead whose quote
        // is escaped in the JSON.
        var made = await revit.Call("edit_project_settings",
            """{"op":"text_type","name":"Notes 1/8","sizeInches":0.125,"bold":true,"color":"#FF0000","leaderArrowhead":"Dot Filled 1/16\""}""");
        Assert.True(made["created"]!.GetValue<bool>());
        Assert.Equal(0.125, made["after"]!["sizeInches"]!.GetValue<double>(), 6);
        Assert.Equal("#FF0000", made["after"]!["color"]!.GetValue<string>());
        Assert.Equal("Dot Filled 1/16\"", made["after"]!["leaderArrowhead"]!.GetValue<string>());

        // A color string that is not a colour value is refused as BadColor.
        var bad = await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("edit_project_settings", """{"op":"text_type","name":"Notes 1/8","color":"mauvish"}"""));
        Assert.Equal("BadColor", bad.Kind);
    }

    [Fact]
    public async Task Edit_family_category_moves_between_model_categories_only()
    {
        // The category can be given by its display name; the result names the built-in category.
        var moved = await revit.Call("edit_family", """{"op":"category","familyDocument":"Box","category":"Furniture"}""");
        Assert.Equal("OST_Furniture", moved["builtInCategory"]!.GetValue<string>());
        // Moving the family to an annotation category such as text notes is refused with -32003
        // and CategoryRejected.
        var across = await Assert.ThrowsAsync<RevitPipeException>(() =>
            revit.Call("edit_family", """{"op":"category","familyDocument":"Box","category":"OST_TextNotes"}"""));
        Assert.Equal((-32003, "CategoryRejected"), (across.Code, across.Kind));
    }
}
