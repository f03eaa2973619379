// Stand-in for the HVAC and energy part of Revit's units API (SpecTypeId, UnitTypeId, the default display units
// of Revit's templates): temperatures, heat gains and loads, power densities, airflows and thermal properties.
// Internal units are Revit's: kelvin, kg·ft²/s³ for power, kg/s³ for power density, ft³/s for airflow, ft/s for
// airflow per area, kg/(s³·K) for heat transfer coefficients, s³·K/kg for thermal resistance.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId HvacTemperature => new ForgeTypeId("autodesk.spec.aec.hvac:temperature-2.0.0");
        public static ForgeTypeId HvacPower => new ForgeTypeId("autodesk.spec.aec.hvac:power-2.0.0");
        public static ForgeTypeId CoolingLoad => new ForgeTypeId("autodesk.spec.aec.hvac:coolingLoad-2.0.0");
        public static ForgeTypeId ElectricalPowerDensity => new ForgeTypeId("autodesk.spec.aec.electrical:powerDensity-2.0.0");
        public static ForgeTypeId AirFlow => new ForgeTypeId("autodesk.spec.aec.hvac:airFlow-2.0.0");
        public static ForgeTypeId AirFlowDensity => new ForgeTypeId("autodesk.spec.aec.hvac:airFlowDensity-2.0.0");
        public static ForgeTypeId HeatTransferCoefficient => new ForgeTypeId("autodesk.spec.aec.energy:heatTransferCoefficient-2.0.0");
        public static ForgeTypeId ThermalResistance => new ForgeTypeId("autodesk.spec.aec.energy:thermalResistance-2.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Watts => Unit("watts");
        public static ForgeTypeId Kilowatts => Unit("kilowatts");
        public static ForgeTypeId BritishThermalUnitsPerHour => Unit("britishThermalUnitsPerHour");
        public static ForgeTypeId ThousandBritishThermalUnitsPerHour => Unit("thousandBritishThermalUnitsPerHour");
        public static ForgeTypeId WattsPerSquareFoot => Unit("wattsPerSquareFoot");
        public static ForgeTypeId WattsPerSquareMeter => Unit("wattsPerSquareMeter");
        public static ForgeTypeId CubicFeetPerMinute => Unit("cubicFeetPerMinute");
        public static ForgeTypeId LitersPerSecond => Unit("litersPerSecond");
        public static ForgeTypeId CubicMetersPerHour => Unit("cubicMetersPerHour");
        public static ForgeTypeId CubicMetersPerSecond => Unit("cubicMetersPerSecond");
        public static ForgeTypeId CubicFeetPerMinuteSquareFoot => Unit("cubicFeetPerMinuteSquareFoot");
        public static ForgeTypeId LitersPerSecondSquareMeter => Unit("litersPerSecondSquareMeter");
        public static ForgeTypeId BritishThermalUnitsPerHourSquareFootDegreeFahrenheit => Unit("britishThermalUnitsPerHourSquareFootDegreeFahrenheit");
        public static ForgeTypeId WattsPerSquareMeterKelvin => Unit("wattsPerSquareMeterKelvin");
        public static ForgeTypeId HourSquareFootDegreesFahrenheitPerBritishThermalUnit => Unit("hourSquareFootDegreesFahrenheitPerBritishThermalUnit");
        public static ForgeTypeId SquareMeterKelvinsPerWatt => Unit("squareMeterKelvinsPerWatt");
    }

    public static partial class UnitUtils
    {
        // Display value = internal value * factor. Longer symbols come first, so "kW" is read before "W".
#pragma warning disable CA2255 // the stand-in's unit table is complete before any caller reads it
        [ModuleInitializer]
        internal static void AddHvacUnits()
        {
            const double W = 0.09290304, Btuh = 3.412141633127942;   // watts per internal power unit (kg·ft²/s³); Btu/h per watt
            Table[UnitTypeId.ThousandBritishThermalUnitsPerHour] = (W * Btuh / 1000, 0, "MBH");
            Table[UnitTypeId.BritishThermalUnitsPerHour] = (W * Btuh, 0, "Btu/h");
            Table[UnitTypeId.Kilowatts] = (W / 1000, 0, "kW");
            Table[UnitTypeId.CubicFeetPerMinuteSquareFoot] = (60, 0, "CFM/ft²");
            Table[UnitTypeId.LitersPerSecondSquareMeter] = (304.8, 0, "L/(s·m²)");
            Table[UnitTypeId.WattsPerSquareFoot] = (W, 0, "W/ft²");
            Table[UnitTypeId.WattsPerSquareMeter] = (1, 0, "W/m²");
            Table[UnitTypeId.BritishThermalUnitsPerHourSquareFootDegreeFahrenheit] = (0.17611018, 0, "Btu/(h·ft²·°F)");
            Table[UnitTypeId.WattsPerSquareMeterKelvin] = (1, 0, "W/(m²·K)");
            Table[UnitTypeId.HourSquareFootDegreesFahrenheitPerBritishThermalUnit] = (5.67826334, 0, "(h·ft²·°F)/Btu");
            Table[UnitTypeId.SquareMeterKelvinsPerWatt] = (1, 0, "(m²·K)/W");
            Table[UnitTypeId.Watts] = (W, 0, "W");
            Table[UnitTypeId.CubicFeetPerMinute] = (60, 0, "CFM");
            Table[UnitTypeId.LitersPerSecond] = (28.316846592, 0, "L/s");
            Table[UnitTypeId.CubicMetersPerHour] = (0.028316846592 * 3600, 0, "m³/h");
            Table[UnitTypeId.CubicMetersPerSecond] = (0.028316846592, 0, "m³/s");
        }
#pragma warning restore CA2255
    }

    public partial class Units
    {
        // The HVAC and energy units of Revit's default imperial and metric templates.
        static partial void AddHvacDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric)
        {
            map[SpecTypeId.HvacTemperature] = metric ? UnitTypeId.Celsius : UnitTypeId.Fahrenheit;
            map[SpecTypeId.HvacPower] = metric ? UnitTypeId.Watts : UnitTypeId.BritishThermalUnitsPerHour;
            map[SpecTypeId.CoolingLoad] = metric ? UnitTypeId.Watts : UnitTypeId.BritishThermalUnitsPerHour;
            map[SpecTypeId.ElectricalPowerDensity] = metric ? UnitTypeId.WattsPerSquareMeter : UnitTypeId.WattsPerSquareFoot;
            map[SpecTypeId.AirFlow] = metric ? UnitTypeId.LitersPerSecond : UnitTypeId.CubicFeetPerMinute;
            map[SpecTypeId.AirFlowDensity] = metric ? UnitTypeId.LitersPerSecondSquareMeter : UnitTypeId.CubicFeetPerMinuteSquareFoot;
            map[SpecTypeId.HeatTransferCoefficient] = metric ? UnitTypeId.WattsPerSquareMeterKelvin : UnitTypeId.BritishThermalUnitsPerHourSquareFootDegreeFahrenheit;
            map[SpecTypeId.ThermalResistance] = metric ? UnitTypeId.SquareMeterKelvinsPerWatt : UnitTypeId.HourSquareFootDegreesFahrenheitPerBritishThermalUnit;
        }
    }
}
