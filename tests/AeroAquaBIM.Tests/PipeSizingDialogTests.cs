/*
 * Drives the view-models behind the pipe-sizing dialogs directly, with no window: the
 * project-options grid, the customization export/import form, and the pipe and fixture instance
 * editors. The options and transfer tests need no document. The editing tests create a new
 * imperial project, place pipes or fixtures in a committed transaction, then build the view-model
 * from those elements. Each test checks what the dialog would show, and checks that a setter,
 * Commit or Write changes the elements, a new options object or a file.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using ZallaNix;
using ZallaNix.PipeSizing;
using ZallaNix.UIForm;
using Xunit;

namespace AeroAquaBIM.Tests;

// The logic the pipe-sizing ribbon commands' dialogs rest on, through their view-models and the commands' shared
// code, in-process: WPF doesn't run here, so no window is opened.
public class PipeSizingDialogTests
{
    /// <summary>
    /// Finds a grid row by its option name. Single throws if the name is missing or appears twice,
    /// so a renamed or duplicated option fails the test here.
    /// </summary>
    static ProjectOptionsAquaAeroRow Row(ProjectOptionsAquaAeroViewModel vm, string name) =>
        vm.Rows.Single(r => r.Row?.Name == name);

    [Fact]
    public void Project_options_show_the_project_values_and_commit_the_edits_with_defaults_for_blanks()
    {
        // Only these two fields are set. The other fields keep their defaults, which the Commit
        // assertions below rely on.
        var options = new PipeSizingProjectOptions { TitleTextType = "Title 1/4\"", SizeColumnWidth = 1.5 };
        // The first list holds the title text type set above, so the current value is one of the
        // offered choices.
        var vm = new ProjectOptionsAquaAeroViewModel(options, new List<string> { "Title 1/4\"" }, new List<string>());
        Assert.Equal("Title 1/4\"", Row(vm, "pipeSizingTableTitleTextType").Value);
        // The width, a double, is shown as text.
        Assert.Equal("1.5", Row(vm, "pipeSizingTableSizeColumnWidth").Value);
        // A text type or line style is picked from a list; a width is typed.
        Assert.Equal(ProjectOptionsAquaAeroRowType.TextWithBrowse, Row(vm, "pipeSizingTableCellLineStyle").RowType);
        Assert.NotNull(Row(vm, "pipeSizingTableCellLineStyle").BrowseCommand);
        Assert.Equal(ProjectOptionsAquaAeroRowType.Text, Row(vm, "pipeSizingTableFlowColumnWidth").RowType);
        // Reading the values without editing them leaves HasChanges false.
        Assert.False(vm.HasChanges);

        // A value typed with an inch mark is accepted and commits as 2.5.
        Row(vm, "pipeSizingTableFlowColumnWidth").Value = "2.5\"";
        // A whitespace-only value counts as a change, and Commit replaces it with
        // DefaultTitleTextType.
        Row(vm, "pipeSizingTableTitleTextType").Value = " ";
        Assert.True(vm.HasChanges);
        // Commit returns a new options object. The options passed to the constructor keep their
        // title text type, as the last assertion checks.
        PipeSizingProjectOptions written = vm.Commit();
        Assert.Equal(2.5, written.FlowColumnWidth);
        Assert.Equal(PipeSizingProjectOptions.DefaultTitleTextType, written.TitleTextType);
        // A row left alone keeps its project value.
        Assert.Equal(1.5, written.SizeColumnWidth);
        Assert.Equal("Title 1/4\"", options.TitleTextType);
    }

    [Fact]
    public void Project_options_refuse_a_width_off_the_sheet_and_point_at_its_row()
    {
        // Default options and empty lists are enough, since only the width row is edited.
        var vm = new ProjectOptionsAquaAeroViewModel(new PipeSizingProjectOptions(), new List<string>(), new List<string>());
        // 40 is above the 20-inch limit that the message states.
        Row(vm, "pipeSizingTableSizeColumnWidth").Value = "40";
        // Validate returns the message and passes the offending row out, so the dialog can point
        // at it. Assert.Same checks it is that exact row instance.
        string problem = vm.Validate(out ProjectOptionsAquaAeroRow bad);
        Assert.Same(Row(vm, "pipeSizingTableSizeColumnWidth"), bad);
        Assert.Equal("Size column width must be a width in inches on the printed sheet, from 0.1 to 20.", problem);
    }

    [Fact]
    public void Customization_exported_then_imported_carries_the_project_options()
    {
        // A new temporary folder for each test keeps runs from sharing files.
        string folder = Directory.CreateTempSubdirectory("abimc").FullName;
        // false opens the form for export, and the import below passes true. With no earlier file,
        // the location is a fixed file name in the folder.
        var export = new CustomizationTransferAquaAeroViewModel(false, folder, null);
        Assert.Equal(Path.Combine(folder, "abim-customization-export.abimc"), export.FileLocation);
        // Check returns null when the form may proceed, and a message otherwise.
        Assert.Null(export.Check());
        var options = new PipeSizingProjectOptions { CellLineStyle = "Thin Lines", FlowColumnWidth = 3 };
        // Write is given null when project options are not ticked. They are ticked here without
        // being set, which the next test undoes explicitly.
        CustomizationTransfer.Write(export.FileLocation, export.IncludeProjectOptions ? options : null);

        // The import reaches for the file the project last used.
        var import = new CustomizationTransferAquaAeroViewModel(true, folder, export.FileLocation);
        // The project-options box is enabled because the file read at construction holds options.
        Assert.True(import.ProjectOptionsEnabled);
        Assert.Null(import.Check());
        // Comparing the JSON compares every field, not the object references.
        Assert.Equal(options.ToJson(), import.Contents.ProjectOptions.ToJson());
    }

    [Fact]
    public void Customization_import_refuses_a_file_that_is_not_one_and_an_export_with_nothing_ticked()
    {
        string folder = Directory.CreateTempSubdirectory("abimc").FullName;
        string other = Path.Combine(folder, "settings.abimc");
        // A JSON file of another kind, with the right extension, so the refusal must come from the
        // file's contents.
        File.WriteAllText(other, """{"kind":"pipeSizingSettings"}""");
        var import = new CustomizationTransferAquaAeroViewModel(true, folder, other);
        // A file that is not a customization leaves the project-options box disabled.
        Assert.False(import.ProjectOptionsEnabled);
        Assert.Equal("\"settings.abimc\" is not a customization file written by Export in ZentaNo.", import.Check());

        // With the only choice unticked, Check refuses the export before anything is written.
        var export = new CustomizationTransferAquaAeroViewModel(false, folder, other) { IncludeProjectOptions = false };
        Assert.Equal("Nothing is ticked to export.", export.Check());
    }

    /// <summary>
    /// First throws if no element of that class has the name, so the new project must contain it.
    /// </summary>
    static T Named<T>(Document doc, string name) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().First(e => e.Name == name);

    /// <summary>
    /// Each call gives the test a new, unsaved project in imperial units.
    /// </summary>
    static Document NewProject() => new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument(UnitSystem.Imperial);

    [Fact]
    public void Pipe_edit_shows_differing_pipe_types_as_varying_and_applies_an_edit_to_every_selected_pipe()
    {
        Document doc = NewProject();
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        var pipes = new List<Pipe>();
        using (var t = new Transaction(doc, "pipes"))
        {
            t.Start();
            // Two parallel 10 ft pipes, 5 ft apart, share a system type but differ in pipe type,
            // so the pipe type and the segment both show as varying.
            foreach (var (y, type) in new[] { (0.0, "Copper"), (5.0, "Standard") })
                pipes.Add(Pipe.Create(doc, Named<PipingSystemType>(doc, "Domestic Hot Water").Id, Named<PipeType>(doc, type).Id,
                    level.Id, new XYZ(0, y, 0), new XYZ(10, y, 0)));
            // The transaction is committed before the view-model is built, so ReadSizing reads
            // pipes that already exist.
            t.Commit();
        }
        // As the Element Edit command opens it.
        var vm = new PipeInstanceEditViewModel(doc, ProjectData.ReadPipeSizing(doc),
            pipes.Select(p => new PipeInstanceItem(p, PipeInfo.ReadSizing(p), true, null)).ToList());
        // Both pipes share the system type, so its name is shown rather than Varies.
        Assert.Equal("Domestic Hot Water", vm.SystemTypeText);
        Assert.Equal(PipeInstanceEditViewModel.Varies, vm.PipeTypeText);
        Assert.Equal(PipeInstanceEditViewModel.Varies, vm.SegmentText);
        // With different segments, no one table fits both pipes, so size choices are withheld and
        // the note says why.
        Assert.Equal("Different segments: no sizing tables or sizes offered.", vm.SizeNote);
        Assert.True(vm.RecirculationEnabled);

        // Setting the flag writes it to each pipe straight away, as reading the pipes back shows.
        vm.Recirculation = true;
        Assert.All(pipes, p => Assert.True(PipeInfo.ReadSizing(p).Recirculation));
    }

    [Fact]
    public void Fixture_edit_shows_differing_types_as_varying_and_changes_every_selected_fixture()
    {
        Document doc = NewProject();
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        // The first type of the lavatory family becomes the fixtures' starting type.
        var standard = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .First(s => s.FamilyName == "Lavatory - Wall Hung");
        var fixtures = new List<FamilyInstance>();
        using (var t = new Transaction(doc, "fixtures"))
        {
            t.Start();
            // Duplicate makes a second type in the same family, so the two fixtures differ in type
            // but not in family.
            var large = (FamilySymbol)standard.Duplicate("Large");
            // A family type must be active before NewFamilyInstance can place it.
            standard.Activate();
            large.Activate();
            fixtures.Add(doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), standard, level, StructuralType.NonStructural));
            fixtures.Add(doc.Create.NewFamilyInstance(new XYZ(5, 0, 0), large, level, StructuralType.NonStructural));
            t.Commit();
        }
        var vm = new FixtureInstanceEditViewModel(ConnectorLoadsFixtures.Open(doc, fixtures));
        Assert.Equal("Lavatory - Wall Hung", vm.FamilyText);
        Assert.Equal(FixtureInstanceEditViewModel.Varies, vm.SelectedType);
        // Varies comes first, then the types, here Large before Standard.
        Assert.Equal(new[] { FixtureInstanceEditViewModel.Varies, "Large", "Standard" }, vm.TypeOptions);

        // Choosing a type changes every selected fixture at once.
        vm.SelectedType = "Large";
        Assert.All(fixtures, f => Assert.Equal("Large", f.Symbol.Name));
        Assert.Equal("Large", vm.SelectedType);
        // Back to what each had.
        vm.SelectedType = FixtureInstanceEditViewModel.Varies;
        // The order follows the fixtures list, in which the Standard one was placed first.
        Assert.Equal(new[] { "Standard", "Large" }, fixtures.Select(f => f.Symbol.Name));
    }
}
