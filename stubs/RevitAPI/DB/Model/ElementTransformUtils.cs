// Stand-in for Autodesk.Revit.DB.ElementTransformUtils and CopyPasteOptions (Revit API): moving, rotating,
// mirroring and copying elements of the in-memory model; a copy takes the inserts hosted on its source along.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CopyPasteOptions : IDisposable
    {
        public CopyPasteOptions() { }
        public void Dispose() { }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Require(document, elementToMove).TransformBy(Transform.CreateTranslation(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove) MoveElement(document, id, translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Require(document, elementToRotate).TransformBy(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            foreach (var id in elementsToRotate) RotateElement(document, id, axis, angle);
        }

        public static void MirrorElement(Document document, ElementId elementToMirror, Plane plane) =>
            MirrorElements(document, new List<ElementId> { elementToMirror }, plane, true);

        // Mirrors the elements across the plane: with mirrorCopies the originals stay and reflected copies are made
        // (their ids returned); without, the originals move to their mirrored place and nothing is returned.
        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            var reflect = Transform.CreateReflection(plane);
            if (!mirrorCopies)
            {
                foreach (var id in elementsToMirror) Require(document, id).TransformBy(reflect);
                return new List<ElementId>();
            }
            return CopyInto(document, elementsToMirror, document, reflect, null).ToList();
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
            CopyInto(document, elementsToCopy, document, Transform.CreateTranslation(translation), null);

        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options) =>
            CopyInto(sourceDocument, elementsToCopy, destinationDocument, transform ?? Transform.Identity, null);

        // View-specific elements drawn in one view, copied into another view at the transformed place.
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy,
            View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            foreach (var id in elementsToCopy)
            {
                var e = Require(sourceView.Document, id);
                if (e.OwnerViewId != sourceView.Id)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {id} is not owned by the source view.");
            }
            return CopyInto(sourceView.Document, elementsToCopy, destinationView.Document, additionalTransform ?? Transform.Identity, destinationView);
        }

        static Element Require(Document doc, ElementId id)
        {
            doc.RequireModifiable();
            var e = doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} does not exist in the document.");
            return e;
        }

        // Copies each element (and the family instances hosted on it that are not copied in their own right), then
        // places each copy with the transform. Copies keep their stored parameter values.
        static ICollection<ElementId> CopyInto(Document source, ICollection<ElementId> ids, Document target, Transform transform, View ownerView)
        {
            target.RequireModifiable();
            var wanted = ids.Select(id => Require(source, id)).ToList();
            var map = new Dictionary<Element, Element>();
            var order = new List<Element>(wanted);
            foreach (var host in wanted)
                foreach (var hosted in source.Elements.Values.OfType<FamilyInstance>().Where(f => f.Host == host && !wanted.Contains(f)).ToList())
                    order.Add(hosted);
            foreach (var e in order)
            {
                var copy = e.MemberwiseCloneElement();
                copy.AfterClone(e, map);
                if (ownerView != null) copy.OwnerViewId = ownerView.Id;
                target.Add(copy);
                map[e] = copy;
            }
            foreach (var kv in map)
            {
                kv.Value.RemapAfterCopy(map);
                kv.Value.TransformBy(transform);
            }
            return order.Select(e => map[e].Id).ToList();
        }
    }

    public partial class Element
    {
        // Places the element with a transform: its location point or curve moves; a reflection mirrors it.
        internal virtual void TransformBy(Transform t)
        {
            switch (Location)
            {
                case LocationPoint lp:
                    lp.Point = t.OfPoint(lp.Point);
                    lp.SetRotation(lp.Rotation + PlanAngle(t));
                    break;
                case LocationCurve lc when lc.Curve != null:
                    lc.Curve = t.HasReflection ? lc.Curve.CreateTransformed(t).CreateReversed() : lc.Curve.CreateTransformed(t);
                    break;
            }
        }

        // The turn a transform gives the plan X axis.
        internal static double PlanAngle(Transform t)
        {
            XYZ x = t.OfVector(XYZ.BasisX);
            return Math.Abs(x.X) < 1e-12 && Math.Abs(x.Y) < 1e-12 ? 0 : Math.Atan2(x.Y, x.X);
        }

        // A copy's own state made after MemberwiseClone: what the clone still shares with its source.
        internal virtual void AfterClone(Element source, Dictionary<Element, Element> copies) { }

        // Once every copy exists: references to copied elements (a host) point at their copies.
        internal virtual void RemapAfterCopy(Dictionary<Element, Element> copies) { }
    }
}
