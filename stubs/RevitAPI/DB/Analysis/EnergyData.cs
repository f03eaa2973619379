// Stand-in for Autodesk.Revit.DB.Analysis.EnergyDataSettings and the energy-analysis enumerations (Revit API): the
// project's Energy Settings, one element per document, whose fields are kept on the element and journaled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB.Analysis
{
    /// <summary>
    /// Holds the energy-analysis enumerations and the project's energy settings element, which
    /// keeps each property in one dictionary keyed by the property's name. A getter whose key
    /// neither Init nor a setter has filled throws KeyNotFoundException in this stub, whereas
    /// Revit's getters return the setting.
    /// </summary>
    public enum AnalysisMode { BuildingElements = 0, ConceptualMassesAndBuildingElements = 2, RoomsOrSpaces = 3 }

    public enum EnergyModelType { SpatialElement = 0, BuildingElement = 1, AnalysisMode = 2 }

    public enum HVACLoadConstructionClass { LooseConstruction = 0, MediumConstruction = 1, TightConstruction = 2, NoneConstruction = 3 }

    public enum HVACLoadLoadsReportType { NoReport = 0, SimpleReport = 1, StandardReport = 2, DetailedReport = 3 }

    public enum ConstructionType
    {
        ExteriorWall = 0, InteriorWall = 1, Slab = 2, Roof = 3, Ceiling = 4, Floor = 5, Door = 6,
        ExteriorWindow = 7, InteriorWindow = 8, Skylight = 9, UndergroundWall = 10,
    }

    public enum gbXMLServiceType
    {
        NoServiceType = -1, CentralHeatingRadiators = 0, CentralHeatingConvectors = 1, CentralHeatingRadiantFloor = 2,
        CentralHeatingHotAir = 3, OtherRoomHeater = 4, RadiantHeaterFlue = 5, RadiantHeaterNoFlue = 6, RadiantHeaterMultiburner = 7,
        ForcedConvectionHeaterFlue = 8, ForcedConvectionHeaterNoFlue = 9, VAVSingleDuct = 10, VAVDualDuct = 11,
        VAVIndoorPackagedCabinet = 12, VAVTerminalReheat = 13, FanCoilSystem = 14, InductionSystem = 15, ConstantVolumeFixedOA = 16,
        ConstantVolumeVariableOA = 17, ConstantVolumeTerminalReheat = 18, MultizoneHotDeckColdDeck = 19, ConstantVolumeDualDuct = 20,
        RadiantCooledCeilings = 21, ActiveChilledBeams = 22, WaterLoopHeatPump = 23, VariableRefrigerantFlow = 24,
        SplitSystemsWithNaturalVentilation = 25, SplitSystemsWithMechanicalVentilation = 26,
        SplitSystemsWithMechanicalVentilationWithCooling = 27, NoOfServiceTypes = 28,
    }

    public enum gbXMLBuildingHVACSystem
    {
        TwelveSEERSPointNineAFUESplitPackagedGasFiveToElevenTon = 0,
        ElevenPointThreeEERPackagedVAVEightyFourPointFourPercentBoilerHeating = 1,
        CentralVAVHWHeatChillerFivePointNinetySixCOPBoilersEightyFourPoint5Eff = 2,
        FourPipeFanCoilSystemChillerFivePointNinetySixCOPBoilersEightFourPointFiveEff = 3,
        CentralVAVElectricResistanceHeatChillerFivePointNinetySixCOP = 4,
        TwelveSEERSevenPointSevenHSPFSplitPackagedHeatPump = 5,
        TwoPipeFanCoilSystemChillerFivePointNinetySixCOPBoilersEightyFourPointFiveEff = 6,
        TwelveSEEREightPointThreeHSPFPackagedTerminalHeatPumpPTAC = 7,
        ResidentialSeventeenSEERNinePointSixHSPFSplitHPLessThanFivePointFiveTon = 8,
        UnderfloorAirDistribution = 9,
        ResidentialFourteenSEERPointNineAFUESplitPackagedGasLessThanFivePointFiveTon = 10,
        ResidentialFourteenSEEREightPointThreeHSPFSplitPackagedHeatPump = 11,
        NoOfHVACSystemEnums = 12,
    }

    public enum gbXMLBuildingOperatingSchedule
    {
        DefaultOperatingSchedule = 0, TwentyFourHourSevenDayFacility = 1, TwentyFourHourHourSixDayFacility = 2,
        TwentyFourHourHourFiveDayFacility = 3, TwelveHourSevenDayFacility = 4, TwelveHourSixDayFacility = 5,
        TwelveHourFiveDayFacility = 6, KindergartenThruTwelveGradeSchool = 7, YearRoundSchool = 8, TheaterPerformingArts = 9,
        Worship = 10, NoOfOperatingScheduleEnums = 11,
    }

    public enum gbXMLExportComplexity
    {
        Simple = 0, SimpleWithShadingSurfaces = 1, Complex = 2, ComplexWithShadingSurfaces = 3, ComplexWithMullionsAndShadingSurfaces = 4,
    }

    public enum gbXMLExportBuildingEnvelope { UseFunctionParameter = 0, IdentifyExteriorElements = 1 }

    public partial class EnergyDataSettings : Element
    {
        // Each field by property name; a write is journaled on the document and checked as Revit checks it.
        readonly Dictionary<string, object> _v = new();
        string _reportsFolder = "%TEMP%";

        internal EnergyDataSettings() { }

        T V<T>([CallerMemberName] string key = null) => (T)_v[key];
        void V<T>(T value, [CallerMemberName] string key = null)
        {
            bool had = _v.TryGetValue(key, out object old);
            Document?.Changed(this, () => { if (had) _v[key] = old; else _v.Remove(key); });
            _v[key] = value;
        }
        internal void Init(string key, object value) => _v[key] = value;

        static T Checked<T>(T value, bool ok, string what) =>
            ok ? value : throw new Autodesk.Revit.Exceptions.ArgumentException("The " + what + " does not fall within an appropriate range.");
        static T Member<T>(T value) where T : struct, Enum =>
            Enum.IsDefined(typeof(T), value) ? value : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(typeof(T).Name);

        public static EnergyDataSettings GetFromDocument(Document cda) =>
            cda == null ? throw new Autodesk.Revit.Exceptions.ArgumentNullException("cda")
                : cda.IsFamilyDocument ? null : cda.Elements.Values.OfType<EnergyDataSettings>().FirstOrDefault();

        public static ElementId GetBuildingConstructionSetElementId(Document document) =>
            document.Elements.Values.OfType<MEPBuildingConstruction>().FirstOrDefault(c => c.IsBuilding)?.Id ?? ElementId.InvalidElementId;

        public AnalysisMode AnalysisType { get => V<AnalysisMode>(); set => V(Member(value)); }
        public ElementId BuildingTypeId
        {
            get => V<ElementId>();
            set => V(Document.GetElement(value) is HVACLoadBuildingType ? value
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a building type."));
        }
        public gbXMLServiceType ServiceType { get => V<gbXMLServiceType>(); set => V(Member(value)); }
        public gbXMLBuildingHVACSystem BuildingHVACSystem { get => V<gbXMLBuildingHVACSystem>(); set => V(Member(value)); }
        public gbXMLBuildingOperatingSchedule BuildingOperatingSchedule { get => V<gbXMLBuildingOperatingSchedule>(); set => V(Member(value)); }
        public HVACLoadConstructionClass BuildingConstructionClass { get => V<HVACLoadConstructionClass>(); set => V(Member(value)); }
        public HVACLoadLoadsReportType ProjectReportType { get => V<HVACLoadLoadsReportType>(); set => V(Member(value)); }
        public bool UseHeatingCredits { get => V<bool>(); set => V(value); }
        public ElementId GroundPlane
        {
            get => V<ElementId>();
            set => V(Document.GetElement(value) is Level ? value : throw new Autodesk.Revit.Exceptions.ArgumentException("The ground plane must be a level."));
        }
        public ElementId ProjectPhase
        {
            get => V<ElementId>();
            set => V(Document.GetElement(value) is Phase ? value : throw new Autodesk.Revit.Exceptions.ArgumentException("The project phase must be a phase."));
        }
        public ElementId ExportCategory
        {
            get => V<ElementId>();
            set => V(value == new ElementId(BuiltInCategory.OST_Rooms) || value == new ElementId(BuiltInCategory.OST_MEPSpaces) ? value
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The export category must be Rooms or Spaces."));
        }
        public gbXMLExportComplexity ExportComplexity { get => V<gbXMLExportComplexity>(); set => V(Member(value)); }
        public gbXMLExportBuildingEnvelope BuildingEnvelopeDeterminationMethod { get => V<gbXMLExportBuildingEnvelope>(); set => V(Member(value)); }
        public bool IncludeThermalProperties { get => V<bool>(); set => V(value); }
        public bool ExportDefaults { get => V<bool>(); set => V(value); }
        public bool UseCurrentViewOnly { get => V<bool>(); set => V(value); }
        public double SliverSpaceTolerance { get => V<double>(); set => V(Checked(value, CheckRangeOfSliverSpaceTolerance(value), "sliver space tolerance")); }
        public double AnalyticalGridCellSize { get => V<double>(); set => V(Checked(value, value > 0, "analytical grid cell size")); }
        public bool UseOutsideAirPerPerson { get => V<bool>(); set => V(value); }
        public double OutsideAirPerPerson { get => V<double>(); set => V(Checked(value, value >= 0, "outside air per person")); }
        public bool UseOutsideAirPerArea { get => V<bool>(); set => V(value); }
        public double OutsideAirPerArea { get => V<double>(); set => V(Checked(value, value >= 0, "outside air per area")); }
        public bool UseAirChangesPerHour { get => V<bool>(); set => V(value); }
        public double OutsideAirChangesRatePerHour { get => V<double>(); set => V(Checked(value, value >= 0, "outside air changes rate")); }
        public double PercentageGlazing { get => V<double>(); set => V(Checked(value, CheckRangeOfPercentageGlazing(value), "glazing percentage")); }
        public double SillHeight { get => V<double>(); set => V(Checked(value, CheckRangeOfSillHeight(value), "sill height")); }
        public bool IsGlazingShaded { get => V<bool>(); set => V(value); }
        public double ShadeDepth { get => V<double>(); set => V(Checked(value, CheckRangeOfShadeDepth(value), "shade depth")); }
        public double PercentageSkylights { get => V<double>(); set => V(Checked(value, CheckRangeOfPercentageSkylights(value), "skylight percentage")); }
        public double SkylightWidth { get => V<double>(); set => V(Checked(value, CheckRangeOfSkylightWidth(value), "skylight width")); }
        public bool DividePerimeter { get => V<bool>(); set => V(value); }
        public double CoreOffset { get => V<double>(); set => V(Checked(value, value >= 0, "core offset")); }

        // Revit's ranges: glazing up to 95 %, skylights up to 95 %, lengths not negative.
        public static bool CheckRangeOfPercentageGlazing(double percentageGlazing) => percentageGlazing >= 0 && percentageGlazing <= 0.95;
        public static bool CheckRangeOfPercentageSkylights(double percentageSkylights) => percentageSkylights >= 0 && percentageSkylights <= 0.95;
        public static bool CheckRangeOfShadeDepth(double shadeDepth) => shadeDepth >= 0;
        public static bool CheckRangeOfSillHeight(double sillHeight) => sillHeight >= 0;
        public static bool CheckRangeOfSkylightWidth(double skylightWidth) => skylightWidth > 0;
        public static bool CheckRangeOfSliverSpaceTolerance(double sliverSpaceTolerance) => sliverSpaceTolerance >= 0 && sliverSpaceTolerance <= 10;

        // The reports folder with its environment variables filled in.
        public string GetReportsFolderParsed() => Environment.ExpandEnvironmentVariables(_reportsFolder);
    }
}
