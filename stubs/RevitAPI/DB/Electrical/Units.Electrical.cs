// Stand-in for the electrical current spec of Revit's units API (SpecTypeId.Current).
namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Current => new ForgeTypeId("autodesk.spec.aec.electrical:current-2.0.0");
    }
}
