// Stand-in for Revit's sheets and what sits on them (ViewSheet, Viewport, ScheduleSheetInstance, the title block
// instance, Revision and RevisionCloud): a viewport's box is its view's crop at the view's scale; a schedule on a
// sheet is as wide as its columns and as tall as its rows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewportRotation { None = 0, Clockwise = 1, Counterclockwise = 2 }

    public enum RevisionVisibility { Hidden = 0, TagVisible = 1, CloudAndTagVisible = 2 }

    public enum RevisionNumberType { None = 0, Numeric = 1, Alphanumeric = 2 }

    public partial class Element
    {
        // The element's own box, for elements whose extent is not their location's; null to use the location.
        internal virtual BoundingBoxXYZ OwnBox(View view) => null;
    }

    public partial class ViewSheet : View
    {
        string _number = "";
        readonly List<ElementId> _additionalRevisions = new();
        protected ViewSheet() { ViewTypeInternal = ViewType.DrawingSheet; }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol tb = null;
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                tb = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (tb == null || tb.Category?.Id != new ElementId(BuiltInCategory.OST_TitleBlocks))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            }
            var sheet = new ViewSheet();
            var vft = document.Elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Sheet);
            if (vft != null) sheet.InitTypeId(vft.Id);
            document.Add(sheet);
            int n = 101;
            while (document.Elements.Values.OfType<ViewSheet>().Any(s => s != sheet && s._number == "A" + n)) n++;
            sheet._number = "A" + n;
            sheet.InitName("Unnamed");
            if (tb != null)
            {
                var inst = new FamilyInstance(tb, XYZ.Zero, null) { OwnerViewId = sheet.Id };
                document.Add(inst);
            }
            return sheet;
        }

        // A sheet of the template, with its title block, made before the document opens.
        internal static ViewSheet Template(Document document, FamilySymbol titleBlock, string number, string name)
        {
            var sheet = new ViewSheet { _number = number };
            var vft = document.Elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Sheet);
            if (vft != null) sheet.InitTypeId(vft.Id);
            sheet.InitName(name);
            document.AddTemplate(sheet);
            if (titleBlock != null) document.AddTemplate(new FamilyInstance(titleBlock, XYZ.Zero, null) { OwnerViewId = sheet.Id });
            return sheet;
        }

        public string SheetNumber
        {
            get => _number;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number cannot be empty.");
                if (Document.Elements.Values.OfType<ViewSheet>().Any(s => s != this && s._number == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number is already in use.");
                string old = _number; Document.Changed(this, () => _number = old); _number = value;
            }
        }

        /// <summary>
        /// Always false in this stub; in Revit a placeholder sheet, made with
        /// ViewSheet.CreatePlaceholder, reports true.
        /// </summary>
        public bool IsPlaceholder => false;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Sheets;
        internal override bool Shows(Element e) => false;

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            // The Sheet Number parameter's setter writes the field directly and skips the empty
            // and in-use checks that SheetNumber makes; in Revit the number cannot be set to one
            // already used by another sheet, whichever way it is set.
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.SHEET_NUMBER, "Sheet Number", StorageType.String, () => _number, v => _number = (string)v));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.SHEET_NAME, "Sheet Name", StorageType.String, () => Name, v => InitName((string)v)));
        }

        public ISet<ElementId> GetAllViewports() =>
            Document.Elements.Values.OfType<Viewport>().Where(v => v.OwnerViewId == Id).Select(v => v.Id).ToHashSet();

        public ISet<ElementId> GetAllPlacedViews() =>
            Document.Elements.Values.OfType<Viewport>().Where(v => v.OwnerViewId == Id).Select(v => v.ViewId).ToHashSet();

        public ICollection<ElementId> GetAdditionalRevisionIds() => _additionalRevisions.Where(id => Document.GetElement(id) is Revision).ToList();

        public void SetAdditionalRevisionIds(ICollection<ElementId> revisionIds)
        {
            var old = _additionalRevisions.ToList();
            Document.Changed(this, () => { _additionalRevisions.Clear(); _additionalRevisions.AddRange(old); });
            _additionalRevisions.Clear();
            _additionalRevisions.AddRange(revisionIds);
        }

        // The revisions this sheet shows: its own list and those clouded on it or on the views placed on it.
        public IList<ElementId> GetAllRevisionIds()
        {
            var views = GetAllPlacedViews().Append(Id).ToHashSet();
            var ids = Document.Elements.Values.OfType<RevisionCloud>().Where(c => views.Contains(c.OwnerViewId)).Select(c => c.RevisionId)
                .Concat(GetAdditionalRevisionIds()).Distinct().Where(id => Document.GetElement(id) is Revision);
            return ids.OrderBy(id => ((Revision)Document.GetElement(id)).SequenceNumber).ToList();
        }
    }

    public partial class FamilyInstance
    {
        // A title block spans its sheet: its type's width and height, from its insertion point.
        internal override BoundingBoxXYZ OwnBox(View view)
        {
            if (Symbol?.Family?.FamilyBuiltInCategory != BuiltInCategory.OST_TitleBlocks) return null;
            double w = Symbol.LookupParameter("Sheet Width")?.AsDouble() ?? 0, h = Symbol.LookupParameter("Sheet Height")?.AsDouble() ?? 0;
            XYZ p = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return new BoundingBoxXYZ { Min = p, Max = new XYZ(p.X + w, p.Y + h, p.Z) };
        }
    }

    public partial class Viewport : Element
    {
        XYZ _center = XYZ.Zero;
        ViewportRotation _rotation;
        XYZ _labelOffset;
        double? _labelLineLength;
        protected Viewport() { }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) return false;
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate) return false;
            if (view is ViewSheet || view is ViewSchedule || view.ViewType == ViewType.Undefined
                || view.ViewType == ViewType.ProjectBrowser || view.ViewType == ViewType.SystemBrowser || view.ViewType == ViewType.PanelSchedule)
                return false;
            // A drafting view or legend with nothing drawn in it shows nothing.
            if ((view is ViewDrafting || view.ViewType == ViewType.Legend) && !document.Elements.Values.Any(e => e.OwnerViewId == view.Id))
                return false;
            if (view.ViewType == ViewType.Legend) return true;
            return !document.Elements.Values.OfType<Viewport>().Any(v => v.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var vp = new Viewport { ViewId = viewId, _center = new XYZ(point.X, point.Y, 0), OwnerViewId = viewSheetId };
            var type = document.Elements.Values.OfType<ElementType>().FirstOrDefault(t => t.Category?.Id == new ElementId(BuiltInCategory.OST_Viewports));
            if (type != null) vp.InitTypeId(type.Id);
            document.Add(vp);
            var used = document.Elements.Values.OfType<Viewport>().Where(v => v != vp && v.OwnerViewId == viewSheetId)
                .Select(v => v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString()).ToHashSet();
            int n = 1;
            while (used.Contains(n.ToString())) n++;
            vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set(n.ToString());
            return vp;
        }

        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        public ElementId SheetId => OwnerViewId;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Viewports;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == ViewId;

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.VIEWPORT_DETAIL_NUMBER, "Detail Number", StorageType.String, ""));
        }

        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ newCenterPoint)
        {
            var old = _center;
            Document.Changed(this, () => _center = old);
            _center = new XYZ(newCenterPoint.X, newCenterPoint.Y, 0);
        }

        // The view's crop region at the view's scale, turned with the viewport.
        public Outline GetBoxOutline()
        {
            var (w, h) = PaperSize();
            return new Outline(new XYZ(_center.X - w / 2, _center.Y - h / 2, 0), new XYZ(_center.X + w / 2, _center.Y + h / 2, 0));
        }

        (double W, double H) PaperSize()
        {
            var view = Document.GetElement(ViewId) as View;
            if (view == null) return (0, 0);
            var crop = view.CropBox;
            double scale = Math.Max(1, view.Scale);
            double w = (crop.Max.X - crop.Min.X) / scale, h = (crop.Max.Y - crop.Min.Y) / scale;
            return _rotation == ViewportRotation.None ? (w, h) : (h, w);
        }

        public Outline GetLabelOutline()
        {
            var box = GetBoxOutline();
            XYZ at = box.MinimumPoint + LabelOffset;
            return new Outline(new XYZ(at.X, at.Y - 1.0 / 48, 0), new XYZ(at.X + LabelLineLength, at.Y, 0));
        }

        public ViewportRotation Rotation
        {
            get => _rotation;
            set { var old = _rotation; Document.Changed(this, () => _rotation = old); _rotation = value; }
        }

        // Where the title sits from the box's lower-left corner, and how long its line is (the box's width by default).
        public XYZ LabelOffset
        {
            get => _labelOffset ?? new XYZ(0, -1.0 / 24, 0);
            set { var old = _labelOffset; Document.Changed(this, () => _labelOffset = old); _labelOffset = value; }
        }

        public double LabelLineLength
        {
            get => _labelLineLength ?? PaperSize().W;
            set
            {
                if (value < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The label line length cannot be negative.");
                var old = _labelLineLength; Document.Changed(this, () => _labelLineLength = old); _labelLineLength = value;
            }
        }

        internal override BoundingBoxXYZ OwnBox(View view)
        {
            var o = GetBoxOutline();
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        public override Location Location => new LocationPoint(this, _center);
    }

    public partial class ScheduleSheetInstance : Element
    {
        XYZ _point = XYZ.Zero;
        ViewportRotation _rotation;
        protected ScheduleSheetInstance() { }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule schedule) || schedule.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            var ssi = new ScheduleSheetInstance { ScheduleId = scheduleId, _point = new XYZ(origin.X, origin.Y, 0), OwnerViewId = viewSheetId };
            document.Add(ssi);
            return ssi;
        }

        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Always false in this stub; in Revit it is true for a revision schedule placed as part of
        /// a title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Schedules;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == ScheduleId;

        // The schedule's top-left corner on the sheet.
        public XYZ Point
        {
            get => _point;
            set { var old = _point; Document.Changed(this, () => _point = old); _point = new XYZ(value.X, value.Y, 0); }
        }

        public ViewportRotation Rotation
        {
            get => _rotation;
            set { var old = _rotation; Document.Changed(this, () => _rotation = old); _rotation = value; }
        }

        public override Location Location => new LocationPoint(this, _point);

        internal override BoundingBoxXYZ OwnBox(View view)
        {
            var (w, h) = (Document.GetElement(ScheduleId) as ViewSchedule)?.PaperSize() ?? (0, 0);
            if (_rotation != ViewportRotation.None) (w, h) = (h, w);
            return new BoundingBoxXYZ { Min = new XYZ(_point.X, _point.Y - h, 0), Max = new XYZ(_point.X + w, _point.Y, 0) };
        }
    }

    public partial class Revision : Element
    {
        int _sequence;
        string _number = "", _date = "", _description = "", _issuedBy = "", _issuedTo = "";
        bool _issued;
        RevisionVisibility _visibility = RevisionVisibility.CloudAndTagVisible;
        protected Revision() { }

        public static Revision Create(Document document)
        {
            var r = new Revision();
            document.Add(r);
            r.Number();
            return r;
        }

        internal static Revision Template(Document document, string description)
        {
            var r = new Revision { _description = description };
            document.AddTemplate(r);
            r.Number();
            return r;
        }

        void Number()
        {
            _sequence = Document.Elements.Values.OfType<Revision>().Count();
            _number = _sequence.ToString();
            _date = "Date " + _sequence;
        }

        public static IList<ElementId> GetAllRevisionIds(Document document) =>
            document.Elements.Values.OfType<Revision>().OrderBy(r => r._sequence).Select(r => r.Id).ToList();

        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Revisions;
        public int SequenceNumber => _sequence;
        public string RevisionNumber => _number;
        /// <summary>
        /// Always Numeric in this stub; in Revit the value follows the revision's numbering, which
        /// can also be Alphanumeric or None.
        /// </summary>
        public RevisionNumberType NumberType => RevisionNumberType.Numeric;
        public string RevisionDate { get => _date; set => Set(() => _date, v => _date = v, value); }
        public string Description { get => _description; set => Set(() => _description, v => _description = v, value); }
        public string IssuedBy { get => _issuedBy; set => Set(() => _issuedBy, v => _issuedBy = v, value); }
        public string IssuedTo { get => _issuedTo; set => Set(() => _issuedTo, v => _issuedTo = v, value); }
        public bool Issued
        {
            get => _issued;
            set { bool old = _issued; Document.Changed(this, () => _issued = old); _issued = value; }
        }
        public RevisionVisibility Visibility
        {
            get => _visibility;
            set { var old = _visibility; Document.Changed(this, () => _visibility = old); _visibility = value; }
        }

        void Set(Func<string> get, Action<string> set, string value)
        {
            if (_issued) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An issued revision cannot be changed.");
            string old = get();
            Document.Changed(this, () => set(old));
            set(value ?? "");
        }
    }

    public partial class RevisionCloud : Element
    {
        protected RevisionCloud() { }
        public ElementId RevisionId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Revision clouds report OST_Revisions here, the same category as Revision itself; in
        /// Revit they belong to OST_RevisionClouds.
        /// </summary>
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Revisions;
    }
}
