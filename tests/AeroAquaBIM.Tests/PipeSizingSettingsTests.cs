/*
 * Tests the pipe sizing settings view-model over a model built by hand. A new imperial project
 * supplies only the document and units, while the table, system type, segment and categories are
 * set directly. Each test edits through the view-model, then reads CheckRules for a broken rule,
 * Commit for the data to save, or Renames and HasChanges.
 */
using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using Xunit;

namespace AeroAquaBIM.Tests;

public class PipeSizingSettingsTests
{
    const double Inch = 1.0 / 12;

    // A project with one sizing table (1" and 2", horizontal only) for a cold water system type, the categories
    // given, and no demand curves. The model is filled as Load fills it, without reading the project's pipes.
    static PipeSizingSettingsViewModel Open(params LoadCategory[] categories)
    {
        Document doc = new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument(UnitSystem.Imperial);
        var systemType = new PipeSizingSystemTypeItem { Key = "st-cold", Name = "Domestic Cold Water", Classification = "DomesticColdWater", Ref = new ElementRef("st-cold", "Domestic Cold Water") };
        var segment = new PipeSizingSegmentItem { Key = "seg-cu", Name = "Copper - L", Ref = new ElementRef("seg-cu", "Copper - L"), SizesFt = { Inch, 2 * Inch } };
        var data = new PipeSizingProjectData();
        data.Tables.Add(new SizingTableData
        {
            Id = "t1", Name = "Cold", SystemType = systemType.Ref, Segment = segment.Ref, HorizontalOnly = true,
            Rows = { new SizingRow { NominalFt = Inch, MaxHorizontal = 10, Enabled = true }, new SizingRow { NominalFt = 2 * Inch, MaxHorizontal = 20, Enabled = true } },
        });
        if (categories.Length > 0) data.Categories.Add(new SystemCategoriesData { SystemType = systemType.Ref, Categories = categories.ToList() });
        var model = new PipeSizingSettingsModel
        {
            Data = data.Clone(), OriginalJson = data.ToJson(), Doc = doc, Units = new PipeSizingUnits(doc),
            SystemTypes = { systemType }, Segments = { segment }, TableKeys = { ["t1"] = ("st-cold", "seg-cu") },
        };
        return new PipeSizingSettingsViewModel(model);
    }

    [Fact]
    public void A_table_row_whose_flow_falls_with_size_breaks_the_rules_and_is_shown()
    {
        var vm = Open();
        ValueRowViewModel twoInch = vm.SelectedTable.ValueAt(2 * Inch);
        // 5 is below the 1" row's 10, so the flow falls as the size grows.
        twoInch.HorizontalText = "5";

        var broken = vm.CheckRules();
        Assert.Same(twoInch, broken.Cell);
        // The break is in the horizontal column, the one edited.
        Assert.False(broken.Break.Vertical);
        Assert.EndsWith("Flow values must increase between sizes.", broken.Message);
        // CheckRules only reports the break; ShowRuleBroken is what flags the cell.
        vm.ShowRuleBroken(broken);
        Assert.True(twoInch.HorizontalFlagged);

        // 30 is above 10, so the sizes are in order again, and Commit writes the value into the
        // second row.
        twoInch.HorizontalText = "30";
        Assert.Null(vm.CheckRules());
        Assert.Equal(30, vm.Commit().Tables[0].Rows[1].MaxHorizontal);
    }

    [Fact]
    public void A_renamed_category_is_a_rename_from_its_project_name_and_renames_the_sizing_unit()
    {
        var vm = Open(new LoadCategory { Name = "Fixture Units" }, new LoadCategory { Name = "GPM", Conversion = LoadConversion.Multiplier, Multiplier = 2 });
        Assert.False(vm.HasChanges());
        Assert.Equal("Fixture Units", vm.BaseUnit);

        // The trailing space is trimmed in the name the rename reports.
        vm.Categories[0].Name = "WSFU ";
        // The rename is reported from the name saved in the project, with its system type key and
        // classification.
        var rename = Assert.Single(vm.Renames());
        Assert.Equal(("st-cold", "DomesticColdWater", "Fixture Units", "WSFU"), (rename.SystemTypeKey, rename.Classification, rename.From, rename.To));
        // BaseUnit follows the renamed category, which was the base unit before.
        Assert.Equal("WSFU", vm.BaseUnit);
        Assert.Equal(new[] { "WSFU", "GPM" }, vm.Commit().Categories[0].Categories.Select(c => c.Name));
        Assert.True(vm.HasChanges());
    }

    [Fact]
    public void A_demand_curve_added_for_a_category_goes_when_the_curves_are_restored()
    {
        var vm = Open(new LoadCategory { Name = "GPM" }, new LoadCategory { Name = "Fixture Units", Conversion = LoadConversion.Multiplier, Multiplier = 1 });
        // The snapshot is taken while the project has no curves, so restoring it removes any curve
        // added later.
        var snapshot = vm.SnapshotCurves();

        // A category converted on a curve in a project with none gets Hunter's curve.
        vm.Categories[1].Conversion = CategoryRowViewModel.HunterName;
        CurveRowViewModel hunter = Assert.Single(vm.Curves);
        Assert.Same(hunter, vm.Categories[1].Curve);
        Assert.Null(vm.CheckRules());

        // Restoring removes the curve but leaves the category's conversion, so the category names
        // a curve that is gone and CheckRules reports it.
        vm.RestoreCurves(snapshot);
        Assert.Empty(vm.Curves);
        var broken = vm.CheckRules();
        Assert.Same(vm.Categories[1], broken.Category);
        Assert.EndsWith("the demand curve \"" + hunter.Name + "\" is not in the project.", broken.Message);
    }
}
