// Stand-in for the piping-flow and electrical units of Revit's units API (UnitTypeId): internal flow is ft³/s;
// internal electrical potential and apparent power carry Revit's ft² (a volt or a volt-ampere is 1/0.09290304
// internal units), and current is in amperes.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static partial class UnitTypeId
    {
        public static ForgeTypeId UsGallonsPerHour => Unit("usGallonsPerHour");
        public static ForgeTypeId LitersPerMinute => Unit("litersPerMinute");
        public static ForgeTypeId CubicFeetPerHour => Unit("cubicFeetPerHour");
        public static ForgeTypeId Volts => Unit("volts");
        public static ForgeTypeId VoltAmperes => Unit("voltAmperes");
        public static ForgeTypeId Amperes => Unit("amperes");
    }

    public static partial class UnitUtils
    {
#pragma warning disable CA2255 // the stand-in's unit table is complete before any caller reads it
        [ModuleInitializer]
        internal static void AddPipingUnits()
        {
            const double UsGallon = 0.133680555555556;   // ft³ in a US gallon
            const double Liter = 0.0353146667214886;      // ft³ in a liter
            Table[UnitTypeId.UsGallonsPerHour] = (3600 / UsGallon, 0, "GPH");
            Table[UnitTypeId.LitersPerMinute] = (60 / Liter, 0, "L/min");
            Table[UnitTypeId.CubicFeetPerHour] = (3600, 0, "CFH");
            Table[UnitTypeId.Volts] = (0.09290304, 0, "V");
            Table[UnitTypeId.VoltAmperes] = (0.09290304, 0, "VA");
            Table[UnitTypeId.Amperes] = (1, 0, "A");
        }
#pragma warning restore CA2255
    }
}
