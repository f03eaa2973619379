// Stand-in for Autodesk.Revit.DB.SketchPlane (Revit API): a work plane element, made from a plane; it stands on
// the level nearest its origin.
namespace Autodesk.Revit.DB
{
    public partial class SketchPlane : Element
    {
        Plane _plane;

        SketchPlane() { }

        public static SketchPlane Create(Document document, Plane plane)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (plane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(plane));
            var sp = new SketchPlane { _plane = plane };
            document.Add(sp);
            return sp;
        }

        public Plane GetPlane() => _plane;

        public override ElementId LevelId => Document == null ? ElementId.InvalidElementId : Level.GetNearestLevelId(Document, _plane.Origin.Z);
    }
}
