/*
 * Edits or creates a Revit fluid type from an MCP request. Arguments are checked first, then the
 * temperature rows to add and remove are read on the Revit side using the document's units, and
 * all changes happen in one write scope. Removals run before additions, and both match stored rows
 * within MepSettingsShared.RowTolK of the requested temperature. A row that a piping system type
 * points at is either refused for removal or swapped in place through a temporary parked row, so
 * those system types keep their temperature. The result reports created, the fluid before (edits
 * only) and after, and any removal temperatures that matched no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools;

/// <summary>edit_fluid_type — changes the viscosity/density table of a fluid, or makes a new fluid (optionally a copy of an
/// existing one). Refuses to remove a temperature row that a system type using that fluid rides on unless addTemperatures
/// replaces it — that would silently move those system types to another stored row.</summary>
internal static class EditFluidTypeTool
{
    public static Task<JToken> ExecuteAsync(JObject args)
    {
        if (args == null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
        long? fluidId = args.Value<long?>("fluidTypeId"), fromId = args.Value<long?>("duplicateFromFluidTypeId");
        string name = args.Value<string>("name");
        // Only two modes are allowed: fluidTypeId edits that fluid, otherwise name creates one,
        // and duplicateFromFluidTypeId only goes with creation.
        if (fluidId == null && string.IsNullOrWhiteSpace(name))
            throw new McpException(McpErrorCodes.InvalidParams, "Pass fluidTypeId (edit it) or name (make a new fluid, optionally a copy of duplicateFromFluidTypeId).");
        if (fluidId != null && fromId != null)
            throw new McpException(McpErrorCodes.InvalidParams, "duplicateFromFluidTypeId is for making a new fluid; leave out fluidTypeId.");
        // Only the raw array is captured here; parsing waits for the Revit callback because
        // converting viscosity and density needs the resolved document's units.
        var addArr = args["addTemperatures"] as JArray;
        return RevitDispatcher.RunAsync<JToken>(uiapp =>
        {
            var doc = DocumentTarget.Resolve(uiapp, args).Document;
            var add = new List<FluidTemperature>();
            if (addArr != null)
                for (int i = 0; i < addArr.Count; i++)
                {
                    if (addArr[i] is not JObject t) throw new McpException(McpErrorCodes.InvalidParams, $"addTemperatures[{i}] must be an object.");
                    // Each failure names the entry's index, so a bad third entry is reported as
                    // addTemperatures[2].
                    double temp = MepSettingsShared.ReadTemperature(t, "temperature")
                        ?? throw new McpException(McpErrorCodes.InvalidParams, $"addTemperatures[{i}] needs temperature (in the document's °F / °C), temperatureFahrenheit or temperatureCelsius.");
                    // A bare viscosity is converted from the document's piping viscosity unit when
                    // McpUnits.For finds one, and is otherwise passed through unchanged; the two
                    // explicit-unit keys are the alternatives.
                    double visc = MepSettingsShared.ReadEither(t, "viscosity", "PascalSeconds", UnitTypeId.PascalSeconds, "Centipoise", UnitTypeId.Centipoises,
                                      v => { var u = McpUnits.For(doc, SpecTypeId.PipingViscosity); return u != null ? u.ToInternal(v) : v; })
                                  ?? throw new McpException(McpErrorCodes.InvalidParams, $"addTemperatures[{i}] needs viscosity (in the unit list_fluid_types reports), viscosityPascalSeconds or viscosityCentipoise.");
                    double dens = MepSettingsShared.ReadEither(t, "density", "KgPerCubicMeter", UnitTypeId.KilogramsPerCubicMeter, "LbPerCubicFoot", UnitTypeId.PoundsMassPerCubicFoot,
                                      v => { var u = McpUnits.For(doc, SpecTypeId.PipingDensity); return u != null ? u.ToInternal(v) : v; })
                                  ?? throw new McpException(McpErrorCodes.InvalidParams, $"addTemperatures[{i}] needs density (in the unit list_fluid_types reports), densityKgPerCubicMeter or densityLbPerCubicFoot.");
                    // Zero or negative values are rejected per entry before anything is written.
                    if (visc <= 0 || dens <= 0) throw new McpException(McpErrorCodes.InvalidParams, $"addTemperatures[{i}]: viscosity and density must be positive.");
                    add.Add(new FluidTemperature(temp, visc, dens));
                }
            var remove = new List<double>();
            // All three removal lists are converted to internal units up front, Fahrenheit and
            // Celsius by explicit unit and removeTemperatures by the document's temperature unit,
            // so they match stored rows alike.
            if (args["removeTemperaturesFahrenheit"] is JArray f) remove.AddRange(f.Select(x => McpUnits.To(x.Value<double>(), UnitTypeId.Fahrenheit)));
            if (args["removeTemperaturesCelsius"] is JArray c) remove.AddRange(c.Select(x => McpUnits.To(x.Value<double>(), UnitTypeId.Celsius)));
            if (args["removeTemperatures"] is JArray a) remove.AddRange(a.Select(x => MepSettingsShared.TemperatureIn(x.Value<double>())));

            return McpWriteScope.Write(uiapp, doc, "Edit fluid type", () =>
            {
                // created decides both whether a before snapshot is taken and the created flag in
                // the result.
                bool created = fluidId == null;
                FluidType fluid;
                if (fluidId != null) fluid = MepSettingsShared.Require<FluidType>(doc, fluidId.Value, "fluidTypeId", "list_fluid_types");
                else
                {
                    // A name already in use is refused with kind NameRejected before Create runs.
                    if (FluidType.GetFluidType(doc, name.Trim()) != null)
                        throw new McpException(McpErrorCodes.Refused, $"A fluid named '{name.Trim()}' already exists.",
                            new JObject { ["kind"] = "NameRejected" });
                    fluid = fromId != null ? FluidType.Create(doc, name.Trim(), MepSettingsShared.Require<FluidType>(doc, fromId.Value, "duplicateFromFluidTypeId", "list_fluid_types")) : FluidType.Create(doc, name.Trim());
                }
                // The snapshot is taken before the rename and row changes, so before and after
                // differ only by this call's edits.
                var before = created ? null : FluidShared.FluidJson(doc, fluid);
                // Renaming happens only on edits and only when the trimmed name differs; Revit's
                // rejection becomes a Refused error with the same NameRejected kind as creation.
                if (!created && !string.IsNullOrWhiteSpace(name) && fluid.Name != name.Trim())
                    try { fluid.Name = name.Trim(); }
                    catch (Exception ex) { throw new McpException(McpErrorCodes.Refused, "Revit would not rename the fluid: " + ex.Message, new JObject { ["kind"] = "NameRejected" }); }

                var removeNotFound = new JArray();
                // stored holds the rows as they were before any removal and is reused by the park
                // search below.
                var stored = new List<double>();
                try { foreach (FluidTemperature t in fluid) stored.Add(t.Temperature); } catch { }
                // Every piping system type using this fluid is listed; their FluidTemperature
                // decides which rows are in use.
                var stApply = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().Where(st => st.FluidType == fluid.Id).ToList();
                foreach (double want in remove)
                {
                    // The nearest stored row within RowTolK is chosen, so a request slightly off a
                    // stored value still hits it; with none in range, the request is echoed in
                    // removeNotFound instead of failing.
                    var row = stored.Where(r => Math.Abs(r - want) <= MepSettingsShared.RowTolK).OrderBy(r => Math.Abs(r - want)).Select(r => (double?)r).FirstOrDefault();
                    if (row == null) { removeNotFound.Add(MepSettingsShared.Temperature(want)); continue; }
                    double t = row.Value;
                    var used = stApply.Where(st => Math.Abs(st.FluidTemperature - t) < 0.001).ToList();
                    // A used row may only go if addTemperatures holds a replacement within
                    // tolerance; it is then left here for the add loop to swap, so its system
                    // types never lose their row.
                    if (used.Count > 0 && !add.Any(a => Math.Abs(a.Temperature - t) <= MepSettingsShared.RowTolK))
                        throw new McpException(McpErrorCodes.Refused, MepSettingsShared.TemperatureText(t) + " is the fluid temperature of system type(s) " + string.Join(", ", used.Select(st => "'" + st.Name + "'"))
                            + "; removing it would silently move them to another row. Set them to another temperature first (edit_mep_settings op system_type), or replace the row with addTemperatures.",
                            new JObject { ["kind"] = "TemperatureInUse", ["systemTypeIds"] = McpJson.Ids(used.Select(st => st.Id.GetIdValue()).ToList()) });
                    if (used.Count == 0) fluid.RemoveTemperature(t);
                }
                foreach (FluidTemperature a in add)
                {
                    FluidTemperature t = a;
                    double? existing = null;
                    // An added row within RowTolK of an existing one replaces that row's viscosity
                    // and density but keeps the stored temperature exactly, so system types
                    // matching it still match.
                    try { foreach (FluidTemperature row in fluid) if (Math.Abs(row.Temperature - t.Temperature) <= MepSettingsShared.RowTolK) { existing = row.Temperature; break; } } catch { }
                    if (existing == null) { fluid.AddTemperature(t); continue; }
                    t = new FluidTemperature(existing.Value, t.Viscosity, t.Density);
                    double old = existing.Value;
                    var onOld = stApply.Where(st => Math.Abs(st.FluidTemperature - old) < 0.001).ToList();
                    // park is a free holding temperature: it starts 0.5 above the old row and
                    // steps by 0.5 until no stored or added temperature lies within 0.01, e.g. old
                    // 293.15 with a stored 293.65 gives park 294.15.
                    double park = old + 0.5;
                    while (stored.Concat(add.Select(x => x.Temperature)).Any(r => Math.Abs(r - park) < 0.01)) park += 0.5;
                    // While old is removed and re-added, its system types sit on the park row,
                    // then return to the exact old temperature and the park row is deleted, so
                    // none is left pointing at a missing row.
                    if (onOld.Count > 0) { fluid.AddTemperature(new FluidTemperature(park, t.Viscosity, t.Density)); foreach (var st in onOld) st.FluidTemperature = park; }
                    fluid.RemoveTemperature(old);
                    fluid.AddTemperature(t);
                    if (onOld.Count > 0) { foreach (var st in onOld) st.FluidTemperature = t.Temperature; fluid.RemoveTemperature(park); }
                }

                // before is absent for new fluids, and removeNotFound appears only when some
                // removal matched nothing.
                var r = new JObject { ["created"] = created };
                if (before != null) r["before"] = before;
                r["after"] = FluidShared.FluidJson(doc, fluid);
                if (removeNotFound.Count > 0) r["removeNotFound"] = removeNotFound;
                return r;
            });
        });
    }
}
