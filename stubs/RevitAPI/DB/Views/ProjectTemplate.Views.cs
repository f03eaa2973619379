// Stand-in for the views-and-annotation share of Revit's default project template: view family types, title
// blocks, viewport types, phases, area schemes and the first revision.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementType
    {
        // A type Revit keeps as a plain ElementType (viewport types and the like).
        internal sealed class Plain : ElementType
        {
            internal BuiltInCategory CategoryOf;
            internal override BuiltInCategory? BuiltInCategoryInternal => CategoryOf;
        }

        internal static ElementType PlainTemplate(Document doc, string name, BuiltInCategory category, string familyName)
        {
            var t = new Plain { CategoryOf = category };
            t.InitName(name);
            t.FamilyName = familyName;
            doc.AddTemplate(t);
            return t;
        }
    }

    internal static partial class ProjectTemplate
    {
        static partial void FillViews(Document doc, bool metric)
        {
            var floor = ViewFamilyType.Template(doc, ViewFamily.FloorPlan, "Floor Plan");
            var ceiling = ViewFamilyType.Template(doc, ViewFamily.CeilingPlan, "Ceiling Plan");
            ViewFamilyType.Template(doc, ViewFamily.StructuralPlan, "Structural Plan");
            ViewFamilyType.Template(doc, ViewFamily.ThreeDimensional, "3D View");
            ViewFamilyType.Template(doc, ViewFamily.Section, "Building Section");
            ViewFamilyType.Template(doc, ViewFamily.Section, "Wall Section");
            ViewFamilyType.Template(doc, ViewFamily.Elevation, "Building Elevation");
            ViewFamilyType.Template(doc, ViewFamily.Elevation, "Interior Elevation");
            ViewFamilyType.Template(doc, ViewFamily.Detail, "Detail View");
            ViewFamilyType.Template(doc, ViewFamily.Drafting, "Drafting View");
            ViewFamilyType.Template(doc, ViewFamily.Sheet, "Sheet");
            ViewFamilyType.Template(doc, ViewFamily.Schedule, "Schedule");
            ViewFamilyType.Template(doc, ViewFamily.Legend, "Legend");
            foreach (var plan in doc.Elements.Values.OfType<ViewPlan>().ToList())
                plan.InitTypeId(plan.ViewType == ViewType.CeilingPlan ? ceiling.Id : floor.Id);

            // The title block: a sheet of its type's width and height.
            var tbFamily = Family.Template(doc, metric ? "A1 metric" : "E1 30 x 42 Horizontal", BuiltInCategory.OST_TitleBlocks, FamilyPlacementType.ViewBased);
            var titleBlock = FamilySymbol.Template(doc, tbFamily, metric ? "A1" : "E1 30x42 Horizontal", s =>
            {
                // Both sheet-size parameters carry BuiltInParameter.INVALID, so they are known
                // only by name here, whereas Revit's title block types expose them as the built-in
                // parameters SHEET_WIDTH and SHEET_HEIGHT. Values are in feet: 841 mm is about
                // 2.76 ft, and 42 in is 3.5 ft.
                s.AddParameter(Parameter.BuiltIn(s, BuiltInParameter.INVALID, "Sheet Width", StorageType.Double, metric ? 841 / 304.8 : 42.0 / 12, SpecTypeId.Length));
                s.AddParameter(Parameter.BuiltIn(s, BuiltInParameter.INVALID, "Sheet Height", StorageType.Double, metric ? 594 / 304.8 : 30.0 / 12, SpecTypeId.Length));
            });

            // One empty sheet to place views on (no tool makes sheets).
            ViewSheet.Template(doc, titleBlock, "A101", "Unnamed");

            ElementType.PlainTemplate(doc, "Title w Line", BuiltInCategory.OST_Viewports, "Viewport");
            ElementType.PlainTemplate(doc, "No Title", BuiltInCategory.OST_Viewports, "Viewport");
            ElementType.PlainTemplate(doc, "Title w/o Line", BuiltInCategory.OST_Viewports, "Viewport");

            Phase.Template(doc, "Existing");
            Phase.Template(doc, "New Construction");
            foreach (string f in new[] { "Show All", "Show Complete", "Show Demo + New", "Show New", "Show Previous + Demo", "Show Previous + New", "Show Previous Phase" })
                PhaseFilter.Template(doc, f);

            AreaScheme.Template(doc, "Gross Building");
            AreaScheme.Template(doc, "Rentable");

            Revision.Template(doc, "Revision 1");

            // Text, regions and line styles.
            var arrow = ArrowheadType.Template(doc, "Arrow 30 Degree");
            ArrowheadType.Template(doc, "Heavy End 1/8\"");
            ArrowheadType.Template(doc, "Dot Filled 1/16\"");
            var text = TextNoteType.Template(doc, metric ? "2.5mm Arial" : "3/32\" Arial", metric ? 2.5 / 304.8 : 3.0 / 32 / 12, arrow.Id);
            TextNoteType.Template(doc, metric ? "5mm Arial" : "1/4\" Arial", metric ? 5 / 304.8 : 0.25 / 12, arrow.Id);
            doc.DefaultTypes[ElementTypeGroup.TextNoteType] = text.Id;
            var solid = FilledRegionType.Template(doc, "Solid Black");
            FilledRegionType.Template(doc, "Diagonal Crosshatch");
            doc.DefaultTypes[ElementTypeGroup.FilledRegionType] = solid.Id;
            foreach (string style in new[] { "Thin Lines", "Medium Lines", "Wide Lines", "Hidden Lines", "<Invisible lines>" })
                GraphicsStyle.Template(doc, style);

            // Tags: pipe and duct size tags, a multi-category tag and the keynote tags.
            FamilySymbol.Template(doc, Family.Template(doc, "Pipe Size Tag", BuiltInCategory.OST_PipeTags, FamilyPlacementType.ViewBased), "Pipe Size Tag");
            FamilySymbol.Template(doc, Family.Template(doc, "Duct Size Tag", BuiltInCategory.OST_DuctTags, FamilyPlacementType.ViewBased), "Duct Size Tag");
            FamilySymbol.Template(doc, Family.Template(doc, "Multi-Category Tag", BuiltInCategory.OST_MultiCategoryTags, FamilyPlacementType.ViewBased), "Multi-Category Tag");
            var keynote = Family.Template(doc, "Keynote Tag", BuiltInCategory.OST_KeynoteTags, FamilyPlacementType.ViewBased);
            FamilySymbol.Template(doc, keynote, "Keynote Number");
            FamilySymbol.Template(doc, keynote, "Keynote Text");
        }
    }
}
