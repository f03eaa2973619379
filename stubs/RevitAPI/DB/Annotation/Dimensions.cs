// Stand-in for Revit's dimensions (Dimension, SpotDimension, DimensionSegment, DimensionType, DimensionShape, ReferenceArray,
// Creation.Document.NewDimension): a linear dimension in a view measures along its line between the places its references
// stand (a face's plane, an element's point or the middle of its curve); it goes with any element it measures to.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DimensionShape { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, SpotSlope = 6, Diameter = 7 }

    public partial class ReferenceArray : APIObject, System.Collections.IEnumerable
    {
        readonly List<Reference> _list = new List<Reference>();
        public ReferenceArray() { }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public void Append(Reference reference) => _list.Add(reference ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("reference"));
        public Reference get_Item(int index) => _list[index];
        public void Clear() => _list.Clear();
        public System.Collections.IEnumerator GetEnumerator() => _list.GetEnumerator();
        internal List<Reference> List => _list;
    }

    public partial class DimensionType : ElementType
    {
        protected DimensionType() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Dimensions;
    }

    // The texts set on a dimension or on one of its segments.
    internal sealed class DimensionTexts
    {
        public string ValueOverride = "", Prefix = "", Suffix = "", Above = "", Below = "";
        public DimensionTexts Clone() => (DimensionTexts)MemberwiseClone();
    }

    public partial class Dimension : Element
    {
        List<Reference> _refs = new List<Reference>();
        Line _line;
        List<DimensionTexts> _texts = new List<DimensionTexts>();
        bool _equal;
        internal Dimension() { }

        internal static Dimension Make(Document doc, View view, Line line, ReferenceArray references, DimensionType type)
        {
            var made = new Dimension();
            if (view == null || view.IsTemplate || view is TableView || view is ViewSheet)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot take dimensions.");
            if (references == null || references.Size < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            if (references.List.Any(r => doc.GetElement(r.ElementId) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A reference names no element of the document.");
            made._refs = references.List.ToList();
            made._line = line;
            made.OwnerViewId = view.Id;
            made._texts = Enumerable.Range(0, Math.Max(1, made._refs.Count - 1)).Select(_ => new DimensionTexts()).ToList();
            if (type != null) made.InitTypeId(type.Id);
            doc.Add(made);
            return made;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Dimensions;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || _refs.Any(r => r.ElementId == other.Id);

        public ReferenceArray References
        {
            get { var a = new ReferenceArray(); foreach (var r in _refs) a.Append(r); return a; }
        }
        public Curve Curve => _line;
        public virtual DimensionShape DimensionShape => DimensionShape.Linear;
        public View View => Document?.GetElement(OwnerViewId) as View;
        public int NumberOfSegments => _refs.Count > 2 ? _refs.Count - 1 : 0;
        public DimensionSegmentArray Segments =>
            new DimensionSegmentArray(NumberOfSegments == 0 ? Enumerable.Empty<DimensionSegment>() : Enumerable.Range(0, NumberOfSegments).Select(i => new DimensionSegment(this, i)));
        public double? Value => NumberOfSegments == 0 ? SegmentValue(0) : null;

        public string ValueOverride { get => _texts[0].ValueOverride; set => SetText(0, t => t.ValueOverride = value ?? ""); }
        public string Prefix { get => _texts[0].Prefix; set => SetText(0, t => t.Prefix = value ?? ""); }
        public string Suffix { get => _texts[0].Suffix; set => SetText(0, t => t.Suffix = value ?? ""); }
        public string Above { get => _texts[0].Above; set => SetText(0, t => t.Above = value ?? ""); }
        public string Below { get => _texts[0].Below; set => SetText(0, t => t.Below = value ?? ""); }

        public bool AreSegmentsEqual
        {
            get => _equal;
            set
            {
                if (NumberOfSegments < 2) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The dimension has a single segment.");
                bool old = _equal; Document.Changed(this, () => _equal = old); _equal = value;
            }
        }

        internal DimensionTexts Texts(int segment) => _texts[segment];

        internal void SetText(int segment, Action<DimensionTexts> set)
        {
            var old = _texts;
            Document.Changed(this, () => _texts = old);
            _texts = _texts.Select(t => t.Clone()).ToList();
            set(_texts[segment]);
        }

        // How far the segment's two references stand apart along the dimension's line.
        internal double? SegmentValue(int segment)
        {
            XYZ a = Place(_refs[segment]), b = Place(_refs[segment + 1]);
            if (a == null || b == null) return null;
            return Math.Abs((b - a).DotProduct(_line.Direction));
        }

        // Where a reference stands: on its face, at its element's point, or at the middle of its element's curve.
        XYZ Place(Reference r)
        {
            var e = Document?.GetElement(r.ElementId);
            if (e == null) return null;
            if (r.Stable != null && r.Stable.Contains(":SURFACE"))
            {
                var face = e.get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>()
                    .SelectMany(s => s.Faces.OfType<PlanarFace>()).FirstOrDefault(f => f.Reference?.Stable == r.Stable);
                if (face != null) return face.Origin;
            }
            return (e.Location as LocationPoint)?.Point ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
        }
    }

    public partial class SpotDimension : Dimension
    {
        protected SpotDimension() { }
        /// <summary>
        /// This stub reports every spot dimension as a spot elevation, whereas Revit gives
        /// SpotCoordinate or SpotSlope for spot coordinates and spot slopes.
        /// </summary>
        public override DimensionShape DimensionShape => DimensionShape.SpotElevation;
    }

    public partial class DimensionSegment : APIObject
    {
        readonly Dimension _dimension;
        readonly int _index;
        internal DimensionSegment(Dimension dimension, int index) { _dimension = dimension; _index = index; }
        public double? Value => _dimension.SegmentValue(_index);
        public string ValueOverride { get => _dimension.Texts(_index).ValueOverride; set => _dimension.SetText(_index, t => t.ValueOverride = value ?? ""); }
        public string Prefix { get => _dimension.Texts(_index).Prefix; set => _dimension.SetText(_index, t => t.Prefix = value ?? ""); }
        public string Suffix { get => _dimension.Texts(_index).Suffix; set => _dimension.SetText(_index, t => t.Suffix = value ?? ""); }
        public string Above { get => _dimension.Texts(_index).Above; set => _dimension.SetText(_index, t => t.Above = value ?? ""); }
        public string Below { get => _dimension.Texts(_index).Below; set => _dimension.SetText(_index, t => t.Below = value ?? ""); }
    }

    public partial class DimensionSegmentArray : APIObject, System.Collections.IEnumerable
    {
        readonly List<DimensionSegment> _list;
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> segments) { _list = segments.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public DimensionSegment get_Item(int index) => _list[index];
        public System.Collections.IEnumerator GetEnumerator() => _list.GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
            Dimension.Make(Doc, view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) =>
            Dimension.Make(Doc, view, line, references, dimensionType);
    }
}
