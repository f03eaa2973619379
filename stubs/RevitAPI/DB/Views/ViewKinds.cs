// Stand-in for Revit's view kinds and view settings (ViewFamilyType, ViewSection, ViewDrafting, ElevationMarker,
// PlanViewRange, Phase, PhaseFilter, Outline and the view enumerations): each view family type makes views of
// its family; sections and elevations look along their crop box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional = 101, Walkthrough = 102, ImageView = 103, Schedule = 104, CostReport = 105,
        LoadsReport = 106, PressureLossReport = 107, PanelSchedule = 108, GraphicalColumnSchedule = 109,
        StructuralPlan = 110, Elevation = 111, Section = 112, Detail = 113, FloorPlan = 114, CeilingPlan = 115,
        AreaPlan = 116, Drafting = 117, Sheet = 118, Legend = 119, SystemsAnalysisReport = 120,
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum DisplayStyle
    {
        Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6,
        FlatColors = 7, RealisticWithEdges = 8, Raytrace = 9,
    }

    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

    public partial class ViewFamilyType : ElementType
    {
        protected ViewFamilyType() { }

        internal static ViewFamilyType Template(Document doc, ViewFamily family, string name)
        {
            var t = new ViewFamilyType { ViewFamily = family };
            t.InitName(name);
            doc.AddTemplate(t);
            return t;
        }

        public ViewFamily ViewFamily { get; private set; }
        public override string FamilyName { get => ViewFamilyNames.NameOf(ViewFamily); internal set { } }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;

        // The view type a view of this family takes.
        internal ViewType ViewTypeOf() => ViewFamily switch
        {
            ViewFamily.FloorPlan => ViewType.FloorPlan,
            ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
            ViewFamily.AreaPlan => ViewType.AreaPlan,
            ViewFamily.ThreeDimensional => ViewType.ThreeD,
            ViewFamily.Section => ViewType.Section,
            ViewFamily.Elevation => ViewType.Elevation,
            ViewFamily.Detail => ViewType.Detail,
            ViewFamily.Drafting => ViewType.DraftingView,
            ViewFamily.Sheet => ViewType.DrawingSheet,
            ViewFamily.Schedule => ViewType.Schedule,
            ViewFamily.Legend => ViewType.Legend,
            ViewFamily.PanelSchedule => ViewType.PanelSchedule,
            _ => ViewType.Undefined,
        };

        // The view family type an id names, refused when it is another element or another family.
        internal static ViewFamilyType Require(Document doc, ElementId id, params ViewFamily[] families)
        {
            if (!(doc.GetElement(id) is ViewFamilyType t))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a view family type.");
            if (families.Length > 0 && !families.Contains(t.ViewFamily))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type " + t.Name + " is not a " + string.Join(" or ", families) + " type.");
            return t;
        }
    }

    internal static class ViewFamilyNames
    {
        public static string NameOf(ViewFamily f) => f switch
        {
            ViewFamily.ThreeDimensional => "3D View",
            ViewFamily.FloorPlan => "Floor Plan",
            ViewFamily.CeilingPlan => "Ceiling Plan",
            ViewFamily.StructuralPlan => "Structural Plan",
            ViewFamily.AreaPlan => "Area Plan",
            ViewFamily.Drafting => "Drafting View",
            ViewFamily.Sheet => "Sheet",
            ViewFamily.Schedule => "Schedule",
            ViewFamily.PanelSchedule => "Panel Schedule",
            _ => f.ToString(),
        };
    }

    public partial class Outline : IDisposable
    {
        /// <summary>
        /// Null corners are stored as given here, whereas Revit's constructor throws
        /// ArgumentNullException for a null point.
        /// </summary>
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
            point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
            point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;
        public bool Intersects(Outline outline, double tolerance) =>
            MinimumPoint.X <= outline.MaximumPoint.X + tolerance && outline.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= outline.MaximumPoint.Y + tolerance && outline.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= outline.MaximumPoint.Z + tolerance && outline.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }
        /// <summary>
        /// Dispose does nothing here; in Revit it releases the object's resources at once.
        /// </summary>
        public void Dispose() { }
    }

    public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) { _outline = outline; Inverted = inverted; }
        internal override bool Passes(Element e)
        {
            var bb = e.get_BoundingBox(null);
            bool hit = bb != null && _outline.Intersects(new Outline(bb.Min, bb.Max), 0);
            return hit != Inverted;
        }
    }

    public partial class PhaseFilter : Element
    {
        protected PhaseFilter() { }
        internal static PhaseFilter Template(Document doc, string name)
        {
            var p = new PhaseFilter();
            p.InitName(name);
            doc.AddTemplate(p);
            return p;
        }
    }

    // A plan's view range: a level and an offset for each of its planes.
    public partial class PlanViewRange : IDisposable
    {
        internal readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> Planes = new();

        internal PlanViewRange() { }
        internal PlanViewRange(PlanViewRange other) { foreach (var kv in other.Planes) Planes[kv.Key] = kv.Value; }

        public static ElementId Current { get; } = new ElementId(-2L);
        public static ElementId LevelAbove { get; } = new ElementId(-3L);
        public static ElementId LevelBelow { get; } = new ElementId(-4L);
        public static ElementId Unlimited { get; } = new ElementId(-5L);

        public ElementId GetLevelId(PlanViewPlane planViewPlane) => Planes.TryGetValue(planViewPlane, out var p) ? p.Level : ElementId.InvalidElementId;
        public double GetOffset(PlanViewPlane planViewPlane) => Planes.TryGetValue(planViewPlane, out var p) ? p.Offset : 0;
        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => Planes[planViewPlane] = (levelId, GetOffset(planViewPlane));
        public void SetOffset(PlanViewPlane planViewPlane, double offset) => Planes[planViewPlane] = (GetLevelId(planViewPlane), offset);
        /// <summary>
        /// Dispose does nothing here; in Revit it releases the object's resources at once.
        /// </summary>
        public void Dispose() { }
    }

    public partial class ViewSection : View
    {
        protected ViewSection() { }

        // A section looks along -BasisZ of its box: BasisX is its right, BasisY its up; the cut is at the box's Max.Z.
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var vft = ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Section);
            return Make(document, vft, sectionBox, "Section");
        }

        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var vft = ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Detail);
            return Make(document, vft, sectionBox, "Detail");
        }

        // A callout of a plan or section: the same kind of view, cropped to the two corners in the parent.
        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
        {
            var parent = document.GetElement(parentViewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("parentViewId is not a view.");
            if (parent is View3D || parent is ViewSheet || parent.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parent view cannot have callouts.");
            // Any view family type passes here, whereas Revit refuses a type whose family cannot
            // make a callout of the parent's kind.
            var vft = ViewFamilyType.Require(document, viewFamilyTypeId);
            View callout = parent.CopyView(false);
            callout.InitTypeId(vft.Id);
            callout.PrimaryViewIdInternal = ElementId.InvalidElementId;
            callout.ParentViewIdInternal = parent.Id;
            document.Add(callout);
            callout.InitName(UniqueName(document, "Callout of " + parent.Name));
            var crop = parent.CropBox;
            Transform inv = crop.Transform.Inverse;
            XYZ a = inv.OfPoint(point1), b = inv.OfPoint(point2);
            callout.SetCropInternal(new BoundingBoxXYZ
            {
                Transform = crop.Transform,
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), crop.Min.Z),
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), crop.Max.Z),
            });
            callout.CropActiveInternal = true;
            return callout;
        }

        internal static ViewSection Make(Document document, ViewFamilyType vft, BoundingBoxXYZ box, string stem)
        {
            var t = box.Transform ?? Transform.Identity;
            var v = new ViewSection
            {
                ViewTypeInternal = vft.ViewTypeOf(),
                ViewDirection = t.BasisZ.Normalize(),
                RightDirection = t.BasisX.Normalize(),
                UpDirection = t.BasisY.Normalize(),
                Origin = t.Origin,
            };
            v.InitTypeId(vft.Id);
            document.Add(v);
            v.InitName(UniqueName(document, stem + " 1"));
            v.SetCropInternal(new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(t) });
            v.CropActiveInternal = true;
            return v;
        }

        internal override bool Shows(Element e)
        {
            var bb = e.get_BoundingBox(null);
            if (bb == null) return true;
            return CropShows(bb);
        }
    }

    public partial class ViewDrafting : View
    {
        protected ViewDrafting() { ViewTypeInternal = ViewType.DraftingView; }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Drafting);
            var v = new ViewDrafting();
            v.InitTypeId(viewFamilyTypeId);
            document.Add(v);
            v.InitName(UniqueName(document, "Drafting 1"));
            return v;
        }

        // A drafting view shows only what is drawn in it.
        internal override bool Shows(Element e) => false;
    }

    // An elevation marker in a plan: up to four elevations, index 0 looking west, 1 north, 2 east, 3 south.
    public partial class ElevationMarker : Element
    {
        readonly ElementId[] _views = new ElementId[4];
        XYZ _origin = XYZ.Zero;
        ElementId _vft = ElementId.InvalidElementId;
        protected ElevationMarker() { }

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Elevation);
            var m = new ElevationMarker { _origin = origin, _vft = viewFamilyTypeId, ScaleInternal = initialViewScale };
            for (int i = 0; i < 4; i++) m._views[i] = ElementId.InvalidElementId;
            document.Add(m);
            return m;
        }

        internal int ScaleInternal = 96;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Views;
        public override Location Location => new LocationPoint(this, _origin);
        public int MaximumViewCount => 4;
        public int CurrentViewCount => _views.Count(id => id != ElementId.InvalidElementId && Document.GetElement(id) != null);
        public bool HasElevations() => CurrentViewCount > 0;
        public bool IsAvailableIndex(int index) => index >= 0 && index < 4 && (_views[index] == ElementId.InvalidElementId || Document.GetElement(_views[index]) == null);
        public ElementId GetViewId(int index) => _views[index];

        internal static XYZ LookOf(int index) => index switch
        {
            0 => XYZ.BasisX.Negate(),
            1 => XYZ.BasisY,
            2 => XYZ.BasisX,
            _ => XYZ.BasisY.Negate(),
        };

        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan plan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewPlanId is not a plan view.");
            if (!IsAvailableIndex(index))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The index is not available on this marker.");
            XYZ look = LookOf(index);
            XYZ toViewer = look.Negate();
            XYZ right = XYZ.BasisZ.CrossProduct(toViewer);
            double floor = plan.GenLevel?.Elevation ?? 0;
            var box = new BoundingBoxXYZ
            {
                Transform = new Transform(Transform.Identity) { Origin = new XYZ(_origin.X, _origin.Y, floor), BasisX = right, BasisY = XYZ.BasisZ, BasisZ = toViewer },
                Min = new XYZ(-30, -4, -100),
                Max = new XYZ(30, 30, 0),
            };
            var vft = (ViewFamilyType)document.GetElement(_vft);
            var v = ViewSection.Make(document, vft, box, "Elevation");
            v.Scale = ScaleInternal;
            v.ParentViewIdInternal = plan.Id;
            int was = index;
            document.Changed(this, () => _views[was] = ElementId.InvalidElementId);
            _views[index] = v.Id;
            return v;
        }
    }
}
