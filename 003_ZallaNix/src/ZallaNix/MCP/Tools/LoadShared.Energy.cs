/*
 * Exposes the project's energy analysis settings, HVAC load types, building construction set, zone
 * equipment and analytical systems as JSON, and turns JSON values back into Revit property writes.
 * Energy Settings and load-type fields are table-driven: each EField or TField pairs a JSON key
 * with a getter that builds a token and a setter that parses one and writes the property.
 * EnergyJson and TypeJson loop over these lists to build their output. Quantities go through Q and
 * ParseQ, percentages through Pct and PctIn as 0–1 fractions, enums through ParseEnum, and
 * referenced elements through IdName and Resolve. Most readers guard each property with its own
 * try/catch, so one unreadable value drops only its key. Checks collects model problems that would
 * stop a load calculation as plain-text issues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>The project's Energy Settings, load types, constructions, zone equipment and analytical systems. Every Energy Settings field is the
    /// element's public .NET property; where Revit offers a range check, it is applied before the write.</summary>
    internal static partial class LoadShared
    {
        #region Energy settings

        /// <summary>
        /// One Energy Settings entry: the JSON key, a getter that returns the value as a token
        /// (EnergyJson omits the key when it returns null), and a setter that parses a token and
        /// writes the property, throwing McpException on input it cannot read.
        /// </summary>
        internal sealed class EField
        {
            public string Key;
            public Func<Document, EnergyDataSettings, JToken> Get;
            public Action<Document, EnergyDataSettings, JToken> Set;
        }

        /// <summary>
        /// The load-type counterpart of EField, used by TypeJson for both space types and building
        /// types, so every getter here must work on either subclass or throw.
        /// </summary>
        internal sealed class TField
        {
            public string Key;
            public Func<Document, HVACLoadType, JToken> Get;
            public Action<Document, HVACLoadType, JToken> Set;
        }

        /// <summary>
        /// Only packs its arguments; the typed builders below wrap it so each list entry stays one
        /// line.
        /// </summary>
        private static EField F(string key, Func<Document, EnergyDataSettings, JToken> get, Action<Document, EnergyDataSettings, JToken> set) =>
            new EField { Key = key, Get = get, Set = set };

        /// <summary>
        /// The getter reports the enum as its member name and the setter goes through ParseEnum, so
        /// input is case-insensitive and an unknown name is refused with the list of choices.
        /// Neither delegate uses the document.
        /// </summary>
        private static EField EnumF<T>(string key, Func<EnergyDataSettings, T> get, Action<EnergyDataSettings, T> set) where T : struct =>
            F(key, (d, e) => get(e).ToString(), (d, e, v) => set(e, ParseEnum<T>(v, key)));

        /// <summary>
        /// The getter's bool becomes a JSON boolean; the setter takes a JSON boolean or any text
        /// that Bool accepts.
        /// </summary>
        private static EField BoolF(string key, Func<EnergyDataSettings, bool> get, Action<EnergyDataSettings, bool> set) =>
            F(key, (d, e) => get(e), (d, e, v) => set(e, Bool(v, key)));

        /// <summary>
        /// Reads the stored double through Q so it is shown in project units, and writes through
        /// ParseQ for the same spec. When a check is given, such as CheckRangeOfSillHeight, it
        /// decides on the parsed value before the property is touched; with no check the parsed
        /// value is written directly.
        /// </summary>
        private static EField QF(string key, ForgeTypeId spec, Func<EnergyDataSettings, double> get, Action<EnergyDataSettings, double> set, Func<double, bool> check = null) =>
            F(key, (d, e) => Q(d, spec, get(e)), (d, e, v) =>
            {
                // The range check runs on the parsed number x, while the error message quotes the
                // token v exactly as the caller sent it.
                double x = ParseQ(d, spec, v, key);
                if (check != null && !check(x))
                    throw new McpException(-32602, $"{key}: Revit refuses {v} (out of its allowed range).", new JObject { ["kind"] = "BadValue" });
                set(e, x);
            });

        /// <summary>
        /// Like QF, but for properties stored as fractions 0–1. Here the check is required, and
        /// every PercentF entry passes one of the EnergyDataSettings range checks.
        /// </summary>
        private static EField PercentF(string key, Func<EnergyDataSettings, double> get, Action<EnergyDataSettings, double> set, Func<double, bool> check) =>
            F(key, (d, e) => Pct(get(e)), (d, e, v) =>
            {
                // PctIn has already rejected anything outside 0–100; the Revit check may narrow
                // that further. The message turns the fraction back into a percentage, so x = 0.95
                // reads "95%".
                double x = PctIn(v, key);
                if (!check(x))
                    throw new McpException(-32602, $"{key}: Revit refuses {x * 100}% (out of its allowed range).", new JObject { ["kind"] = "BadValue" });
                set(e, x);
            });

        /// <summary>A fraction shown as a percentage.</summary>
        public static JObject Pct(double fraction) => new JObject { ["value"] = Math.Round(fraction * 100, 4), ["unit"] = "%" };

        /// <summary>A percentage 0–100 (a number, or a string with or without "%") read back as a fraction.</summary>
        public static double PctIn(JToken tok, string what)
        {
            // Only string tokens are stripped of spaces and "%" signs; a JSON number goes to Num
            // unchanged. Example: " 40 % " becomes "40", then 40, then 0.4.
            string text = tok != null && tok.Type == JTokenType.String ? tok.ToString() : null;
            // TrimEnd drops every trailing "%", so "40%%" also reads as 40.
            string trimmed = text?.Trim().TrimEnd('%').Trim();
            double p = trimmed != null ? Num(trimmed, what) : Num(tok, what);
            // Both bounds are inclusive: 0 gives 0.0 and 100 gives 1.0.
            if (p < 0 || p > 100)
                throw new McpException(-32602, $"{what}: {p} is not a percentage 0–100.", new JObject { ["kind"] = "BadValue" });
            return p / 100;
        }

        /// <summary>
        /// The list order is the key order of EnergyJson's output. exportCategory reads back
        /// "rooms" only when the category is Rooms and "spaces" otherwise, including when it is
        /// null. airChangesPerHour is a plain rounded number with an "ACH" label, and its setter
        /// accepts only a bare number.
        /// </summary>
        public static readonly List<EField> EnergyFields = new List<EField>
        {
            EnumF<AnalysisMode>("analysisMode", e => e.AnalysisType, (e, v) => e.AnalysisType = v),
            F("buildingType", (d, e) => IdName(d, e.BuildingTypeId),
                (d, e, v) => e.BuildingTypeId = Resolve<HVACLoadBuildingType>(d, v, "buildingType", t => t.BuildingTypeName).Id),
            EnumF<gbXMLServiceType>("buildingService", e => e.ServiceType, (e, v) => e.ServiceType = v),
            EnumF<gbXMLBuildingHVACSystem>("buildingHvacSystem", e => e.BuildingHVACSystem, (e, v) => e.BuildingHVACSystem = v),
            EnumF<gbXMLBuildingOperatingSchedule>("buildingOperatingSchedule", e => e.BuildingOperatingSchedule, (e, v) => e.BuildingOperatingSchedule = v),
            EnumF<HVACLoadConstructionClass>("buildingInfiltrationClass", e => e.BuildingConstructionClass, (e, v) => e.BuildingConstructionClass = v),
            EnumF<HVACLoadLoadsReportType>("reportType", e => e.ProjectReportType, (e, v) => e.ProjectReportType = v),
            BoolF("useLoadCredits", e => e.UseHeatingCredits, (e, v) => e.UseHeatingCredits = v),
            F("groundPlane", (d, e) => IdName(d, e.GroundPlane), (d, e, v) => e.GroundPlane = Resolve<Level>(d, v, "groundPlane").Id),
            F("projectPhase", (d, e) => IdName(d, e.ProjectPhase), (d, e, v) => e.ProjectPhase = Resolve<Phase>(d, v, "projectPhase").Id),
            F("exportCategory",
                (d, e) => e.ExportCategory != null && e.ExportCategory.GetIdValue() == (long)BuiltInCategory.OST_Rooms ? "rooms" : "spaces",
                (d, e, v) =>
                {
                    // A null token becomes the empty string and is refused. Matching is done after
                    // trimming and lowercasing, so "Rooms " is accepted.
                    string s = (v?.ToString() ?? "").Trim().ToLowerInvariant();
                    // Unlike the other refusals in this file, this one passes no data object, so
                    // it carries no "kind".
                    if (s != "rooms" && s != "spaces") throw new McpException(-32602, "exportCategory: 'rooms' or 'spaces'.", null);
                    // Only these two categories are ever written, whatever the field held before.
                    e.ExportCategory = new ElementId(s == "rooms" ? BuiltInCategory.OST_Rooms : BuiltInCategory.OST_MEPSpaces);
                }),
            EnumF<gbXMLExportComplexity>("exportComplexity", e => e.ExportComplexity, (e, v) => e.ExportComplexity = v),
            EnumF<gbXMLExportBuildingEnvelope>("buildingEnvelope", e => e.BuildingEnvelopeDeterminationMethod, (e, v) => e.BuildingEnvelopeDeterminationMethod = v),
            BoolF("includeThermalProperties", e => e.IncludeThermalProperties, (e, v) => e.IncludeThermalProperties = v),
            BoolF("exportDefaults", e => e.ExportDefaults, (e, v) => e.ExportDefaults = v),
            BoolF("useCurrentViewOnly", e => e.UseCurrentViewOnly, (e, v) => e.UseCurrentViewOnly = v),
            QF("sliverSpaceTolerance", SpecTypeId.Length, e => e.SliverSpaceTolerance, (e, v) => e.SliverSpaceTolerance = v, EnergyDataSettings.CheckRangeOfSliverSpaceTolerance),
            QF("analyticalGridCellSize", SpecTypeId.Length, e => e.AnalyticalGridCellSize, (e, v) => e.AnalyticalGridCellSize = v),
            BoolF("useOutdoorAirPerPerson", e => e.UseOutsideAirPerPerson, (e, v) => e.UseOutsideAirPerPerson = v),
            QF("outdoorAirPerPerson", SpecTypeId.AirFlow, e => e.OutsideAirPerPerson, (e, v) => e.OutsideAirPerPerson = v),
            BoolF("useOutdoorAirPerArea", e => e.UseOutsideAirPerArea, (e, v) => e.UseOutsideAirPerArea = v),
            QF("outdoorAirPerArea", SpecTypeId.AirFlowDensity, e => e.OutsideAirPerArea, (e, v) => e.OutsideAirPerArea = v),
            BoolF("useAirChangesPerHour", e => e.UseAirChangesPerHour, (e, v) => e.UseAirChangesPerHour = v),
            F("airChangesPerHour",
                (d, e) => new JObject { ["value"] = Math.Round(e.OutsideAirChangesRatePerHour, 6), ["unit"] = "ACH" },
                (d, e, v) => e.OutsideAirChangesRatePerHour = Num(v, "airChangesPerHour")),
            PercentF("glazingPercent", e => e.PercentageGlazing, (e, v) => e.PercentageGlazing = v, EnergyDataSettings.CheckRangeOfPercentageGlazing),
            QF("sillHeight", SpecTypeId.Length, e => e.SillHeight, (e, v) => e.SillHeight = v, EnergyDataSettings.CheckRangeOfSillHeight),
            BoolF("isGlazingShaded", e => e.IsGlazingShaded, (e, v) => e.IsGlazingShaded = v),
            QF("shadeDepth", SpecTypeId.Length, e => e.ShadeDepth, (e, v) => e.ShadeDepth = v, EnergyDataSettings.CheckRangeOfShadeDepth),
            PercentF("skylightPercent", e => e.PercentageSkylights, (e, v) => e.PercentageSkylights = v, EnergyDataSettings.CheckRangeOfPercentageSkylights),
            QF("skylightWidth", SpecTypeId.Length, e => e.SkylightWidth, (e, v) => e.SkylightWidth = v, EnergyDataSettings.CheckRangeOfSkylightWidth),
            BoolF("dividePerimeter", e => e.DividePerimeter, (e, v) => e.DividePerimeter = v),
            QF("coreOffset", SpecTypeId.Length, e => e.CoreOffset, (e, v) => e.CoreOffset = v)
        };

        /// <summary>The document's Energy Settings element; refused for a document that has none.</summary>
        public static EnergyDataSettings Energy(Document doc)
        {
            // Callers use this instead of GetFromDocument so a missing element becomes a
            // McpException with kind NoEnergySettings rather than a null they would have to check.
            EnergyDataSettings e = EnergyDataSettings.GetFromDocument(doc);
            if (e == null) throw new McpException(-32003, "This document has no Energy Settings (a family document?).", new JObject { ["kind"] = "NoEnergySettings" });
            return e;
        }

        /// <summary>
        /// Builds the settings object: elementId first, then each EnergyFields key whose getter
        /// succeeds, then reportsFolder.
        /// </summary>
        public static JObject EnergyJson(Document doc)
        {
            EnergyDataSettings e = Energy(doc);
            JObject o = new JObject { ["elementId"] = e.Id.GetIdValue() };
            // A getter that throws or returns null leaves its key out rather than failing the
            // whole response, so the output can hold fewer keys than EnergyFields.
            foreach (EField f in EnergyFields) { try { JToken v = f.Get(doc, e); if (v != null) o[f.Key] = v; } catch { } }
            // reportsFolder has no EField entry, so it is reported here but cannot be written
            // through EnergyFields.
            try { o["reportsFolder"] = e.GetReportsFolderParsed(); } catch { }
            return o;
        }
        #endregion

        #region Load types and schedules

        /// <summary>
        /// These four parameters are reached by casting integers to BuiltInParameter. get_Parameter
        /// returns null on a type that lacks one, which ScheduleOf and InfiltrationParameter both
        /// handle.
        /// </summary>
        private const BuiltInParameter OccupancyScheduleParam = (BuiltInParameter)(-1114349);
        private const BuiltInParameter LightingScheduleParam = (BuiltInParameter)(-1114350);
        private const BuiltInParameter PowerScheduleParam = (BuiltInParameter)(-1114351);
        private const BuiltInParameter InfiltrationAirflowPerAreaParam = (BuiltInParameter)(-1114815);

        /// <summary>
        /// Shared by HasSchedules, KnownSchedules and TypeJson, so a pair added here is checked,
        /// collected and reported by all three.
        /// </summary>
        public static readonly (string Key, BuiltInParameter Bip)[] ScheduleParams =
        {
            ("occupancySchedule", OccupancyScheduleParam),
            ("lightingSchedule", LightingScheduleParam),
            ("powerSchedule", PowerScheduleParam)
        };

        /// <summary>
        /// The list order is TypeJson's key order. outdoorAirMethod is built inline because it is
        /// an enum. infiltrationAirflowPerArea goes through a parameter rather than a property, so
        /// on a type without that parameter both its get and its set throw NoSuchParameter.
        /// </summary>
        public static readonly List<TField> TypeFields = new List<TField>
        {
            TQ("heatingSetPoint", SpecTypeId.HvacTemperature, t => t.HeatingSetPoint, (t, v) => t.HeatingSetPoint = v),
            TQ("coolingSetPoint", SpecTypeId.HvacTemperature, t => t.CoolingSetPoint, (t, v) => t.CoolingSetPoint = v),
            TPct("humidificationSetPointPercent", t => t.HumidificationSetPoint, (t, v) => t.HumidificationSetPoint = v),
            TPct("dehumidificationSetPointPercent", t => t.DehumidificationSetPoint, (t, v) => t.DehumidificationSetPoint = v),
            TQ("areaPerPerson", SpecTypeId.Area, t => t.AreaPerPerson, (t, v) => t.AreaPerPerson = v),
            TQ("sensibleHeatGainPerPerson", SpecTypeId.HvacPower, t => t.SensibleHeatGainPerPerson, (t, v) => t.SensibleHeatGainPerPerson = v),
            TQ("latentHeatGainPerPerson", SpecTypeId.HvacPower, t => t.LatentHeatGainPerPerson, (t, v) => t.LatentHeatGainPerPerson = v),
            TQ("lightingLoadDensity", SpecTypeId.ElectricalPowerDensity, t => t.LightingLoadDensity, (t, v) => t.LightingLoadDensity = v),
            TQ("powerLoadDensity", SpecTypeId.ElectricalPowerDensity, t => t.PowerLoadDensity, (t, v) => t.PowerLoadDensity = v),
            TPct("plenumLightingPercent", t => t.PlenumLighting, (t, v) => t.PlenumLighting = v),
            new TField
            {
                Key = "outdoorAirMethod",
                Get = (d, t) => t.OutdoorAirFlowStandard.ToString(),
                Set = (d, t, v) => t.OutdoorAirFlowStandard = ParseEnum<OutdoorAirFlowStandard>(v, "outdoorAirMethod")
            },
            TQ("outdoorAirPerPerson", SpecTypeId.AirFlow, t => t.OutdoorAirPerPerson, (t, v) => t.OutdoorAirPerPerson = v),
            TQ("outdoorAirPerArea", SpecTypeId.AirFlowDensity, t => t.OutdoorAirPerArea, (t, v) => t.OutdoorAirPerArea = v),
            TRaw("airChangesPerHour", "ACH", t => t.AirChangesPerHour, (t, v) => t.AirChangesPerHour = v),
            TQ("infiltrationAirflowPerArea", SpecTypeId.AirFlowDensity, t => InfiltrationParameter(t).AsDouble(), (t, v) => InfiltrationParameter(t).Set(v))
        };

        /// <summary>
        /// Throws instead of returning null so the infiltration field fails with a named error on
        /// both read and write; TypeJson catches it and only drops that key.
        /// </summary>
        private static Parameter InfiltrationParameter(HVACLoadType t)
        {
            Parameter p = t.get_Parameter(InfiltrationAirflowPerAreaParam);
            if (p == null) throw new McpException(-32003, "This type has no infiltrationAirflowPerArea.", new JObject { ["kind"] = "NoSuchParameter" });
            return p;
        }

        /// <summary>
        /// The load-type version of QF: output in project units through Q and input through ParseQ,
        /// with no range check.
        /// </summary>
        private static TField TQ(string key, ForgeTypeId spec, Func<HVACLoadType, double> get, Action<HVACLoadType, double> set) => new TField
        {
            Key = key, Get = (d, t) => Q(d, spec, get(t)), Set = (d, t, v) => set(t, ParseQ(d, spec, v, key))
        };
        /// <summary>
        /// For values with no Revit spec: the number is rounded to 6 decimals and labelled with the
        /// given unit, with no conversion. Input goes through Num, so "3 ACH" is refused and only a
        /// bare 3 or "3" is accepted.
        /// </summary>
        private static TField TRaw(string key, string unit, Func<HVACLoadType, double> get, Action<HVACLoadType, double> set) => new TField
        {
            Key = key, Get = (d, t) => new JObject { ["value"] = Math.Round(get(t), 6), ["unit"] = unit }, Set = (d, t, v) => set(t, Num(v, key))
        };
        /// <summary>
        /// Stored as a fraction and shown as a percentage; PctIn limits input to 0–100, and no
        /// further Revit range check is applied.
        /// </summary>
        private static TField TPct(string key, Func<HVACLoadType, double> get, Action<HVACLoadType, double> set) => new TField
        {
            Key = key, Get = (d, t) => Pct(get(t)), Set = (d, t, v) => set(t, PctIn(v, key))
        };

        /// <summary>The schedule a load type follows through the given parameter; InvalidElementId when the parameter is missing or unreadable.</summary>
        public static ElementId ScheduleOf(HVACLoadType t, BuiltInParameter bip)
        {
            // A missing parameter and a throw from AsElementId both collapse to InvalidElementId,
            // so callers cannot tell an unset schedule from an absent one.
            try { return t.get_Parameter(bip)?.AsElementId() ?? ElementId.InvalidElementId; } catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// True only when all three schedule parameters hold an id other than InvalidElementId.
        /// Whether those ids still point at elements is not checked.
        /// </summary>
        public static bool HasSchedules(HVACLoadType t) => ScheduleParams.All(sp => ScheduleOf(t, sp.Bip) != ElementId.InvalidElementId);

        /// <summary>The schedules the model's load types use, by id, so a refused assignment names the real ones.</summary>
        public static Dictionary<long, string> KnownSchedules(Document doc)
        {
            // Keyed by the schedule's id value. The first load type that references a schedule
            // records it, and ContainsKey skips later repeats. The name is null when the id no
            // longer resolves to an element.
            var d = new Dictionary<long, string>();
            foreach (HVACLoadType t in new FilteredElementCollector(doc).OfClass(typeof(HVACLoadType)).Cast<HVACLoadType>())
                foreach (var sp in ScheduleParams)
                {
                    ElementId s = ScheduleOf(t, sp.Bip);
                    if (s == ElementId.InvalidElementId || d.ContainsKey(s.GetIdValue())) continue;
                    Element e = doc.GetElement(s);
                    // A null-named entry stays in the map, so ResolveSchedule still accepts its
                    // id, but it can never match by name and is left out of the listed names.
                    d[s.GetIdValue()] = e == null ? null : RoomToolsShared.SafeName(e);
                }
            return d;
        }

        /// <summary>
        /// A numeric token is taken as an id. It is accepted when a load type already uses that id,
        /// or when the document holds any element with it. Any other text is matched
        /// case-insensitively against the names of schedules already in use.
        /// </summary>
        public static ElementId ResolveSchedule(Document doc, JToken tok, string what)
        {
            Dictionary<long, string> known = KnownSchedules(doc);
            string s = (tok?.ToString() ?? "").Trim();
            // Because digits are always tried as an id, a schedule whose name is only digits can
            // be reached only by its id.
            if (long.TryParse(s, out long id))
            {
                if (known.ContainsKey(id) || doc.GetElement(id.MakeElementId()) != null) return id.MakeElementId();
            }
            else
            {
                // FirstOrDefault on a dictionary returns a default pair whose Value is null when
                // nothing matches. s is never null here, so entries with a null name cannot match.
                KeyValuePair<long, string> hit = known.FirstOrDefault(kv => string.Equals(kv.Value, s, StringComparison.OrdinalIgnoreCase));
                if (hit.Value != null) return hit.Key.MakeElementId();
            }
            // The error lists at most 40 of the sorted, non-null names of schedules in use.
            throw new McpException(-32602,
                $"{what}: no schedule '{s}'. Schedules in use: {string.Join("; ", McpSort.Names(known.Values.Where(v => v != null)).Take(40))}. " +
                "describe_load_settings sections ['space_types'] lists them.", new JObject { ["kind"] = "BadValue" });
        }

        /// <summary>
        /// Prefers the subclass's own name property. If reading it throws, or the type is neither
        /// subclass, Element.Name is used.
        /// </summary>
        public static string TypeName(HVACLoadType t)
        {
            try { if (t is HVACLoadSpaceType s) return s.SpaceTypeName; if (t is HVACLoadBuildingType b) return b.BuildingTypeName; }
            catch { }
            return t.Name;
        }

        /// <summary>
        /// The id key depends on the subclass: spaceTypeId for space types, buildingTypeId
        /// otherwise. A negative usedBy omits that key, and complete = false returns only id, name
        /// and usedBy.
        /// </summary>
        public static JObject TypeJson(Document doc, HVACLoadType t, bool complete, int usedBy)
        {
            bool space = t is HVACLoadSpaceType;
            var o = new JObject { [space ? "spaceTypeId" : "buildingTypeId"] = t.Id.GetIdValue(), ["name"] = TypeName(t) };
            if (usedBy >= 0) o["usedBy"] = usedBy;
            if (!complete) return o;
            // isPlenum is read only for space types, and opening time, closing time and unoccupied
            // cooling set point only for building types; each read is guarded separately.
            if (t is HVACLoadSpaceType st) { try { o["isPlenum"] = st.IsPlenum; } catch { } }
            if (t is HVACLoadBuildingType bt)
            {
                try { o["openingTime"] = bt.OpeningTime; } catch { }
                try { o["closingTime"] = bt.ClosingTime; } catch { }
                try { o["unoccupiedCoolingSetPoint"] = Q(doc, SpecTypeId.HvacTemperature, bt.UnoccupiedCoolingSetPoint); } catch { }
            }
            // A getter that throws drops only its own key, for example infiltrationAirflowPerArea
            // on a type lacking the parameter.
            foreach (TField f in TypeFields) { try { o[f.Key] = f.Get(doc, t); } catch { } }
            // Schedule keys are always written; IdName returns null for an unset schedule, so the
            // key appears with a null value.
            foreach (var sp in ScheduleParams) o[sp.Key] = IdName(doc, ScheduleOf(t, sp.Bip));
            return o;
        }
        #endregion

        #region Building constructions

        /// <summary>
        /// If fetching the id throws, id stays InvalidElementId. The cast also yields null for an
        /// element of another class, and either way the call throws NoBuildingConstruction.
        /// </summary>
        public static MEPBuildingConstruction BuildingConstruction(Document doc)
        {
            ElementId id = ElementId.InvalidElementId;
            try { id = EnergyDataSettings.GetBuildingConstructionSetElementId(doc); } catch { }
            MEPBuildingConstruction bc = doc.GetElement(id) as MEPBuildingConstruction;
            if (bc == null) throw new McpException(-32003, "This document has no building construction (Energy Settings > Building Construction).", new JObject { ["kind"] = "NoBuildingConstruction" });
            return bc;
        }

        /// <summary>A construction as {id,name,uValue,...} from Revit's thermal properties, null for none.</summary>
        public static JObject ConstructionJson(Document doc, Construction c)
        {
            // Construction.Id is a string here, so it goes into the JSON as text rather than a
            // number.
            if (c == null) return null;
            var o = new JObject { ["id"] = c.Id, ["name"] = c.Name };
            try
            {
                // Thermal data is looked up by the construction's id. The outer try means a
                // construction with no readable properties still returns its id and name.
                FamilyThermalProperties tp = FamilyThermalProperties.Find(doc, c.Id);
                if (tp != null && tp.IsValid())
                {
                    try { o["heatTransferCoefficient"] = Q(doc, SpecTypeId.HeatTransferCoefficient, tp.HeatTransferCoefficient); } catch { }
                    try { o["thermalResistance"] = Q(doc, SpecTypeId.ThermalResistance, tp.ThermalResistance); } catch { }
                    // Solar heat gain and visual transmittance are written only when greater than
                    // zero; zero or negative values are left out.
                    try { if (tp.SolarHeatGainCoefficient > 0) o["solarHeatGainCoefficient"] = Math.Round(tp.SolarHeatGainCoefficient, 4); } catch { }
                    try { if (tp.VisualLightTransmittance > 0) o["visualLightTransmittance"] = Math.Round(tp.VisualLightTransmittance, 4); } catch { }
                }
            }
            catch { }
            return o;
        }

        /// <summary>
        /// Compares each ConstructionType name with the trimmed input, case-insensitively. Unlike
        /// ParseEnum it strips no leading "k" and lists every name from Enum.GetNames, with none
        /// filtered out.
        /// </summary>
        public static ConstructionType ParseConstructionType(string s, string what)
        {
            foreach (ConstructionType ct in Enum.GetValues(typeof(ConstructionType)))
                if (string.Equals(ct.ToString(), (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return ct;
            throw new McpException(-32602,
                $"{what}: unknown construction type '{s}'. Types: {string.Join(", ", Enum.GetNames(typeof(ConstructionType)))}.", new JObject { ["kind"] = "BadValue" });
        }

        /// <summary>
        /// One slot per ConstructionType, keyed by its name. A null or empty only includes every
        /// type. options = true adds the constructions Revit offers for each slot, which can make
        /// the output much larger.
        /// </summary>
        public static JObject ConstructionSetJson(Document doc, MEPBuildingConstruction bc, bool options, ICollection<ConstructionType> only)
        {
            var o = new JObject { ["constructionSetId"] = bc.Id.GetIdValue(), ["name"] = bc.Name };
            var slots = new JObject();
            foreach (ConstructionType ct in Enum.GetValues(typeof(ConstructionType)))
            {
                if (only != null && only.Count > 0 && !only.Contains(ct)) continue;
                var slot = new JObject();
                // Each part of a slot is guarded separately, so a slot can come back as an empty
                // object while the loop carries on.
                try { slot["override"] = bc.GetBuildingConstructionOverride(ct); } catch { }
                try { slot["construction"] = ConstructionJson(doc, bc.GetBuildingConstruction(ct)); } catch { }
                if (options) { try { slot["options"] = new JArray(bc.GetConstructions(ct).Select(c => ConstructionJson(doc, c)).ToArray()); } catch { } }
                slots[ct.ToString()] = slot;
            }
            o["constructions"] = slots;
            return o;
        }

        /// <summary>A construction offered for that slot, by id or name.</summary>
        public static Construction FindConstruction(MEPBuildingConstruction bc, ConstructionType ct, string s)
        {
            // Id is matched before name, both case-insensitively. A string equal to one
            // construction's id and another's name selects the first.
            var all = bc.GetConstructions(ct).ToList();
            s = (s ?? "").Trim();
            Construction c = all.FirstOrDefault(x => string.Equals(x.Id, s, StringComparison.OrdinalIgnoreCase))
                          ?? all.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
            // The error lists the first 40 offered names in Revit's order, not sorted.
            if (c == null) throw new McpException(-32602,
                $"constructions.{ct}: no construction '{s}'. Choices: {string.Join("; ", all.Select(x => x.Name).Take(40))}. " +
                "describe_load_settings sections ['constructions'] includeOptions:true lists them with U-values.", new JObject { ["kind"] = "BadValue" });
            return c;
        }
        #endregion

        #region Mechanical zone equipment

        /// <summary>
        /// Reads the equipment data inside a using block so it is disposed, adds each loop only
        /// when IdName finds one set, and appends a space list when the caller passes one.
        /// </summary>
        public static JObject ZoneEquipmentJson(Document doc, ZoneEquipment z, IEnumerable<Autodesk.Revit.DB.Mechanical.Space> spaces = null)
        {
            var o = new JObject { ["zoneEquipmentId"] = z.Id.GetIdValue(), ["name"] = z.Name };
            try
            {
                // One try covers the whole block, so a throw partway through keeps the keys
                // already written and skips the rest, including dataComplete.
                using (ZoneEquipmentData d = z.GetZoneEquipmentData())
                {
                    o["equipmentType"] = d.EquipmentType.ToString();
                    o["behavior"] = d.EquipmentBehavior.ToString();
                    o["heatingCoilType"] = d.HeatingCoilType.ToString();
                    o["coolingCoilType"] = d.CoolingCoilType.ToString();
                    var air = IdName(doc, d.AirSystemId);
                    if (air != null) o["airSystem"] = air;
                    var hhw = IdName(doc, d.HotWaterLoopId);
                    if (hhw != null) o["hotWaterLoop"] = hhw;
                    var chw = IdName(doc, d.ChilledWaterLoopId);
                    if (chw != null) o["chilledWaterLoop"] = chw;
                    var cw = IdName(doc, d.CondenserWaterLoopId);
                    if (cw != null) o["condenserWaterLoop"] = cw;
                    var vrf = IdName(doc, d.VRFLoopId);
                    if (vrf != null) o["vrfLoop"] = vrf;
                    o["dataComplete"] = d.IsDataCompleted();
                }
            }
            catch { }
            // spaceCount and spaces appear only when spaces are passed. The name comes from
            // ROOM_NAME and is null when the parameter is missing.
            if (spaces != null) { var sp = spaces.ToList(); o["spaceCount"] = sp.Count; o["spaces"] = new JArray(sp.Select(s => new JObject { ["spaceId"] = s.Id.GetIdValue(), ["name"] = s.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(), ["number"] = s.Number }).ToArray()); }
            return o;
        }

        /// <summary>Each space's id to its analytical space's id, built in one pass over the main EnergyAnalysisDetailModel (empty when no analytical
        /// model exists): EnergyAnalysisSpace.CADObjectUniqueId is the UniqueId of the space it was made from.</summary>
        public static Dictionary<long, ElementId> AnalyticalSpaceIds(Document doc)
        {
            // Starts empty and is returned as is when there is no main analytical model or
            // anything throws.
            var d = new Dictionary<long, ElementId>();
            try
            {
                EnergyAnalysisDetailModel em = EnergyAnalysisDetailModel.GetMainEnergyAnalysisDetailModel(doc);
                if (em == null) return d;
                // UniqueId to id for every MEP space, built once before the loop so each
                // analytical space is matched with a single lookup.
                Dictionary<string, long> ofUid = AllSpaces(doc).ToDictionary(s => s.UniqueId, s => s.Id.GetIdValue());
                foreach (EnergyAnalysisSpace an in em.GetAnalyticalSpaces())
                {
                    string uid = null;
                    try { uid = an.CADObjectUniqueId; } catch { }
                    // Analytical spaces whose CADObjectUniqueId cannot be read, or matches no
                    // current space, are skipped.
                    if (uid != null && ofUid.TryGetValue(uid, out long spaceId)) d[spaceId] = an.Id;
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Asks for the zone equipment tied to the space itself, then falls back to its analytical
        /// space. The result may be null when both lookups fail or no analytical space is mapped.
        /// </summary>
        public static ISet<ElementId> EquipmentOf(Document doc, Autodesk.Revit.DB.Mechanical.Space s, Dictionary<long, ElementId> analytical)
        {
            ISet<ElementId> eq = null;
            try { eq = ZoneEquipment.GetAssociatedZoneEquipment(doc, s.Id); } catch { }
            // The fallback runs only when the direct lookup gave nothing, so direct associations
            // take precedence.
            if ((eq == null || eq.Count == 0) && analytical != null && analytical.TryGetValue(s.Id.GetIdValue(), out ElementId an))
                try { eq = ZoneEquipment.GetAssociatedZoneEquipment(doc, an); } catch { }
            return eq;
        }

        /// <summary>
        /// Inverts the association into equipment id to spaces. A space tied to several pieces of
        /// equipment appears in each of their lists.
        /// </summary>
        public static Dictionary<long, List<Autodesk.Revit.DB.Mechanical.Space>> SpacesByEquipment(Document doc)
        {
            var d = new Dictionary<long, List<Autodesk.Revit.DB.Mechanical.Space>>();
            // The analytical map is built once here and shared by every EquipmentOf call, instead
            // of walking the analytical model for each space.
            Dictionary<long, ElementId> analytical = AnalyticalSpaceIds(doc);
            foreach (Autodesk.Revit.DB.Mechanical.Space s in AllSpaces(doc))
            {
                ISet<ElementId> eq = EquipmentOf(doc, s, analytical);
                if (eq == null) continue;
                foreach (ElementId e in eq)
                {
                    // Each list is created the first time its equipment id is seen.
                    if (!d.TryGetValue(e.GetIdValue(), out List<Autodesk.Revit.DB.Mechanical.Space> l)) d[e.GetIdValue()] = l = new List<Autodesk.Revit.DB.Mechanical.Space>();
                    l.Add(s);
                }
            }
            return d;
        }

        /// <summary>An analytical system with its air-system or water-loop data.</summary>
        public static JObject AnalyticalSystemJson(Document doc, Autodesk.Revit.DB.Mechanical.MEPAnalyticalSystem a)
        {
            // Domains other than AirSystem and WaterLoop get only id, name and domain.
            var o = new JObject { ["analyticalSystemId"] = a.Id.GetIdValue(), ["name"] = a.Name, ["domain"] = a.AnalyticalSystemDomain.ToString() };
            try
            {
                // One try covers both branches, so a failing read keeps the keys already written.
                if (a.AnalyticalSystemDomain == Autodesk.Revit.DB.Mechanical.AnalyticalSystemDomain.AirSystem)
                    using (AirSystemData d = a.GetAirSystemData())
                    {
                        o["fanType"] = d.AirFanType.ToString();
                        o["coolingCoilType"] = d.CoolingCoilType.ToString();
                        o["heatingCoilType"] = d.HeatingCoilType.ToString();
                        o["preheatCoilType"] = d.PreheatCoilType.ToString();
                        o["heatExchangerType"] = d.HeatExchangerType.ToString();
                        var chw = IdName(doc, d.ChilledWaterLoopId);
                        if (chw != null) o["chilledWaterLoop"] = chw;
                        var hhw = IdName(doc, d.HeatingHotWaterLoopId);
                        if (hhw != null) o["heatingHotWaterLoop"] = hhw;
                        var phhw = IdName(doc, d.PreheatHotWaterLoopId);
                        if (phhw != null) o["preheatHotWaterLoop"] = phhw;
                    }
                else if (a.AnalyticalSystemDomain == Autodesk.Revit.DB.Mechanical.AnalyticalSystemDomain.WaterLoop)
                    using (WaterLoopData d = a.GetWaterLoopData())
                    {
                        o["loopType"] = d.WaterLoopType.ToString();
                        o["chillerType"] = d.ChillerType.ToString();
                        var cw = IdName(doc, d.CondenserWaterLoopId);
                        if (cw != null) o["condenserWaterLoop"] = cw;
                    }
            }
            catch { }
            return o;
        }
        #endregion

        #region Completeness checks

        /// <summary>The problems a load calculation would hit: volume computation, unenclosed or unplaced spaces, space types without
        /// schedules and a missing building type; the site location and analysis mode are reported alongside.</summary>
        public static JObject Checks(Document doc)
        {
            // Builds counts and issue strings. Each issue names a follow-up operation, and
            // issueCount always equals the length of issues.
            var issues = new JArray();
            var o = new JObject();
            bool vols = false;
            // If the setting cannot be read, vols stays false and the areas-only issue is
            // reported.
            try { vols = AreaVolumeSettings.GetAreaVolumeSettings(doc).ComputeVolumes; } catch { }
            o["computeVolumes"] = vols;
            if (!vols) issues.Add("Area and Volume Computations is set to areas only: Revit's loads need volumes. Fix: edit_project_settings op area_volume computeVolumes:true.");
            List<Autodesk.Revit.DB.Mechanical.Space> spaces = AllSpaces(doc);
            // placed = spaces with a Location; enclosed = placed spaces with area > 0; noVol =
            // enclosed spaces whose volume is not > 0. Example: 10 spaces, 8 placed and 6 enclosed
            // give "2 not enclosed" and "2 not placed".
            int placed = spaces.Count(s => s.Location != null), enclosed = spaces.Count(s => s.Location != null && s.Area > 0), noVol = spaces.Count(s => s.Location != null && s.Area > 0 && !(s.Volume > 0));
            o["spaceCount"] = spaces.Count; o["enclosedSpaceCount"] = enclosed;
            if (spaces.Count == 0) issues.Add("The model has no MEP spaces; loads are calculated on spaces. Fix: create_spaces.");
            if (placed - enclosed > 0) issues.Add($"{placed - enclosed} space(s) are not enclosed (area 0) and get no load. Check Room Bounding on linked models (manage_links) or add space separation lines.");
            if (spaces.Count - placed > 0) issues.Add($"{spaces.Count - placed} space(s) are not placed (unplaced spaces in schedules).");
            // Reported only when volumes are computed, so it does not repeat the areas-only issue.
            if (vols && noVol > 0) issues.Add($"{noVol} enclosed space(s) have no volume: check their upper limit / limit offset.");

            // every schedule must be assigned on the space's type
            int unscheduled = spaces.Count(s =>
            {
                // A space whose type cannot be read or is not an HVACLoadType counts as scheduled.
                // Unplaced spaces are counted too.
                try { if (doc.GetElement(s.SpaceTypeId) is HVACLoadType t) return !HasSchedules(t); }
                catch { }
                return false;
            });
            if (unscheduled > 0) issues.Add($"{unscheduled} space(s) use a space type with no occupancy / lighting / power schedule; Systems Analysis fails on them. Fix: edit_load_settings op space_type occupancySchedule / lightingSchedule / powerSchedule.");

            SiteLocation site;
            // Site angles are converted from radians to degrees; a latitude of π/4 gives 45. If
            // any read throws, location is left out.
            try { site = doc.SiteLocation; o["location"] = new JObject { ["placeName"] = site.PlaceName, ["weatherStation"] = site.WeatherStationName, ["latitudeDegrees"] = Math.Round(site.Latitude * 180 / Math.PI, 6), ["longitudeDegrees"] = Math.Round(site.Longitude * 180 / Math.PI, 6) }; } catch { }
            EnergyDataSettings energy;
            // The building-type issue and analysisMode depend on Energy succeeding; a document
            // without Energy Settings gets neither, and no issue says so.
            try { energy = Energy(doc); o["analysisMode"] = energy.AnalysisType.ToString(); if (energy.BuildingTypeId == null || energy.BuildingTypeId == ElementId.InvalidElementId) issues.Add("No building type is set in Energy Settings. Fix: edit_load_settings op energy_settings buildingType."); } catch { }

            o["issueCount"] = issues.Count;
            o["issues"] = issues;
            // The note is added only when the issue list is empty.
            if (issues.Count == 0) o["note"] = "No problems found. Weather design temperatures are not readable through Revit's API: check them in Manage > Location > Weather.";
            return o;
        }
        #endregion
    }
}
