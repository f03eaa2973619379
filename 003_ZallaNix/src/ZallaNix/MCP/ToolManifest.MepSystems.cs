/*
 * Builds the input schemas, as Newtonsoft JObjects, for the tools that list, create and edit MEP
 * systems and their types, segments, fluids, duct sizes and routing preferences. Each method
 * starts from Props and finishes with WithDocument and Schema, the same steps as the run tools.
 * The array-of-object keys (changes, addSizes, addTemperatures) get an item schema built the same
 * way, but with revitInstanceId removed so each item carries only its own fields. Unit and
 * temperature alternatives come from AddMepSize and AddTemperature. Defaults and either/or rules
 * are stated only in description text.
 */
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    // Schema pieces of the MEP system, type and settings tools (systems, piping and duct types, segments, fluids,
    // insulation, routing preferences, edit_mep_settings).
    internal static partial class ToolManifest
    {
        /// <summary>
        /// The smallest schema: just revitInstanceId and document.
        /// </summary>
        private static JObject DocOnly() => Schema(WithDocument(Props()));

        private static JObject ListMepSystemsSchema()
        {
            var p = Props();
            // StrEnum gets "all" as its default, so leaving domain out lists piping and duct
            // systems together.
            p["domain"] = StrEnum("Which systems: piping, duct or all.", new[] { "all", "piping", "duct" }, "all");
            p["classification"] = Str("Only systems of this classification (DomesticColdWater, Sanitary, SupplyAir...).");
            p["nameFilter"] = Str("Only systems whose name contains this text (case-insensitive).");
            // maxResults caps only the listed systems; the byClassification tally still counts
            // every match.
            p["maxResults"] = Int("At most this many systems (default 100); byClassification still counts them all.");
            return Schema(WithDocument(p));
        }

        private static JObject DescribeMepSystemSchema()
        {
            var p = Props();
            p["systemId"] = Int("The piping or duct system (list_mep_systems).");
            p["includeSections"] = Bool("Include Revit's section analysis and critical path (default true).");
            p["maxSections"] = Int("At most this many sections (default 100).");
            return Schema(WithDocument(p), "systemId");
        }

        /// <summary>
        /// elementIds must hold at least one element besides baseEquipmentId, so a list holding
        /// only the base equipment does not meet the rule.
        /// </summary>
        private static JObject CreateMepSystemSchema()
        {
            var p = Props();
            p["systemTypeId"] = Int("The piping or mechanical system type of the new system (list_piping_types / list_duct_types).");
            p["elementIds"] = Arr("integer", "The elements the system takes: fixtures, terminals or equipment (by their connector of the type's classification), or runs and fittings. At least one besides the base equipment.");
            p["baseEquipmentId"] = Int("The equipment the system starts from (optional).");
            p["name"] = Str("The system's name (default: the type's name and a number).");
            return Schema(WithDocument(p), "systemTypeId", "elementIds");
        }

        private static JObject EditMepSystemSchema()
        {
            var p = Props();
            p["systemId"] = Int("The piping or duct system (list_mep_systems).");
            p["addElementIds"] = Arr("integer", "Elements to add; those already members are reported in alreadyMembers.");
            // A member still piped into the network is refused rather than cut loose, so
            // disconnect it before removing it.
            p["removeElementIds"] = Arr("integer", "Members to take off; one still piped into the network is refused (disconnect it first).");
            p["baseEquipmentId"] = Int("Make this equipment the system's source (base equipment).");
            p["name"] = Str("Rename the system.");
            return Schema(WithDocument(p), "systemId");
        }

        /// <summary>
        /// Nothing is named to Schema here, because the part is picked either by startElementId
        /// plus boundaryElementId or by elementIds. The target is either systemTypeId or systemId.
        /// dryRun defaults to true in the text, so a call that leaves it out only reports.
        /// </summary>
        private static JObject MoveToMepSystemSchema()
        {
            var p = Props();
            p["startElementId"] = Int("The first element of the part that moves; with boundaryElementId.");
            p["boundaryElementId"] = Int("The element startElementId is joined to that stays (the tee on the main); the part is everything beyond it.");
            p["elementIds"] = Arr("integer", "Instead of start/boundary: the elements that move; joined fixtures and fittings wholly inside the set come along.");
            p["sourceSystemId"] = Int("The system the part is in (default: found from the elements).");
            p["systemTypeId"] = Int("Target: the part becomes a system of its own of this type. Pass this or systemId.");
            p["systemId"] = Int("Target: an existing system; the part takes its type (and joins it once piped to its network).");
            p["name"] = Str("With systemTypeId: the new system's name.");
            p["dryRun"] = Bool("Only report what would move and which joints would be cut (default true).");
            return Schema(WithDocument(p));
        }

        private static JObject ListDuctTypesSchema()
        {
            var p = Props();
            p["includeSizes"] = Bool("Also list the project's duct sizes by shape (default false).");
            return Schema(WithDocument(p));
        }

        private static JObject ListPipeSegmentsSchema()
        {
            var p = Props();
            p["segmentIds"] = Arr("integer", "Only these segments (default all).");
            // The includeSizes default depends on segmentIds: true when ids are given, else false.
            p["includeSizes"] = Bool("List each segment's sizes (default: true when segmentIds is given, else false).");
            return Schema(WithDocument(p));
        }

        private static JObject ListFluidTypesSchema()
        {
            var p = Props();
            p["includeTemperatures"] = Bool("List each fluid's temperature rows with viscosity and density (default true).");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// One shape with curveTypeId named to Schema; the caller's description is the only thing
        /// that differs between tools.
        /// </summary>
        private static JObject CurveTypeSchema(string description)
        {
            var p = Props();
            p["curveTypeId"] = Int(description);
            return Schema(WithDocument(p), "curveTypeId");
        }

        // A temperature given as name (the document's °F / °C), nameFahrenheit or nameCelsius.
        private static void AddTemperature(JObject props, string name, string description)
        {
            // With "fluidTemperature" this gives fluidTemperature, fluidTemperatureFahrenheit and
            // fluidTemperatureCelsius. Unlike AddNamedLength, all three use Num, so the base key
            // has no text-with-unit form.
            props[name] = Num(description + " In the document's temperature unit (°F or °C). Or " + name + "Fahrenheit / " + name + "Celsius; one of the three.");
            props[name + "Fahrenheit"] = Num(name + " in °F.");
            props[name + "Celsius"] = Num(name + " in °C.");
        }

        private static JObject RoutingPreferencesOpSchema()
        {
            var p = Props();
            p["curveTypeId"] = Int("The pipe or duct type (list_piping_types / list_duct_types).");
            p["newTypeName"] = Str("Duplicate the type under this name first and change the copy (createdTypeId).");
            p["preferredJunction"] = StrEnum("The preferred junction.", new[] { "tee", "tap" });
            // The item schema starts from Props for the same new-object behaviour, then drops
            // revitInstanceId so that key belongs only to the outer call.
            var change = Props();
            change.Remove("revitInstanceId");
            change["group"] = StrEnum("The rule group.", new[] { "segments", "elbows", "junctions", "crosses", "transitions", "unions", "mechanicalJoints", "caps" });
            change["action"] = StrEnum("add a rule, remove one (by index or partId), or clear the group.", new[] { "add", "remove", "clear" });
            change["index"] = Int("remove: the rule's index; add: where it goes (default last).");
            change["partId"] = Int("The segment (list_pipe_segments) or fitting family type (list_family_symbols); remove: every rule using it.");
            change["description"] = Str("add: the rule's description.");
            // Adds minSize, minSizeInches and minSizeMm to each change item, then the same three
            // for maxSize.
            AddMepSize(change, "minSize", "add: the smallest size the rule takes (default all).");
            AddMepSize(change, "maxSize", "add: the largest size the rule takes (default all).");
            // Each item names group and action; the changes are applied in array order, so an add
            // placed after a clear survives.
            p["changes"] = ArrObj(Schema(change, "group", "action"), "The rule changes, in order.");
            return Schema(WithDocument(p), "curveTypeId");
        }

        private static JObject PipeSegmentOpSchema()
        {
            var p = Props();
            // Leaving segmentId out switches the tool from editing a segment to making a new one.
            p["segmentId"] = Int("The segment to change (list_pipe_segments). Leave out to make a new one.");
            p["materialId"] = Int("New segment: its material.");
            p["scheduleTypeId"] = Int("New segment: its schedule type (list_pipe_segments). Or scheduleName.");
            p["scheduleName"] = Str("New segment: its schedule type by name, made when there is none.");
            var size = Props();
            size.Remove("revitInstanceId");
            AddMepSize(size, "nominal", "The nominal diameter.");
            AddMepSize(size, "inside", "The inside diameter.");
            AddMepSize(size, "outside", "The outside diameter.");
            size["usedInSizeLists"] = Bool("Shown in size lists (default true).");
            size["usedInSizing"] = Bool("Used by sizing (default true).");
            // Each size item names nominal, inside and outside in any of their unit forms, giving
            // nine size keys per item. A size that already exists is replaced, not duplicated.
            p["addSizes"] = ArrObj(Schema(size), "Sizes to add (one that exists is replaced); a new segment needs at least one.");
            // Three parallel arrays carry nominal sizes in document units, inches or millimetres.
            p["removeSizes"] = Arr("number", "Nominal sizes to remove, in the document's pipe size unit. Or removeSizesInches / removeSizesMm.");
            p["removeSizesInches"] = Arr("number", "Nominal sizes to remove, in inches.");
            p["removeSizesMm"] = Arr("number", "Nominal sizes to remove, in millimetres.");
            AddMepSize(p, "roughness", "The segment's roughness.");
            return Schema(WithDocument(p));
        }

        private static JObject FluidTypeOpSchema()
        {
            var p = Props();
            // Either fluidTypeId picks an existing fluid, or its absence together with name makes
            // a new one, optionally copied from duplicateFromFluidTypeId.
            p["fluidTypeId"] = Int("The fluid to change (list_fluid_types). Or name to make a new one.");
            p["name"] = Str("A new fluid's name, or the fluid's new name.");
            p["duplicateFromFluidTypeId"] = Int("A new fluid copies this one's temperatures.");
            var row = Props();
            row.Remove("revitInstanceId");
            AddTemperature(row, "temperature", "The row's temperature.");
            // Worked conversions between the unit forms: 1 cP = 0.001 Pa·s, and 1 lb/ft³ ≈ 16.02
            // kg/m³.
            row["viscosity"] = Num("Dynamic viscosity in the unit list_fluid_types reports. Or viscosityPascalSeconds / viscosityCentipoise.");
            row["viscosityPascalSeconds"] = Num("Viscosity in Pa·s.");
            row["viscosityCentipoise"] = Num("Viscosity in cP.");
            row["density"] = Num("Density in the unit list_fluid_types reports. Or densityKgPerCubicMeter / densityLbPerCubicFoot.");
            row["densityKgPerCubicMeter"] = Num("Density in kg/m³.");
            row["densityLbPerCubicFoot"] = Num("Density in lb/ft³.");
            // A row whose temperature the fluid already lists replaces that row.
            p["addTemperatures"] = ArrObj(Schema(row), "Temperature rows to add; one at a temperature the fluid lists replaces it.");
            p["removeTemperatures"] = Arr("number", "Temperatures to remove, in the document's °F / °C. Or removeTemperaturesFahrenheit / removeTemperaturesCelsius.");
            p["removeTemperaturesFahrenheit"] = Arr("number", "Temperatures to remove, in °F.");
            p["removeTemperaturesCelsius"] = Arr("number", "Temperatures to remove, in °C.");
            return Schema(WithDocument(p));
        }

        /// <summary>
        /// Nothing is named to Schema, because the type comes from systemTypeId,
        /// duplicateFromSystemTypeId or classification together with name.
        /// </summary>
        private static JObject SystemTypeOpSchema()
        {
            var p = Props();
            p["systemTypeId"] = Int("The system type to change (list_piping_types / list_duct_types). Or duplicateFromSystemTypeId / classification with name.");
            p["duplicateFromSystemTypeId"] = Int("Make a copy of this system type, named name.");
            // Fifteen classifications in all: seven piping, four fire protection and four air.
            p["classification"] = StrEnum("Make a new system type of this classification, named name.", new[]
            {
                "SupplyHydronic", "ReturnHydronic", "DomesticHotWater", "DomesticColdWater", "Sanitary", "Vent", "OtherPipe",
                "FireProtectWet", "FireProtectDry", "FireProtectPreaction", "FireProtectOther", "SupplyAir", "ReturnAir", "ExhaustAir", "OtherAir",
            });
            p["name"] = Str("A new type's name, or the type's new name.");
            p["abbreviation"] = Str("The abbreviation.");
            p["fluidTypeId"] = Int("Piping: the fluid (list_fluid_types).");
            // The value has to match one of the chosen fluid's temperature rows, not any
            // temperature.
            AddTemperature(p, "fluidTemperature", "Piping: the fluid temperature; it must be one of the fluid's rows.");
            p["lineColor"] = Str("The line color, '#RRGGBB'.");
            // The range 1 to 16 is stated only in the text; Int adds no bounds here.
            p["lineWeight"] = Int("The line weight, 1 to 16.");
            p["linePattern"] = Str("The line pattern by name, or 'Solid'.");
            p["materialId"] = Int("The material.");
            p["calculationLevel"] = StrEnum("What Revit calculates for systems of the type.", new[] { "All", "Flow", "Volume", "Performance", "None" });
            return Schema(WithDocument(p));
        }

        private static JObject DuctSizesOpSchema()
        {
            var p = Props();
            // shape is the one named key, so add and remove always apply to a single shape's size
            // list.
            p["shape"] = StrEnum("The duct shape whose sizes change.", new[] { "round", "rectangular", "oval" });
            p["add"] = Arr("number", "Sizes to add, in the document's duct size unit (or text with its unit). Or addInches / addMm.");
            p["addInches"] = Arr("number", "Sizes to add, in inches.");
            p["addMm"] = Arr("number", "Sizes to add, in millimetres.");
            p["remove"] = Arr("number", "Sizes to remove, in the document's duct size unit. Or removeInches / removeMm.");
            p["removeInches"] = Arr("number", "Sizes to remove, in inches.");
            p["removeMm"] = Arr("number", "Sizes to remove, in millimetres.");
            // These two flags affect only the sizes this call adds.
            p["usedInSizeLists"] = Bool("Added sizes show in size lists (default true).");
            p["usedInSizing"] = Bool("Added sizes are used by sizing (default true).");
            return Schema(WithDocument(p), "shape");
        }

        /// <summary>
        /// Every key is optional; the defaults named in the text ('Natural Gas', 'G') are used when
        /// keys are left out. Existing types with those names are reused.
        /// </summary>
        private static JObject GasPresetOpSchema()
        {
            var p = Props();
            p["systemTypeName"] = Str("The gas system type (default 'Natural Gas'); reused when it exists.");
            p["pipeTypeName"] = Str("The gas pipe type (default 'Natural Gas'); reused when it exists.");
            p["abbreviation"] = Str("The system type's abbreviation (default 'G').");
            p["fromPipeTypeId"] = Int("The pipe type to copy (default the most steel-like one).");
            p["lineColor"] = Str("The system type's line color, '#RRGGBB'.");
            return Schema(WithDocument(p));
        }
    }
}
