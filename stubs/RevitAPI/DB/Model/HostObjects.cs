// Stand-in for Revit's host objects (HostObject, Wall, WallType, Floor, FloorType, Ceiling, CeilingType,
// CompoundStructure, CurveLoop, CurveArray, WallUtils, JoinGeometryUtils): a wall stands on its location line
// between its base and its top; a floor or ceiling is a boundary loop at its level; their sizes come from
// their type's compound structure.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }
    public enum EndCapCondition { Exterior = 0, Interior = 1, None = 2 }
    public enum OpeningWrapCondition { None = 0, Exterior = 1, Interior = 2, ExteriorAndInterior = 3 }

    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId;
        }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class CompoundStructure : IDisposable
    {
        readonly List<CompoundStructureLayer> _layers;
        CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { _layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList(); }
        internal CompoundStructure Copy() => new CompoundStructure(_layers) { EndCap = EndCap, OpeningWrapping = OpeningWrapping };

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId) =>
            new CompoundStructure(new[] { new CompoundStructureLayer(width, layerFunction, materialId) });
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);

        public double GetWidth() => _layers.Sum(l => l.Width);
        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
        public int LayerCount => _layers.Count;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public EndCapCondition EndCap { get; set; } = EndCapCondition.Exterior;
        public OpeningWrapCondition OpeningWrapping { get; set; } = OpeningWrapCondition.None;
        /// <summary>
        /// Always true here, and Dispose does nothing, whereas in Revit a disposed structure
        /// reports false.
        /// </summary>
        public bool IsValidObject => true;
        public void Dispose() { }
    }

    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure Structure;
        protected HostObjAttributes() { }
        public CompoundStructure GetCompoundStructure() => Structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure)
        {
            var old = Structure;
            Document?.Changed(this, () => Structure = old);
            // Any structure, null included, is stored here without checks, whereas Revit throws
            // for a null structure or for one that is not valid for this type.
            Structure = structure?.Copy();
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (HostObjAttributes)base.MemberwiseCloneElement();
            copy.Structure = Structure?.Copy();
            return copy;
        }

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name", StorageType.String, () => Name, null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Type Comments", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_TYPE_MARK, "Type Mark", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description", StorageType.String, ""));
            ProjectParameterBindings.Attach(this);
        }

        internal static T Template<T>(Document doc, T type, string name, string family, double width, ElementId material) where T : HostObjAttributes
        {
            type.InitName(name);
            type.FamilyName = family;
            type.Structure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, width, material);
            doc.AddTemplate(type);
            return type;
        }
    }

    public partial class WallType : HostObjAttributes
    {
        internal WallType() { }
        public WallKind Kind { get; internal set; } = WallKind.Basic;
        public double Width => Structure?.GetWidth() ?? 0;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Walls;
    }

    public partial class FloorType : HostObjAttributes
    {
        internal FloorType() { }
        public bool IsFoundationSlab { get; internal set; }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Floors;
    }

    public partial class CeilingType : HostObjAttributes
    {
        internal CeilingType() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Ceilings;
    }

    public partial class HostObject : Element
    {
        protected HostObject() { }

        // The family instances this element hosts.
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Values.OfType<FamilyInstance>().Where(f => f.Host == this).Select(f => f.Id).ToList();

        internal Parameter Comments() => Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, "");
        internal Parameter Mark() => Parameter.BuiltIn(this, BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, "");
    }

    public partial class Wall : HostObject
    {
        LocationCurve _location;
        ElementId _baseLevel = ElementId.InvalidElementId, _topLevel = ElementId.InvalidElementId;
        double _baseOffset, _topOffset, _height;
        int _locationLine, _roomBounding = 1;
        bool _flipped, _structural;
        internal readonly bool[] JoinAllowed = { true, true };

        internal Wall() { }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(document.GetElement(wallTypeId) is WallType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (!(document.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (curve == null || !curve.IsBound || curve.Length < document.Application.ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short or unbound.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("height must be positive.");
            var w = new Wall { _baseLevel = levelId, _height = height, _baseOffset = offset, _flipped = flip, _structural = structural };
            w._location = new LocationCurve(w, curve);
            w.InitTypeId(wallTypeId);
            document.Add(w);
            return w;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Walls;
        public override Location Location => _location;
        public override ElementId LevelId => _baseLevel;

        public WallType WallType
        {
            get => Document?.GetElement(GetTypeId()) as WallType;
            set => ChangeTypeId(value.Id);
        }

        public double Width => WallType?.Width ?? 0;
        public bool Flipped => _flipped;
        public bool StructuralUsage => _structural;
        /// <summary>
        /// Null for every wall here, even one whose type is a curtain wall, whereas Revit returns
        /// the grid of a curtain wall.
        /// </summary>
        public CurtainGrid CurtainGrid => null;

        // The exterior side: left of the location line's direction, the other side once flipped.
        public XYZ Orientation
        {
            get
            {
                var c = _location?.Curve;
                if (c == null) return XYZ.BasisY;
                XYZ d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var o = new XYZ(-d.Y, d.X, 0).Normalize();
                return _flipped ? o.Negate() : o;
            }
        }

        public void Flip()
        {
            bool old = _flipped;
            Document.Changed(this, () => _flipped = old);
            _flipped = !_flipped;
        }

        double BaseZ => ((Document?.GetElement(_baseLevel) as Level)?.Elevation ?? 0) + _baseOffset;

        // The wall's height: to its top level (and offset) when it has one, else its unconnected height.
        internal double Height => Document?.GetElement(_topLevel) is Level top ? top.Elevation + _topOffset - BaseZ : _height;
        internal double Length => _location?.Curve?.Length ?? 0;
        internal override BoundingBoxXYZ OwnBox(View view) => BodyBox();

        internal override void AddBuiltInParameters()
        {
            AddParameter(Comments());
            AddParameter(Mark());
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_BASE_CONSTRAINT, "Base Constraint", StorageType.ElementId, () => _baseLevel, v => _baseLevel = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_BASE_OFFSET, "Base Offset", StorageType.Double, () => _baseOffset, v => _baseOffset = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_HEIGHT_TYPE, "Top Constraint", StorageType.ElementId, () => _topLevel, v => _topLevel = (ElementId)v ?? ElementId.InvalidElementId));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", StorageType.Double, () => _topOffset, v => _topOffset = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Unconnected Height", StorageType.Double, () => Height, v => _height = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_KEY_REF_PARAM, "Location Line", StorageType.Integer, () => _locationLine, v => _locationLine = (int)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, "Room Bounding", StorageType.Integer, () => _roomBounding, v => _roomBounding = (int)v, SpecTypeId.Boolean.YesNo));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, () => Length, null, SpecTypeId.Length));
            // Area and volume here are plain length × height (× width), with nothing deducted for
            // openings or joins, as Revit's computed values deduct them.
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.HOST_AREA_COMPUTED, "Area", StorageType.Double, () => Length * Height, null, SpecTypeId.Area));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume", StorageType.Double, () => Length * Height * Width, null, SpecTypeId.Volume));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, () => GetTypeId(), v => InitTypeId((ElementId)v)));
            ProjectParameterBindings.Attach(this);
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == _baseLevel;

        internal override void AfterClone(Element source, Dictionary<Element, Element> copies)
        {
            var src = (Wall)source;
            _location = new LocationCurve(this, src._location.Curve.Clone());
            JoinAllowedCopy(src);
        }

        void JoinAllowedCopy(Wall src) { JoinAllowed[0] = src.JoinAllowed[0]; JoinAllowed[1] = src.JoinAllowed[1]; }

        // The walls whose joinable end meets this wall's end.
        internal IEnumerable<Wall> JoinedAt(int end)
        {
            if (!JoinAllowed[end] || _location?.Curve == null) yield break;
            XYZ p = _location.Curve.GetEndPoint(end);
            foreach (var other in Document.Elements.Values.OfType<Wall>())
            {
                if (other == this || other._location?.Curve == null) continue;
                // Walls count as joined here only when one of their allowed ends lies within 0.01
                // ft of this end. A wall whose middle this end meets is left out, although Revit
                // reports it as joined.
                for (int e = 0; e < 2; e++)
                    if (other.JoinAllowed[e] && other._location.Curve.GetEndPoint(e).DistanceTo(p) < 0.01) { yield return other; break; }
            }
        }
    }

    public partial class CurtainGrid : APIObject
    {
        internal CurtainGrid() { }
    }

    public partial class ElementArray : APIObject, System.Collections.IEnumerable
    {
        readonly List<Element> _list;
        public ElementArray() { _list = new List<Element>(); }
        internal ElementArray(IEnumerable<Element> list) { _list = list.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public Element get_Item(int index) => _list[index];
        public void Append(Element element) => _list.Add(element);
        public System.Collections.IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public partial class LocationCurve
    {
        // The elements joined at an end of this curve: walls meeting a wall's end.
        public ElementArray get_ElementsAtJoin(int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("end must be 0 or 1.");
            return new ElementArray(_owner is Wall w ? w.JoinedAt(end).Cast<Element>() : Enumerable.Empty<Element>());
        }
    }

    public static partial class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => wall.JoinAllowed[end];
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => SetJoin(wall, end, false);
        public static void AllowWallJoinAtEnd(Wall wall, int end) => SetJoin(wall, end, true);

        static void SetJoin(Wall wall, int end, bool allowed)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("end must be 0 or 1.");
            bool old = wall.JoinAllowed[end];
            wall.Document.Changed(wall, () => wall.JoinAllowed[end] = old);
            wall.JoinAllowed[end] = allowed;
        }
    }

    public static partial class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.GeometryJoins.Where(p => p.Item1 == element.Id || p.Item2 == element.Id)
                .Select(p => p.Item1 == element.Id ? p.Item2 : p.Item1).Where(id => document.GetElement(id) != null).ToList();

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            document.GeometryJoins.Contains(Key(firstElement, secondElement));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.RequireModifiable();
            if (firstElement.Id == secondElement.Id)
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            // Any two distinct elements are joined here, whatever their categories, whereas Revit
            // throws for elements it cannot join.
            var k = Key(firstElement, secondElement);
            if (!document.GeometryJoins.Add(k))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            document.Journal.Add(() => document.GeometryJoins.Remove(k));
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.RequireModifiable();
            var k = Key(firstElement, secondElement);
            if (!document.GeometryJoins.Remove(k))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.Journal.Add(() => document.GeometryJoins.Add(k));
        }

        static (ElementId, ElementId) Key(Element a, Element b) => a.Id.Value < b.Id.Value ? (a.Id, b.Id) : (b.Id, a.Id);
    }

    public partial class Document
    {
        internal readonly HashSet<(ElementId, ElementId)> GeometryJoins = new();
    }

    public partial class CeilingAndFloor : HostObject
    {
        internal List<CurveLoop> Boundary = new();
        internal ElementId LevelInternal = ElementId.InvalidElementId;
        internal double Offset;
        protected CeilingAndFloor() { }
        public override ElementId LevelId => LevelInternal;

        // The area inside the outer loop less the openings.
        internal double Area => Boundary.Count == 0 ? 0 : Math.Abs(Boundary[0].PlanArea()) - Boundary.Skip(1).Sum(l => Math.Abs(l.PlanArea()));
        internal double Thickness => (Document?.GetElement(GetTypeId()) as HostObjAttributes)?.Structure?.GetWidth() ?? 0;
        internal double TopZ => ((Document?.GetElement(LevelInternal) as Level)?.Elevation ?? 0) + Offset;

        internal static void Check(Document doc, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, Type typeKind)
        {
            if (!typeKind.IsInstanceOfType(doc.GetElement(typeId)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a " + typeKind.Name + ".");
            if (!(doc.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            // Loops here need only be closed and hold three or more curves. A closed loop of two
            // arcs is refused here, although Revit takes it. Planarity, self-crossing and the
            // nesting of the loops go unchecked, though Revit rejects a profile that fails them.
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen() || l.Count < 3))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be one or more closed curve loops.");
        }

        internal override void AfterClone(Element source, Dictionary<Element, Element> copies)
        {
            Boundary = ((CeilingAndFloor)source).Boundary.Select(l => l.Copy()).ToList();
        }

        internal override void TransformBy(Transform t)
        {
            var old = Boundary;
            Document?.Changed(this, () => Boundary = old);
            Boundary = Boundary.Select(l => l.Transformed(t)).ToList();
            if (!t.Origin.IsZeroLength() && Math.Abs(t.Origin.Z) > 1e-9) Offset += t.Origin.Z;
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == LevelInternal;

        internal void AddHostParameters(BuiltInParameter offsetParam, string offsetName)
        {
            AddParameter(Comments());
            AddParameter(Mark());
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LEVEL_PARAM, "Level", StorageType.ElementId, () => LevelInternal, v => LevelInternal = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, offsetParam, offsetName, StorageType.Double, () => Offset, v => Offset = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.HOST_AREA_COMPUTED, "Area", StorageType.Double, () => Area, null, SpecTypeId.Area));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume", StorageType.Double, () => Area * Thickness, null, SpecTypeId.Volume));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.ELEM_TYPE_PARAM, "Type", StorageType.ElementId, () => GetTypeId(), v => InitTypeId((ElementId)v)));
            ProjectParameterBindings.Attach(this);
        }
    }

    public partial class Floor : CeilingAndFloor
    {
        int _structural;
        internal Floor() { }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            Create(document, profile, floorTypeId, levelId, false, null, 0);

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            Check(document, profile, floorTypeId, levelId, typeof(FloorType));
            // The slope arrow and the slope are ignored, so the floor stays flat, whereas Revit
            // slopes it along the arrow.
            var f = new Floor { LevelInternal = levelId, _structural = isStructural ? 1 : 0, Boundary = profile.Select(l => l.Copy()).ToList() };
            f.InitTypeId(floorTypeId);
            document.Add(f);
            return f;
        }

        public FloorType FloorType
        {
            get => Document?.GetElement(GetTypeId()) as FloorType;
            set => ChangeTypeId(value.Id);
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Floors;

        internal override void AddBuiltInParameters()
        {
            AddHostParameters(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, "Height Offset From Level");
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, "Structural", StorageType.Integer, () => _structural, v => _structural = (int)v, SpecTypeId.Boolean.YesNo));
        }
    }

    public partial class Ceiling : CeilingAndFloor
    {
        internal Ceiling() { }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            Check(document, profile, ceilingTypeId, levelId, typeof(CeilingType));
            var c = new Ceiling { LevelInternal = levelId, Offset = 8, Boundary = profile.Select(l => l.Copy()).ToList() };
            c.InitTypeId(ceilingTypeId);
            document.Add(c);
            return c;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Ceilings;

        internal override void AddBuiltInParameters() =>
            AddHostParameters(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, "Height Offset From Level");
    }

    public partial class CurveLoop : IEnumerable<Curve>, IDisposable
    {
        readonly List<Curve> _curves = new();
        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        // A curve is appended only where the loop's last curve ends.
        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
            _curves.Add(curve);
        }

        public int NumberOfCurves() => _curves.Count;
        internal int Count => _curves.Count;
        public bool IsOpen() => _curves.Count == 0 || _curves[0].GetEndPoint(0).DistanceTo(_curves[_curves.Count - 1].GetEndPoint(1)) > 1e-6;
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        internal CurveLoop Copy() => Create(_curves.Select(c => c.Clone()).ToList());
        internal CurveLoop Transformed(Transform t) => Create(_curves.Select(c => c.CreateTransformed(t)).ToList());

        // Signed plan area by the shoelace formula over the curves' start points.
        internal double PlanArea()
        {
            // Only the curves' end points enter the sum, so an arc counts as its chord. A loop
            // with arcs thus gets a different area here than in Revit, and so do the Area and
            // Volume parameters of a floor or ceiling built on it.
            double a = 0;
            foreach (var c in _curves)
            {
                XYZ p = c.GetEndPoint(0), q = c.GetEndPoint(1);
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }
    }

    public partial class CurveArray : APIObject, IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new();
        public CurveArray() { }
        public int Size => _curves.Count;
        public bool IsEmpty => _curves.Count == 0;
        public void Append(Curve curve) => _curves.Add(curve);
        public Curve this[int index] => _curves[index];
        public void Clear() => _curves.Clear();
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
