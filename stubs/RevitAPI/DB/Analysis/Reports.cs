// Stand-in for Revit's load-analysis reports (ViewSystemsAnalysisReport, SystemsAnalysisOptions, ViewHVACLoadsReport,
// Application.GetSystemsAnalysisWorkflows). Revit's Systems Analysis hands the energy model to OpenStudio and
// EnergyPlus; this stand-in runs no simulation. A requested analysis writes, in the output folder, the report Revit
// would point at (.htm), the zone loads beside it (.js, Revit's JSON.parse('{"zone_load_summarys":…}') format) and a
// table report, all read off the model: each HVAC zone's spaces, their areas and volumes, the zone's set points, and
// the people, lighting, equipment and outdoor air their space (or building) types give. The Heating and Cooling Loads
// analysis (RunLoadsAnalysis) came with Revit 2027; this Revit is 2025, so it refuses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB.Analysis
{
    public enum SystemsAnalysisReportStyle { Detailed = 0, Loads = 1 }

    public partial class SystemsAnalysisOptions : IDisposable
    {
        public SystemsAnalysisOptions() { }
        public string WeatherFile { get; set; }
        public string WorkflowFile { get; set; }
        public string OutputFolder { get; set; }
        public void Dispose() { }
    }

    public partial class ViewSystemsAnalysisReport : View
    {
        internal const string DefaultWeatherFile = "USA_CO_Denver.Intl.AP.725650_TMY3.epw";
        internal const string DefaultWorkflow = "HVAC Systems Loads and Sizing";
        string _weather = DefaultWeatherFile, _workflow, _folder = Path.GetTempPath(), _report = "";
        DateTime _requested;
        bool _completed;
        SystemsAnalysisReportStyle _style = SystemsAnalysisReportStyle.Detailed;
        protected ViewSystemsAnalysisReport() { ViewTypeInternal = ViewType.SystemsAnalysisReport; }

        public static ViewSystemsAnalysisReport Create(Document document, string viewName)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            AnalysisRecord.CheckName(viewName);
            var v = new ViewSystemsAnalysisReport();
            v._workflow = document.Application.GetSystemsAnalysisWorkflows().TryGetValue(DefaultWorkflow, out var w) ? w : DefaultWorkflow + ".osw";
            v.InitName(viewName);
            document.Add(v);
            return v;
        }

        public DateTime AnalysisDateAndTime => _requested;
        public string WeatherFile => _weather;
        public string SystemsAnalysisWorkflowFile => _workflow;
        public string SystemsAnalysisOutputFolder => _folder;
        public SystemsAnalysisReportStyle ReportStyle
        {
            get => _style;
            set
            {
                if (!Enum.IsDefined(typeof(SystemsAnalysisReportStyle), value)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value");
                var old = _style; Document.Changed(this, () => _style = old); _style = value;
            }
        }

        public bool IsAnalysisCompleted() => _completed;

        // The report file's path once the analysis has run; empty before.
        public string GetReportContent() => _completed ? _report : "";

        public void RequestSystemsAnalysis(SystemsAnalysisOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            string weather = string.IsNullOrEmpty(options.WeatherFile) ? _weather : options.WeatherFile;
            string workflow = string.IsNullOrEmpty(options.WorkflowFile) ? _workflow : options.WorkflowFile;
            string folder = string.IsNullOrEmpty(options.OutputFolder) ? _folder : options.OutputFolder;
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The output folder does not exist.");
            var model = EnergyAnalysisDetailModel.GetMainEnergyAnalysisDetailModel(Document)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no energy analytical model.");

            var was = (_weather, _workflow, _folder, _report, _requested, _completed);
            Document.Changed(this, () => (_weather, _workflow, _folder, _report, _requested, _completed) = was);
            _weather = weather; _workflow = workflow; _folder = folder; _requested = DateTime.Now;
            // This stub writes its files at once and marks the analysis completed before
            // returning. In Revit the request only starts the analysis, which finishes later, so
            // IsAnalysisCompleted stays false until it is done.
            _report = SystemsAnalysisReportWriter.Write(this, model);
            _completed = true;
        }
    }

    public partial class ViewHVACLoadsReport : View
    {
        protected ViewHVACLoadsReport() { ViewTypeInternal = ViewType.LoadsReport; }

        public static ViewHVACLoadsReport Create(Document document, string viewName)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            AnalysisRecord.CheckName(viewName);
            var v = new ViewHVACLoadsReport();
            v.InitName(viewName);
            document.Add(v);
            return v;
        }

        public bool IsAnalysisCompleted() => false;

        public void RunLoadsAnalysis() =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                "Running the Heating and Cooling Loads analysis through the API needs Revit 2027 or later; this is Revit " + Document.Application.VersionNumber + ".");
    }

    // The figures a zone's report rows carry, read off its spaces and their types.
    internal sealed class SpaceLoads
    {
        public Space Space;
        public HVACLoadType Type;
        public double AreaM2, VolumeM3, People, SensibleW, LatentW, LightingW, EquipmentW, OutdoorAirM3s;

        const double M2 = 0.09290304, M3 = 0.028316846592, Watt = 1 / 0.09290304;

        public static SpaceLoads Of(Space s, HVACLoadType t)
        {
            var l = new SpaceLoads { Space = s, Type = t, AreaM2 = s.Area * M2, VolumeM3 = s.Volume * M3 };
            if (t == null) return l;
            l.People = t.AreaPerPerson > 0 ? s.Area / t.AreaPerPerson : 0;
            l.SensibleW = l.People * t.SensibleHeatGainPerPerson / Watt;
            l.LatentW = l.People * t.LatentHeatGainPerPerson / Watt;
            l.LightingW = t.LightingLoadDensity * l.AreaM2;
            l.EquipmentW = t.PowerLoadDensity * l.AreaM2;
            double byPeople = l.People * t.OutdoorAirPerPerson, byArea = s.Area * t.OutdoorAirPerArea, byAch = t.AirChangesPerHour * s.Volume / 3600;
            double cfs = t.OutdoorAirFlowStandard switch
            {
                OutdoorAirFlowStandard.ByACH => byAch,
                OutdoorAirFlowStandard.MaxByPeople_ByArea => Math.Max(byPeople, byArea),
                OutdoorAirFlowStandard.MaxByACH_ByPeopleByArea => Math.Max(byAch, byPeople + byArea),
                OutdoorAirFlowStandard.MaxByACH_ByArea_ByPeople => Math.Max(byAch, Math.Max(byArea, byPeople)),
                _ => byPeople + byArea,
            };
            l.OutdoorAirM3s = cfs * M3;
            return l;
        }
    }

    internal static class SystemsAnalysisReportWriter
    {
        static string N(double v, int digits = 2) => Math.Round(v, digits).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        static string H(string s) => WebUtility.HtmlEncode(s ?? "");
        static double C(double kelvin) => kelvin - 273.15;

        // Writes the report files; returns the report's .htm path.
        public static string Write(ViewSystemsAnalysisReport view, EnergyAnalysisDetailModel model)
        {
            Document doc = view.Document;
            var settings = EnergyDataSettings.GetFromDocument(doc);
            var building = settings == null ? null : doc.GetElement(settings.BuildingTypeId) as HVACLoadType;
            var rows = model.GetAnalyticalSpaces()
                .Select(a => doc.GetElement(a.CADObjectUniqueId) as Space).Where(s => s != null)
                .Select(s => SpaceLoads.Of(s, doc.GetElement(s.SpaceTypeId) as HVACLoadType ?? building)).ToList();

            // Systems Analysis models each HVAC zone as one zone; zones of the same name are told apart by level.
            var zones = rows.GroupBy(r => r.Space.Zone).OrderBy(g => g.Key?.Id.Value ?? long.MaxValue).ToList();
            var label = new Dictionary<long, string>();
            foreach (var g in zones)
            {
                string name = g.Key?.Name ?? "(no zone)";
                bool shared = zones.Count(o => (o.Key?.Name ?? "(no zone)") == name) > 1;
                label[g.Key?.Id.Value ?? -1] = shared ? name + " (" + (g.Key?.LevelInternal?.Name ?? "") + ")" : name;
            }

            var summaries = new JsonObject();
            var zoneTable = new StringBuilder();
            var spaceTable = new StringBuilder();
            foreach (var g in zones)
            {
                var z = g.Key;
                string name = label[z?.Id.Value ?? -1];
                double heat = z?.get_Parameter(BuiltInParameter.ZONE_HEATING_SET_POINT_PARAM)?.AsDouble() ?? 0;
                double cool = z?.get_Parameter(BuiltInParameter.ZONE_COOLING_SET_POINT_PARAM)?.AsDouble() ?? 0;
                double area = g.Sum(r => r.AreaM2), vol = g.Sum(r => r.VolumeM3), people = g.Sum(r => r.People);
                double sens = g.Sum(r => r.SensibleW), lat = g.Sum(r => r.LatentW), light = g.Sum(r => r.LightingW), equip = g.Sum(r => r.EquipmentW), oa = g.Sum(r => r.OutdoorAirM3s);

                JsonObject Item(double s, double l) => new() { ["sensible"] = Math.Round(s, 3), ["latent"] = Math.Round(l, 3), ["total"] = Math.Round(s + l, 3) };
                var cooling = new JsonObject
                {
                    ["peak_condition"] = new JsonObject { ["zone_dry_bulb_temperature"] = Math.Round(C(cool), 6), ["outside_air_flow"] = Math.Round(oa, 6) },
                    ["estimated_peak_load_component_table"] = new JsonObject
                    {
                        ["people"] = Item(sens, lat), ["lights"] = Item(light, 0), ["equipment"] = Item(equip, 0),
                        ["grand_total"] = Item(sens + light + equip, lat),
                    },
                    ["engineering_check"] = new JsonObject
                    {
                        ["number_of_people"] = Math.Round(people, 3), ["floor_area"] = Math.Round(area, 3), ["volume"] = Math.Round(vol, 3),
                    },
                };
                var heating = new JsonObject
                {
                    ["peak_condition"] = new JsonObject { ["zone_dry_bulb_temperature"] = Math.Round(C(heat), 6), ["outside_air_flow"] = Math.Round(oa, 6) },
                };
                summaries[name] = new JsonObject { ["cooling"] = cooling, ["heating"] = heating };

                zoneTable.Append("<tr><td>").Append(H(name)).Append("</td><td>").Append(N(area)).Append("</td><td>").Append(N(vol))
                    .Append("</td><td>").Append(g.Count()).Append("</td><td>").Append(N(C(heat))).Append("</td><td>").Append(N(C(cool)))
                    .Append("</td><td>").Append(N(people)).Append("</td><td>").Append(N(light)).Append("</td><td>").Append(N(equip))
                    .Append("</td><td>").Append(N(sens + lat + light + equip)).Append("</td><td>").Append(N(oa, 4)).Append("</td></tr>\n");
                foreach (var r in g)
                    spaceTable.Append("<tr><td>").Append(H((r.Space.Number + " " + r.Space.Name).Trim())).Append("</td><td>").Append(H(name))
                        .Append("</td><td>").Append(H(r.Type is HVACLoadBuildingType ? r.Type.Name + " (building type)" : r.Type?.Name ?? "")).Append("</td><td>").Append(N(r.AreaM2)).Append("</td><td>").Append(N(r.VolumeM3))
                        .Append("</td><td>").Append(N(r.People)).Append("</td><td>").Append(N(r.SensibleW)).Append("</td><td>").Append(N(r.LatentW))
                        .Append("</td><td>").Append(N(r.LightingW)).Append("</td><td>").Append(N(r.EquipmentW)).Append("</td><td>").Append(N(r.OutdoorAirM3s, 4))
                        .Append("</td></tr>\n");
            }

            string folder = view.SystemsAnalysisOutputFolder, stem = "SystemsAnalysis-" + view.Id.Value;
            string htm = Path.Combine(folder, stem + ".htm");
            var json = new JsonObject { ["zone_load_summarys"] = summaries }.ToJsonString();
            File.WriteAllText(Path.Combine(folder, stem + ".js"),
                "var zoneLoads = JSON.parse('" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');\n", Encoding.UTF8);

            string head = "<html><head><meta charset=\"utf-8\"><title>" + H(view.Name) + "</title></head><body>\n"
                + "<h1>" + H(view.Name) + "</h1>\n<p>Project: " + H(doc.Title) + ". Requested " + view.AnalysisDateAndTime.ToString("s", CultureInfo.InvariantCulture)
                + ". Weather file: " + H(view.WeatherFile) + ". Workflow: " + H(view.SystemsAnalysisWorkflowFile) + ".</p>\n";
            File.WriteAllText(htm, head + "<p>Zone loads: " + H(stem) + ".js. Tables: " + H(stem) + "-Table.htm.</p>\n</body></html>\n", Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, stem + "-Table.htm"), head
                + "<p>No simulation ran: the figures are the model's own, the zones' spaces with their areas, volumes and set points, and the "
                + "people, lighting, equipment and outdoor air their space types (or the building type) give.</p>\n"
                + "<b>Zone Summary</b>\n<table>\n<tr><th>Zone</th><th>Area [m2]</th><th>Volume [m3]</th><th>Spaces</th><th>Heating Set Point [C]</th>"
                + "<th>Cooling Set Point [C]</th><th>People</th><th>Lighting [W]</th><th>Equipment [W]</th><th>Internal Gains [W]</th><th>Outdoor Air [m3/s]</th></tr>\n"
                + zoneTable + "</table>\n"
                + "<b>Space Summary</b>\n<table>\n<tr><th>Space</th><th>Zone</th><th>Space Type</th><th>Area [m2]</th><th>Volume [m3]</th><th>People</th>"
                + "<th>People Sensible [W]</th><th>People Latent [W]</th><th>Lighting [W]</th><th>Equipment [W]</th><th>Outdoor Air [m3/s]</th></tr>\n"
                + spaceTable + "</table>\n</body></html>\n", Encoding.UTF8);
            return htm;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        // The Systems Analysis workflows installed with Revit, by name.
        public IDictionary<string, string> GetSystemsAnalysisWorkflows()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "RVT " + VersionNumber, "Systems Analysis Workflows");
            return new[] { "Annual Building Energy Simulation", "HVAC Systems Loads and Sizing" }
                .ToDictionary(n => n, n => Path.Combine(dir, n + ".osw"));
        }
    }
}
