// Stand-in for Revit's energy analytical model (EnergyAnalysisDetailModel, its options, EnergyAnalysisSpace,
// EnergyAnalysisSurface, EnergyAnalysisOpening, Polyloop): one analytical space per placed, enclosed space of the
// export category, bounded by the space's own box (its rectangle and height): walls facing the four compass points,
// a floor and a top. A wall another space's box touches is an interior wall, a top under a space above is a ceiling,
// a floor over a space below is an interior floor, and a floor at or below the ground plane is a slab on grade.
// The model has no windows or doors of its own, so the surfaces have no openings.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB.Analysis
{
    public enum EnergyAnalysisDetailModelTier { NotComputed = 0, FirstLevelBoundaries = 1, SecondLevelBoundaries = 2, Final = 3 }

    public enum EnergyAnalysisSurfaceType
    {
        Roof = 0, ExteriorWall = 1, InteriorWall = 2, Ceiling = 3, InteriorFloor = 4, SlabOnGrade = 5, UndergroundWall = 6,
        UndergroundSlab = 7, RaisedFloor = 8, Shading = 9, Air = 10,
    }

    public enum EnergyAnalysisOpeningType { Door = 0, Window = 1, Skylight = 2, Air = 3 }

    public partial class EnergyAnalysisDetailModelOptions : IDisposable
    {
        public EnergyAnalysisDetailModelOptions() { }
        public EnergyAnalysisDetailModelTier Tier { get; set; } = EnergyAnalysisDetailModelTier.Final;
        /// <summary>
        /// This stub stores the model type and never reads it, so it always builds from spaces;
        /// Revit, given BuildingElement, builds the model from the walls, floors and roofs instead.
        /// </summary>
        public EnergyModelType EnergyModelType { get; set; } = EnergyModelType.SpatialElement;
        public bool SimplifyCurtainSystems { get; set; }
        public bool IncludeShadingSurfaces { get; set; }
        public bool ExportMullions { get; set; }
        public void Dispose() { }
    }

    public partial class EnergyAnalysisDetailModel : Element
    {
        internal readonly List<EnergyAnalysisSpace> Spaces = new();
        internal readonly List<EnergyAnalysisSurface> Surfaces = new();
        protected EnergyAnalysisDetailModel() { }

        public EnergyAnalysisDetailModelTier Tier { get; private set; }
        public bool SimplifyCurtainSystems { get; private set; }
        public bool IncludeShadingSurfaces { get; private set; }
        internal EnergyModelType ModelType;

        public IList<EnergyAnalysisSpace> GetAnalyticalSpaces() => Spaces.ToList();
        public IList<EnergyAnalysisSurface> GetAnalyticalSurfaces() => Surfaces.ToList();
        public IList<EnergyAnalysisOpening> GetAnalyticalOpenings() => Surfaces.SelectMany(s => s.Openings).ToList();
        /// <summary>
        /// Always empty in this stub, whatever IncludeShadingSurfaces says, since no shading
        /// surface is ever made; Revit adds shading surfaces when that option is on.
        /// </summary>
        public IList<EnergyAnalysisSurface> GetAnalyticalShadingSurfaces() => Surfaces.Where(s => s.SurfaceType == EnergyAnalysisSurfaceType.Shading).ToList();

        public static EnergyAnalysisDetailModel GetMainEnergyAnalysisDetailModel(Document document) =>
            document.Elements.Values.OfType<EnergyAnalysisDetailModel>().LastOrDefault();

        // Builds the model anew from the spaces; it replaces the model the document had.
        public static EnergyAnalysisDetailModel Create(Document document, EnergyAnalysisDetailModelOptions options)
        {
            if (document == null || options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(document == null ? "document" : "options");
            document.RequireModifiable();
            var old = document.Elements.Values.OfType<EnergyAnalysisDetailModel>().Select(m => m.Id).ToList();
            if (old.Count > 0) document.Delete(old);

            var settings = EnergyDataSettings.GetFromDocument(document);
            var model = new EnergyAnalysisDetailModel
            {
                Tier = options.Tier, SimplifyCurtainSystems = options.SimplifyCurtainSystems,
                IncludeShadingSurfaces = options.IncludeShadingSurfaces, ModelType = options.EnergyModelType,
            };
            model.InitName("Energy Analysis Model");
            document.Add(model);
            if (options.Tier == EnergyAnalysisDetailModelTier.NotComputed) return model;

            var phase = settings == null ? null : document.GetElement(settings.ProjectPhase) as Phase;
            bool rooms = settings != null && settings.ExportCategory == new ElementId(BuiltInCategory.OST_Rooms);
            // With rooms as the export category, this stub makes no analytical spaces at all,
            // while Revit builds them from the rooms.
            var sources = rooms ? new List<SpatialElement>()
                : document.Elements.Values.OfType<Space>().Where(s => s.Area > 0 && s.Volume > 0 && (phase == null || s.PhaseInternal == phase)).Cast<SpatialElement>().ToList();
            var boxes = sources.Select(s => new Box(s)).ToList();
            double ground = (settings == null ? null : document.GetElement(settings.GroundPlane) as Level)?.Elevation ?? 0;

            foreach (var b in boxes)
            {
                b.Analytical = new EnergyAnalysisSpace(model, b);
                document.Add(b.Analytical);
                model.Spaces.Add(b.Analytical);
            }
            if (options.Tier == EnergyAnalysisDetailModelTier.FirstLevelBoundaries) return model;

            foreach (var b in boxes)
            {
                var a = b.Analytical;
                // walls: N, E, S, W (azimuth of the outward normal, clockwise from north)
                var sides = new (double Az, XYZ P0, XYZ P1)[]
                {
                    (0, new XYZ(b.MaxX, b.MaxY, b.Z0), new XYZ(b.MinX, b.MaxY, b.Z0)),
                    (Math.PI / 2, new XYZ(b.MaxX, b.MinY, b.Z0), new XYZ(b.MaxX, b.MaxY, b.Z0)),
                    (Math.PI, new XYZ(b.MinX, b.MinY, b.Z0), new XYZ(b.MaxX, b.MinY, b.Z0)),
                    (3 * Math.PI / 2, new XYZ(b.MinX, b.MaxY, b.Z0), new XYZ(b.MinX, b.MinY, b.Z0)),
                };
                foreach (var (az, p0, p1) in sides)
                {
                    var other = boxes.FirstOrDefault(o => o != b && b.Touches(o, az));
                    var loop = new List<XYZ> { p0, p1, new XYZ(p1.X, p1.Y, b.Z1), new XYZ(p0.X, p0.Y, b.Z1) };
                    model.AddSurface(document, a, other == null ? EnergyAnalysisSurfaceType.ExteriorWall : EnergyAnalysisSurfaceType.InteriorWall,
                        az, Math.PI / 2, loop, other?.Analytical);
                }
                var below = boxes.FirstOrDefault(o => o != b && Math.Abs(o.Z1 - b.Z0) < 0.01 && b.Overlaps(o));
                var above = boxes.FirstOrDefault(o => o != b && Math.Abs(o.Z0 - b.Z1) < 0.01 && b.Overlaps(o));
                var floor = new List<XYZ> { new XYZ(b.MinX, b.MinY, b.Z0), new XYZ(b.MinX, b.MaxY, b.Z0), new XYZ(b.MaxX, b.MaxY, b.Z0), new XYZ(b.MaxX, b.MinY, b.Z0) };
                var top = new List<XYZ> { new XYZ(b.MinX, b.MinY, b.Z1), new XYZ(b.MaxX, b.MinY, b.Z1), new XYZ(b.MaxX, b.MaxY, b.Z1), new XYZ(b.MinX, b.MaxY, b.Z1) };
                model.AddSurface(document, a, b.Z0 <= ground + 0.01 ? EnergyAnalysisSurfaceType.SlabOnGrade : EnergyAnalysisSurfaceType.InteriorFloor,
                    0, Math.PI, floor, below?.Analytical);
                model.AddSurface(document, a, above == null ? EnergyAnalysisSurfaceType.Roof : EnergyAnalysisSurfaceType.Ceiling, 0, 0, top, above?.Analytical);
            }
            return model;
        }

        void AddSurface(Document doc, EnergyAnalysisSpace space, EnergyAnalysisSurfaceType type, double azimuth, double tilt, List<XYZ> loop, EnergyAnalysisSpace adjacent)
        {
            var s = new EnergyAnalysisSurface(this, space, type, azimuth, tilt, loop, adjacent);
            doc.Add(s);
            Surfaces.Add(s);
            space.Surfaces.Add(s);
        }

        // A space's box: its rectangle around its point (width from its area and perimeter) from its level up its height.
        internal sealed class Box
        {
            public readonly SpatialElement Source;
            public readonly double MinX, MaxX, MinY, MaxY, Z0, Z1;
            public EnergyAnalysisSpace Analytical;
            /// <summary>
            /// Revit follows each space's real boundary, but this stub fits a rectangle with the
            /// space's area and perimeter, or a square of the same area when no such rectangle
            /// exists. For example, area 200 and perimeter 60 give half 30, disc 100, width 20 and
            /// depth 10.
            /// </summary>
            public Box(SpatialElement s)
            {
                Source = s;
                double a = s.Area, half = s.Perimeter / 2;
                double disc = half * half - 4 * a;
                double w = disc >= 0 && half > 0 ? (half + Math.Sqrt(disc)) / 2 : Math.Sqrt(a);
                double d = a / w;
                var p = s.PointInternal;
                MinX = p.X - w / 2; MaxX = p.X + w / 2; MinY = p.Y - d / 2; MaxY = p.Y + d / 2;
                Z0 = s.Level?.Elevation ?? 0;
                double vol = s is Space sp ? sp.Volume : 0;
                Z1 = Z0 + (a > 0 ? vol / a : 0);
            }
            public bool Overlaps(Box o) => o.MinX < MaxX - 0.01 && o.MaxX > MinX + 0.01 && o.MinY < MaxY - 0.01 && o.MaxY > MinY + 0.01;
            bool SameStorey(Box o) => o.Z0 < Z1 - 0.01 && o.Z1 > Z0 + 0.01;
            // Whether the other box lies against this one's wall of the given azimuth.
            public bool Touches(Box o, double az)
            {
                if (!SameStorey(o)) return false;
                bool alongY = o.MinY < MaxY - 0.01 && o.MaxY > MinY + 0.01, alongX = o.MinX < MaxX - 0.01 && o.MaxX > MinX + 0.01;
                if (az == 0) return alongX && Math.Abs(o.MinY - MaxY) < 0.01;
                if (az == Math.PI) return alongX && Math.Abs(o.MaxY - MinY) < 0.01;
                if (az == Math.PI / 2) return alongY && Math.Abs(o.MinX - MaxX) < 0.01;
                return alongY && Math.Abs(o.MaxX - MinX) < 0.01;
            }
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other);
    }

    public partial class EnergyAnalysisSpace : Element
    {
        readonly EnergyAnalysisDetailModel _model;
        readonly EnergyAnalysisDetailModel.Box _box;
        internal readonly List<EnergyAnalysisSurface> Surfaces = new();
        internal EnergyAnalysisSpace(EnergyAnalysisDetailModel model, EnergyAnalysisDetailModel.Box box)
        {
            _model = model; _box = box;
            InitName(ComposedName);
        }

        public string CADObjectUniqueId => _box.Source.UniqueId;
        public string SpaceName => _box.Source.Name;
        public string ComposedName => (_box.Source.Number + " " + _box.Source.Name).Trim();
        public double Area => _box.Source.Area;
        public double Volume => _box.Source is Space s ? s.Volume : 0;
        public double InnerVolume => Volume;
        public IList<EnergyAnalysisSurface> GetAnalyticalSurfaces() => Surfaces.ToList();
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == _model;
    }

    public partial class EnergyAnalysisSurface : Element
    {
        readonly EnergyAnalysisDetailModel _model;
        readonly EnergyAnalysisSpace _space, _adjacent;
        readonly List<XYZ> _loop;
        internal readonly List<EnergyAnalysisOpening> Openings = new();
        internal EnergyAnalysisSurface(EnergyAnalysisDetailModel model, EnergyAnalysisSpace space, EnergyAnalysisSurfaceType type, double azimuth, double tilt, List<XYZ> loop, EnergyAnalysisSpace adjacent)
        {
            _model = model; _space = space; SurfaceType = type; Azimuth = azimuth; Tilt = tilt; _loop = loop; _adjacent = adjacent;
            InitName(type + " of " + space.ComposedName);
        }

        public EnergyAnalysisSurfaceType SurfaceType { get; }
        public double Azimuth { get; }
        public double Tilt { get; }
        public double Width => _loop[0].DistanceTo(_loop[1]);
        public double Height => _loop[1].DistanceTo(_loop[2]);
        public string CADLinkUniqueId => "";
        public string CADObjectUniqueId => _space.CADObjectUniqueId;
        // The surface comes from the space's own boundary, not from a wall or floor of the model.
        public string OriginatingElementDescription => "Space boundary: " + _space.ComposedName;
        public IList<Polyloop> GetPolyloops() => new List<Polyloop> { new Polyloop(_loop) };
        public EnergyAnalysisSpace GetAnalyticalSpace() => _space;
        public EnergyAnalysisSpace GetAdjacentAnalyticalSpace() => _adjacent;
        public IList<EnergyAnalysisOpening> GetAnalyticalOpenings() => Openings.ToList();
        internal override bool DependsOn(Element other) => base.DependsOn(other) || other == _model;
    }

    public partial class EnergyAnalysisOpening : Element
    {
        readonly List<XYZ> _loop;
        internal EnergyAnalysisOpening(EnergyAnalysisOpeningType type, List<XYZ> loop) { OpeningType = type; _loop = loop; }
        public EnergyAnalysisOpeningType OpeningType { get; }
        public double Width => _loop[0].DistanceTo(_loop[1]);
        public double Height => _loop[1].DistanceTo(_loop[2]);
        public string CADLinkUniqueId => "";
        public string OriginatingElementDescription => Name;
        public IList<Polyloop> GetPolyloops() => new List<Polyloop> { new Polyloop(_loop) };
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Polyloop
    {
        readonly List<XYZ> _points;
        public Polyloop(IList<XYZ> points) { _points = points.ToList(); }
        public IList<XYZ> GetPoints() => _points.ToList();
        public int NumberOfPoints => _points.Count;
    }
}
