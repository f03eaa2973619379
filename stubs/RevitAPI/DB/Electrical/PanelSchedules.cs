// Stand-in for Revit's panel schedules (PanelScheduleView, PanelScheduleSheetInstance): a panel's schedule view
// and its placement on a sheet. No panel here makes one, so a project holds none unless one is added.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class TableView : View
    {
        protected TableView() { }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class PanelScheduleView : TableView
    {
        protected PanelScheduleView() { ViewTypeInternal = ViewType.PanelSchedule; }
        // A panel schedule template is kept as a template view.
        public bool IsPanelScheduleTemplate() => IsTemplate;
    }

    public partial class PanelScheduleSheetInstance : Element
    {
        XYZ _origin = XYZ.Zero;
        protected PanelScheduleSheetInstance() { }

        public static PanelScheduleSheetInstance Create(Document document, ElementId scheduleId, View sheet)
        {
            if (!(sheet is ViewSheet))
                throw new Autodesk.Revit.Exceptions.ArgumentException("sheet is not a sheet.");
            if (!(document.GetElement(scheduleId) is PanelScheduleView psv) || psv.IsPanelScheduleTemplate())
                throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a panel schedule.");
            var inst = new PanelScheduleSheetInstance { ScheduleId = scheduleId, OwnerViewId = sheet.Id };
            document.Add(inst);
            return inst;
        }

        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_Schedules;
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other.Id == ScheduleId;

        public XYZ Origin
        {
            get => _origin;
            set { var old = _origin; Document.Changed(this, () => _origin = old); _origin = new XYZ(value.X, value.Y, 0); }
        }

        public override Location Location => new LocationPoint(this, _origin);

        // A panel schedule's body: 8" wide, a quarter inch a row for each element drawn in it.
        internal override BoundingBoxXYZ OwnBox(View view)
        {
            int rows = 4 + Document.Elements.Values.Count(e => e.OwnerViewId == ScheduleId);
            double w = 8.0 / 12, h = rows / 48.0;
            return new BoundingBoxXYZ { Min = new XYZ(_origin.X, _origin.Y - h, 0), Max = new XYZ(_origin.X + w, _origin.Y, 0) };
        }
    }
}
