/*
 * Serializes one fluid type for the fluid tools: its id, name and in-use flag, plus its
 * temperature rows sorted by temperature with unit-converted viscosity and density.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class FluidShared
    {
        public static JObject FluidJson(Autodesk.Revit.DB.Document doc, FluidType f)
        {
            var rows = new List<FluidTemperature>();
            // Reading the rows and the in-use flag are each best-effort. An enumeration failure
            // gives an empty list (temperatureCount 0), and a failed IsFluidInUse call reports
            // inUse as false.
            try { foreach (FluidTemperature t in f) rows.Add(t); } catch { }

            bool inUse = false;
            try { inUse = FluidType.IsFluidInUse(doc, f.Id); } catch { }

            return new JObject
            {
                ["fluidTypeId"] = f.Id.GetIdValue(),
                ["name"] = f.Name,
                ["inUse"] = inUse,
                ["temperatureCount"] = rows.Count,
                ["temperatures"] = new JArray(rows.OrderBy(t => t.Temperature).Select(t => new JObject
                {
                    ["temperature"] = MepSettingsShared.Temperature(t.Temperature),
                    ["viscosity"] = McpUnits.Q(SpecTypeId.PipingViscosity, t.Viscosity),
                    ["density"] = McpUnits.Q(SpecTypeId.PipingDensity, t.Density),
                })),
            };
        }
    }
}
