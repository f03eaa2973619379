// Stand-in for Autodesk.Revit.DB.Analysis.HVACLoadType, HVACLoadSpaceType and HVACLoadBuildingType (Revit API): the
// space and building types of the energy settings, with their set points, occupancy, internal loads, outdoor air and
// the occupancy / lighting / power schedules they follow (parameters holding the schedule's element id).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB.Analysis
{
    public partial class HVACLoadType : ElementType
    {
        // Revit's parameter ids of the schedules and of the infiltration rate.
        internal const BuiltInParameter OccupancySchedule = (BuiltInParameter)(-1114349);
        /// <summary>
        /// Space and building load types keep their loads in a dictionary for each instance, and
        /// keep the schedules and the infiltration rate in fields that are exposed as built-in
        /// parameters. Make names a new type, adds it to the document and fills every dictionary
        /// key through InitLoads.
        /// </summary>
        internal const BuiltInParameter LightingSchedule = (BuiltInParameter)(-1114350);
        internal const BuiltInParameter PowerSchedule = (BuiltInParameter)(-1114351);
        internal const BuiltInParameter InfiltrationAirflowPerArea = (BuiltInParameter)(-1114815);

        Dictionary<string, object> _v = new();
        protected HVACLoadType() { }

        /// <summary>
        /// Only a key filled by InitLoads or by a setter can be read; any other key throws
        /// KeyNotFoundException in this stub, whereas Revit's getters return the type's value.
        /// </summary>
        T V<T>([CallerMemberName] string key = null) => (T)_v[key];
        void V<T>(T value, [CallerMemberName] string key = null)
        {
            bool had = _v.TryGetValue(key, out object old);
            Document?.Changed(this, () => { if (had) _v[key] = old; else _v.Remove(key); });
            _v[key] = value;
        }
        static double NotNegative(double v, string what) =>
            v >= 0 && !double.IsNaN(v) ? v : throw new Autodesk.Revit.Exceptions.ArgumentException(what + " must not be negative.");
        static double Fraction(double v, string what) =>
            v >= 0 && v <= 1 ? v : throw new Autodesk.Revit.Exceptions.ArgumentException(what + " must be between 0 and 1.");

        public double HeatingSetPoint { get => V<double>(); set => V(NotNegative(value, "The heating set point")); }
        public double CoolingSetPoint { get => V<double>(); set => V(NotNegative(value, "The cooling set point")); }
        public double HumidificationSetPoint { get => V<double>(); set => V(Fraction(value, "The humidification set point")); }
        public double DehumidificationSetPoint { get => V<double>(); set => V(Fraction(value, "The dehumidification set point")); }
        public double AreaPerPerson { get => V<double>(); set => V(value > 0 ? value : throw new Autodesk.Revit.Exceptions.ArgumentException("The area per person must be positive.")); }
        public double SensibleHeatGainPerPerson { get => V<double>(); set => V(NotNegative(value, "The sensible heat gain")); }
        public double LatentHeatGainPerPerson { get => V<double>(); set => V(NotNegative(value, "The latent heat gain")); }
        public double LightingLoadDensity { get => V<double>(); set => V(NotNegative(value, "The lighting load density")); }
        public double PowerLoadDensity { get => V<double>(); set => V(NotNegative(value, "The power load density")); }
        public double PlenumLighting { get => V<double>(); set => V(Fraction(value, "The plenum lighting contribution")); }
        public OutdoorAirFlowStandard OutdoorAirFlowStandard
        {
            get => V<OutdoorAirFlowStandard>();
            set => V(Enum.IsDefined(typeof(OutdoorAirFlowStandard), value) ? value : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value"));
        }
        public double OutdoorAirPerPerson { get => V<double>(); set => V(NotNegative(value, "The outdoor air per person")); }
        public double OutdoorAirPerArea { get => V<double>(); set => V(NotNegative(value, "The outdoor air per area")); }
        public double AirChangesPerHour { get => V<double>(); set => V(NotNegative(value, "The air changes per hour")); }

        // The values a new type starts with (a type made by Create has no schedules, as in Revit).
        internal void InitLoads(double heatingF, double coolingF, double areaPerPersonSf, double sensibleBtuh, double latentBtuh,
            double lightingWsf, double powerWsf, double oaCfmPerPerson, double oaCfmPerSf, double infiltrationCfmPerSf)
        {
            _v[nameof(HeatingSetPoint)] = UnitUtils.ConvertToInternalUnits(heatingF, UnitTypeId.Fahrenheit);
            _v[nameof(CoolingSetPoint)] = UnitUtils.ConvertToInternalUnits(coolingF, UnitTypeId.Fahrenheit);
            _v[nameof(HumidificationSetPoint)] = 0.0;
            _v[nameof(DehumidificationSetPoint)] = 0.7;
            _v[nameof(AreaPerPerson)] = areaPerPersonSf;
            _v[nameof(SensibleHeatGainPerPerson)] = UnitUtils.ConvertToInternalUnits(sensibleBtuh, UnitTypeId.BritishThermalUnitsPerHour);
            _v[nameof(LatentHeatGainPerPerson)] = UnitUtils.ConvertToInternalUnits(latentBtuh, UnitTypeId.BritishThermalUnitsPerHour);
            _v[nameof(LightingLoadDensity)] = UnitUtils.ConvertToInternalUnits(lightingWsf, UnitTypeId.WattsPerSquareFoot);
            _v[nameof(PowerLoadDensity)] = UnitUtils.ConvertToInternalUnits(powerWsf, UnitTypeId.WattsPerSquareFoot);
            _v[nameof(PlenumLighting)] = 0.2;
            _v[nameof(OutdoorAirFlowStandard)] = OutdoorAirFlowStandard.ByPeopleAndByArea;
            _v[nameof(OutdoorAirPerPerson)] = oaCfmPerPerson / 60;
            _v[nameof(OutdoorAirPerArea)] = oaCfmPerSf / 60;
            _v[nameof(AirChangesPerHour)] = 0.0;
            _infiltration = infiltrationCfmPerSf / 60;
        }

        // The schedules (element ids) and the infiltration rate, read and written through their parameters.
        ElementId _occupancy = ElementId.InvalidElementId, _lighting = ElementId.InvalidElementId, _power = ElementId.InvalidElementId;
        double _infiltration;

        internal void InitSchedules(ElementId occupancy, ElementId lighting, ElementId power)
        {
            _occupancy = occupancy; _lighting = lighting; _power = power;
        }

        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            AddParameter(Parameter.BuiltIn(this, OccupancySchedule, "Occupancy Schedule", StorageType.ElementId, () => _occupancy, v => _occupancy = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, LightingSchedule, "Lighting Schedule", StorageType.ElementId, () => _lighting, v => _lighting = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, PowerSchedule, "Power Schedule", StorageType.ElementId, () => _power, v => _power = (ElementId)v));
            AddParameter(Parameter.BuiltIn(this, InfiltrationAirflowPerArea, "Infiltration Airflow per area", StorageType.Double,
                () => _infiltration, v => _infiltration = (double)v, SpecTypeId.AirFlowDensity));
        }

        internal override Element MemberwiseCloneElement()
        {
            var copy = (HVACLoadType)base.MemberwiseCloneElement();
            copy._v = new Dictionary<string, object>(_v);
            return copy;
        }

        internal static void RequireNewName<T>(Document document, string name) where T : HVACLoadType
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            if (!NameUnique<T>(document, name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
        }

        internal static bool NameUnique<T>(Document document, string name) where T : HVACLoadType =>
            !document.Elements.Values.OfType<T>().Any(t => string.Equals(t.Name, name, StringComparison.Ordinal));

        // A new type: the defaults Revit gives one, no schedules.
        internal static T Make<T>(Document document, string name, bool template, T t) where T : HVACLoadType
        {
            t.InitName(name);
            if (template) document.AddTemplate(t); else document.Add(t);
            t.InitLoads(70, 75, 100, 250, 200, 1.0, 1.0, 0, 0, 2.3);
            return t;
        }
    }

    public partial class HVACLoadSpaceType : HVACLoadType
    {
        bool _plenum;
        internal HVACLoadSpaceType() { }

        public string SpaceTypeName
        {
            get => Name;
            set { RequireNewName<HVACLoadSpaceType>(Document, value); Name = value; }
        }
        public bool IsPlenum
        {
            get => _plenum;
            set { bool old = _plenum; Document?.Changed(this, () => _plenum = old); _plenum = value; }
        }
        internal void InitPlenum(bool plenum) => _plenum = plenum;

        public static bool IsNameUnique(Document document, string name) => NameUnique<HVACLoadSpaceType>(document, name);

        public static HVACLoadSpaceType Create(Document document, string name)
        {
            RequireNewName<HVACLoadSpaceType>(document, name);
            return Make(document, name, false, new HVACLoadSpaceType());
        }
    }

    public partial class HVACLoadBuildingType : HVACLoadType
    {
        string _opening = "08:00", _closing = "18:00";
        double _unoccupiedCooling = (82 + 459.67) / 1.8;
        internal HVACLoadBuildingType() { }

        public string BuildingTypeName
        {
            get => Name;
            set { RequireNewName<HVACLoadBuildingType>(Document, value); Name = value; }
        }
        public string OpeningTime
        {
            get => _opening;
            set { Time(value); string old = _opening; Document?.Changed(this, () => _opening = old); _opening = value; }
        }
        public string ClosingTime
        {
            get => _closing;
            set { Time(value); string old = _closing; Document?.Changed(this, () => _closing = old); _closing = value; }
        }
        public double UnoccupiedCoolingSetPoint
        {
            get => _unoccupiedCooling;
            set
            {
                if (!(value >= 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The set point must not be negative.");
                double old = _unoccupiedCooling; Document?.Changed(this, () => _unoccupiedCooling = old); _unoccupiedCooling = value;
            }
        }
        internal void InitHours(string opening, string closing) { _opening = opening; _closing = closing; }

        static void Time(string value)
        {
            if (!IsValidTime(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The time is not a valid 24-hour time 'HH:MM'.");
        }

        // A 24-hour time as Revit shows it: two-digit hours and minutes.
        public static bool IsValidTime(string time) => time != null && Regex.IsMatch(time, "^([01][0-9]|2[0-3]):[0-5][0-9]$");

        public static bool IsNameUnique(Document document, string name) => NameUnique<HVACLoadBuildingType>(document, name);

        public static HVACLoadBuildingType Create(Document document, string name)
        {
            RequireNewName<HVACLoadBuildingType>(document, name);
            return Make(document, name, false, new HVACLoadBuildingType());
        }
    }

    // A schedule of the energy settings (occupancy, lighting or power, by hour of the day): what the load types'
    // schedule parameters point at. Revit keeps these in the project; the add-in reads only their names.
    internal partial class LoadSchedule : Element
    {
        internal static LoadSchedule Template(Document doc, string name)
        {
            var s = new LoadSchedule();
            s.InitName(name);
            doc.AddTemplate(s);
            return s;
        }
    }
}
