using ZallaNix.PipeSizing;
using Xunit;

namespace AeroAquaBIM.Tests;

/// <summary>The pipe sizing engine's rules, on runs built in memory: it needs no Revit.</summary>
public class PipeSizingEngineTests
{
    /// <summary>
    /// The engine works in feet, so a size in inches is multiplied by 1/12.
    /// </summary>
    const double Inch = 1.0 / 12;
    const string ColdWater = "st-cold", Copper = "seg-copper";

    // A cold water table on copper: 1/2" carries 2, 3/4" 5 (6 vertically), 1" 10 (12 vertically); 1 1/4" is no
    // Standard Size.
    static SizingTable Table(string id = "t-cold", bool horizontalOnly = false) => new SizingTable
    {
        Id = id, Name = id, SystemTypeKey = ColdWater, SegmentKey = Copper, HorizontalOnly = horizontalOnly,
        Rows =
        {
            new SizingRow { NominalFt = 0.5 * Inch, MaxHorizontal = 2, MaxVertical = 2 },
            new SizingRow { NominalFt = 0.75 * Inch, MaxHorizontal = 5, MaxVertical = 6 },
            new SizingRow { NominalFt = 1 * Inch, MaxHorizontal = 10, MaxVertical = 12 },
            new SizingRow { NominalFt = 1.25 * Inch, MaxHorizontal = 20, MaxVertical = 20, Enabled = false },
        },
    };

    /// <summary>
    /// A default pipe is 10 ft long at 2", larger than any row, so any smaller result shows the
    /// engine resized it. Loads of zero or less are not recorded.
    /// </summary>
    static PipeSection Pipe(string id, double fixtureUnits = 0, params PipeSection[] downstream)
    {
        var section = new PipeSection { Id = id, SystemTypeKey = ColdWater, SegmentKey = Copper, LengthFt = 10, CurrentNominalFt = 2 * Inch };
        if (fixtureUnits > 0) section.FixtureLoads["Fixture Units"] = fixtureUnits;
        section.Downstream.AddRange(downstream);
        return section;
    }

    /// <summary>
    /// Fixture Units is the system type's only category, so it is the sizing unit. The segment
    /// lists 1 1/4", but the table's row for it is disabled.
    /// </summary>
    static PipeSizingInput Input(PipeSection start, params SizingTable[] tables)
    {
        var input = new PipeSizingInput { Starts = { start } };
        // The default table is used when the test gives none.
        input.Tables.AddRange(tables.Length > 0 ? tables : new[] { Table() });
        input.Classifications[ColdWater] = "DomesticColdWater";
        input.SystemTypeNames[ColdWater] = "Domestic Cold Water";
        input.Categories[ColdWater] = new List<LoadCategory> { new LoadCategory { Name = "Fixture Units" } };
        input.SegmentSizesFt[Copper] = new List<double> { 0.5 * Inch, 0.75 * Inch, 1 * Inch, 1.25 * Inch };
        return input;
    }

    static PipeSizingResult Sized(PipeSizingRunResult run, string id) => run.Pipes.Single(p => p.PipeId == id);

    [Fact]
    public void The_load_adds_up_down_a_branching_run_and_each_pipe_takes_its_tables_size()
    {
        // main -> tee -> branch A (1.5 FU) and on to branch B (3 FU)
        var run = PipeSizingEngine.Size(Input(Pipe("main", 0, Pipe("to-a", 1.5), Pipe("on", 0, Pipe("to-b", 3)))));

        // 1.5 + 3 = 4.5 on the main. That is more than 2 and at most 5, so 3/4".
        Assert.Equal(4.5, Sized(run, "main").BaseLoad, 6);
        Assert.Equal(3, Sized(run, "on").BaseLoad, 6);
        Assert.Equal(1.5, Sized(run, "to-a").BaseLoad, 6);
        Assert.Equal(0.75 * Inch, Sized(run, "main").SizeAfterFt, 6);
        Assert.Equal(0.5 * Inch, Sized(run, "to-a").SizeAfterFt, 6);
        Assert.All(run.Pipes, p => Assert.Equal(SizeGovernedBy.Table, p.GovernedBy));
        // The only active table of the system type and segment was taken: the pipes say so.
        Assert.True(Sized(run, "main").TableDefaulted);
    }

    [Theory]
    [InlineData(2.0, 0.5, SizeGovernedBy.Table)]       // a row's capacity is inclusive
    [InlineData(2.01, 0.75, SizeGovernedBy.Table)]     // past it, the next row
    [InlineData(10.0, 1.0, SizeGovernedBy.Table)]
    [InlineData(15.0, 1.0, SizeGovernedBy.Overflow)]   // past the last Standard Size (1 1/4" isn't one): its largest, flagged
    public void The_table_lookup_breaks_at_each_rows_capacity(double fixtureUnits, double inches, SizeGovernedBy governedBy)
    {
        var run = PipeSizingEngine.Size(Input(Pipe("p", fixtureUnits)));
        Assert.Equal(inches * Inch, Sized(run, "p").SizeAfterFt, 6);
        Assert.Equal(governedBy, Sized(run, "p").GovernedBy);
        // OverflowCount counts only the pipes that overflowed: one here, or none.
        Assert.Equal(governedBy == SizeGovernedBy.Overflow ? 1 : 0, run.OverflowCount);
    }

    [Fact]
    public void Load_categories_convert_into_the_sizing_unit_by_multiplier_lookup_and_hunter_curve()
    {
        var gpm = new LoadCategory { Name = "GPM" };
        var multiplier = new LoadCategory { Name = "Showers", Conversion = LoadConversion.Multiplier, Multiplier = 2.5 };
        var lookup = new LoadCategory
        {
            Name = "Sinks", Conversion = LoadConversion.Lookup,
            Lookup = { new LookupRow { Count = 1, Load = 2 }, new LookupRow { Count = 3, Load = 5, MinNominalFt = Inch }, new LookupRow { Count = -1, Load = 1.5 } },
        };
        var hunter = new LoadCategory { Name = "Fixture Units", Conversion = LoadConversion.Hunter, Curve = "Hunter" };
        var categories = new List<LoadCategory> { gpm, multiplier, lookup, hunter };
        var context = new PipeSizingEngine.ConversionContext { Curves = new List<DemandCurve> { DemandCurve.Hunter() } };

        // 1 GPM as is, 2 showers x 2.5, 3 sinks on the lookup's row for 3, 10 FU on Hunter's flush tank curve (14.6).
        Assert.Equal(1 + 5 + 5 + 14.6, PipeSizingEngine.ConvertLoadsByColumn(categories, new double[] { 1, 2, 3, 10 }, context, out var minimum), 6);
        Assert.Equal(Inch, minimum.HorizontalFt);
        // 5 sinks: the last row and 1.5 for each one past it.
        Assert.Equal(5 + 2 * 1.5, PipeSizingEngine.ConvertLoadsByColumn(categories, new double[] { 0, 0, 5, 0 }, context, out _), 6);
        // A flush valve takes the curve's flush valve points.
        context.FlushValve = true;
        // The same 10 FU read 27 on the flush valve curve, against 14.6 on the flush tank curve.
        Assert.Equal(27.0, PipeSizingEngine.ConvertLoadsByColumn(categories, new double[] { 0, 0, 0, 10 }, context, out _), 6);
    }

    [Fact]
    public void A_vertical_pipe_with_a_table_of_its_own_is_sized_from_that_tables_vertical_column()
    {
        // A riser table (not active: only a pipe that names it uses it) where 3/4" carries 3 vertically, 5 horizontally.
        var riserTable = Table("t-riser");
        // An inactive table is never picked by default. Only a pipe that names it uses it.
        riserTable.Active = false;
        riserTable.Rows[1].MaxVertical = 3;
        var riser = Pipe("riser", 4);
        // At 90 degrees the pipe is sized from the vertical column.
        riser.AngleDeg = 90;
        riser.SizingTableId = "t-riser";
        var run = PipeSizingEngine.Size(Input(Pipe("main", 0, riser), Table(), riserTable));

        var sized = Sized(run, "riser");
        Assert.Equal("t-riser", sized.TableId);
        Assert.Equal(SizingColumn.Vertical, sized.Column);
        Assert.Equal(1 * Inch, sized.SizeAfterFt, 6);            // 4 > 3 vertically: past 3/4" to 1"
        // The main is horizontal, on the system type's table: 3/4" would carry 4, but not the 1" riser beyond it.
        Assert.Equal("t-cold", Sized(run, "main").TableId);
        Assert.Equal(SizingColumn.NonVertical, Sized(run, "main").Column);
        // A pipe is never sized smaller than one downstream of it. That overrides the 3/4" the
        // main's own load of 4 would take.
        Assert.Equal(SizeGovernedBy.Downstream, Sized(run, "main").GovernedBy);
        Assert.Equal(1 * Inch, Sized(run, "main").SizeAfterFt, 6);
    }

    [Fact]
    public void A_locked_size_is_kept_whatever_its_load_and_the_pipes_above_it_still_size()
    {
        var locked = Pipe("locked", 0, Pipe("branch", 8));
        // The locked pipe stays at 1/2" although its load of 8 needs 1". Its load is still summed
        // from the branch.
        locked.SizeLocked = true;
        locked.CurrentNominalFt = 0.5 * Inch;
        var run = PipeSizingEngine.Size(Input(locked));

        Assert.Equal(SizeGovernedBy.Locked, Sized(run, "locked").GovernedBy);
        Assert.Equal(0.5 * Inch, Sized(run, "locked").SizeAfterFt, 6);
        Assert.Equal(8, Sized(run, "locked").BaseLoad, 6);
        Assert.Equal(1 * Inch, Sized(run, "branch").SizeAfterFt, 6);
    }
}
