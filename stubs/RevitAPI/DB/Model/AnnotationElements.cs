// Stand-in for the annotation and datum elements the element tools locate and host on (ReferencePlane,
// Creation.Document.NewReferencePlane, TextElement, TextNote, CurveElement, ViewDiscipline): a reference plane
// is the plane through its two ends and its cut vector; a text note stands at its point.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public partial class ReferencePlane : DatumPlane
    {
        XYZ _bubble, _free, _cut;
        internal ReferencePlane() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_CLines;

        public XYZ BubbleEnd => _bubble;
        public XYZ FreeEnd => _free;
        public XYZ Direction => (_free - _bubble).Normalize();
        // The normal: across the plane's line and its cut vector.
        public XYZ Normal => Direction.CrossProduct(_cut).Normalize();
        public Reference GetReference() => new Reference(Id, UniqueId + ":0:SURFACE");
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, _bubble);

        internal static ReferencePlane Make(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec)
        {
            if (bubbleEnd.DistanceTo(freeEnd) < 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The ends of a reference plane must differ.");
            var d = (freeEnd - bubbleEnd).Normalize();
            var cut = (cutVec - d * cutVec.DotProduct(d));
            if (cut.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("cutVec is parallel to the plane's line.");
            return new ReferencePlane { _bubble = bubbleEnd, _free = freeEnd, _cut = cut.Normalize() };
        }

        internal override void TransformBy(Transform t)
        {
            XYZ b = _bubble, f = _free, c = _cut;
            Document?.Changed(this, () => { _bubble = b; _free = f; _cut = c; });
            _bubble = t.OfPoint(b); _free = t.OfPoint(f); _cut = t.OfVector(c);
        }
    }

    public partial class TextElement : Element
    {
        internal XYZ CoordInternal = XYZ.Zero;
        protected TextElement() { }
        public XYZ Coord
        {
            get => CoordInternal;
            set { var old = CoordInternal; Document?.Changed(this, () => CoordInternal = old); CoordInternal = value; }
        }
        internal override void TransformBy(Transform t) => Coord = t.OfPoint(Coord);
    }

    public partial class TextNote : TextElement
    {
        protected TextNote() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_TextNotes;
    }

    public partial class CurveElement : Element
    {
        internal Curve CurveInternal;
        protected CurveElement() { }
        public Curve GeometryCurve => CurveInternal;
        internal override void TransformBy(Transform t)
        {
            var old = CurveInternal;
            Document?.Changed(this, () => CurveInternal = old);
            CurveInternal = CurveInternal?.CreateTransformed(t);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            Doc.RequireModifiable();
            var rp = ReferencePlane.Make(bubbleEnd, freeEnd, cutVec);
            Doc.Add(rp);
            int n = 1;
            while (Doc.Elements.Values.OfType<ReferencePlane>().Any(p => p != rp && p.Name == "Reference Plane " + n)) n++;
            rp.InitName("Reference Plane " + n);
            return rp;
        }
    }
}
