// Stand-in for the run kinds edit_model_geometry measures besides pipes and ducts (Electrical.Conduit,
// Electrical.CableTray) and for the Structure.StructuralSections namespace it imports: a conduit is round, a cable
// tray rectangular, each sized by its own parameters.
namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit : MEPCurve
    {
        protected Conduit() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Conduit;
    }

    public partial class CableTray : MEPCurve
    {
        protected CableTray() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_CableTray;
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    public enum StructuralSectionShape { NotDefined = -1, RectangleParameterized = 5, RoundBarParameterized = 6 }
}
