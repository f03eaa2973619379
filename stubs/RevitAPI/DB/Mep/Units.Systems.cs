// Stand-in for the piping and duct system specs of Revit's units API (SpecTypeId.Flow, PipingVelocity, HvacVelocity,
// PipingFriction, HvacFriction, PipingPressure, HvacPressure, PipingViscosity, PipingDensity), their units and the
// units Revit's default templates show them in. Internal units are Revit's: ft³/s for flow, ft/s for velocity,
// kg/(ft·s²) for pressure, kg/(ft²·s²) for friction, kg/(ft·s) for viscosity, kg/ft³ for density.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Flow => new ForgeTypeId("autodesk.spec.aec.piping:flow-2.0.0");
        public static ForgeTypeId PipingVelocity => new ForgeTypeId("autodesk.spec.aec.piping:velocity-2.0.0");
        public static ForgeTypeId HvacVelocity => new ForgeTypeId("autodesk.spec.aec.hvac:velocity-2.0.0");
        public static ForgeTypeId PipingFriction => new ForgeTypeId("autodesk.spec.aec.piping:friction-2.0.0");
        public static ForgeTypeId HvacFriction => new ForgeTypeId("autodesk.spec.aec.hvac:friction-2.0.0");
        public static ForgeTypeId PipingPressure => new ForgeTypeId("autodesk.spec.aec.piping:pressure-2.0.0");
        public static ForgeTypeId HvacPressure => new ForgeTypeId("autodesk.spec.aec.hvac:pressure-2.0.0");
        public static ForgeTypeId PipingViscosity => new ForgeTypeId("autodesk.spec.aec.piping:viscosity-2.0.0");
        public static ForgeTypeId PipingDensity => new ForgeTypeId("autodesk.spec.aec.piping:density-2.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId UsGallonsPerMinute => Unit("usGallonsPerMinute");
        public static ForgeTypeId FeetPerSecond => Unit("feetPerSecond");
        public static ForgeTypeId FeetPerMinute => Unit("feetPerMinute");
        public static ForgeTypeId MetersPerSecond => Unit("metersPerSecond");
        public static ForgeTypeId Pascals => Unit("pascals");
        public static ForgeTypeId PoundsForcePerSquareInch => Unit("poundsForcePerSquareInch");
        public static ForgeTypeId InchesOfWater60DegreesFahrenheit => Unit("inchesOfWater60DegreesFahrenheit");
        public static ForgeTypeId PascalsPerMeter => Unit("pascalsPerMeter");
        public static ForgeTypeId FeetOfWater39_2DegreesFahrenheitPer100Feet => Unit("feetOfWater39_2DegreesFahrenheitPer100Feet");
        public static ForgeTypeId InchesOfWater60DegreesFahrenheitPer100Feet => Unit("inchesOfWater60DegreesFahrenheitPer100Feet");
        public static ForgeTypeId PascalSeconds => Unit("pascalSeconds");
        public static ForgeTypeId Centipoises => Unit("centipoises");
        public static ForgeTypeId KilogramsPerCubicMeter => Unit("kilogramsPerCubicMeter");
        public static ForgeTypeId PoundsMassPerCubicFoot => Unit("poundsMassPerCubicFoot");
    }

    public static partial class UnitUtils
    {
        // Display value = internal value * factor.
#pragma warning disable CA2255 // the stand-in's unit table is complete before any caller reads it
        [ModuleInitializer]
        internal static void AddSystemUnits()
        {
            const double Pa = 1 / 0.3048, PaPerM = 1 / (0.3048 * 0.3048);   // pascals per internal pressure unit; Pa/m per internal friction unit
            Table[UnitTypeId.UsGallonsPerMinute] = (448.83116883, 0, "GPM");
            Table[UnitTypeId.FeetPerSecond] = (1, 0, "FPS");
            Table[UnitTypeId.FeetPerMinute] = (60, 0, "FPM");
            Table[UnitTypeId.MetersPerSecond] = (0.3048, 0, "m/s");
            Table[UnitTypeId.Pascals] = (Pa, 0, "Pa");
            Table[UnitTypeId.PoundsForcePerSquareInch] = (Pa / 6894.757293, 0, "psi");
            Table[UnitTypeId.InchesOfWater60DegreesFahrenheit] = (Pa / 248.84, 0, "in-wg");
            Table[UnitTypeId.PascalsPerMeter] = (PaPerM, 0, "Pa/m");
            Table[UnitTypeId.FeetOfWater39_2DegreesFahrenheitPer100Feet] = (PaPerM * 30.48 / 2988.98, 0, "FT/100ft");
            Table[UnitTypeId.InchesOfWater60DegreesFahrenheitPer100Feet] = (PaPerM * 30.48 / 248.84, 0, "in-wg/100ft");
            Table[UnitTypeId.PascalSeconds] = (Pa, 0, "Pa-s");
            Table[UnitTypeId.Centipoises] = (Pa * 1000, 0, "cP");
            Table[UnitTypeId.KilogramsPerCubicMeter] = (1 / 0.028316846592, 0, "kg/m³");
            Table[UnitTypeId.PoundsMassPerCubicFoot] = (2.2046226218, 0, "lb/ft³");
        }
#pragma warning restore CA2255
    }

    public partial class Units
    {
        // The system units of Revit's default imperial and metric templates.
        static void AddSystemDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric)
        {
            map[SpecTypeId.Flow] = metric ? UnitTypeId.LitersPerSecond : UnitTypeId.UsGallonsPerMinute;
            map[SpecTypeId.PipingVelocity] = metric ? UnitTypeId.MetersPerSecond : UnitTypeId.FeetPerSecond;
            map[SpecTypeId.HvacVelocity] = metric ? UnitTypeId.MetersPerSecond : UnitTypeId.FeetPerMinute;
            map[SpecTypeId.PipingFriction] = metric ? UnitTypeId.PascalsPerMeter : UnitTypeId.FeetOfWater39_2DegreesFahrenheitPer100Feet;
            map[SpecTypeId.HvacFriction] = metric ? UnitTypeId.PascalsPerMeter : UnitTypeId.InchesOfWater60DegreesFahrenheitPer100Feet;
            map[SpecTypeId.PipingPressure] = metric ? UnitTypeId.Pascals : UnitTypeId.PoundsForcePerSquareInch;
            map[SpecTypeId.HvacPressure] = metric ? UnitTypeId.Pascals : UnitTypeId.InchesOfWater60DegreesFahrenheit;
            map[SpecTypeId.PipingViscosity] = metric ? UnitTypeId.PascalSeconds : UnitTypeId.Centipoises;
            map[SpecTypeId.PipingDensity] = metric ? UnitTypeId.KilogramsPerCubicMeter : UnitTypeId.PoundsMassPerCubicFoot;
        }
    }
}
