// Stand-in for Revit's project-wide settings elements (SiteLocation, ProjectLocation, ProjectPosition,
// AreaVolumeSettings, SpatialElementBoundaryLocation, ProjectInfo): one of each per project, changed through
// transactions like any element.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

    public partial class SiteLocation : ElementType
    {
        string _place = "Boston, MA";
        double _lat = 42.3584 * System.Math.PI / 180, _lon = -71.0598 * System.Math.PI / 180, _tz = -5, _elev;
        internal SiteLocation() { }

        public string PlaceName { get => _place; set { var old = _place; Document.Changed(this, () => _place = old); _place = value ?? ""; } }
        public double Latitude
        {
            get => _lat;
            set
            {
                if (value < -System.Math.PI / 2 || value > System.Math.PI / 2) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Latitude must be -PI/2 to PI/2.");
                var old = _lat; Document.Changed(this, () => _lat = old); _lat = value;
            }
        }
        public double Longitude
        {
            get => _lon;
            set
            {
                if (value < -System.Math.PI || value > System.Math.PI) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Longitude must be -PI to PI.");
                var old = _lon; Document.Changed(this, () => _lon = old); _lon = value;
            }
        }
        public double TimeZone
        {
            get => _tz;
            set
            {
                if (value < -12 || value > 14) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("TimeZone must be -12 to 14.");
                var old = _tz; Document.Changed(this, () => _tz = old); _tz = value;
            }
        }
        /// <summary>
        /// Elevation, WeatherStationName and GeoCoordinateSystemId are fixed values in this stub:
        /// Elevation is always 0 and both strings are always empty. In Revit, they report the
        /// site's actual elevation, the weather station chosen for the site and the geographic
        /// coordinate system assigned to it.
        /// </summary>
        public double Elevation => _elev;
        public string WeatherStationName => "";
        public string GeoCoordinateSystemId => "";
    }

    public partial class ProjectPosition : APIObject
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    // A named placement of the project in the site's shared coordinates.
    public partial class ProjectLocation : Element
    {
        ProjectPosition _position = new ProjectPosition(0, 0, 0, 0);
        internal ProjectLocation() { }

        // The position is one translation and rotation; asked at a point, it answers for that point.
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            double c = System.Math.Cos(_position.Angle), s = System.Math.Sin(_position.Angle);
            return new ProjectPosition(_position.EastWest + point.X * c - point.Y * s, _position.NorthSouth + point.X * s + point.Y * c,
                _position.Elevation + point.Z, _position.Angle);
        }

        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            double c = System.Math.Cos(position.Angle), s = System.Math.Sin(position.Angle);
            var origin = new ProjectPosition(position.EastWest - (point.X * c - point.Y * s), position.NorthSouth - (point.X * s + point.Y * c),
                position.Elevation - point.Z, position.Angle);
            var old = _position;
            Document.Changed(this, () => _position = old);
            _position = origin;
        }

        public SiteLocation GetSiteLocation() => Document.SiteLocation;
    }

    public partial class AreaVolumeSettings : Element
    {
        bool _volumes = true;  // the MEP template computes volumes, which loads need
        readonly Dictionary<SpatialElementType, SpatialElementBoundaryLocation> _boundary = new()
        {
            [SpatialElementType.Room] = SpatialElementBoundaryLocation.Finish,
            [SpatialElementType.Space] = SpatialElementBoundaryLocation.Finish,
            [SpatialElementType.Area] = SpatialElementBoundaryLocation.Finish,
        };
        internal AreaVolumeSettings() { }

        public static AreaVolumeSettings GetAreaVolumeSettings(Document document) =>
            document.Elements.Values.OfType<AreaVolumeSettings>().FirstOrDefault()
            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no area and volume settings.");

        public bool ComputeVolumes
        {
            get => _volumes;
            set { var old = _volumes; Document.Changed(this, () => _volumes = old); _volumes = value; }
        }

        public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType spatialElementType) => _boundary[spatialElementType];

        public void SetSpatialElementBoundaryLocation(SpatialElementBoundaryLocation spatialElementBoundaryLocation, SpatialElementType spatialElementType)
        {
            var old = _boundary[spatialElementType];
            Document.Changed(this, () => _boundary[spatialElementType] = old);
            _boundary[spatialElementType] = spatialElementBoundaryLocation;
        }
    }

    public partial class ProjectInfo : Element
    {
        internal ProjectInfo() { }
        internal override BuiltInCategory? BuiltInCategoryInternal => BuiltInCategory.OST_ProjectInformation;
        string Text(BuiltInParameter b) => get_Parameter(b)?.AsString() ?? "";
        void SetText(BuiltInParameter b, string v) => get_Parameter(b).Set(v ?? "");
        public string Name { get => Text(BuiltInParameter.PROJECT_NAME); set => SetText(BuiltInParameter.PROJECT_NAME, value); }
        public string Number { get => Text(BuiltInParameter.PROJECT_NUMBER); set => SetText(BuiltInParameter.PROJECT_NUMBER, value); }
        public string Address { get => Text(BuiltInParameter.PROJECT_ADDRESS); set => SetText(BuiltInParameter.PROJECT_ADDRESS, value); }
        public string ClientName { get => Text(BuiltInParameter.CLIENT_NAME); set => SetText(BuiltInParameter.CLIENT_NAME, value); }
        public string BuildingName { get => Text(BuiltInParameter.PROJECT_BUILDING_NAME); set => SetText(BuiltInParameter.PROJECT_BUILDING_NAME, value); }
        public string Author { get => Text(BuiltInParameter.PROJECT_AUTHOR); set => SetText(BuiltInParameter.PROJECT_AUTHOR, value); }
        public string IssueDate { get => Text(BuiltInParameter.PROJECT_ISSUE_DATE); set => SetText(BuiltInParameter.PROJECT_ISSUE_DATE, value); }
        public string Status { get => Text(BuiltInParameter.PROJECT_STATUS); set => SetText(BuiltInParameter.PROJECT_STATUS, value); }

        internal override void AddBuiltInParameters()
        {
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_NAME, "Project Name", StorageType.String, "Project Name"));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_NUMBER, "Project Number", StorageType.String, "Project Number"));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_ADDRESS, "Project Address", StorageType.String, "Enter address here"));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.CLIENT_NAME, "Client Name", StorageType.String, "Owner"));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_BUILDING_NAME, "Building Name", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_AUTHOR, "Author", StorageType.String, ""));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_ISSUE_DATE, "Project Issue Date", StorageType.String, "Issue Date"));
            AddParameter(Parameter.BuiltIn(this, BuiltInParameter.PROJECT_STATUS, "Project Status", StorageType.String, "Project Status"));
            ProjectParameterBindings.Attach(this);
        }
    }

    public partial class Document
    {
        public SiteLocation SiteLocation => Elements.Values.OfType<SiteLocation>().FirstOrDefault();
        public ProjectLocation ActiveProjectLocation => Elements.Values.OfType<ProjectLocation>().FirstOrDefault();
        public ProjectInfo ProjectInformation => Elements.Values.OfType<ProjectInfo>().FirstOrDefault();
    }
}
