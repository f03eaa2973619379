// Stand-in for Revit's MEP curves (HostObject, MEPCurve, MEPCurveType, RoutingPreferenceManager and its rules,
// Segment, MEPSize): a run is a line on a level with a size, a type and a system type; its two end connectors sit
// on the line's ends, and moving one moves that end. A curve type's routing preferences name the segments and the
// fittings Revit uses for it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class HostObject : Element { }

    public partial class HostObjAttributes : ElementType { }

    public partial class MEPCurve : HostObject
    {
        LocationCurve _location;
        CurveEndConnector[] _ends;
        List<CurveSideConnector> _sides = new List<CurveSideConnector>();
        internal double DiameterInternal = 1.0 / 12, WidthInternal = 1, HeightInternal = 1;
        internal ElementId ReferenceLevelIdInternal = ElementId.InvalidElementId;
        internal ElementId SystemTypeIdInternal = ElementId.InvalidElementId;
        internal bool PlaceholderInternal;
        // The direction the width of a shaped run lies along; null for the default (level, across the run).
        internal XYZ WidthAxisInternal;

        protected MEPCurve() { }

        // Builds a new run between two points: its line, type, level and system type.
        internal void InitRun(Document doc, ElementId typeId, ElementId levelId, ElementId systemTypeId, XYZ start, XYZ end)
        {
            if (!(doc.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            InitTypeId(typeId);
            ReferenceLevelIdInternal = levelId;
            SystemTypeIdInternal = systemTypeId ?? ElementId.InvalidElementId;
            _location = new LocationCurve(this, Line.CreateBound(start, end));
        }

        internal virtual Domain DomainInternal => Domain.DomainUndefined;
        internal virtual ConnectorProfileType ShapeInternal => ConnectorProfileType.Round;

        public override Location Location => _location;
        internal Line LineInternal => _location.Curve as Line ?? Line.CreateBound(_location.Curve.GetEndPoint(0), _location.Curve.GetEndPoint(1));
        internal Curve CurveInternal => _location.Curve;
        internal void InitCurve(Curve curve) => _location = new LocationCurve(this, curve);

        // An end of the run, and the way the run heads there (from its start toward its end).
        internal XYZ EndPoint(int index) => _location.Curve.GetEndPoint(index);
        internal virtual XYZ Along(int index) => LineInternal.Direction;
        public override ElementId LevelId => ReferenceLevelIdInternal;

        public Level ReferenceLevel
        {
            get => Document?.GetElement(ReferenceLevelIdInternal) as Level;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                var old = ReferenceLevelIdInternal;
                Document.Changed(this, () => ReferenceLevelIdInternal = old);
                ReferenceLevelIdInternal = value.Id;
            }
        }

        /// <summary>
        /// Diameter, Width and Height can only be read here, whereas Revit's MEPCurve also lets
        /// them be set.
        /// </summary>
        public double Diameter
        {
            get
            {
                if (ShapeInternal != ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The MEP curve's shape is not round.");
                return DiameterInternal;
            }
        }

        public double Width
        {
            get
            {
                if (ShapeInternal == ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The MEP curve's shape is not rectangular.");
                return WidthInternal;
            }
        }

        public double Height
        {
            get
            {
                if (ShapeInternal == ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The MEP curve's shape is not rectangular.");
                return HeightInternal;
            }
        }

        public MEPSystem MEPSystem => MEPSystem.Of(this, DomainInternal);

        public ConnectorManager ConnectorManager => new ConnectorManager(this, () => Ends().Cast<Connector>().Concat(_sides.Where(s => s.Live)));

        internal CurveEndConnector[] Ends() => _ends ??= new[] { new CurveEndConnector(this, 0), new CurveEndConnector(this, 1) };

        // A connector on the side of the run, where a tap or a terminal joins it.
        internal Connector AddSideConnector(XYZ at, XYZ outward)
        {
            var c = new CurveSideConnector(this, 2 + _sides.Count, at, outward);
            _sides.Add(c);
            Document?.Changed(this, () => _sides.Remove(c));
            return c;
        }

        // The size across the run: its diameter, or the larger of its width and height.
        internal double CrossSize => ShapeInternal == ConnectorProfileType.Round ? DiameterInternal : Math.Max(WidthInternal, HeightInternal);

        internal override double BoxRadius() => CrossSize / 2;

        // Moves one end of the run's line.
        internal virtual void MoveEndPoint(int index, XYZ to)
        {
            var line = LineInternal;
            XYZ a = index == 0 ? to : line.GetEndPoint(0), b = index == 1 ? to : line.GetEndPoint(1);
            _location.Curve = Line.CreateBound(a, b);
        }

        // The width direction of a shaped run at its ends: square to the run, level where it can be.
        internal XYZ WidthAxis()
        {
            XYZ d = Along(0);
            XYZ w = WidthAxisInternal;
            if (w != null)
            {
                w -= d * w.DotProduct(d);
                if (w.GetLength() > 1e-6) return w.Normalize();
            }
            XYZ across = XYZ.BasisZ.CrossProduct(d);
            return across.GetLength() > 1e-6 ? across.Normalize() : XYZ.BasisX;
        }

        internal void SetSize(ref double field, double value, string what)
        {
            if (!(value > 0) || double.IsInfinity(value))
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(what + " must be positive.");
            double old = field;
            if (old == value) return;
            Document?.Changed(this, () => RestoreSize(what, old));
            field = value;
        }

        void RestoreSize(string what, double old)
        {
            if (what == "The width") WidthInternal = old;
            else if (what == "The height") HeightInternal = old;
            else DiameterInternal = old;
        }

        internal void SetDiameter(double v) { if (ShapeInternal != ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The MEP curve's shape is not round."); SetSize(ref DiameterInternal, v, "The diameter"); }
        internal void SetWidth(double v) { if (ShapeInternal == ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The MEP curve's shape is round."); SetSize(ref WidthInternal, v, "The width"); }
        internal void SetHeight(double v) { if (ShapeInternal == ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The MEP curve's shape is round."); SetSize(ref HeightInternal, v, "The height"); }

        internal void SetSystemType(ElementId id, Type kind)
        {
            if (!(Document.GetElement(id) is MEPSystemType t) || !kind.IsInstanceOfType(t))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a system type of this kind of run.");
            // Revit keeps the type on the system: every run of the system this one is in takes it.
            var system = MEPSystem;
            var runs = new List<MEPCurve> { this };
            if (system != null && system.GetTypeId() != id)
            {
                system.ChangeTypeId(id);
                runs.AddRange(system.Elements.List.OfType<MEPCurve>().Where(m => m.Id != Id && m.DomainInternal == DomainInternal));
            }
            foreach (var m in runs)
            {
                var run = m;
                var old = run.SystemTypeIdInternal;
                Document.Changed(run, () => run.SystemTypeIdInternal = old);
                run.SystemTypeIdInternal = id;
            }
        }

        // The middle elevation of the run above its reference level.
        internal double MiddleOffset
        {
            get
            {
                return (EndPoint(0).Z + EndPoint(1).Z) / 2 - (ReferenceLevel?.ProjectElevation ?? 0);
            }
            set
            {
                double dz = value - MiddleOffset;
                if (Math.Abs(dz) < 1e-12) return;
                _location.Curve = _location.Curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, dz)));
            }
        }

        // Rise over horizontal run; 0 for a vertical run.
        internal double Slope
        {
            get
            {
                var l = LineInternal;
                XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
                double run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                return run < 1e-9 ? 0 : Math.Abs(b.Z - a.Z) / run;
            }
            set
            {
                if (value < 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The slope must not be negative.");
                var l = LineInternal;
                XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
                double run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (run < 1e-9) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A vertical run has no slope.");
                double sign = b.Z > a.Z + 1e-12 ? 1 : -1;
                _location.Curve = Line.CreateBound(a, new XYZ(b.X, b.Y, a.Z + sign * value * run));
            }
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", StorageType.ElementId,
                () => ReferenceLevelIdInternal, v => { if (!(Document.GetElement((ElementId)v) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level."); ReferenceLevelIdInternal = (ElementId)v; }));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_OFFSET_PARAM, "Middle Elevation", StorageType.Double,
                () => MiddleOffset, v => MiddleOffset = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_START_OFFSET_PARAM, "Start Middle Elevation", StorageType.Double,
                () => EndPoint(0).Z - (ReferenceLevel?.ProjectElevation ?? 0), null, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_END_OFFSET_PARAM, "End Middle Elevation", StorageType.Double,
                () => EndPoint(1).Z - (ReferenceLevel?.ProjectElevation ?? 0), null, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double,
                () => _location.Curve.Length, null, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String,
                () => (Document?.GetElement(SystemTypeIdInternal) as MEPSystemType)?.SystemClassification.ToString() ?? "", null));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", StorageType.String,
                () => MEPSystem?.Name ?? "", null));
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == ReferenceLevelIdInternal;

        // A deleted run lets go of everything joined to it.
        internal override void OnDeleted()
        {
            base.OnDeleted();
            foreach (var c in Ends()) c.UnlinkAll();
            foreach (var s in _sides) s.UnlinkAll();
        }

        internal override void OnRegenerate()
        {
            base.OnRegenerate();
            MEPSystem.Place(this);
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (MEPCurve)base.MemberwiseCloneElement();
            copy._location = new LocationCurve(copy, _location.Curve.Clone());
            copy._ends = null;
            copy._sides = new List<CurveSideConnector>();
            return copy;
        }
    }

    // An end connector of a run: at an end of its line, facing out along it.
    internal sealed class CurveEndConnector : Connector
    {
        readonly MEPCurve _curve;
        internal CurveEndConnector(MEPCurve curve, int index) : base(curve, index, curve.DomainInternal, ConnectorType.End) { _curve = curve; Index = index; }
        internal readonly int Index;

        internal override Transform Frame
        {
            get
            {
                XYZ d = _curve.Along(Index);
                XYZ z = Index == 0 ? d.Negate() : d;
                XYZ x = _curve.WidthAxis();
                x = (x - z * x.DotProduct(z)).Normalize();
                var t = Transform.Identity;
                t.Origin = _curve.EndPoint(Index);
                t.BasisZ = z;
                t.BasisX = x;
                t.BasisY = z.CrossProduct(x);
                return t;
            }
        }

        internal override void MoveTo(XYZ point) => _curve.MoveEndPoint(Index, point);
        internal override ConnectorProfileType ShapeInternal => _curve.ShapeInternal;
        internal override double RadiusInternal { get => _curve.DiameterInternal / 2; set => _curve.SetDiameter(value * 2); }
        internal override double WidthInternal { get => _curve.WidthInternal; set => _curve.SetWidth(value); }
        internal override double HeightInternal { get => _curve.HeightInternal; set => _curve.SetHeight(value); }
        internal override MEPSystemClassification Classification =>
            (_curve.Document?.GetElement(_curve.SystemTypeIdInternal) as MEPSystemType)?.SystemClassification ?? MEPSystemClassification.UndefinedSystemClassification;
        internal override bool AllowsMany => _curve.PlaceholderInternal;
    }

    // A connector on the side of a run, where a tap fitting or an air terminal joins it.
    internal sealed class CurveSideConnector : Connector
    {
        readonly MEPCurve _curve;
        readonly XYZ _at, _outward;
        internal CurveSideConnector(MEPCurve curve, int id, XYZ at, XYZ outward) : base(curve, id, curve.DomainInternal, ConnectorType.Curve)
        {
            _curve = curve; _at = at; _outward = outward.Normalize();
        }

        internal bool Live => IsConnected;

        internal override Transform Frame
        {
            get
            {
                var t = Transform.Identity;
                t.Origin = _at;
                t.BasisZ = _outward;
                XYZ x = _curve.Along(0);
                t.BasisX = x;
                t.BasisY = _outward.CrossProduct(x);
                return t;
            }
        }

        internal override ConnectorProfileType ShapeInternal => _curve.ShapeInternal;
        internal override double RadiusInternal { get => _curve.DiameterInternal / 2; set { } }
        internal override double WidthInternal { get => _curve.WidthInternal; set { } }
        internal override double HeightInternal { get => _curve.HeightInternal; set { } }
        internal override MEPSystemClassification Classification =>
            (_curve.Document?.GetElement(_curve.SystemTypeIdInternal) as MEPSystemType)?.SystemClassification ?? MEPSystemClassification.UndefinedSystemClassification;
    }

    // Insulation or lining on a run.
    public partial class InsulationLiningBase : MEPCurve
    {
        /// <summary>
        /// Here insulation and lining derive from MEPCurve and so carry a line, connectors and
        /// sizes, whereas in Revit InsulationLiningBase derives directly from Element.
        /// </summary>
        protected InsulationLiningBase() { }
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;
        public double Thickness { get; internal set; }
    }

    public partial class MEPCurveType : HostObjAttributes
    {
        RoutingPreferenceManager _rpm;
        protected MEPCurveType() { }
        public RoutingPreferenceManager RoutingPreferenceManager => _rpm ??= new RoutingPreferenceManager(this);

        internal override Element MemberwiseCloneElement()
        {
            var copy = (MEPCurveType)base.MemberwiseCloneElement();
            copy._rpm = _rpm?.CloneFor(copy);
            return copy;
        }
    }

    public enum RoutingPreferenceRuleGroupType
    {
        Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5,
        MechanicalJoints = 6, TransitionsRectangularToRound = 7, TransitionsRectangularToOval = 8, TransitionsOvalToRound = 9, Caps = 10,
    }

    public enum PreferredJunctionType { Tap = 0, Tee = 1 }

    public enum RoutingPreferenceErrorLevel { None = -1, ElementsWithNoMatch = 0, ElementsWithPartialMatch = 1 }

    public enum RoutingPreferenceRuleConditionType { Undefined = -1, PrimarySize = 0 }

    // Which part a curve type uses, by group: its rules are tried in order and the first whose criteria take the size wins.
    public partial class RoutingPreferenceManager : IDisposable
    {
        readonly MEPCurveType _owner;
        internal readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> Rules = new();
        PreferredJunctionType _junction = PreferredJunctionType.Tee;

        internal RoutingPreferenceManager(MEPCurveType owner) { _owner = owner; }

        internal RoutingPreferenceManager CloneFor(MEPCurveType owner)
        {
            var copy = new RoutingPreferenceManager(owner) { _junction = _junction };
            foreach (var kv in Rules) copy.Rules[kv.Key] = kv.Value.Select(r => r.Clone()).ToList();
            return copy;
        }

        public ElementId OwnerId => _owner.Id;

        public PreferredJunctionType PreferredJunctionType
        {
            get => _junction;
            set { var old = _junction; _owner.Document?.Changed(_owner, () => _junction = old); _junction = value; }
        }

        List<RoutingPreferenceRule> Group(RoutingPreferenceRuleGroupType groupType)
        {
            if (!Rules.TryGetValue(groupType, out var list)) Rules[groupType] = list = new List<RoutingPreferenceRule>();
            return list;
        }

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Group(groupType).Count;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            var list = Group(groupType);
            if (index < 0 || index >= list.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index is not a rule of the group.");
            return list[index];
        }

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => AddRule(groupType, rule, Group(groupType).Count);

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule, int index)
        {
            var list = Group(groupType);
            if (index < 0 || index > list.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index is past the end of the group.");
            list.Insert(index, rule);
            _owner.Document?.Changed(_owner, () => list.Remove(rule));
        }

        public void RemoveRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            var list = Group(groupType);
            if (index < 0 || index >= list.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index is not a rule of the group.");
            var rule = list[index];
            list.RemoveAt(index);
            _owner.Document?.Changed(_owner, () => list.Insert(index, rule));
        }

        // The part of the first rule of the group whose criteria take the conditions' size.
        public ElementId GetMEPPartId(RoutingPreferenceRuleGroupType groupType, RoutingConditions conditions)
        {
            double? size = conditions?.Sizes.Count > 0 ? conditions.Sizes[0] : (double?)null;
            foreach (var rule in Group(groupType))
                if (size == null || rule.Takes(size.Value))
                    return rule.MEPPartId;
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Dispose does nothing in this stub or in the rule, criterion, condition and size classes
        /// below, whereas in Revit it frees the native object, and using that object afterwards
        /// throws.
        /// </summary>
        public void Dispose() { }
    }

    public partial class RoutingPreferenceRule : IDisposable
    {
        readonly List<RoutingCriterionBase> _criteria = new();
        public RoutingPreferenceRule(ElementId MEPPartId, string description)
        {
            this.MEPPartId = MEPPartId ?? ElementId.InvalidElementId;
            Description = description ?? "";
        }

        public ElementId MEPPartId { get; set; }
        public string Description { get; set; }
        public int NumberOfCriteria => _criteria.Count;
        public void AddCriterion(RoutingCriterionBase criterion) => _criteria.Add(criterion);
        public RoutingCriterionBase GetCriterion(int index) =>
            index >= 0 && index < _criteria.Count ? _criteria[index] : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index is not a criterion of the rule.");
        public void RemoveCriteria(int index) => _criteria.RemoveAt(index);

        internal bool Takes(double size) => _criteria.OfType<PrimarySizeCriterion>().All(c => size >= c.MinimumSize - 1e-9 && size <= c.MaximumSize + 1e-9);

        internal RoutingPreferenceRule Clone()
        {
            var r = new RoutingPreferenceRule(MEPPartId, Description);
            foreach (var c in _criteria) r._criteria.Add(c is PrimarySizeCriterion p ? new PrimarySizeCriterion(p.MinimumSize, p.MaximumSize) : c);
            return r;
        }

        public void Dispose() { }
    }

    public abstract partial class RoutingCriterionBase : IDisposable
    {
        public void Dispose() { }
    }

    public partial class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize) { MinimumSize = minimumSize; MaximumSize = maximumSize; }
        public double MinimumSize { get; set; }
        public double MaximumSize { get; set; }
        public static PrimarySizeCriterion All() => new PrimarySizeCriterion(0, double.MaxValue);
        public static PrimarySizeCriterion None() => new PrimarySizeCriterion(0, 0);
        public bool IsEqual(PrimarySizeCriterion other) => other != null && other.MinimumSize == MinimumSize && other.MaximumSize == MaximumSize;
    }

    public partial class RoutingConditions : IDisposable
    {
        internal readonly List<double> Sizes = new();
        public RoutingConditions(RoutingPreferenceErrorLevel errorLevel) { ErrorLevel = errorLevel; }
        public RoutingPreferenceErrorLevel ErrorLevel { get; }
        public void AppendCondition(RoutingCondition condition) => Sizes.Add(condition.Size);
        public void Dispose() { }
    }

    public partial class RoutingCondition : IDisposable
    {
        public RoutingCondition(double size) { Size = size; }
        public double Size { get; set; }
        public void Dispose() { }
    }

    public partial class MEPSize : IDisposable
    {
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
            UsedInSizeLists = usedInSizeLists; UsedInSizing = usedInSizing;
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        public bool UsedInSizeLists { get; }
        public bool UsedInSizing { get; }
        public void Dispose() { }
    }

    // A pipe stock: a material and schedule, with the sizes it comes in.
    public partial class Segment : Element
    {
        internal List<MEPSize> SizesInternal = new();
        double _roughness = 0.00015;
        string _description = "";
        internal ElementId MaterialIdInternal = ElementId.InvalidElementId;
        protected Segment() { }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_PipeSegments;

        public ICollection<MEPSize> GetSizes() => SizesInternal.OrderBy(s => s.NominalDiameter).ToList();
        public int SizeCount => SizesInternal.Count;
        public ElementId MaterialId => MaterialIdInternal;

        public double Roughness
        {
            get => _roughness;
            set { var old = _roughness; Document?.Changed(this, () => _roughness = old); _roughness = value; }
        }

        public string Description
        {
            get => _description;
            set { var old = _description; Document?.Changed(this, () => _description = old); _description = value ?? ""; }
        }

        public void AddSize(MEPSize size)
        {
            if (SizesInternal.Any(s => Math.Abs(s.NominalDiameter - size.NominalDiameter) < 1e-9))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The segment already has a size of that nominal diameter.");
            SizesInternal.Add(size);
            Document?.Changed(this, () => SizesInternal.Remove(size));
        }

        public void RemoveSize(double nominalDiameter)
        {
            var s = SizesInternal.FirstOrDefault(x => Math.Abs(x.NominalDiameter - nominalDiameter) < 1e-9)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The segment has no size of that nominal diameter.");
            SizesInternal.Remove(s);
            Document?.Changed(this, () => SizesInternal.Add(s));
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (Segment)base.MemberwiseCloneElement();
            copy.SizesInternal = new List<MEPSize>(SizesInternal);
            return copy;
        }
    }
}
