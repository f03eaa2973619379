// Stand-in for view state Revit keeps per view (category visibility, underlay, 3D orientation and section
// box) and for bounding boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxXYZ : APIObject
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Fixed true for every dimension in this stub, whereas Revit reports per dimension whether
        /// the box's bound is in force, which can be false for crop and section boxes.
        /// </summary>
        public bool get_MinEnabled(int dimension) => true;
        public bool get_MaxEnabled(int dimension) => true;
    }

    public partial class Element
    {
        // The box around the element's location, else its body; null for an element with no place in the model.
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (OwnBox(view) is BoundingBoxXYZ own) return own;
            switch (Location)
            {
                case LocationPoint lp:
                    // A point-located element gets a fixed cube one foot on a side centred on its
                    // point, while Revit boxes the element's actual geometry.
                    return new BoundingBoxXYZ { Min = lp.Point - new XYZ(0.5, 0.5, 0.5), Max = lp.Point + new XYZ(0.5, 0.5, 0.5) };
                case LocationCurve lc when lc.Curve != null:
                    XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                    double r = BoxRadius();
                    return new BoundingBoxXYZ
                    {
                        Min = new XYZ(Math.Min(a.X, b.X) - r, Math.Min(a.Y, b.Y) - r, Math.Min(a.Z, b.Z) - r),
                        Max = new XYZ(Math.Max(a.X, b.X) + r, Math.Max(a.Y, b.Y) + r, Math.Max(a.Z, b.Z) + r),
                    };
                default:
                    return BodyBox();
            }
        }

        // The box around the element's solids, aligned to the model axes; null for an element without a body.
        internal BoundingBoxXYZ BodyBox()
        {
            var boxes = Body()?.OfType<Solid>().Where(s => !s.Faces.IsEmpty).Select(s => s.GetBoundingBox()).ToList();
            return boxes == null || boxes.Count == 0 ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
            };
        }

        // How far the element's body reaches beyond its location line.
        internal virtual double BoxRadius() => 0;
    }

    public partial class View
    {
        internal readonly HashSet<ElementId> HiddenCategories = new();
        public bool CanCategoryBeHidden(ElementId elementId) => Category.IsBuiltInCategory(elementId);
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            bool was = HiddenCategories.Contains(categoryId);
            if (was == hide) return;
            Document.Changed(this, () => { if (was) HiddenCategories.Add(categoryId); else HiddenCategories.Remove(categoryId); });
            if (hide) HiddenCategories.Add(categoryId); else HiddenCategories.Remove(categoryId);
        }
    }

    public partial class ViewPlan
    {
        ElementId _underlayBase = ElementId.InvalidElementId;
        public ElementId GetUnderlayBaseLevel() => _underlayBase;
        public void SetUnderlayBaseLevel(ElementId levelId)
        {
            var old = _underlayBase;
            Document.Changed(this, () => _underlayBase = old);
            _underlayBase = levelId ?? ElementId.InvalidElementId;
        }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D : View
    {
        bool _locked;
        bool _sectionBoxActive;
        BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(-50, -50, 50), new XYZ(0.408, 0.408, 0.816), new XYZ(0.577, 0.577, -0.577));
        protected View3D() { ViewTypeInternal = ViewType.ThreeD; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var v = new View3D();
            v.InitTypeId(viewFamilyTypeId);
            document.Add(v);
            int n = 1;
            while (document.Elements.Values.OfType<View3D>().Any(x => x != v && x.Name == "3D View " + n)) n++;
            v.InitName("3D View " + n);
            return v;
        }

        internal static View3D Template(Document document, string name)
        {
            var v = new View3D();
            v.InitName(name);
            document.AddTemplate(v);
            return v;
        }

        public bool IsLocked => _locked;
        /// <summary>
        /// Fixed false, so every 3D view reads as isometric here, whereas Revit reports true for
        /// perspective views.
        /// </summary>
        public bool IsPerspective => false;
        public bool IsSectionBoxActive
        {
            get => _sectionBoxActive;
            set { bool old = _sectionBoxActive; Document.Changed(this, () => _sectionBoxActive = old); _sectionBoxActive = value; }
        }
        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = _sectionBox.Transform };
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            var old = _sectionBox; bool wasActive = _sectionBoxActive;
            Document.Changed(this, () => { _sectionBox = old; _sectionBoxActive = wasActive; });
            _sectionBox = boundingBoxXYZ; _sectionBoxActive = true;
        }
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (_locked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
            var old = _orientation;
            Document.Changed(this, () => _orientation = old);
            _orientation = newViewOrientation3D;
        }
        public void SaveOrientationAndLock() { Document.Changed(this, () => _locked = false); _locked = true; }
        /// <summary>
        /// Does nothing in this stub, whereas Revit saves the view's current orientation.
        /// </summary>
        public void SaveOrientation() { }
        public void Unlock() { bool old = _locked; Document.Changed(this, () => _locked = old); _locked = false; }
    }

    public partial class Material : Element
    {
        protected Material() { }
        internal static Material Template(Document doc, string name)
        {
            var m = new Material();
            m.InitName(name);
            doc.AddTemplate(m);
            return m;
        }
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.KEYNOTE_PARAM, "Keynote", StorageType.String, ""));
        }
    }

    public partial class Document
    {
        internal readonly Dictionary<long, ElementId> DefaultFamilyTypes = new();
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
            DefaultFamilyTypes.TryGetValue(familyCategoryId.Value, out var id) && GetElement(id) != null ? id
                : Elements.Values.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.Id == familyCategoryId)?.Id ?? ElementId.InvalidElementId;
        public void SetDefaultFamilyTypeId(ElementId familyCategoryId, ElementId familyTypeId)
        {
            RequireModifiable();
            bool had = DefaultFamilyTypes.TryGetValue(familyCategoryId.Value, out var old);
            Journal.Add(() => { if (had) DefaultFamilyTypes[familyCategoryId.Value] = old; else DefaultFamilyTypes.Remove(familyCategoryId.Value); });
            DefaultFamilyTypes[familyCategoryId.Value] = familyTypeId;
        }
    }
}
