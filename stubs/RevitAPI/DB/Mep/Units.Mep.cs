// Stand-in for the MEP specs of Revit's units API (SpecTypeId.PipeSize, DuctSize, ConduitSize, CableTraySize,
// PipingTemperature) and the units Revit's default templates show them in.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId PipeSize => new ForgeTypeId("autodesk.spec.aec.piping:pipeSize-2.0.0");
        public static ForgeTypeId DuctSize => new ForgeTypeId("autodesk.spec.aec.hvac:ductSize-2.0.0");
        public static ForgeTypeId ConduitSize => new ForgeTypeId("autodesk.spec.aec.electrical:conduitSize-2.0.0");
        public static ForgeTypeId CableTraySize => new ForgeTypeId("autodesk.spec.aec.electrical:cableTraySize-2.0.0");
        public static ForgeTypeId PipingTemperature => new ForgeTypeId("autodesk.spec.aec.piping:pipingTemperature-2.0.0");
    }

    public partial class Units
    {
        // MEP sizes show in inches (imperial) or millimetres (metric); piping temperatures in °F or °C.
        static partial void AddMepDefaults(Dictionary<ForgeTypeId, ForgeTypeId> map, bool metric)
        {
            ForgeTypeId size = metric ? UnitTypeId.Millimeters : UnitTypeId.Inches;
            map[SpecTypeId.PipeSize] = size;
            map[SpecTypeId.DuctSize] = size;
            map[SpecTypeId.ConduitSize] = size;
            map[SpecTypeId.CableTraySize] = size;
            map[SpecTypeId.PipingTemperature] = metric ? UnitTypeId.Celsius : UnitTypeId.Fahrenheit;
            AddSystemDefaults(map, metric);
        }
    }
}
