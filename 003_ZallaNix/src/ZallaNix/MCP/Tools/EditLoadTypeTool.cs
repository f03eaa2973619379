/*
 * Creates, edits or deletes Revit HVAC load space types and building types from a JSON argument
 * object, with both public entry points sharing one generic routine. Arguments that need no
 * document are checked first. The rest runs through RevitDispatcher, which resolves the target
 * document and the spaces to assign, then makes every change inside one McpWriteScope write.
 * Create can copy fields, schedules and building hours from a duplicateFrom type, while edit and
 * delete find the type by id or name and snapshot it first. After the shared edit steps the
 * document is regenerated, and a before/after JSON report is returned, with a warning when
 * schedules are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Gestion des types d'espace / de bâtiment (<c>create</c> / <c>edit</c> / <c>delete</c>) : nom, champs
    /// du type, horaires, et pour les <c>building_type</c> les heures d'ouverture/fermeture & la consigne de nuit.
    ///
    /// <c>assignSpaceIds</c> : sur un <c>space_type</c>, rattache aussi des espaces a ce type.
    ///
    /// Transaction unique (<see cref="McpWriteScope"/>).
    /// </summary>
    internal static class EditLoadTypeTool
    {
        /// <summary>
        /// The two entry points differ only in the concrete type and in the noun used in the
        /// transaction name and error messages.
        /// </summary>
        public static Task<JToken> BuildingAsync(JObject args) => Run<HVACLoadBuildingType>(args, "building type");
        public static Task<JToken> SpaceAsync(JObject args) => Run<HVACLoadSpaceType>(args, "space type");

        /// <summary>
        /// Action and assignSpaceIds are checked here, before dispatch, so a malformed request
        /// fails without reaching the Revit side.
        /// </summary>
        private static Task<JToken> Run<T>(JObject args, string noun) where T : HVACLoadType
        {
            args = args ?? new JObject();
            // A missing action becomes an empty string and fails the check below; case and
            // surrounding spaces are ignored, so " Edit " counts as "edit".
            string action = (args.Value<string>("action") ?? "").Trim().ToLowerInvariant();
            if (action != "create" && action != "edit" && action != "delete")
                throw new McpException(-32602, "action is required: 'create', 'edit' or 'delete'.");
            bool isSpace = typeof(T) == typeof(HVACLoadSpaceType);
            string idKey = isSpace ? "spaceTypeId" : "buildingTypeId";
            // If assignSpaceIds is absent or not an array, the list stays empty and no assignment
            // is made.
            List<long> assign = args["assignSpaceIds"] is JArray asA
                ? asA.Select(x => x.Value<long>()).ToList() : new List<long>();
            if (assign.Count > 0 && !isSpace)
                throw new McpException(-32602, "assignSpaceIds is for op space_type.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // Duplicate ids are collapsed, and each remaining id is resolved through
                // RequireSpace before the write scope opens.
                var spaces = assign.Distinct().Select(id => LoadShared.RequireSpace(doc, id, "assignSpaceIds entry")).ToList();

                return McpWriteScope.Write(uiapp, doc, "Edit " + noun, () =>
                {
                    T t;
                    JObject before = null;

                    if (action == "create")
                    {
                        string name = args.Value<string>("name")?.Trim();
                        if (string.IsNullOrEmpty(name))
                            throw new McpException(-32602, $"name is required to create a {noun}.");
                        // Uniqueness is checked against the concrete type being created.
                        bool unique = isSpace ? HVACLoadSpaceType.IsNameUnique(doc, name) : HVACLoadBuildingType.IsNameUnique(doc, name);
                        if (!unique)
                            throw new McpException(-32602, $"A {noun} named '{name}' already exists; edit it (action 'edit').",
                                new JObject { ["kind"] = "NameTaken" });
                        // The cast through HVACLoadType is needed because the two Create calls
                        // return different types in one conditional.
                        t = (T)(isSpace ? (HVACLoadType)HVACLoadSpaceType.Create(doc, name)
                                        : HVACLoadBuildingType.Create(doc, name));

                        // Copie les champs, horaires et reglages d'un type existant
                        if (args["duplicateFrom"] != null)
                        {
                            T src = LoadShared.Resolve<T>(doc, args["duplicateFrom"], "duplicateFrom",
                                x => LoadShared.TypeName(x));
                            // 1) champs du type
                            foreach (LoadShared.TField f in LoadShared.TypeFields)
                            {
                                // Each field is copied in its own try, so one failing field is
                                // skipped silently and the rest are still copied.
                                try
                                {
                                    JToken v = f.Get(doc, src);
                                    // When Get returns an object, only its "value" member is
                                    // passed to Set.
                                    f.Set(doc, t, v is JObject _v ? _v["value"] : v);
                                }
                                catch { }
                            }
                            // 2) horaires
                            foreach (var sp in LoadShared.ScheduleParams)
                            {
                                // If the new type has no such parameter, the null-conditional
                                // skips it instead of failing.
                                try { t.get_Parameter(sp.Bip)?.Set(LoadShared.ScheduleOf(src, sp.Bip)); }
                                catch { }
                            }
                            // 3) specifiquement building type : plage d'occupation + consigne de nuit
                            if (src is HVACLoadBuildingType bSrc && t is HVACLoadBuildingType bDst)
                            {
                                // All three assignments share one try, so if an earlier assignment
                                // throws, the later ones are skipped.
                                try
                                {
                                    bDst.OpeningTime = bSrc.OpeningTime;
                                    bDst.ClosingTime = bSrc.ClosingTime;
                                    bDst.UnoccupiedCoolingSetPoint = bSrc.UnoccupiedCoolingSetPoint;
                                }
                                catch { }
                            }
                        }
                    }
                    else
                    {
                        // The id key takes precedence over name, and the label passed to Resolve
                        // names whichever key was used.
                        var id = args[idKey] ?? args["name"]
                            ?? throw new McpException(-32602, $"{idKey} or name picks the {noun}.");
                        t = LoadShared.Resolve<T>(doc, id, args[idKey] != null ? idKey : "name",
                            x => LoadShared.TypeName(x));
                        // Snapshot taken before any change. It becomes "before" in the edit result
                        // and the payload of "deleted".
                        before = LoadShared.TypeJson(doc, t, complete: true, usedBy: -1);
                    }

                    if (action == "delete")
                    {
                        // Deletion is refused with -32003 and kind InUse while any space, or the
                        // Energy Settings, still refers to the type.
                        if (isSpace && LoadShared.AllSpaces(doc).Any(s => s.SpaceTypeId == t.Id))
                            throw new McpException(-32003, "Spaces use this space type; assign them another one first (assignSpaceIds on op space_type).",
                                new JObject { ["kind"] = "InUse" });
                        if (!isSpace && LoadShared.Energy(doc).BuildingTypeId == t.Id)
                            throw new McpException(-32003, "Energy Settings uses this building type; pick another first (op energy_settings buildingType).",
                                new JObject { ["kind"] = "InUse" });
                        // Delete returns here, so newName, field values, schedules and space
                        // assignments are not applied on delete.
                        doc.Delete(t.Id);
                        return new JObject { ["deleted"] = before };
                    }

                    // A missing or blank newName leaves the name unchanged.
                    string newName = args.Value<string>("newName")?.Trim();
                    if (!string.IsNullOrEmpty(newName))
                    {
                        if (t is HVACLoadSpaceType ss) ss.SpaceTypeName = newName;
                        else if (t is HVACLoadBuildingType bb) bb.BuildingTypeName = newName;
                    }
                    // Only keys present in args are applied, so an edit is partial. On create this
                    // runs after the duplicateFrom copy, so explicit values override copied ones.
                    foreach (var f in LoadShared.TypeFields)
                        if (args[f.Key] != null) f.Set(doc, t, args[f.Key]);
                    foreach (var sp in LoadShared.ScheduleParams)
                        if (args[sp.Key] != null)
                        {
                            // Unlike the silent skip in the duplicateFrom copy, a missing schedule
                            // parameter is an error here.
                            var p = t.get_Parameter(sp.Bip)
                                ?? throw new McpException(-32003, $"This {noun} has no {sp.Key}.", new JObject { ["kind"] = "NoSuchParameter" });
                            p.Set(LoadShared.ResolveSchedule(doc, args[sp.Key], sp.Key));
                        }

                    if (t is HVACLoadBuildingType b)
                    {
                        if (args["openingTime"] != null) b.OpeningTime = Time(args["openingTime"], "openingTime");
                        if (args["closingTime"] != null)
                            b.ClosingTime = Time(args["closingTime"], "closingTime");
                        if (args["unoccupiedCoolingSetPoint"] != null)
                            b.UnoccupiedCoolingSetPoint = LoadShared.ParseQ(doc, SpecTypeId.HvacTemperature,
                                args["unoccupiedCoolingSetPoint"], "unoccupiedCoolingSetPoint");
                    }

                    // Spaces are assigned after all type edits, and Regenerate runs before the
                    // "after" snapshot so that the snapshot reflects the changes.
                    foreach (var s in spaces) s.SpaceTypeId = t.Id;
                    doc.Regenerate();

                    var after = LoadShared.TypeJson(doc, t, complete: true, usedBy: -1);
                    var ret = new JObject();
                    // A created type has no "before", so the result carries created = true in its
                    // place.
                    if (action == "create") ret["created"] = true; else ret["before"] = before;
                    ret["after"] = after;
                    // The type is saved either way; the warning only reports that it lacks
                    // schedules.
                    if (!LoadShared.HasSchedules(t))
                        ret["warning"] = "This type has no occupancy / lighting / power schedule: Systems "
                            + "Analysis fails on any space using it (EnergyPlus: missing schedule_name). "
                            + "Set occupancySchedule, lightingSchedule and powerSchedule, or create it with duplicateFrom.";
                    // Ids are reported after Distinct, so each assigned space appears once.
                    if (spaces.Count > 0) ret["assignedSpaceIds"] = new JArray(spaces.Select(s => (object)s.Id.GetIdValue()).ToArray());
                    return ret;
                });
            });
        }

        /// <summary>
        /// Normalizes a time token to zero-padded HH:MM and rejects anything Revit would refuse.
        /// </summary>
        private static string Time(JToken tok, string what)
        {
            string s = tok.ToString().Trim();
            // Hours 0–23 with an optional leading zero, and minutes as exactly two digits from 00
            // to 59. "24:00" and "7:5" do not match.
            var m = Regex.Match(s, @"^([01]?\d|2[0-3]):([0-5]\d)$");
            if (!m.Success)
                throw new McpException(-32602, what + ": '" + s + "' is not a 24-hour time 'HH:MM' (e.g. '07:00', '18:30').",
                    new JObject { ["kind"] = "BadValue" });
            // The hour is re-padded, so "7:05" becomes "07:05". The minutes are kept as matched.
            s = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture)
                + ":" + m.Groups[2].Value;
            // The string passed the format check above but still goes through Revit's own validity
            // test before use.
            if (!HVACLoadBuildingType.IsValidTime(s))
                throw new McpException(-32602, what + ": Revit refuses '" + s + "'.", new JObject { ["kind"] = "BadValue" });
            return s;
        }
    }
}
