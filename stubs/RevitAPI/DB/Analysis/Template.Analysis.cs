// Stand-in for the energy-analysis content of Revit's default Systems template: the phases, the schedules the load
// types follow, a set of Revit's space types and building types (ASHRAE values), the project's building construction,
// the Energy Settings, and a default HVAC zone per level. Unlike Revit's template, the new project also holds four
// placed spaces (101-103 on Level 1, 201 above 101 on Level 2): no tool of the add-in places spaces, and the energy,
// zone and load tools act on them.
using System.Linq;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    internal static partial class ProjectTemplate
    {
        static partial void FillAnalysis(Document doc, bool metric)
        {
            Phase.Template(doc, "Existing");
            var phase = Phase.Template(doc, "New Construction");

            ElementId S(string name) => LoadSchedule.Template(doc, name).Id;
            var office = (S("Common Office Occupancy - 8 AM to 5 PM"), S("Common Office Lighting - 6 AM to 11 PM"), S("Common Office Power - 6 AM to 11 PM"));
            var school = (S("Common School Occupancy - 8 AM to 4 PM"), S("Common School Lighting - 7 AM to 6 PM"), S("Common School Power - 7 AM to 6 PM"));
            var allDay = (S("Common 24 Hour Occupancy"), S("Common 24 Hour Lighting"), S("Common 24 Hour Power"));

            // name, ft²/person, sensible and latent Btu/h per person, lighting and power W/ft², outdoor air CFM/person and CFM/ft², schedules
            void SpaceType(string name, double areaPerPerson, double sens, double lat, double lpd, double epd, double oaPerson, double oaArea,
                (ElementId, ElementId, ElementId) sched, bool plenum = false)
            {
                var t = HVACLoadType.Make(doc, name, true, new HVACLoadSpaceType());
                t.InitLoads(70, 75, areaPerPerson, sens, lat, lpd, epd, oaPerson, oaArea, 0.038);
                t.InitSchedules(sched.Item1, sched.Item2, sched.Item3);
                t.InitPlenum(plenum);
            }
            SpaceType("Classroom/Lecture/Training", 40, 245, 155, 1.24, 1.0, 10, 0.12, school);
            SpaceType("Conference Meeting/Multipurpose", 20, 245, 155, 1.23, 1.0, 5, 0.06, office);
            SpaceType("Corridor/Transition", 1000, 250, 200, 0.66, 0.2, 0, 0.06, allDay);
            SpaceType("Dining Area", 15, 275, 275, 0.65, 0.5, 7.5, 0.18, office);
            SpaceType("Electrical/Mechanical", 1000, 250, 200, 0.95, 1.0, 0, 0.06, allDay);
            SpaceType("Lobby", 100, 250, 200, 0.90, 0.5, 5, 0.06, office);
            SpaceType("Office - Enclosed", 200, 250, 200, 1.11, 1.5, 5, 0.06, office);
            SpaceType("Office - Open Plan", 200, 250, 200, 0.98, 1.5, 5, 0.06, office);
            SpaceType("Plenum", 10000, 0, 0, 0, 0, 0, 0, allDay, plenum: true);
            SpaceType("Restrooms", 100, 250, 200, 0.98, 0.2, 0, 0.12, allDay);
            SpaceType("Stairway", 1000, 250, 200, 0.69, 0.2, 0, 0.06, allDay);
            SpaceType("Storage", 1000, 250, 200, 0.63, 0.2, 0, 0.12, allDay);

            HVACLoadBuildingType BuildingType(string name, double areaPerPerson, double lpd, double epd, double oaPerson, double oaArea,
                (ElementId, ElementId, ElementId) sched, string open, string close)
            {
                var t = HVACLoadType.Make(doc, name, true, new HVACLoadBuildingType());
                t.InitLoads(70, 75, areaPerPerson, 250, 200, lpd, epd, oaPerson, oaArea, 0.038);
                t.InitSchedules(sched.Item1, sched.Item2, sched.Item3);
                t.InitHours(open, close);
                return t;
            }
            BuildingType("Convention Center", 50, 1.01, 1.0, 5, 0.06, office, "08:00", "22:00");
            BuildingType("Hospital or Healthcare", 200, 1.05, 1.5, 10, 0.12, allDay, "00:00", "23:59");
            BuildingType("Hotel", 250, 0.87, 1.0, 5, 0.06, allDay, "00:00", "23:59");
            BuildingType("Library", 100, 1.19, 1.0, 5, 0.12, office, "08:00", "21:00");
            BuildingType("Multi Family", 300, 0.60, 1.0, 5, 0.06, allDay, "00:00", "23:59");
            var officeBuilding = BuildingType("Office", 275, 0.82, 1.5, 5, 0.06, office, "08:00", "18:00");
            BuildingType("Retail", 300, 1.26, 0.5, 7.5, 0.12, office, "09:00", "21:00");
            BuildingType("School or University", 100, 0.87, 1.0, 10, 0.12, school, "07:00", "16:00");
            BuildingType("Warehouse", 2000, 0.66, 0.2, 0, 0.06, office, "07:00", "17:00");

            MEPBuildingConstruction.Make(doc, "Building", null, true, true);

            var levels = doc.Elements.Values.OfType<Level>().OrderBy(l => l.Elevation).ToList();
            var energy = new EnergyDataSettings();
            energy.InitName("Energy Settings");
            doc.AddTemplate(energy);
            energy.Init(nameof(EnergyDataSettings.AnalysisType), AnalysisMode.BuildingElements);
            energy.Init(nameof(EnergyDataSettings.BuildingTypeId), officeBuilding.Id);
            energy.Init(nameof(EnergyDataSettings.ServiceType), gbXMLServiceType.VAVSingleDuct);
            energy.Init(nameof(EnergyDataSettings.BuildingHVACSystem), gbXMLBuildingHVACSystem.CentralVAVHWHeatChillerFivePointNinetySixCOPBoilersEightyFourPoint5Eff);
            energy.Init(nameof(EnergyDataSettings.BuildingOperatingSchedule), gbXMLBuildingOperatingSchedule.DefaultOperatingSchedule);
            energy.Init(nameof(EnergyDataSettings.BuildingConstructionClass), HVACLoadConstructionClass.MediumConstruction);
            energy.Init(nameof(EnergyDataSettings.ProjectReportType), HVACLoadLoadsReportType.StandardReport);
            energy.Init(nameof(EnergyDataSettings.UseHeatingCredits), false);
            energy.Init(nameof(EnergyDataSettings.GroundPlane), levels.First().Id);
            energy.Init(nameof(EnergyDataSettings.ProjectPhase), phase.Id);
            energy.Init(nameof(EnergyDataSettings.ExportCategory), new ElementId(BuiltInCategory.OST_MEPSpaces));
            energy.Init(nameof(EnergyDataSettings.ExportComplexity), gbXMLExportComplexity.Simple);
            energy.Init(nameof(EnergyDataSettings.BuildingEnvelopeDeterminationMethod), gbXMLExportBuildingEnvelope.UseFunctionParameter);
            energy.Init(nameof(EnergyDataSettings.IncludeThermalProperties), false);
            energy.Init(nameof(EnergyDataSettings.ExportDefaults), false);
            energy.Init(nameof(EnergyDataSettings.UseCurrentViewOnly), false);
            energy.Init(nameof(EnergyDataSettings.SliverSpaceTolerance), 1.0);
            energy.Init(nameof(EnergyDataSettings.AnalyticalGridCellSize), 10.0);
            energy.Init(nameof(EnergyDataSettings.UseOutsideAirPerPerson), true);
            energy.Init(nameof(EnergyDataSettings.OutsideAirPerPerson), 5.0 / 60);
            energy.Init(nameof(EnergyDataSettings.UseOutsideAirPerArea), true);
            energy.Init(nameof(EnergyDataSettings.OutsideAirPerArea), 0.06 / 60);
            energy.Init(nameof(EnergyDataSettings.UseAirChangesPerHour), false);
            energy.Init(nameof(EnergyDataSettings.OutsideAirChangesRatePerHour), 0.0);
            energy.Init(nameof(EnergyDataSettings.PercentageGlazing), 0.4);
            energy.Init(nameof(EnergyDataSettings.SillHeight), 2.5);
            energy.Init(nameof(EnergyDataSettings.IsGlazingShaded), false);
            energy.Init(nameof(EnergyDataSettings.ShadeDepth), 2.0);
            energy.Init(nameof(EnergyDataSettings.PercentageSkylights), 0.0);
            energy.Init(nameof(EnergyDataSettings.SkylightWidth), 3.0);
            energy.Init(nameof(EnergyDataSettings.DividePerimeter), false);
            energy.Init(nameof(EnergyDataSettings.CoreOffset), 12.0);

            foreach (var level in levels) Zone.DefaultOf(doc, level, phase);

            // Four spaces, 20 ft x 15 ft, storey high: three side by side on the first level, one above the first.
            double storey = levels.Count > 1 ? levels[1].Elevation - levels[0].Elevation : 10;
            Mechanical.Space.Template(doc, levels[0], phase, "101", "Office", new XYZ(10, 7.5, levels[0].Elevation), 20, 15, storey);
            Mechanical.Space.Template(doc, levels[0], phase, "102", "Office", new XYZ(30, 7.5, levels[0].Elevation), 20, 15, storey);
            Mechanical.Space.Template(doc, levels[0], phase, "103", "Conference", new XYZ(50, 7.5, levels[0].Elevation), 20, 15, storey);
            if (levels.Count > 1)
                Mechanical.Space.Template(doc, levels[1], phase, "201", "Office", new XYZ(10, 7.5, levels[1].Elevation), 20, 15, storey);
        }
    }
}
