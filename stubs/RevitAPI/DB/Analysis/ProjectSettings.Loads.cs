// Stand-in for the project settings a load calculation reads (AreaVolumeSettings, SiteLocation and
// Document.SiteLocation): whether volumes are computed, and the project's place and weather station. Both are made
// with the project, as Revit's Systems template has them (areas and volumes computed; Boston, MA).
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class AreaVolumeSettings : Element
    {
        bool _computeVolumes = true;
        internal AreaVolumeSettings() { }

        public bool ComputeVolumes
        {
            get => _computeVolumes;
            set { bool old = _computeVolumes; Document.Changed(this, () => _computeVolumes = old); _computeVolumes = value; }
        }

        public static AreaVolumeSettings GetAreaVolumeSettings(Document document)
        {
            var s = document.Elements.Values.OfType<AreaVolumeSettings>().FirstOrDefault();
            if (s != null) return s;
            s = new AreaVolumeSettings();
            document.AddTemplate(s);
            return s;
        }
    }

    public partial class SiteLocation : ElementType
    {
        internal SiteLocation() { }
        public string PlaceName { get; set; } = "Boston, MA";
        public string WeatherStationName { get; set; } = "Boston Logan International Airport";
        public double Latitude { get; set; } = 42.3584 * System.Math.PI / 180;
        public double Longitude { get; set; } = -71.0598 * System.Math.PI / 180;
        public double Elevation { get; set; }
    }

    public partial class Document
    {
        public SiteLocation SiteLocation
        {
            get
            {
                var s = Elements.Values.OfType<SiteLocation>().FirstOrDefault();
                if (s != null) return s;
                s = new SiteLocation();
                s.InitName("Internal");
                AddTemplate(s);
                return s;
            }
        }
    }
}
