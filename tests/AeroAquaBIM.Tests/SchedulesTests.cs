/*
 * Tests creating, reading and editing schedules through the shared session. MakePlans adds floor
 * plans under a prefix that only one test uses, and a filter on that prefix narrows each schedule
 * to that test's own views. Column pulls one column of a schedule's rows for comparison. The
 * remaining tests cover grouping, column edits and the refusals.
 */
using System.Text.Json.Nodes;
using DorleRa.MCPBridge;
using Xunit;

namespace AeroAquaBIM.Tests;

// Schedules are written over categories; without the MEP stand-in here they are tried on the views this class makes.
[Collection("Revit")]
public class SchedulesTests(RevitSession revit)
{
    /// <summary>
    /// Names are numbered from 1, so MakePlans("ST Alpha", 3) makes ST Alpha 1, ST Alpha 2 and ST
    /// Alpha 3 on the first listed level.
    /// </summary>
    async Task MakePlans(string prefix, int count)
    {
        long level = (await revit.Call("list_levels"))["levels"]![0]!["id"]!.GetValue<long>();
        for (int i = 1; i <= count; i++)
            await revit.Call("edit_views", $$"""{"op":"create","kind":"floorPlan","levelIds":[{{level}}],"name":"{{prefix}} {{i}}"}""");
    }

    /// <summary>
    /// Each row is an array of cell strings, and col indexes into it.
    /// </summary>
    static string[] Column(JsonNode schedule, int col) =>
        schedule["rows"]!.AsArray().Select(r => r![col]!.GetValue<string>()).ToArray();

    [Fact]
    public async Task Create_schedule_with_listed_fields_reads_a_row_per_element_and_a_filter_narrows_it()
    {
        await MakePlans("ST Alpha", 3);
        var fields = (await revit.Call("list_schedule_fields", """{"category":"OST_Views"}"""))["fields"]!.AsArray().Select(f => f!["name"]!.GetValue<string>()).ToList();
        Assert.Contains("View Name", fields);

        // The beginsWith filter hides the views other tests made, and sortBy fixes the row order.
        var made = await revit.Call("create_schedule", """
            {"category":"OST_Views","name":"ST Views","fields":["View Name","View Scale"],"sortBy":["View Name"],"showGrandTotal":false,
             "filters":[{"field":"View Name","comparison":"beginsWith","value":"ST Alpha"}]}
            """);
        long id = made["scheduleId"]!.GetValue<long>();
        Assert.Equal(new[] { "ST Alpha 1", "ST Alpha 2", "ST Alpha 3" }, Column(await revit.Call("read_schedule", $$"""{"scheduleId":{{id}}}"""), 0));

        // Both conditions must hold, so only ST Alpha 2 is left: it is the one view that begins
        // with ST Alpha and ends with 2.
        await revit.Call("edit_revit_schedule", $$"""{"scheduleId":{{id}},"filters":[{"field":"View Name","comparison":"endsWith","value":"2"},{"field":"View Name","comparison":"beginsWith","value":"ST Alpha"}]}""");
        Assert.Equal(new[] { "ST Alpha 2" }, Column(await revit.Call("read_schedule", $$"""{"scheduleId":{{id}}}"""), 0));
    }

    // Not itemized, a schedule groups by its sort fields; the count totals each group and the grand total all.
    [Fact]
    public async Task A_schedule_that_is_not_itemized_counts_each_group()
    {
        await MakePlans("ST Beta", 2);
        // The category is given as Views rather than OST_Views here, and the filter field is not
        // one of the columns.
        var s = await revit.Call("create_schedule", """
            {"category":"Views","fields":["Family and Type","Count"],"itemize":false,
             "filters":[{"field":"View Name","comparison":"beginsWith","value":"ST Beta"}]}
            """);
        // Both plans share one family and type, so they form a single group, and its count and the
        // grand total are both 2.
        Assert.Equal(new[] { "Floor Plan: Floor Plan", "Grand total" }, Column(s, 0));
        Assert.Equal(new[] { "2", "2" }, Column(s, 1));
    }

    [Fact]
    public async Task Edit_revit_schedule_adds_and_removes_columns_and_keeps_a_filtered_field_hidden()
    {
        await MakePlans("ST Gamma", 1);
        // View Scale is filtered on but not listed, so the schedule starts with one column.
        long id = (await revit.Call("create_schedule", """{"category":"OST_Views","fields":["View Name"],"filters":[{"field":"View Scale","comparison":"equals","value":"96"}]}"""))["scheduleId"]!.GetValue<long>();
        var added = await revit.Call("edit_revit_schedule", $$"""{"scheduleId":{{id}},"addFields":["View Scale","Discipline"]}""");
        Assert.Equal(new[] { "View Name", "View Scale", "Discipline" }, added["columns"]!.AsArray().Select(c => c!.GetValue<string>()));

        var removed = await revit.Call("edit_revit_schedule", $$"""{"scheduleId":{{id}},"removeFields":["View Scale"]}""");
        Assert.Equal(new[] { "View Name", "Discipline" }, removed["columns"]!.AsArray().Select(c => c!.GetValue<string>()));
        // Removing View Scale drops its column, but the note explains the field stays on, hidden,
        // because the filter still needs it.
        Assert.Contains("filter or the sort uses it", removed["notes"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task Schedule_requests_Revit_cannot_meet_are_refused()
    {
        var field = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("create_schedule", """{"category":"OST_Views","fields":["No Such Field"]}"""));
        Assert.Equal("UnknownScheduleField", field.Kind);
        var cat = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("create_schedule", """{"category":"OST_TextNotes"}"""));
        Assert.Equal("NotSchedulable", cat.Kind);
        var total = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("create_schedule", """{"category":"OST_Views","fields":["View Name"],"totalFields":["View Name"]}"""));
        Assert.Equal("CannotTotal", total.Kind);
        // A level id names a real element, just not a schedule.
        var level = (await revit.Call("list_levels"))["levels"]![0]!["id"]!.GetValue<long>();
        var notSchedule = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("read_schedule", $$"""{"scheduleId":{{level}}}"""));
        Assert.Equal("NotASchedule", notSchedule.Kind);
    }

    [Fact]
    public async Task A_keynote_legend_has_Revits_two_columns()
    {
        var legend = await revit.Call("create_schedule", """{"category":"OST_KeynoteTags","name":"ST Keynotes"}""");
        Assert.Equal(new[] { "Key Value", "Keynote Text" }, legend["columns"]!.AsArray().Select(c => c!.GetValue<string>()));
        Assert.True(legend["keynoteLegend"]!.GetValue<bool>());
        // The legend made above already holds the name ST Keynotes, so a second legend under that
        // name is refused.
        var refused = await Assert.ThrowsAsync<RevitPipeException>(() => revit.Call("annotate", """{"op":"keynote_legend","name":"ST Keynotes"}"""));
        Assert.Equal("DuplicateViewName", refused.Kind);
    }
}
