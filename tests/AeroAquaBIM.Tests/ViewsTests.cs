/*
 * Tests the view, sheet, export and revision tools through the shared session. NewPlan makes a
 * floor plan on Level 2 under a name that only one test uses. No tool lists sheets, so SheetId
 * finds one by provoking a refusal. The tests that place views all share that one sheet, so each
 * places only its own plan.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

[Collection("Revit")]
public class ViewsTests(RevitSession revit)
{
    /// <summary>
    /// First throws if no level has this name.
    /// </summary>
    async Task<long> LevelId(string name) =>
        (await revit.Call("list_levels"))["levels"]!.AsArray().First(l => l!["name"]!.GetValue<string>() == name)!["id"]!.GetValue<long>();

    // No tool lists sheets; a refused sheetId names them, the template's sheet among them.
    async Task<long> SheetId()
    {
        // The code expects id 1 not to be a sheet. The refusal then carries a list of the sheets,
        // and the first one is taken.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_sheets", """{"op":"place","sheetId":1,"items":[{"viewId":1}]}"""));
        return e.ErrorData!["sheets"]![0]!["sheetId"]!.GetValue<long>();
    }

    /// <summary>
    /// Creates one floor plan on Level 2 and returns its view id.
    /// </summary>
    async Task<long> NewPlan(string name) =>
        (await revit.Call("edit_views", $$"""{"op":"create","kind":"floorPlan","levelIds":[{{await LevelId("Level 2")}}],"name":"{{name}}"}"""))["views"]![0]!["viewId"]!.GetValue<long>();

    [Fact]
    public async Task Edit_views_create_makes_a_floor_plan_and_a_3D_view_that_describe_view_reports()
    {
        long plan = await NewPlan("VT Plan A");
        // Orientation top gives a 3D view looking straight down, so its forward vector has z of -1
        // below.
        var made3d = await revit.Call("edit_views", """{"op":"create","kind":"threeD","name":"VT Iso","orientation":"top"}""");
        long iso = made3d["views"]![0]!["viewId"]!.GetValue<long>();

        var views = (await revit.Call("describe_view", $$"""{"viewIds":[{{plan}},{{iso}}]}"""))["views"]!.AsArray();
        Assert.Equal(("FloorPlan", "Level 2", "VT Plan A"), (views[0]!["viewType"]!.GetValue<string>(), views[0]!["level"]!.GetValue<string>(), views[0]!["name"]!.GetValue<string>()));
        Assert.Equal("ThreeD", views[1]!["viewType"]!.GetValue<string>());
        Assert.Equal(-1.0, views[1]!["orientation"]!["forward"]!["z"]!.GetValue<double>());
    }

    [Fact]
    public async Task Edit_views_duplicate_copies_a_view_under_the_given_name()
    {
        long plan = await NewPlan("VT Plan B");
        var copy = (await revit.Call("edit_views", $$"""{"op":"duplicate","viewIds":[{{plan}}],"names":["VT Plan B copy"]}"""))["views"]![0]!;
        // The copy reports the plan it came from and keeps that plan's view type.
        Assert.Equal(("VT Plan B copy", plan, "FloorPlan"), (copy["name"]!.GetValue<string>(), copy["sourceViewId"]!.GetValue<long>(), copy["viewType"]!.GetValue<string>()));
    }

    // A view id that names another element, or nothing, is refused before Revit changes anything.
    [Fact]
    public async Task A_view_id_that_is_not_a_view_answers_NotAView()
    {
        long level = await LevelId("Level 1");
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("describe_view", $$"""{"viewIds":[{{level}}]}"""));
        Assert.Equal((-32002, "NotAView"), (e.Code, e.Kind));
        // An id that names no element is refused as NotFound instead.
        var missing = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_views", """{"op":"edit","viewIds":[999999999],"scale":48}"""));
        Assert.Equal("NotFound", missing.Kind);
    }

    // Each setting is applied or refused on its own: a 3D-only setting on a plan fails, the scale still changes.
    [Fact]
    public async Task Edit_views_edit_reports_a_refused_setting_and_applies_the_rest()
    {
        long plan = await NewPlan("VT Plan C");
        // sectionBoxActive is a 3D-only setting, so on a plan it lands in failed. Scale lands in
        // applied and is then read back as 48.
        var view = (await revit.Call("edit_views", $$"""{"op":"edit","viewIds":[{{plan}}],"scale":48,"sectionBoxActive":true}"""))["views"]![0]!;
        Assert.Equal("scale", Assert.Single(view["applied"]!.AsArray())!.GetValue<string>());
        Assert.Equal("sectionBoxActive", view["failed"]![0]!["setting"]!.GetValue<string>());
        Assert.Equal(48, (await revit.Call("describe_view", $$"""{"viewIds":[{{plan}}]}"""))["views"]![0]!["scale"]!.GetValue<int>());
    }

    [Fact]
    public async Task Edit_views_create_template_assigns_the_new_template()
    {
        long plan = await NewPlan("VT Plan D");
        // Setting assign to true makes the new template the plan's view template straight away.
        var tpl = await revit.Call("edit_views", $$"""{"op":"create_template","viewId":{{plan}},"name":"VT Template D","assign":true}""");
        var view = (await revit.Call("describe_view", $$"""{"viewIds":[{{plan}}]}"""))["views"]![0]!;
        Assert.Equal(tpl["templateId"]!.GetValue<long>(), view["viewTemplate"]!["id"]!.GetValue<long>());
    }

    // An elevation looks the compass way asked for; a section can be turned to look north.
    [Fact]
    public async Task Sections_and_elevations_look_the_way_asked()
    {
        var elev = (await revit.Call("edit_views", """{"op":"create","kind":"elevation","point":{"x":5,"y":5},"look":"east"}"""))["views"]![0]!;
        // Looking east means a look direction of +1 along x.
        Assert.Equal(("east", 1.0), (elev["looks"]!.GetValue<string>(), elev["lookDirection"]!["x"]!.GetValue<double>()));
        // The section's line runs from (20, 0) back to (0, 0), and look picks which side of it the
        // section faces.
        var section = (await revit.Call("edit_views", """{"op":"create","kind":"section","from":{"x":20,"y":0},"to":{"x":0,"y":0},"look":"north"}"""))["views"]![0]!;
        Assert.Equal("north", section["looks"]!.GetValue<string>());
    }

    [Fact]
    public async Task Edit_views_create_refuses_a_plan_without_levels_and_an_unknown_kind()
    {
        // A floor plan needs levelIds, and the refusal's message names them.
        var noLevels = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_views", """{"op":"create","kind":"floorPlan"}"""));
        Assert.Contains("levelIds", noLevels.Message);
        // An unknown kind is refused with code -32602.
        var kind = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_views", """{"op":"create","kind":"perspective"}"""));
        Assert.Equal(-32602, kind.Code);
    }

    [Fact]
    public async Task Edit_sheets_places_a_view_on_the_sheet_and_moves_its_viewport()
    {
        long plan = await NewPlan("VT Plan E");
        long sheet = await SheetId();
        var placed = (await revit.Call("edit_sheets", $$"""{"op":"place","sheetId":{{sheet}},"items":[{"viewId":{{plan}} }]}"""))["placed"]![0]!;
        long vp = placed["placementId"]!.GetValue<long>();

        // The rotation is sent as -90 and reported back as counterclockwise, and the center comes
        // back as it was sent.
        var moved = (await revit.Call("edit_sheets", $$"""{"op":"viewports","edits":[{"placementId":{{vp}},"center":{"x":1.5,"y":1.25},"rotation":"-90"}]}"""))["placements"]![0]!;
        Assert.Equal((1.5, 1.25), (moved["center"]!["x"]!.GetValue<double>(), moved["center"]!["y"]!.GetValue<double>()));
        Assert.Equal("counterclockwise", moved["rotation"]!.GetValue<string>());
        // describe_view lists where the plan sits: the viewport just moved, on this sheet.
        var on = (await revit.Call("describe_view", $$"""{"viewIds":[{{plan}}]}"""))["views"]![0]!["placedOn"]![0]!;
        Assert.Equal((vp, sheet), (on["placementId"]!.GetValue<long>(), on["sheetId"]!.GetValue<long>()));
    }

    // Every item is checked first: a view already on a sheet stops the whole call.
    [Fact]
    public async Task Edit_sheets_place_refuses_a_view_already_on_a_sheet_and_places_nothing()
    {
        long plan = await NewPlan("VT Plan F"), other = await NewPlan("VT Plan G");
        long sheet = await SheetId();
        await revit.Call("edit_sheets", $$"""{"op":"place","sheetId":{{sheet}},"items":[{"viewId":{{plan}} }]}""");
        // other comes first and is free to place, yet the refusal for plan stops the whole call,
        // and describe_view then shows other on no sheet.
        var e = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("edit_sheets", $$"""{"op":"place","sheetId":{{sheet}},"items":[{"viewId":{{other}} },{"viewId":{{plan}} }]}"""));
        Assert.Equal("AlreadyOnSheet", e.ErrorData!["problems"]![0]!["kind"]!.GetValue<string>());
        Assert.Empty((await revit.Call("describe_view", $$"""{"viewIds":[{{other}}]}"""))["views"]![0]!["placedOn"]!.AsArray());
    }

    // A scale change refits the titles of the view's viewports: the title line follows the viewport's width.
    [Fact]
    public async Task A_scale_change_refits_the_viewport_title()
    {
        long plan = await NewPlan("VT Plan H");
        // The plan is placed on a sheet so the scale change has a viewport title to fit.
        await revit.Call("edit_sheets", $$"""{"op":"place","sheetId":{{await SheetId()}},"items":[{"viewId":{{plan}},"center":{"x":1,"y":1} }]}""");
        // labelLineLength gives the title line's length before and after the change. The assertion
        // expects the new length to be half the old, to 5 decimals.
        var fitted = (await revit.Call("edit_views", $$"""{"op":"edit","viewIds":[{{plan}}],"scale":192}"""))["views"]![0]!["viewportTitlesFitted"]![0]!["labelLineLength"]!;
        Assert.Equal(fitted["before"]!.GetValue<double>() / 2, fitted["after"]!.GetValue<double>(), 5);
    }

    [Fact]
    public async Task Export_sheets_writes_a_pdf_for_the_sheet_and_keeps_an_existing_file()
    {
        // A fresh folder each run, so the first export finds no file in the way.
        string folder = Path.Combine(Path.GetTempPath(), "vt-export-" + Guid.NewGuid().ToString("N"));
        long sheet = await SheetId();
        var first = await revit.Call("export_sheets", $$"""{"sheetIds":[{{sheet}}],"folder":"{{folder}}"}""");
        string path = first["files"]![0]!["path"]!.GetValue<string>();
        // The written file must start with the PDF header.
        Assert.StartsWith("%PDF-", File.ReadAllText(path));

        var again = await revit.Call("export_sheets", $$"""{"sheetIds":[{{sheet}}],"folder":"{{folder}}"}""");
        // Exporting again refuses to overwrite: the failure names FileExists and no file is
        // counted.
        Assert.Equal(("FileExists", 0), (again["failures"]![0]!["kind"]!.GetValue<string>(), again["fileCount"]!.GetValue<int>()));
        // Cleanup runs only when the assertions pass, so a failure leaves the folder in the temp
        // directory.
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task List_revisions_lists_the_template_revision()
    {
        // The project comes with one revision, read here as the first one listed.
        var rev = (await revit.Call("list_revisions"))["revisions"]![0]!;
        Assert.Equal((1, "Revision 1"), (rev["sequence"]!.GetValue<int>(), rev["description"]!.GetValue<string>()));
    }
}
