// Stand-in for a tag's references and leaders (IndependentTag.AddReferences, RemoveReferences, HasLeaderElbow,
// GetLeaderElbow, SetLeaderElbow, GetLeaderEnd, SetLeaderEnd): each tagged reference keeps its own leader elbow and free end.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag
    {
        Dictionary<ElementId, XYZ> _elbows = new Dictionary<ElementId, XYZ>(), _ends = new Dictionary<ElementId, XYZ>();

        ElementId TaggedIdOf(Reference reference) =>
            reference != null && Tagged.Contains(reference.ElementId) ? reference.ElementId
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not tagged by this tag.");

        public void AddReferences(IList<Reference> referencesToTag)
        {
            var ids = referencesToTag.Select(r => Document.GetElement(r?.ElementId)?.Id
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("A reference names no element of the document.")).ToList();
            var before = Tagged.ToList();
            Document.Changed(this, () => { Tagged.Clear(); Tagged.AddRange(before); });
            foreach (var id in ids) if (!Tagged.Contains(id)) Tagged.Add(id);
        }

        public void RemoveReferences(IList<Reference> referencesToRemove)
        {
            var ids = referencesToRemove.Select(TaggedIdOf).ToHashSet();
            if (Tagged.All(ids.Contains))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tag keeps at least one reference.");
            var before = Tagged.ToList();
            Document.Changed(this, () => { Tagged.Clear(); Tagged.AddRange(before); });
            Tagged.RemoveAll(ids.Contains);
        }

        public bool HasLeaderElbow(Reference referenceTagged) => HasLeader && _elbows.ContainsKey(TaggedIdOf(referenceTagged));

        public XYZ GetLeaderElbow(Reference referenceTagged) =>
            HasLeaderElbow(referenceTagged) ? _elbows[referenceTagged.ElementId]
                : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader has no elbow.");

        public void SetLeaderElbow(Reference referenceTagged, XYZ elbowPosition) => SetLeaderPoint(ref _elbows, referenceTagged, elbowPosition, true);

        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            var id = TaggedIdOf(referenceTagged);
            if (!HasLeader || LeaderEndCondition != LeaderEndCondition.Free)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader end is not free.");
            return _ends.TryGetValue(id, out var end) ? end
                : (Document.GetElement(id)?.Location as LocationPoint)?.Point ?? TagHeadPosition;
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ pnt) => SetLeaderPoint(ref _ends, referenceTagged, pnt, false);

        void SetLeaderPoint(ref Dictionary<ElementId, XYZ> points, Reference reference, XYZ point, bool elbow)
        {
            var id = TaggedIdOf(reference);
            if (!HasLeader || (!elbow && LeaderEndCondition != LeaderEndCondition.Free))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(elbow ? "The tag has no leader." : "The leader end is not free.");
            var old = points;
            var copy = new Dictionary<ElementId, XYZ>(old) { [id] = point };
            if (elbow) Document.Changed(this, () => _elbows = old); else Document.Changed(this, () => _ends = old);
            points = copy;
        }
    }
}
