// Stand-in for how the element tools move annotation and datum elements (ReferencePlane, TextElement,
// CurveElement under ElementTransformUtils): each takes a transform to its own state.
namespace Autodesk.Revit.DB
{

    public partial class ReferencePlane
    {
        internal override void TransformBy(Transform t)
        {
            XYZ b = _bubble, f = _free, c = _cut;
            Document?.Changed(this, () => { _bubble = b; _free = f; _cut = c; });
            _bubble = t.OfPoint(b); _free = t.OfPoint(f); _cut = t.OfVector(c);
        }
    }

    public partial class TextElement
    {
        internal override void TransformBy(Transform t) => Coord = t.OfPoint(Coord);
    }

    public partial class CurveElement
    {
        internal override void TransformBy(Transform t) => GeometryCurve = GeometryCurve?.CreateTransformed(t);
    }
}
