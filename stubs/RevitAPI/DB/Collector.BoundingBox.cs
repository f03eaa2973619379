// Stand-in for Autodesk.Revit.DB.BoundingBoxContainsPointFilter (Revit API): elements whose model bounding box
// contains a point, within a tolerance.
namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        readonly XYZ _point;
        readonly double _tolerance;

        public BoundingBoxContainsPointFilter(XYZ point) : this(point, 0, false) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance) : this(point, tolerance, false) { }
        public BoundingBoxContainsPointFilter(XYZ point, bool inverted) : this(point, 0, inverted) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance, bool inverted)
        {
            _point = point ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(point));
            _tolerance = tolerance;
            Inverted = inverted;
        }

        internal override bool Passes(Element e)
        {
            if (e is ElementType || e.ViewSpecific) return Inverted;
            BoundingBoxXYZ box = null;
            try { box = e.get_BoundingBox(null); } catch { }
            bool inside = box != null && new Outline(box.Min, box.Max).Contains(_point, _tolerance);
            return inside != Inverted;
        }
    }
}
