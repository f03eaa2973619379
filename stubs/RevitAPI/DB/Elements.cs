// Stand-in for basic Revit element classes (Level, View, ViewPlan, Instance, RevitLinkInstance, Location,
// Reference): their state lives on the element and their built-in parameters read and write it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Location : APIObject
    {
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public partial class LocationPoint : Location
    {
        readonly Element _owner;
        XYZ _point;
        double _rotation;
        internal LocationPoint(Element owner, XYZ point, double rotation = 0) { _owner = owner; _point = point; _rotation = rotation; }
        public virtual XYZ Point
        {
            get => _point;
            set { var old = _point; _owner.Document?.Changed(_owner, () => _point = old); _point = value; }
        }
        public double Rotation => _rotation;
        internal void SetRotation(double r) { var old = _rotation; _owner.Document?.Changed(_owner, () => _rotation = old); _rotation = r; }
        public override bool Move(XYZ translation) { Point = Point + translation; return true; }
        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = t.OfPoint(Point);
            SetRotation(_rotation + angle);
            return true;
        }
    }

    public partial class Reference : APIObject
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id, string stable = null) { ElementId = id; Stable = stable; }
        internal string Stable;
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }
        public string ConvertToStableRepresentation(Document document) => Stable ?? document.GetElement(ElementId)?.UniqueId ?? "";
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            var e = document.GetElement(representation.Split(':')[0]) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The representation does not name an element.");
            return new Reference(e.Id, representation);
        }
    }

    public abstract partial class DatumPlane : Element
    {
        /// <summary>
        /// This always returns an empty list. Revit lists the parallel views the datum's extents
        /// could be propagated to.
        /// </summary>
        public ICollection<ElementId> GetPropagationViews(View view) => new List<ElementId>();
    }

    public partial class Level : DatumPlane
    {
        double _elevation;
        protected Level() { }

        public static Level Create(Document document, double elevation)
        {
            var level = new Level { _elevation = elevation };
            document.Add(level);
            int n = 1;
            while (document.Elements.Values.OfType<Level>().Any(l => l != level && l.Name == "Level " + n)) n++;
            level.InitName("Level " + n);
            return level;
        }

        internal static Level Template(Document document, string name, double elevation)
        {
            var level = new Level { _elevation = elevation };
            level.InitName(name);
            document.AddTemplate(level);
            return level;
        }

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Levels;

        public double Elevation
        {
            get => _elevation;
            set { double old = _elevation; Document.Changed(this, () => _elevation = old); _elevation = value; }
        }
        /// <summary>
        /// This is always equal to Elevation here. In Revit, Elevation is measured from the base
        /// set by the level's type (project base point or survey point), while ProjectElevation is
        /// measured from the project origin, so the two can differ.
        /// </summary>
        public double ProjectElevation => _elevation;
        public bool IsBuildingStory => get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() != 0;
        public ElementId FindAssociatedPlanViewId() =>
            Document.Elements.Values.OfType<ViewPlan>().FirstOrDefault(v => v.GenLevel == this && !v.IsTemplate)?.Id ?? ElementId.InvalidElementId;
        public static ElementId GetNearestLevelId(Document document, double elevation) =>
            document.Elements.Values.OfType<Level>().OrderBy(l => Math.Abs(l.Elevation - elevation)).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LEVEL_ELEV, "Elevation", StorageType.Double, () => _elevation, v => _elevation = (double)v, SpecTypeId.Length));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.LEVEL_IS_BUILDING_STORY, "Building Story", StorageType.Integer, 1, SpecTypeId.Boolean.YesNo));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.DATUM_TEXT, "Name", StorageType.String, () => Name, v => InitName((string)v)));
        }
    }

    public partial class View : Element
    {
        internal readonly HashSet<ElementId> HiddenIds = new();
        int _scale = 96;
        protected View() { }

        internal ViewType ViewTypeInternal = ViewType.Undefined;
        public ViewType ViewType => ViewTypeInternal;
        public bool IsTemplate { get; internal set; }
        public bool CanBePrinted => !IsTemplate;
        /// <summary>
        /// Only floor plans, ceiling plans and 3D views get a prefix here, and every other view
        /// gives its bare name. Revit also prefixes other view types, such as sections, elevations
        /// and schedules.
        /// </summary>
        public string Title => (ViewType == ViewType.FloorPlan ? "Floor Plan: " : ViewType == ViewType.CeilingPlan ? "Reflected Ceiling Plan: " : ViewType == ViewType.ThreeD ? "3D View: " : "") + Name;
        ElementId _template = ElementId.InvalidElementId;
        public ElementId ViewTemplateId
        {
            get => _template;
            set { var old = _template; Document?.Changed(this, () => _template = old); _template = value ?? ElementId.InvalidElementId; }
        }
        public Level GenLevel { get; internal set; }
        public int Scale
        {
            get => _scale;
            set { int old = _scale; Document.Changed(this, () => _scale = old); _scale = value; }
        }
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ.Negate();
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public XYZ Origin { get; internal set; } = XYZ.Zero;

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Views;

        // Whether a model element shows in this view.
        internal virtual bool Shows(Element e) => true;

        public void HideElements(ICollection<ElementId> elementIds)
        {
            var added = elementIds.Where(id => HiddenIds.Add(id)).ToList();
            Document.Changed(this, () => added.ForEach(id => HiddenIds.Remove(id)));
        }
        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            var removed = elementIds.Where(id => HiddenIds.Remove(id)).ToList();
            Document.Changed(this, () => removed.ForEach(id => HiddenIds.Add(id)));
        }

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEW_NAME, "View Name", StorageType.String, () => Name, v => InitName((string)v)));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEW_SCALE, "View Scale", StorageType.Integer, () => _scale, v => _scale = (int)v));
        }
    }

    public partial class ViewPlan : View
    {
        protected ViewPlan() { }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var view = new ViewPlan { GenLevel = level, ViewTypeInternal = PlanTypeOf(document, viewFamilyTypeId) };
            view.InitTypeId(viewFamilyTypeId);
            document.Add(view);
            string name = level.Name; int n = 1;
            while (document.Elements.Values.OfType<ViewPlan>().Any(v => v != view && v.Name == name)) name = level.Name + " (" + n++ + ")";
            view.InitName(name);
            return view;
        }

        internal static ViewPlan Template(Document document, Level level, ViewType type, string name)
        {
            var view = new ViewPlan { GenLevel = level, ViewTypeInternal = type };
            view.InitName(name);
            document.AddTemplate(view);
            return view;
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == GenLevel;
    }

    public partial class Instance : Element
    {
        internal Transform TransformInternal = Transform.Identity;
        public Transform GetTransform() => new Transform(TransformInternal);
        public virtual Transform GetTotalTransform() => new Transform(TransformInternal);
    }

    public partial class RevitLinkInstance : Instance
    {
        internal Document LinkDocument;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_RvtLinks;
        public Document GetLinkDocument() => LinkDocument;
    }
}

namespace Autodesk.Revit.DB
{
    public partial class LocationCurve : Location
    {
        readonly Element _owner;
        Curve _curve;
        internal LocationCurve(Element owner, Curve curve) { _owner = owner; _curve = curve; }
        internal Action<Curve, Curve> OnChanged;
        public Curve Curve
        {
            get => _curve;
            set
            {
                var old = _curve;
                _owner.Document?.Changed(_owner, () => _curve = old);
                _curve = value;
                OnChanged?.Invoke(old, value);
            }
        }
        internal void InitCurve(Curve curve) => _curve = curve;
        public override bool Move(XYZ translation) { Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
        public override bool Rotate(Line axis, double angle)
        {
            Curve = Curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public partial class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
    }
}
