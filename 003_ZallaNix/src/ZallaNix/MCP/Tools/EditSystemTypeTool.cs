/*
 * Handles one request that edits an existing MEP system type, duplicates one under a new name, or
 * creates a new duct or piping type from a classification. ExecuteAsync parses and checks every
 * argument before touching Revit, so malformed input fails before any write scope opens. The model
 * work then runs through RevitDispatcher inside McpWriteScope.Write. There the target type is
 * found or made, each supplied setting is applied in turn, and the document is regenerated.
 * SystemTypeJson reports the result, with a before snapshot only when an existing type was edited.
 * Bad arguments raise McpException -32602, and names Revit rejects raise -32003.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    internal static class EditSystemTypeTool
    {
        /// <summary>
        /// Classifications created as MechanicalSystemType; any other parsed classification goes to
        /// PipingSystemType.Create.
        /// </summary>
        private static readonly MEPSystemClassification[] DuctClasses =
        {
            MEPSystemClassification.SupplyAir, MEPSystemClassification.ReturnAir,
            MEPSystemClassification.ExhaustAir, MEPSystemClassification.OtherAir,
        };

        // ------------------------------------------------------------ edit / duplicate / create --

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(-32602, "request is required.");

            // One target style per call, and they are not interchangeable: editing a type the project
            // already has is a different act from copying its defaults into a new one.
            long? typeId = args.Value<long?>("systemTypeId");
            long? fromId = args.Value<long?>("duplicateFromSystemTypeId");
            string classification = args.Value<string>("classification");

            // Counts the selectors given. For example, systemTypeId plus classification gives 2
            // and is refused, as is passing none (0); an empty classification string still counts
            // as given.
            int how = (typeId.HasValue ? 1 : 0) + (fromId.HasValue ? 1 : 0) + (classification != null ? 1 : 0);
            if (how != 1)
            {
                throw new McpException(-32602,
                    "Pass exactly one of: systemTypeId (edit it), duplicateFromSystemTypeId + name " +
                    "(a copy of it), or classification + name (a new one).");
            }

            string name = args.Value<string>("name");
            // Only editing may omit name. For duplicate and create, the trimmed name becomes the
            // new type's name; when editing, a non-blank name renames the type.
            if (typeId == null && string.IsNullOrWhiteSpace(name))
                throw new McpException(-32602, "name is required when making a new system type.");

            // cls keeps its default unless classification was supplied, and it is read only on the
            // create path, where classification is the single selector.
            MEPSystemClassification cls = default(MEPSystemClassification);
            // Parsing ignores case, so "supplyair" matches SupplyAir.
            if (classification != null &&
                !Enum.TryParse(classification, true, out cls))
            {
                throw new McpException(-32602,
                    $"Unknown classification '{classification}'. Piping: SupplyHydronic, ReturnHydronic, " +
                    "DomesticHotWater, DomesticColdWater, Sanitary, Vent, OtherPipe, FireProtectWet, " +
                    "FireProtectDry, FireProtectPreaction, FireProtectOther; duct: SupplyAir, ReturnAir, " +
                    "ExhaustAir, OtherAir.");
            }

            string abbreviation = args.Value<string>("abbreviation");
            long? fluidTypeId = args.Value<long?>("fluidTypeId");
            double? fluidTemp = MepSettingsShared.ReadTemperature(args, "fluidTemperature");
            string lineColour = args.Value<string>("lineColor");
            int? lineWeight = args.Value<int?>("lineWeight");
            string linePattern = args.Value<string>("linePattern");
            long? materialId = args.Value<long?>("materialId");
            string calcLevel = args.Value<string>("calculationLevel");

            Color color = null;
            if (lineColour != null)
            {
                // Accepts the value with or without a leading '#' and surrounding spaces, so "
                // #FF8000 " becomes FF8000. Exactly six hex digits are required, so a short form
                // like "F00" is refused.
                string h = lineColour.Trim().TrimStart('#');
                if (h.Length != 6 || !int.TryParse(h,
                        System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                    throw new McpException(-32602, "lineColor must be a hex colour like '#FF0000'.");
                // Splits the 24-bit value into bytes: FF8000 parses to rgb = 16744448, giving red
                // 255, green 128 and blue 0.
                color = new Color((byte)(rgb >> 16), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
            }

            if (lineWeight != null && (lineWeight < 1 || lineWeight > 16))
                throw new McpException(-32602, "lineWeight must be 1–16.");

            // level stays None unless parsed, but it is assigned to the type only when
            // calculationLevel was supplied; parsing ignores case.
            SystemCalculationLevel level = SystemCalculationLevel.None;
            if (calcLevel != null && !Enum.TryParse(calcLevel, true, out level))
                throw new McpException(-32602, "calculationLevel must be All, Flow, Volume, Performance or None.");

            // Everything above ran without the model. From here, all steps run in one write scope,
            // so a later refusal (such as a bad fluid temperature) is thrown inside it after
            // earlier setters in this callback have already run.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                Document doc = DocumentTarget.Resolve(uiapp, args).Document;

                return McpWriteScope.Write(uiapp, doc, "Edit system type", () =>
                {
                    MEPSystemType t;
                    // created starts true and is cleared only on the edit path, so both duplicate
                    // and create report created = true.
                    bool created = true;
                    JObject before = null;

                    if (typeId != null)
                    {
                        t = MepSettingsShared.Require<MEPSystemType>(doc, typeId.Value, "systemTypeId",
                            "list_piping_types / list_duct_types");
                        created = false;
                    }
                    else if (fromId != null)
                    {
                        var src = MepSettingsShared.Require<MEPSystemType>(doc, fromId.Value,
                            "duplicateFromSystemTypeId", "list_piping_types / list_duct_types");
                        t = (MEPSystemType)Duplicate(src, name);
                    }
                    else
                    {
                        try
                        {
                            // Duct classifications go to MechanicalSystemType.Create and all
                            // others to PipingSystemType.Create. A name Revit refuses is reported
                            // as NameRejected.
                            t = DuctClasses.Contains(cls)
                                ? (MEPSystemType)MechanicalSystemType.Create(doc, cls, name.Trim())
                                : PipingSystemType.Create(doc, cls, name.Trim());
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                        {
                            throw new McpException(-32003, "Revit would not create the system type: " + ex.Message,
                                new JObject { ["kind"] = "NameRejected" });
                        }
                    }

                    // The before snapshot is taken only for edits and before any setter runs, so
                    // it shows the type as it was.
                    if (!created)
                        before = SystemTypeJson(doc, t);

                    // Shared.

                    if (!created && !string.IsNullOrWhiteSpace(name)) CurveTypeRename(t, name);
                    // The line above renames only on the edit path, since a new type already
                    // carries the name. A null abbreviation leaves the value alone, while an empty
                    // string is passed through to the type.
                    if (abbreviation != null) t.Abbreviation = abbreviation;

                    // Piping-only. Asking for them on a duct type is refused rather than ignored.

                    if (fluidTypeId != null || fluidTemp != null)
                    {
                        // On a duct type this throws before any piping property is touched, though
                        // the rename and abbreviation above have already been applied.
                        var pt = t as PipingSystemType;
                        if (pt == null)
                            throw new McpException(-32602,
                                "fluidTypeId / fluidTemperature are for piping system types.",
                                new JObject { ["kind"] = "NotAPipingSystemType" });

                        // The fluid is set first so the lookup below reads the newly chosen fluid,
                        // and the temperature is checked against it rather than the old one.
                        if (fluidTypeId != null)
                            pt.FluidType = MepSettingsShared
                                .Require<FluidType>(doc, fluidTypeId.Value, "fluidTypeId", "list_fluid_types").Id;

                        // fluid is null when the type has no fluid; then neither snapping nor the
                        // row check happens.
                        var fluid = doc.GetElement(pt.FluidType) as FluidType;
                        if (fluid != null && fluidTemp != null)
                            fluidTemp = MepSettingsShared.SnapToRow(fluid, fluidTemp.Value);

                        // Only worth checking when the fluid is: a project can use a type that has no
                        // fluid at all, and then there is nothing to check the value against.
                        double v = fluidTemp ?? pt.FluidTemperature;
                        // v is the requested temperature after snapping, or the type's current one
                        // when only the fluid changed. Switching fluid is therefore also refused
                        // when the existing temperature has no row in the new fluid.
                        if (fluid != null && fluid.GetTemperature(v) == null)
                        {
                            var rows = new List<double>();
                            // The row list only feeds the message, so an enumeration failure
                            // leaves it empty and the message shows "(none)".
                            try { foreach (FluidTemperature ft in fluid) rows.Add(ft.Temperature); } catch { }

                            throw new McpException(-32602,
                                $"Fluid '{fluid.Name}' has no row at {Q(v)}, and Revit would quietly use another " +
                                $"of its temperatures. Its rows are: " +
                                (rows.Count == 0 ? "(none)"
                                    : string.Join(", ", rows.OrderBy(x => x).Select(Q))) +
                                ". Pick one, or add the temperature first with edit_mep_settings op fluid_type " +
                                "addTemperatures.",
                                new JObject { ["kind"] = "TemperatureNotInFluid" });
                        }

                        // Written only after the row check has passed.
                        if (fluidTemp != null) pt.FluidTemperature = fluidTemp.Value;
                    }

                    if (color != null) t.LineColor = color;
                    if (lineWeight != null) t.LineWeight = lineWeight.Value;

                    if (linePattern != null)
                    {
                        // "Solid", trimmed and in any case, maps to the built-in solid pattern.
                        // Other values are looked up by trimmed name, and an unknown name throws
                        // NotFound.
                        t.LinePatternId =
                            string.Equals(linePattern.Trim(), "Solid", StringComparison.OrdinalIgnoreCase)
                                ? LinePatternElement.GetSolidPatternId()
                                : (LinePatternElement.GetLinePatternElementByName(doc, linePattern.Trim())?.Id
                                   ?? throw new McpException(-32602,
                                       "No line pattern named '" + linePattern + "' in this project.",
                                       new JObject { ["kind"] = "NotFound" }));
                    }

                    // Require resolves the id as a Material; its last argument names the query
                    // that lists valid ids.
                    if (materialId != null)
                        t.MaterialId = MepSettingsShared.Require<Material>(doc, materialId.Value,
                            "materialId", "query_model categories=[\"OST_Materials\"]").Id;

                    if (calcLevel != null) t.CalculationLevel = level;

                    // Regenerates before the after snapshot is built, so that snapshot reads the
                    // type once the model has been updated.
                    doc.Regenerate();

                    var output = new JObject { ["created"] = created };
                    // before appears only for edits; after is always present.
                    if (before != null) output["before"] = before;
                    output["after"] = SystemTypeJson(doc, t);
                    return output;
                });
            });
        }

        /// <summary>
        /// Trims the name and turns Revit's ArgumentException into -32003 NameRejected. Duplicate
        /// and create use the same kind, so callers handle one rejection shape.
        /// </summary>
        private static ElementType Duplicate(ElementType src, string name)
        {
            try { return src.Duplicate(name.Trim()); }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                throw new McpException(-32003,
                    "Revit would not create a type named '" + name.Trim() + "': " + ex.Message,
                    new JObject { ["kind"] = "NameRejected" });
            }
        }

        /// <summary>
        /// Compares against the trimmed name first, so an unchanged name writes nothing. Any
        /// exception from the setter, not only ArgumentException, becomes NameRejected.
        /// </summary>
        private static void CurveTypeRename(ElementType t, string name)
        {
            if (t.Name == name.Trim()) return;
            try { t.Name = name.Trim(); }
            catch (Exception ex)
            {
                throw new McpException(-32003, "Revit would not rename the type to '" + name.Trim() + "': " + ex.Message,
                    new JObject { ["kind"] = "NameRejected" });
            }
        }

        // ------------------------------------------------------------------------------ shared ----

        public static JObject SystemTypeJson(Document doc, MEPSystemType t)
        {
            // Id, name, domain and classification are read directly. Each other property sits in
            // its own try block, so an unreadable one just leaves out that key instead of failing
            // the whole snapshot. Any type that is not a MechanicalSystemType is labelled piping.
            var j = new JObject
            {
                ["systemTypeId"] = t.Id.GetIdValue(),
                ["name"] = t.Name,
                ["domain"] = t is MechanicalSystemType ? "duct" : "piping",
                ["classification"] = t.SystemClassification.ToString(),
            };

            try { j["abbreviation"] = t.Abbreviation; } catch { }

            if (t is PipingSystemType pt)
            {
                try { j["fluid"] = MepSettingsShared.Ref(doc, pt.FluidType); } catch { }
                try { j["fluidTemperature"] = MepSettingsShared.Temperature(pt.FluidTemperature); } catch { }
            }

            try
            {
                var c = t.LineColor;
                // A null or invalid colour is written as JSON null; a valid one is written as
                // uppercase #RRGGBB, the same form lineColor accepts. For example, 255, 128, 0
                // gives #FF8000.
                j["lineColor"] = c != null && c.IsValid
                    ? $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}" : null;
            }
            catch { }

            try { j["lineWeight"] = t.LineWeight; } catch { }

            try
            {
                // The solid pattern is reported as the word "Solid", matching the input keyword;
                // any other pattern is reported as an element reference.
                j["linePattern"] = t.LinePatternId == LinePatternElement.GetSolidPatternId()
                    ? "Solid" : MepSettingsShared.Ref(doc, t.LinePatternId);
            }
            catch { }

            try { j["material"] = MepSettingsShared.Ref(doc, t.MaterialId); } catch { }

            try { j["calculationLevel"] = t.CalculationLevel.ToString(); } catch { }

            return j;
        }

        /// <summary>
        /// Formats a temperature for the fluid-row error message, both for the missing value and
        /// for each listed row.
        /// </summary>
        internal static string Q(double k) => MepSettingsShared.TemperatureText(k);
    }
}
