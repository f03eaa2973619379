// Stand-in for the per-view settings of Revit's View, ViewPlan and View3D (crop box, detail level, display
// style, view template, filters, dependent views, view range, phase and discipline parameters) and for
// duplicating a view or making a template of it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        BoundingBoxXYZ _crop;
        bool _cropActive, _cropVisible;
        ViewDetailLevel _detail = ViewDetailLevel.Medium;
        DisplayStyle _display = DisplayStyle.HLR;
        int _discipline = (int)ViewDiscipline.Coordination;
        ElementId _phase = ElementId.InvalidElementId, _phaseFilter = ElementId.InvalidElementId, _scopeBox = ElementId.InvalidElementId;
        int _annotationCrop;
        internal Dictionary<ElementId, (bool Visible, bool Enabled)> Filters = new();
        internal ElementId PrimaryViewIdInternal = ElementId.InvalidElementId;
        internal ElementId ParentViewIdInternal = ElementId.InvalidElementId;

        // The crop region: a box in the view's own coordinates (its Transform places it in the model).
        public BoundingBoxXYZ CropBox
        {
            get
            {
                // A crop never set reads as this fixed default box. In Revit, the crop box of an
                // uncropped view is sized from the model instead.
                var c = _crop ?? DefaultCrop();
                return new BoundingBoxXYZ { Min = c.Min, Max = c.Max, Transform = new Transform(c.Transform) };
            }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("CropBox");
                SetCropInternal(new BoundingBoxXYZ { Min = value.Min, Max = value.Max, Transform = new Transform(value.Transform ?? CropBox.Transform) });
            }
        }

        internal void SetCropInternal(BoundingBoxXYZ box)
        {
            var old = _crop;
            // Outside a transaction, the crop is changed here with no undo record. Revit instead
            // throws for any change made to a document outside an open transaction.
            if (Document != null && Document.IsModifiable) Document.Changed(this, () => _crop = old);
            _crop = box;
        }

        // A plan's default crop: the model around the origin, seen from above.
        internal virtual BoundingBoxXYZ DefaultCrop() => new BoundingBoxXYZ
        {
            Min = new XYZ(-100, -100, -10), Max = new XYZ(100, 100, 0),
            Transform = new Transform(Transform.Identity) { Origin = new XYZ(0, 0, GenLevel?.Elevation ?? 0) },
        };

        public bool CropBoxActive
        {
            get => _cropActive;
            set { bool old = _cropActive; Document.Changed(this, () => _cropActive = old); _cropActive = value; }
        }
        internal bool CropActiveInternal { set => _cropActive = value; }

        public bool CropBoxVisible
        {
            get => _cropVisible;
            set { bool old = _cropVisible; Document.Changed(this, () => _cropVisible = old); _cropVisible = value; }
        }

        public ViewDetailLevel DetailLevel
        {
            get => _detail;
            set { var old = _detail; Document.Changed(this, () => _detail = old); _detail = value; }
        }

        public DisplayStyle DisplayStyle
        {
            get => _display;
            set
            {
                if (!(this is View3D) && !(this is ViewPlan) && !(this is ViewSection))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view has no display style.");
                var old = _display; Document.Changed(this, () => _display = old); _display = value;
            }
        }

        // Whether an element's box falls inside the active crop region.
        internal bool CropShows(BoundingBoxXYZ bb)
        {
            if (!_cropActive) return true;
            var crop = CropBox;
            Transform inv = crop.Transform.Inverse;
            XYZ a = inv.OfPoint(bb.Min), b = inv.OfPoint(bb.Max);
            var local = new Outline(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
            return local.Intersects(new Outline(crop.Min, crop.Max), 1e-9);
        }

        public ICollection<ElementId> GetFilters() => Filters.Keys.Where(id => Document.GetElement(id) != null).ToList();
        public bool GetFilterVisibility(ElementId filterElementId) =>
            Filters.TryGetValue(filterElementId, out var f) ? f.Visible : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
        public bool GetIsFilterEnabled(ElementId filterElementId) =>
            Filters.TryGetValue(filterElementId, out var f) ? f.Enabled : throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");

        public ElementId GetPrimaryViewId() => PrimaryViewIdInternal;
        public ICollection<ElementId> GetDependentViewIds() =>
            Document.Elements.Values.OfType<View>().Where(v => v.PrimaryViewIdInternal == Id).Select(v => v.Id).ToList();

        // The views that can be copied: graphical views, not sheets' own schedules nor templates.
        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption)
        {
            if (IsTemplate || this is ViewSheet) return duplicateOption == ViewDuplicateOption.Duplicate && this is ViewSheet;
            if (duplicateOption == ViewDuplicateOption.AsDependent) return this is ViewPlan || this is ViewSection;
            if (duplicateOption == ViewDuplicateOption.WithDetailing) return !(this is ViewSchedule);
            return true;
        }

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            View copy = CopyView(false);
            copy.PrimaryViewIdInternal = duplicateOption == ViewDuplicateOption.AsDependent ? Id : ElementId.InvalidElementId;
            Document.Add(copy);
            copy.InitName(UniqueName(Document, duplicateOption == ViewDuplicateOption.AsDependent ? "Dependent on " + Name : Name + " Copy 1"));
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.Elements.Values.Where(x => x.OwnerViewId == Id && !(x is View)).ToList())
                {
                    var d = e.MemberwiseCloneElement();
                    d.OwnerViewId = copy.Id;
                    Document.Add(d);
                }
            return copy.Id;
        }

        public View CreateViewTemplate()
        {
            if (IsTemplate || this is ViewSheet)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A view template cannot be made from this view.");
            View t = CopyView(true);
            Document.Add(t);
            t.InitName(UniqueName(Document, Name + " Template"));
            return t;
        }

        // Copies the template's graphics settings onto this view, once.
        public void ApplyViewTemplateParameters(View viewTemplate)
        {
            if (viewTemplate == null || !viewTemplate.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewTemplate is not a view template.");
            Document.Changed(this, CaptureSettings());
            // Only detail level, display style, discipline, phase filter, scale, hidden categories
            // and filters are copied here. Revit applies every setting the template controls, such
            // as a plan's view range and graphic overrides.
            _detail = viewTemplate._detail;
            if (viewTemplate.ViewType == ViewType || this is View3D == viewTemplate is View3D) _display = viewTemplate._display;
            _discipline = viewTemplate._discipline;
            _phaseFilter = viewTemplate._phaseFilter;
            ScaleInternal = viewTemplate.Scale;
            HiddenCategories.Clear();
            foreach (var c in viewTemplate.HiddenCategories) HiddenCategories.Add(c);
            Filters = new Dictionary<ElementId, (bool, bool)>(viewTemplate.Filters);
        }

        Action CaptureSettings()
        {
            var detail = _detail; var display = _display; var disc = _discipline; var pf = _phaseFilter; int scale = Scale;
            var cats = HiddenCategories.ToList(); var filters = new Dictionary<ElementId, (bool, bool)>(Filters);
            return () =>
            {
                _detail = detail; _display = display; _discipline = disc; _phaseFilter = pf; ScaleInternal = scale;
                HiddenCategories.Clear(); foreach (var c in cats) HiddenCategories.Add(c);
                Filters = filters;
            };
        }

        internal int ScaleInternal { set => _scale = value; }

        // A new view of the same kind with this view's settings, not yet in the document.
        internal View CopyView(bool asTemplate)
        {
            var copy = (View)Activator.CreateInstance(GetType(), nonPublic: true);
            copy.ViewTypeInternal = ViewTypeInternal;
            copy.GenLevel = GenLevel;
            copy.IsTemplate = asTemplate;
            copy.ViewDirection = ViewDirection; copy.UpDirection = UpDirection; copy.RightDirection = RightDirection; copy.Origin = Origin;
            copy.InitTypeId(GetTypeId());
            copy.ViewTemplateId = asTemplate ? ElementId.InvalidElementId : ViewTemplateId;
            copy._scale = _scale;
            copy._crop = _crop == null ? null : new BoundingBoxXYZ { Min = _crop.Min, Max = _crop.Max, Transform = new Transform(_crop.Transform) };
            copy._cropActive = _cropActive; copy._cropVisible = _cropVisible;
            copy._detail = _detail; copy._display = _display; copy._discipline = _discipline;
            copy._phase = _phase; copy._phaseFilter = _phaseFilter; copy._scopeBox = _scopeBox; copy._annotationCrop = _annotationCrop;
            foreach (var c in HiddenCategories) copy.HiddenCategories.Add(c);
            copy.Filters = new Dictionary<ElementId, (bool, bool)>(Filters);
            CopyStateTo(copy);
            return copy;
        }

        // What a kind of view keeps beyond the common settings.
        internal virtual void CopyStateTo(View copy) { }

        // The name, or the first "stem N" no other view has.
        internal static string UniqueName(Document doc, string name)
        {
            bool taken(string n) => doc.Elements.Values.OfType<View>().Any(v => v.Name == n);
            if (!taken(name)) return name;
            string stem = name.EndsWith(" 1") ? name.Substring(0, name.Length - 2) : name;
            int i = 2;
            while (taken(stem + " " + i)) i++;
            return stem + " " + i;
        }

        // The parameters every graphical view has, on top of its name and scale.
        internal void AddViewParameters()
        {
            var discipline = Parameter.BuiltIn(this, BuiltInParameter.VIEW_DISCIPLINE, "Discipline", StorageType.Integer, () => _discipline, v => _discipline = (int)v);
            discipline.ValueLabel = i => Enum.IsDefined(typeof(ViewDiscipline), i) ? ((ViewDiscipline)i).ToString() : "";
            AddParameter(discipline);
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEW_PHASE, "Phase", StorageType.ElementId, () => PhaseOrLast(), v => _phase = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEW_PHASE_FILTER, "Phase Filter", StorageType.ElementId, () => _phaseFilter, v => _phaseFilter = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, "Annotation Crop", StorageType.Integer, () => _annotationCrop, v => _annotationCrop = (int)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, "Scope Box", StorageType.ElementId, () => _scopeBox, v => _scopeBox = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEW_TEMPLATE, "View Template", StorageType.ElementId, () => ViewTemplateId, v => ViewTemplateId = (ElementId)v));
        }

        // A view shows the project's last phase until another is set.
        ElementId PhaseOrLast() => _phase != ElementId.InvalidElementId || Document == null ? _phase
            : Document.Elements.Values.OfType<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public partial class ViewPlan
    {
        PlanViewRange _range;

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddViewParameters();
        }

        public PlanViewRange GetViewRange()
        {
            if (_range == null)
            {
                _range = new PlanViewRange();
                _range.SetLevelId(PlanViewPlane.TopClipPlane, PlanViewRange.LevelAbove);
                _range.SetLevelId(PlanViewPlane.CutPlane, PlanViewRange.Current);
                _range.SetOffset(PlanViewPlane.CutPlane, 4);
                _range.SetLevelId(PlanViewPlane.BottomClipPlane, PlanViewRange.Current);
                _range.SetLevelId(PlanViewPlane.ViewDepthPlane, PlanViewRange.Current);
                _range.SetLevelId(PlanViewPlane.UnderlayBottom, PlanViewRange.LevelBelow);
            }
            return new PlanViewRange(_range);
        }

        public void SetViewRange(PlanViewRange newViewRange)
        {
            foreach (var kv in newViewRange.Planes)
                if (kv.Value.Level.Value > 0 && !(Document.GetElement(kv.Value.Level) is Level))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view range names an element that is not a level.");
            var old = _range;
            Document.Changed(this, () => _range = old);
            _range = new PlanViewRange(newViewRange);
        }

        internal override void CopyStateTo(View copy)
        {
            var p = (ViewPlan)copy;
            p._range = _range == null ? null : new PlanViewRange(_range);
            p._underlayBase = _underlayBase;
        }

        // The view type a plan of this view family type takes.
        internal static ViewType PlanTypeOf(Document document, ElementId viewFamilyTypeId) =>
            document.GetElement(viewFamilyTypeId) is ViewFamilyType vft && vft.ViewTypeOf() is var t && t != ViewType.Undefined ? t : ViewType.FloorPlan;
    }

    public partial class View3D
    {
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddViewParameters();
        }

        internal override void CopyStateTo(View copy)
        {
            var v = (View3D)copy;
            v._orientation = _orientation;
            v._sectionBox = new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = new Transform(_sectionBox.Transform) };
            v._sectionBoxActive = _sectionBoxActive;
            v._locked = _locked;
        }

        // The crop of a 3D view faces its camera.
        internal override BoundingBoxXYZ DefaultCrop()
        {
            var o = _orientation;
            XYZ right = o.ForwardDirection.CrossProduct(o.UpDirection).Normalize();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(-100, -100, -200), Max = new XYZ(100, 100, 0),
                Transform = new Transform(Transform.Identity) { Origin = o.EyePosition, BasisX = right, BasisY = o.UpDirection, BasisZ = o.ForwardDirection.Negate() },
            };
        }

        // Inside an active section box only what the box reaches shows.
        internal override bool Shows(Element e)
        {
            if (!_sectionBoxActive) return true;
            var bb = e.get_BoundingBox(null);
            if (bb == null) return true;
            Transform inv = _sectionBox.Transform.Inverse;
            XYZ a = inv.OfPoint(bb.Min), b = inv.OfPoint(bb.Max);
            var local = new Outline(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
            return local.Intersects(new Outline(_sectionBox.Min, _sectionBox.Max), 1e-9);
        }
    }

    public partial class ViewSection
    {
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddViewParameters();
        }

        internal override BoundingBoxXYZ DefaultCrop() => new BoundingBoxXYZ
        {
            Min = new XYZ(-30, -4, -100), Max = new XYZ(30, 30, 0),
            Transform = new Transform(Transform.Identity) { Origin = Origin, BasisX = RightDirection, BasisY = UpDirection, BasisZ = ViewDirection },
        };
    }
}
