/*
 * Handles the edit_pipe_sizing_tables ops on the pipe sizing data kept in a Revit project: sizing
 * tables, load categories per system type, demand curves and fixture mappings. It also draws a
 * table into a view and saves or loads the settings as a JSON file. ExecuteAsync runs on the Revit
 * dispatcher and resolves the target document. It sends insert_schedule, save_settings and a
 * dry-run import straight to their handlers. Every other op first borrows the pipe sizing storage,
 * then reads the stored data inside one write scope, lets a single handler change that in-memory
 * object, and writes it back. Linked table drawings are refreshed afterwards and reported under
 * drawnTables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>edit_pipe_sizing_tables: creates, copies, edits and deletes the project's pipe sizing tables, load categories,
    /// demand curves and fixture mappings, draws a table in a view, and saves or loads the settings as a file.
    ///
    /// Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities.</summary>
    internal static class EditPipeSizingTablesTool
    {
        /// <summary>
        /// Error code for requests refused because of project state, such as a last table, a table
        /// in use, a missing file or locked elements. McpErrorCodes.InvalidParams is used for
        /// malformed arguments instead.
        /// </summary>
        private const int RefusedError = -32003;
        /// <summary>
        /// Error code used only when the Revit API fails while drawing a table in InsertSchedule,
        /// after its transaction group has been rolled back.
        /// </summary>
        private const int FailedError = -32000;

        /// <summary>
        /// Conversion names set_categories accepts, compared after Trim and ToLowerInvariant, so a
        /// caller's "waterDemand" matches "waterdemand" here. Index 0 of a category list may only
        /// use "none". "waterdemand" is also refused while the water demand calculator flag is off.
        /// </summary>
        private static readonly string[] Conversions = { "none", "multiplier", "lookup", "hunter", "waterdemand" };

        /// <summary>
        /// Entry point for every op. Only the null check runs on the calling thread; the rest runs
        /// in the RevitDispatcher.RunAsync callback, which gets the UIApplication. An unrecognised
        /// op is only rejected inside the write scope's switch, after the borrow check, so on a
        /// project with locked sizing data it is refused as locked first.
        /// </summary>
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            // Every op reads args, starting with DocumentTarget.Resolve, so a missing request
            // object is rejected before any Revit work is queued.
            if (args == null)
                throw new McpException(McpErrorCodes.InvalidParams, "request is required.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The args choose which open document the op works on; doc is the one every
                // handler below reads and, where it writes, writes.
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;

                // insert_schedule reads the data, borrows and opens its own transactions, because
                // it creates drawing elements, so it bypasses the shared write scope below.
                if (op == "insert_schedule")
                    return InsertSchedule(uiapp, uidoc, args);
                // Saving settings only reads the project and writes a file, so it needs no borrow
                // and no transaction.
                if (op == "save_settings")
                    return ExportSettings(doc, args);

                // A dry-run import changes only a clone of freshly read data and never writes, so
                // it is answered before the borrow check. A real import falls through to the
                // locked write path below.
                if (op == "import_settings" && args.Value<bool?>("dryRun") == true)
                    return ImportSettings(doc, PipeSizingShared.Read(doc), args, dryRun: true);

                // Borrowing the pipe sizing storage happens before any transaction. Anything
                // another user holds comes back as a Locked entry, and the op is refused with what
                // would make it editable instead of failing part way through the write.
                List<PipeSizingBorrow.Locked> locked = ProjectData.BorrowPipeSizing(doc);
                if (locked.Count > 0)
                    throw PipeSizingBorrow.ToolRefusal("Edit pipe sizing tables", locked);

                // When set_categories asks to rename values in families, the family elements the
                // rename plan would touch are borrowed as well, still before anything is written.
                // The Values of Borrow's result are the entries that couldn't be borrowed.
                if (op == "set_categories" && args.Value<bool?>("renameValuesInFamilies") == true)
                {
                    List<PipeSizingBorrow.Locked> renamerLocked =
                        PipeSizingBorrow.Borrow(doc, RenameElements(doc, args)).Values.ToList();
                    if (renamerLocked.Count > 0)
                        throw PipeSizingBorrow.ToolRefusal("Rename the families' values", renamerLocked);
                }

                // All write ops share this path: read the stored data, let one handler mutate it,
                // then write it back. A handler that throws never reaches WritePipeSizing, so a
                // refused op writes no data.
                JObject result = McpWriteScope.Write(uiapp, doc, "Edit pipe sizing tables", () =>
                {
                    // Read inside the write so the handler changes the current stored state; each
                    // handler receives this object and returns only its JSON report.
                    PipeSizingProjectData data = PipeSizingShared.Read(doc);
                    JObject r;
                    switch (op)
                    {
                        case "import_settings":
                            r = ImportSettings(doc, data, args, dryRun: false);
                            break;
                        case "create_table":
                            r = CreateTable(doc, data, args);
                            break;
                        case "copy_table":
                            r = CopyTable(doc, data, args);
                            break;
                        case "edit_table":
                            r = EditTable(doc, data, args);
                            break;
                        case "delete_table":
                            r = DeleteTable(doc, data, args);
                            break;
                        case "set_categories":
                            r = SetCategories(doc, data, args);
                            break;
                        case "delete_orphaned_categories":
                            r = DeleteOrphanedCategories(doc, data, args);
                            break;
                        case "set_fixture_mappings":
                            r = SetFixtureMappings(doc, data, args);
                            break;
                        case "set_demand_curve":
                            r = SetDemandCurve(doc, data, args);
                            break;
                        case "delete_demand_curve":
                            r = DeleteDemandCurve(doc, data, args);
                            break;
                        default:
                            // Unrecognised ops land here, inside the write scope, so nothing is
                            // written for them.
                            throw new McpException(McpErrorCodes.InvalidParams, "Unknown op '" + op + "'.");
                    }
                    // Written once, after the handler returns, so the whole op's change to the
                    // in-memory data is saved in one call.
                    ProjectData.WritePipeSizing(doc, data);
                    return r;
                });

                // Drawn sizing tables follow the data, so they are updated after the write
                // completes and the outcome is added to the result as drawnTables.
                DrawnTablesJson(result, SizingTableDrawings.Update(doc));
                return result;
            });
        }

        /// <summary>What a table change left in <paramref name="result"/> as "drawnTables": what was redrawn and removed,
        /// and any drawing that couldn't be borrowed, with what would make it editable. Nothing when there was nothing.</summary>
        internal static void DrawnTablesJson(JObject result, SizingTableDrawings.UpdateResult update)
        {
            // No key is added when update.Any is false and there is no Problem, so callers don't
            // see an empty drawnTables object.
            if (update == null || (!update.Any && update.Problem == null))
                return;
            var drawn = new JObject
            {
                ["redrawn"] = update.Redrawn,
                ["deleted"] = update.Deleted
            };
            // Each drawing that couldn't be borrowed is listed with its table, its view and the
            // JSON that PipeSizingBorrow.Json builds for its single Locked entry.
            if (update.NotUpdated.Count > 0)
            {
                drawn["notUpdated"] = new JArray(update.NotUpdated.Select(n => new JObject
                {
                    ["table"] = n.Table,
                    ["view"] = n.View,
                    ["notModifiable"] = PipeSizingBorrow.Json(new[] { n.Locked })[0]
                }).ToArray());
                // The note joins a fixed explanation with PipeSizingBorrow.WhatToDo over the locks
                // of all not-updated drawings, so one instruction covers them together.
                drawn["note"] = "These drawings couldn't be borrowed, so they are crossed out with a red X. They are redrawn the next time the project is opened or synchronized, pipes are sized, or the settings change. "
                    + PipeSizingBorrow.WhatToDo(update.NotUpdated.Select(n => n.Locked));
            }
            if (update.Problem != null)
                drawn["problem"] = update.Problem;
            result["drawnTables"] = drawn;
        }

        /// <summary>
        /// create_table: builds a table for a system type and segment with one disabled row per
        /// segment size, sorted by nominal diameter. Row patches and schedule labels from args are
        /// then applied, the table is checked and added to data. Rows come only from the segment's
        /// sizes, so row patches can only address those sizes.
        /// </summary>
        private static JObject CreateTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            PipingSystemType systemType = PipeSizingShared.RequireSystemType(doc, args);
            // segmentId is read as a nullable long so its absence throws with a pointer to
            // list_pipe_segments; Require then checks that the id is a PipeSegment in this
            // document.
            long segmentId = args.Value<long?>("segmentId") ?? throw new McpException(McpErrorCodes.InvalidParams, "segmentId is required (list_pipe_segments).");
            PipeSegment segment = MepSettingsShared.Require<PipeSegment>(doc, segmentId, "segmentId", "list_pipe_segments");
            // RequireSizeableHere runs before the table is built, with the project data as well as
            // the system type, so a refusal here adds nothing to data.
            PipeSizingShared.RequireSizeableHere(systemType, data);

            // Defaults are active true and verticalAngle 45. horizontalOnly defaults to the
            // opposite of whether the type's classification separates vertical sizing by default.
            // Every row starts with Enabled false, so a new table sizes no pipe until its rows are
            // filled in.
            var table = new SizingTableData
            {
                Id = Guid.NewGuid().ToString(),
                SystemType = PipeSizingShared.ToRef(systemType),
                Segment = PipeSizingShared.ToRef(segment),
                Active = args.Value<bool?>("active") ?? true,
                HorizontalOnly = args.Value<bool?>("horizontalOnly")
                    ?? !PipeSizingClassification.SeparateVerticalByDefault(PipeSizingShared.Classification(systemType)),
                VerticalAngle = PipeSizingShared.ReadVerticalAngle(args) ?? 45,
                Rows = segment.GetSizes().OrderBy(s => s.NominalDiameter)
                    .Select(s => new SizingRow { NominalFt = s.NominalDiameter, Enabled = false }).ToList()
            };
            // The final horizontalOnly, passed or defaulted, is checked here, so a default that
            // isn't allowed is refused as well.
            PipeSizingShared.RequireHorizontalOnlyHere(table.HorizontalOnly);
            // ReadMinDrainFraction's return value says whether the field is to be set; only then
            // is its out value stored, otherwise the table keeps its initial value.
            if (PipeSizingShared.ReadMinDrainFraction(args, systemType, out double? minDrainFraction))
                table.MinDrainFraction = minDrainFraction;
            // Null when the caller didn't pass waterDemandCalculator; ReadWaterDemandCalculator
            // throws when it is passed while the feature flag is off.
            bool? calculator = ReadWaterDemandCalculator(args);
            if (calculator.HasValue)
                table.WaterDemandCalculator = calculator.Value;

            // The new table gets a name unique among its siblings and a sort order one past their
            // highest, or 1 when there are none. Example: siblings with SortOrder 1 and 4 give 5.
            List<SizingTableData> siblings = PipeSizingShared.Siblings(data, table);
            table.Name = PipeSizingShared.UniqueName(siblings, args.Value<string>("name"), null);
            table.SortOrder = siblings.Count == 0 ? 1 : siblings.Max(s => s.SortOrder) + 1;

            // Rows are looked up by exact NominalFt because they were built from this segment's
            // sizes; First throws if a yielded nominal has no row.
            foreach (var (nominal, patch) in PipeSizingShared.ReadRows(args["rows"], segment))
                PipeSizingShared.ApplyRow(table.Rows.First(r => r.NominalFt == nominal), patch);

            // Schedule labels are applied before RequireValid, so the check sees the finished
            // table.
            PipeSizingShared.ApplySchedule(args, table);
            // Checked before Add, so a table that fails validation never enters data.Tables.
            PipeSizingShared.RequireValid(table);
            data.Tables.Add(table);

            var result = new JObject
            {
                ["created"] = true,
                ["table"] = PipeSizingShared.TableJson(doc, table, true, data)
            };
            // A table with no enabled row sizes nothing, so the result carries a note telling the
            // caller how to make sizes Standard Sizes.
            if (!table.Rows.Any(r => r.Enabled))
                result["note"] = "No size is a Standard Size yet, so the table sizes no pipe. Give sizes capacities with op edit_table rows: a size given a maxHorizontal becomes a Standard Size. Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities. Fill them from the code table the user gives, never from memory.";
            return result;
        }

        /// <summary>
        /// copy_table: makes a new table from an existing one, on the source's system type and
        /// segment unless systemTypeId or segmentId names others. Rows are rebuilt from the target
        /// segment's sizes, so the copy always lines up with that segment. Capacities are copied as
        /// plain numbers, and notes report what didn't carry over.
        /// </summary>
        private static JObject CopyTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            SizingTableData source = PipeSizingShared.RequireTable(data, args);

            // The target system type comes from systemTypeId when passed. Otherwise the source's
            // stored reference must still resolve in this project, or the copy is refused with
            // kind SystemTypeMissing.
            PipingSystemType systemType;
            if (args["systemTypeId"] != null)
                systemType = PipeSizingShared.RequireSystemType(doc, args);
            else if (PipeSizingShared.Find<PipingSystemType>(doc, source.SystemType, out _) is PipingSystemType t)
                systemType = t;
            else
                throw new McpException(RefusedError, $"The system type of \"{source.Name}\" ({source.SystemType?.Name}) is not in this project. Pass systemTypeId for the copy.",
                    new JObject { ["kind"] = "SystemTypeMissing" });

            // The segment follows the same rule: an explicit segmentId first, then the source's
            // segment, else a refusal with kind SegmentMissing.
            long? segmentId = args.Value<long?>("segmentId");
            PipeSegment segment;
            if (segmentId.HasValue)
                segment = MepSettingsShared.Require<PipeSegment>(doc, segmentId.Value, "segmentId", "list_pipe_segments");
            else if (PipeSizingShared.Find<PipeSegment>(doc, source.Segment, out _) is PipeSegment s)
                segment = s;
            else
                throw new McpException(RefusedError, $"The segment of \"{source.Name}\" ({source.Segment?.Name}) is not in this project. Pass segmentId for the copy.",
                    new JObject { ["kind"] = "SegmentMissing" });
            PipeSizingShared.RequireSizeableHere(systemType, data);

            // The target's classification decides which source settings survive the copy.
            string classification = PipeSizingShared.Classification(systemType);
            // The water demand calculator setting is copied only when the feature flag is on, the
            // source has it, and the target is domestic water.
            bool calculator = FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator);
            // The copy has a row for each size of the segment, taken from the source's row for that size if it has one.
            List<double> sizes = segment.GetSizes().Select(s => s.NominalDiameter).OrderBy(s => s).ToList();
            // MinDrainFraction is kept only when the classification string equals "Vent" exactly;
            // otherwise it is null, and a note below reports the drop.
            var table = new SizingTableData
            {
                Id = Guid.NewGuid().ToString(),
                SystemType = PipeSizingShared.ToRef(systemType),
                Segment = PipeSizingShared.ToRef(segment),
                Active = source.Active,
                HorizontalOnly = source.HorizontalOnly,
                VerticalAngle = source.VerticalAngle,
                MinDrainFraction = classification == "Vent" ? source.MinDrainFraction : null,
                WaterDemandCalculator = calculator && source.WaterDemandCalculator && PipeSizingClassification.IsDomesticWater(classification),
                Rows = sizes.Select(s =>
                {
                    // Sizes are matched within 0.0005 ft, about 0.006 in, so nearly equal
                    // diameters from another segment still find their row. Example: a source row
                    // at 0.16667 ft matches a segment size of 0.166666 ft. A size with no source
                    // row gets zero capacities and stays disabled.
                    SizingRow row = source.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - s) < 0.0005);
                    return new SizingRow
                    {
                        NominalFt = s,
                        MaxHorizontal = row?.MaxHorizontal ?? 0,
                        MaxVertical = row?.MaxVertical ?? 0,
                        Enabled = row?.Enabled ?? false,
                        NoVertical = row?.NoVertical ?? false
                    };
                }).ToList()
            };
            // The labels are copied with the title cleared. If what remains counts as default
            // (IsDefault), the copy keeps no schedule object at all.
            if (source.Schedule != null)
            {
                table.Schedule = source.Schedule.Copy();
                table.Schedule.Title = null;
                if (table.Schedule.IsDefault)
                    table.Schedule = null;
            }

            List<SizingTableData> siblings = PipeSizingShared.Siblings(data, table);
            // Without a name the copy is called "<source> - Copy", then "<source> - Copy 2", "-
            // Copy 3" and so on, skipping names a sibling has, ignoring case. Example: with "Main
            // - Copy" taken, the copy becomes "Main - Copy 2".
            string wanted = args.Value<string>("name");
            if (wanted == null)
            {
                wanted = source.Name + " - Copy";
                for (int i = 2; siblings.Any(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)); i++)
                    wanted = $"{source.Name} - Copy {i}";
            }
            // UniqueName still runs on the chosen name, so a caller-given name that clashes is
            // handled as in create_table.
            table.Name = PipeSizingShared.UniqueName(siblings, wanted, null);
            // Sort order one past the highest sibling, or 1 for the first, as in create_table.
            table.SortOrder = siblings.Count == 0 ? 1 : siblings.Max(s => s.SortOrder) + 1;

            // Checked before Add, so an invalid copy leaves data.Tables unchanged.
            PipeSizingShared.RequireValid(table);
            data.Tables.Add(table);

            var result = new JObject
            {
                ["created"] = true,
                ["copiedFrom"] = new JObject { ["tableId"] = source.Id, ["name"] = source.Name },
                ["table"] = PipeSizingShared.TableJson(doc, table, true, data)
            };
            // Notes collect everything the copy changed or dropped; the key is added only when
            // there is at least one.
            var notes = new JArray();
            // Segment sizes without a source row within the same 0.0005 ft tolerance; these were
            // created at 0 and disabled.
            List<double> unmatched = sizes.Where(s => !source.Rows.Any(r => Math.Abs(r.NominalFt - s) < 0.0005)).ToList();
            if (unmatched.Count > 0)
                notes.Add("Sizes the source has no row for, left at 0 and not Standard Sizes (never picked until filled in with op edit_table rows): " + string.Join(", ", unmatched.Select(PipeSizingShared.FormatSize)) + ".");
            // Source rows whose size isn't in the target segment were not copied; they are listed
            // in ascending nominal size.
            List<double> leftBehind = source.Rows.Where(r => !sizes.Any(s => Math.Abs(r.NominalFt - s) < 0.0005)).Select(r => r.NominalFt).OrderBy(s => s).ToList();
            if (leftBehind.Count > 0)
                notes.Add($"Source rows for sizes segment \"{segment.Name}\" doesn't have, not copied: {string.Join(", ", leftBehind.Select(PipeSizingShared.FormatSize))}.");
            // Reported only when the source had a minDrainFraction and the Vent check dropped it.
            if (source.MinDrainFraction != null && table.MinDrainFraction == null)
                notes.Add("minDrainFraction not copied: \"" + systemType.Name + "\" is not a Vent system type.");
            if (calculator && source.WaterDemandCalculator && !table.WaterDemandCalculator)
                notes.Add("waterDemandCalculator not copied: \"" + systemType.Name + "\" is not domestic water.");
            // Each side's base load unit is the name of its first load category. When the source
            // type is gone its unit can't be read. When the two differ (ignoring case and
            // surrounding spaces), the numbers are copied unchanged but stand for a different
            // load.
            PipingSystemType sourceType = PipeSizingShared.Find<PipingSystemType>(doc, source.SystemType, out _);
            string here = BaseUnit(doc, data, systemType);
            string there = sourceType != null ? BaseUnit(doc, data, sourceType) : null;
            if (there == null)
                notes.Add("The source's system type is gone, so its base load unit isn't known: the capacities are copied as numbers, read as " + here + ".");
            else if (!string.Equals(there.Trim(), here.Trim(), StringComparison.OrdinalIgnoreCase))
                notes.Add($"The capacities are copied as numbers: in the source they are {there}, and \"{systemType.Name}\" is sized in {here}. Convert them with op edit_table rows, or change its categories (op set_categories).");
            if (notes.Count > 0)
                result["notes"] = notes;
            return result;
        }

        /// <summary>
        /// Returns the name of a system type's first load category, the unit its tables' capacities
        /// are read in. Without stored categories it uses the implicit categories for the type's
        /// classification and name. It indexes [0], so that fallback must return at least one
        /// category.
        /// </summary>
        private static string BaseUnit(Document doc, PipeSizingProjectData data, PipingSystemType type)
        {
            List<LoadCategory> categories = PipeSizingShared.CategoriesOf(doc, data, type);
            if (categories.Count == 0)
                categories = PipeSizingClassification.ImplicitCategories(PipeSizingShared.Classification(type), type.Name);
            return categories[0].Name;
        }

        /// <summary>
        /// edit_table: changes only the fields present in args and reports the table's JSON before
        /// and after. Each handled field sets changed, and a call that changes nothing is refused.
        /// RequireValid runs once on the fully edited table; if it throws, WritePipeSizing is never
        /// reached and nothing is saved.
        /// </summary>
        private static JObject EditTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            SizingTableData table = PipeSizingShared.RequireTable(data, args);
            // The system type may no longer be in the project. Then the sizeable check is skipped
            // and only minDrainFraction, which needs the type, is refused below.
            PipingSystemType systemType = PipeSizingShared.Find<PipingSystemType>(doc, table.SystemType, out _);
            if (systemType != null)
                PipeSizingShared.RequireSizeableHere(systemType, data);

            List<SizingTableData> siblings = PipeSizingShared.Siblings(data, table);
            // Captured before any change so the result can show both states.
            JObject before = PipeSizingShared.TableJson(doc, table, true, data);
            bool changed = false;

            // A rename goes through UniqueName with this table as the third argument, where
            // create_table passes null.
            if (args["name"] != null)
            {
                table.Name = PipeSizingShared.UniqueName(siblings, args.Value<string>("name"), table);
                changed = true;
            }
            // Every group must keep an active table: deactivating is refused when no other sibling
            // is active. Setting active true is never refused here.
            if (args.Value<bool?>("active") is bool active)
            {
                if (!active && !siblings.Any(s => !ReferenceEquals(s, table) && s.Active))
                    throw new McpException(RefusedError, "\"" + table.Name + "\" is the only active table for its system type and segment; at least one stays active.",
                        new JObject { ["kind"] = "LastActiveTable" });
                table.Active = active;
                changed = true;
            }
            if (args.Value<bool?>("horizontalOnly") is bool horizontalOnly)
            {
                PipeSizingShared.RequireHorizontalOnlyHere(horizontalOnly);
                table.HorizontalOnly = horizontalOnly;
                changed = true;
            }
            // ReadVerticalAngle returns null when no angle was passed, so the pattern only matches
            // a given value.
            if (PipeSizingShared.ReadVerticalAngle(args) is double angle)
            {
                table.VerticalAngle = angle;
                changed = true;
            }
            // minDrainFraction needs the live system type, which ReadMinDrainFraction is given.
            // Its return value is ignored here, and the out value, which may be null, is stored.
            if (args["minDrainFraction"] != null)
            {
                if (systemType == null)
                    throw new McpException(RefusedError, $"The system type of \"{table.Name}\" ({table.SystemType?.Name}) is not in this project, so it can't be checked for minDrainFraction.",
                        new JObject { ["kind"] = "SystemTypeMissing" });
                PipeSizingShared.ReadMinDrainFraction(args, systemType, out double? value);
                table.MinDrainFraction = value;
                changed = true;
            }
            if (ReadWaterDemandCalculator(args) is bool calculator)
            {
                table.WaterDemandCalculator = calculator;
                changed = true;
            }
            // sortOrder is stored as given; siblings' orders are not renumbered.
            if (args.Value<int?>("sortOrder") is int sort)
            {
                table.SortOrder = sort;
                changed = true;
            }
            // Row patches need the segment to turn sizes into nominal feet; a JSON null for rows
            // is treated like an absent key.
            if (args["rows"] != null && args["rows"].Type != JTokenType.Null)
            {
                PipeSegment segment = PipeSizingShared.Find<PipeSegment>(doc, table.Segment, out _)
                    ?? throw new McpException(RefusedError, $"The segment of \"{table.Name}\" ({table.Segment?.Name}) is not in this project, so its rows can't be matched to sizes.",
                        new JObject { ["kind"] = "SegmentMissing" });
                foreach (var (nominal, patch) in PipeSizingShared.ReadRows(args["rows"], segment))
                {
                    // Matched within 0.0005 ft as in copy_table. A size with no row gets a new
                    // disabled row before the patch applies, so a size added to the segment after
                    // the table was made can gain a row.
                    SizingRow row = table.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - nominal) < 0.0005);
                    if (row == null)
                    {
                        row = new SizingRow { NominalFt = nominal, Enabled = false };
                        table.Rows.Add(row);
                    }
                    PipeSizingShared.ApplyRow(row, patch);
                }
                // Re-sorted by nominal size because new rows were appended at the end.
                table.Rows = table.Rows.OrderBy(r => r.NominalFt).ToList();
                changed = true;
            }
            JArray notFound = null;
            // removeRows can only drop rows whose size has left the segment; sizes the table had
            // no row for come back and are reported as removeRowsNotFound.
            if (args["removeRows"] != null && args["removeRows"].Type != JTokenType.Null)
            {
                notFound = RemoveRows(doc, table, args["removeRows"]);
                changed = true;
            }
            // ApplySchedule reports whether it changed anything, so a schedule-only call still
            // counts as a change.
            if (PipeSizingShared.ApplySchedule(args, table))
                changed = true;
            // Checked after every field, so one call may change several fields together.
            if (!changed)
                throw new McpException(McpErrorCodes.InvalidParams, "Nothing to change: pass name, active, horizontalOnly, verticalAngle, minDrainFraction, waterDemandCalculator, sortOrder, rows, removeRows and/or schedule.");

            // Validated after all edits, so the table is only checked in its final state, never
            // between one field's change and the next.
            PipeSizingShared.RequireValid(table);

            var result = new JObject
            {
                ["before"] = before,
                ["after"] = PipeSizingShared.TableJson(doc, table, true, data)
            };
            if (notFound != null && notFound.Count > 0)
                result["removeRowsNotFound"] = notFound;
            return result;
        }

        /// <summary>removeRows: drops the table's rows for the given sizes ([{nominalInches|nominalMm|nominal}]) and returns the sizes
        /// the table had no row for. A size still in the segment is refused: its row stays, and standardSize false stops it being picked.</summary>
        private static JArray RemoveRows(Document doc, SizingTableData table, JToken tok)
        {
            // Entries are checked in order and the first malformed one throws before any row is
            // removed.
            if (!(tok is JArray arr))
                throw new McpException(McpErrorCodes.InvalidParams, "removeRows must be an array of {nominalInches|nominalMm|nominal}.");
            PipeSegment segment = PipeSizingShared.Find<PipeSegment>(doc, table.Segment, out _)
                ?? throw new McpException(RefusedError, $"The segment of \"{table.Name}\" ({table.Segment?.Name}) is not in this project, so its sizes can't be checked.",
                    new JObject { ["kind"] = "SegmentMissing" });
            List<double> sizes = segment.GetSizes().Select(s => s.NominalDiameter).ToList();
            var toRemove = new List<SizingRow>();
            var stillInSegment = new List<string>();
            var notFound = new JArray();
            for (int i = 0; i < arr.Count; i++)
            {
                if (!(arr[i] is JObject entry))
                    throw new McpException(McpErrorCodes.InvalidParams, $"removeRows[{i}] must be an object.");
                // Each size is read as feet from nominalInches, nominalMm or nominal in the
                // document's pipe size unit.
                double nominal = MepCurveShared.ReadLengthFeet(entry, "nominal", 200, SpecTypeId.PipeSize)
                    ?? throw new McpException(McpErrorCodes.InvalidParams, $"removeRows[{i}] needs nominalInches, nominalMm or nominal (the document's pipe size unit).");
                // A size still in the segment is collected instead of thrown at once, so the
                // refusal names all such sizes together.
                if (sizes.Any(s => Math.Abs(s - nominal) < 0.0005))
                {
                    stillInSegment.Add(PipeSizingShared.FormatSize(nominal));
                    continue;
                }
                // Rows are found within 0.0005 ft; a row named twice is queued only once.
                SizingRow row = table.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - nominal) < 0.0005);
                if (row == null)
                    notFound.Add(PipeSizingShared.Size(nominal));
                else if (!toRemove.Contains(row))
                    toRemove.Add(row);
            }
            // Any segment size in the list refuses the whole call before a row is removed, so the
            // call removes either every found row or none.
            if (stillInSegment.Count > 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    $"Still sizes of segment \"{segment.Name}\": {string.Join(", ", stillInSegment)}. Only a row whose size has left the segment (inSegment false) is removed; a segment size's row stays, and standardSize false stops it being picked.",
                    new JObject { ["kind"] = "SizeInSegment" });
            foreach (SizingRow row in toRemove)
                table.Rows.Remove(row);
            return notFound;
        }

        /// <summary>Draws a sizing table in a view, the same table Place Sizing Table draws, keeping any schedule labels passed with it.</summary>
        private static JObject InsertSchedule(UIApplication uiapp, UIDocument uidoc, JObject args)
        {
            // insert_schedule reads the data itself and handles its own transactions. An optional
            // transaction saves passed schedule labels, then the drawing is made. Both run in one
            // transaction group, assimilated into one undo entry or rolled back together.
            Document doc = uidoc.Document;
            PipeSizingProjectData data = PipeSizingShared.Read(doc);
            SizingTableData table = PipeSizingShared.RequireTable(data, args);
            View view = AnnotationShared.ResolveView(uidoc, args.Value<long?>("viewId"));
            // Refused before any change when CanDrawIn rejects the view.
            if (!PipeSizingCommandShared.CanDrawIn(view))
                throw new McpException(RefusedError,
                    "View '" + RoomToolsShared.SafeName(view) + "' can't hold a drawn table: it is drawn with detail lines and text. Pass the viewId of a drafting view, plan, section or sheet (list_views).",
                    new JObject { ["kind"] = "ViewCantHoldSchedule", ["viewId"] = view.Id.GetIdValue() });
            // location is required. The table is refused when X or Y lies more than 50000 from the
            // origin.
            XYZ point = ArgParse.ReadPoint(args["location"], "location", true, 0, true);
            if (Math.Abs(point.X) > 50000 || Math.Abs(point.Y) > 50000)
                throw new McpException(McpErrorCodes.InvalidParams, "location is too far from the project origin to draw at. Insert the table closer to the origin.",
                    new JObject { ["kind"] = "TooFarFromOrigin" });

            // Labels passed with the request are saved with the table, which makes the call a data
            // write. Only then is the system type checked and the storage borrowed. Without them
            // the table is drawn with its stored labels.
            bool labelled = args["schedule"] != null;
            if (labelled)
            {
                // The sizeable check runs only while the table's system type still resolves.
                if (PipeSizingShared.Find<PipingSystemType>(doc, table.SystemType, out _) is PipingSystemType systemType)
                    PipeSizingShared.RequireSizeableHere(systemType, data);
                // The labels go into the in-memory table now so the drawing uses them. They reach
                // storage through the transaction inside the group.
                PipeSizingShared.ApplySchedule(args, table);
            }
            PipeSizingProjectOptions options;
            try
            {
                // An InvalidOperationException from reading the project options becomes a refusal
                // of kind NewerVersionData instead of a Revit failure.
                options = ProjectData.ReadProjectOptions(doc);
            }
            catch (InvalidOperationException e)
            {
                throw new McpException(RefusedError, e.Message,
                    new JObject { ["kind"] = "NewerVersionData" });
            }

            // Labels and the sizing unit are read before drawing; they also set the column
            // headings in the result.
            ScheduleLabels labels = table.ScheduleOrDefault();
            string unit = PipeSizingShared.SizingUnit(doc, data, table);
            // The command's name labels the transaction group, the transaction and the error
            // messages.
            string name = cmd_PipeSizing_4_PlaceSizingTable.name;
            if (labelled)
            {
                // The borrow check comes after every input check, so only a valid labelled request
                // needs the storage.
                List<PipeSizingBorrow.Locked> locked = ProjectData.BorrowPipeSizing(doc);
                if (locked.Count > 0)
                    throw PipeSizingBorrow.ToolRefusal(name + " with schedule labels to keep", locked);
            }
            List<Element> drawn;
            McpWriteScope scope;
            // The write scope wraps the group so the transaction commits through it and its
            // warnings can be attached to the result afterwards.
            using (scope = new McpWriteScope(uiapp))
            {
                using (var group = new TransactionGroup(doc, name))
                {
                    // Everything inside the group becomes one undo entry on Assimilate; a failure
                    // rolls the whole group back.
                    group.Start();
                    try
                    {
                        if (labelled)
                        {
                            using (var tx = new Transaction(doc, name))
                            {
                                tx.Start();
                                // The labels written here share the group with the drawing, so a
                                // failed drawing undoes them too.
                                ProjectData.WritePipeSizing(doc, data);
                                scope.Commit(tx, name);
                            }
                        }
                        // The returned elements are what was drawn; their count and ids go into
                        // the result.
                        drawn = SizingTableDrawings.Draw(doc, view, point, table, data, options);
                        group.Assimilate();
                    }
                    catch (McpException)
                    {
                        // A RollBack error is swallowed so the caller sees the original refusal.
                        try { group.RollBack(); } catch { }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is reported as FailedError with kind RevitApiFailed
                        // and the original message.
                        try { group.RollBack(); } catch { }
                        throw new McpException(FailedError, name + " failed; nothing was changed (rolled back): " + ex.Message,
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                }
            }

            // The reported columns follow the drawing: size and horizontal always, vertical only
            // when the table isn't horizontal-only. Widths come from the project options for these
            // labels.
            var columns = new JArray(
                new JObject { ["heading"] = labels.SizeHeading, ["width"] = options.SizeWidthFor(labels) },
                new JObject { ["heading"] = labels.HorizontalHeadingFor(unit, table.HorizontalOnly), ["width"] = options.HorizontalWidthFor(labels) });
            if (!table.HorizontalOnly)
                columns.Add(new JObject { ["heading"] = labels.VerticalHeadingFor(unit), ["width"] = options.VerticalWidthFor(labels) });
            // Only enabled rows, the Standard Sizes, count as drawn rows.
            int rowCount = table.Rows.Count(r => r.Enabled);
            var result = new JObject
            {
                ["tableId"] = table.Id,
                ["name"] = table.Name,
                ["viewId"] = view.Id.GetIdValue(),
                ["viewName"] = RoomToolsShared.SafeName(view),
                ["insertion"] = McpGeom.Point(point),
                ["title"] = labels.Title ?? table.ScheduleTitle,
                ["columns"] = columns,
                ["rowCount"] = rowCount,
                ["elementCount"] = drawn.Count,
                ["elementIds"] = new JArray(drawn.Select(e => (object)e.Id.GetIdValue()).ToArray())
            };
            if (labelled)
                result["schedule"] = PipeSizingShared.ScheduleJson(table, unit);
            // The first note is always present; the others explain an empty table, an unfilled
            // table or an inactive one.
            var notes = new JArray("The table is linked: it is redrawn in place whenever its sizing table, its schedule labels and widths, or the project options (describe_project_options) change, and deleted with the table. Column widths are inches on the printed sheet.");
            // Zero enabled rows means only the title and headings were drawn. Enabled rows whose
            // horizontal and vertical capacities are all 0 mean the table wasn't filled in.
            if (rowCount == 0)
                notes.Add("The table has no Standard Size rows, so only its title and headings were drawn.");
            else if (!table.Rows.Any(r => r.Enabled && (r.MaxHorizontal > 0 || r.MaxVertical > 0)))
                notes.Add("Every capacity is 0: the table hasn't been filled in. Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities. Fill them from the code table the user gives, never from memory.");
            if (!table.Active)
                notes.Add("The table is inactive (Place Sizing Table offers only active tables).");
            result["notes"] = notes;
            scope.AttachWarnings(result);
            // Stored labels changed, so other linked drawings are updated and reported as in the
            // shared write path.
            if (labelled)
                DrawnTablesJson(result, SizingTableDrawings.Update(doc));
            return result;
        }

        /// <summary>
        /// Reads the optional waterDemandCalculator flag. While the feature flag is off, the field
        /// is reported as unknown, so it can't be set. An absent field returns null either way.
        /// </summary>
        private static bool? ReadWaterDemandCalculator(JObject args)
        {
            bool? value = args.Value<bool?>("waterDemandCalculator");
            if (value.HasValue && !FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator))
                throw new McpException(McpErrorCodes.InvalidParams, "Unknown field 'waterDemandCalculator'.",
                    new JObject { ["kind"] = "UnknownField" });
            return value;
        }

        /// <summary>
        /// delete_table refuses to delete the last table, or the last active table, of a system
        /// type and segment, and any table set on pipes. When the system type or segment no longer
        /// resolves, the last-table checks are skipped, so such a table can be deleted if no pipe
        /// uses it.
        /// </summary>
        private static JObject DeleteTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            SizingTableData table = PipeSizingShared.RequireTable(data, args);
            PipingSystemType systemType = PipeSizingShared.Find<PipingSystemType>(doc, table.SystemType, out _);
            if (systemType != null)
                PipeSizingShared.RequireSizeableHere(systemType, data);

            List<SizingTableData> siblings = PipeSizingShared.Siblings(data, table);
            // refsMissing is true when either stored reference no longer resolves in this project.
            bool refsMissing = systemType == null || PipeSizingShared.Find<PipeSegment>(doc, table.Segment, out _) == null;
            // A sibling count of 1 is taken as this table standing alone in its group.
            if (!refsMissing && siblings.Count == 1)
                throw new McpException(RefusedError, "\"" + table.Name + "\" is the only sizing table for its system type and segment, so it can't be deleted.",
                    new JObject { ["kind"] = "LastTable" });
            if (!refsMissing && table.Active && !siblings.Any(s => !ReferenceEquals(s, table) && s.Active))
                throw new McpException(RefusedError, "\"" + table.Name + "\" is the only active table for its system type and segment. Make another active first (op edit_table active true).",
                    new JObject { ["kind"] = "LastActiveTable" });

            // Deletion is refused while any pipe has this table's id set. The refusal lists at
            // most 100 pipe ids plus the full count.
            List<Pipe> using_ = PipeInfo.UsingTable(doc, table.Id);
            if (using_.Count > 0)
                throw new McpException(RefusedError, $"\"{table.Name}\" is set on {using_.Count} pipe(s), so it can't be deleted. Set those pipes to another table first.",
                    new JObject
                    {
                        ["kind"] = "TableInUse",
                        ["pipeIds"] = new JArray(using_.Take(100).Select(p => (JToken)p.Id.GetIdValue()).ToArray()),
                        ["pipeCount"] = using_.Count
                    });

            // The JSON is taken before Remove so the result can describe the deleted table.
            JObject before = PipeSizingShared.TableJson(doc, table, false, data);
            data.Tables.Remove(table);
            return new JObject { ["deleted"] = before };
        }

        /// <summary>
        /// set_categories parses and checks the whole list first, then replaces every category set
        /// kept for the system type. The first category is the sizing unit with conversion none.
        /// Each later one needs a conversion and that conversion's fields, and fields of other
        /// conversions are refused. Renames are planned after the replace. When the plan touches
        /// family values, the caller must decide whether to rename them, or the call throws and
        /// nothing is saved.
        /// </summary>
        private static JObject SetCategories(Document doc, PipeSizingProjectData data, JObject args)
        {
            PipingSystemType systemType = PipeSizingShared.RequireSystemType(doc, args);
            // An empty array is allowed: it removes every category of the system type.
            if (!(args["categories"] is JArray categories))
                throw new McpException(McpErrorCodes.InvalidParams, "categories is required: an array, base category first ([] removes them all).");
            bool calculator = FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator);
            var list = new List<LoadCategory>();
            var renames = new List<LoadCategoryRename>();
            var warnings = new JArray();
            // All entries are validated before data is touched, so a bad entry anywhere leaves the
            // stored categories as they were.
            for (int i = 0; i < categories.Count; i++)
            {
                if (!(categories[i] is JObject entry))
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] must be an object.");
                string name = entry.Value<string>("name")?.Trim();
                if (string.IsNullOrEmpty(name))
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] needs a name.");
                // Names are trimmed and must be unique ignoring case, so " Drain " and "drain"
                // clash.
                if (list.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(McpErrorCodes.InvalidParams, "Two categories are named \"" + name + "\".");
                // A missing conversion means none for the first entry and an empty string for the
                // rest, which the next check refuses. Example: [{name:"FU"},{name:"GPM"}] fails at
                // index 1.
                string conversion = (entry.Value<string>("conversion") ?? (i == 0 ? "none" : "")).Trim().ToLowerInvariant();
                if (i > 0 && (conversion == "none" || conversion == ""))
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}) needs a conversion: multiplier, lookup, hunter{(calculator ? " or waterDemand" : "")}. Only the first category, the sizing unit, has none.");
                // Unknown names, and waterdemand while the flag is off, are refused. The message
                // offers only none for index 0 and the other names for later entries.
                if (!Conversions.Contains(conversion) || (conversion == "waterdemand" && !calculator))
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}].conversion must be one of {(i == 0 ? "none" : "multiplier, lookup, hunter" + (calculator ? ", waterDemand" : ""))}.");
                // The lowered name maps to the enum; anything left, which can only be none,
                // becomes LoadConversion.None.
                LoadConversion parsed = conversion == "multiplier" ? LoadConversion.Multiplier
                    : conversion == "lookup" ? LoadConversion.Lookup
                    : conversion == "hunter" ? LoadConversion.Hunter
                    : conversion == "waterdemand" ? LoadConversion.WaterDemand
                    : LoadConversion.None;
                // The first category is counted as is, so only none is allowed there.
                if (i == 0 && parsed != LoadConversion.None)
                    throw new McpException(McpErrorCodes.InvalidParams, "categories[0] is the sizing unit: it counts as is, so its conversion is 'none'.");
                // Water demand conversion is limited to domestic water classifications.
                if (parsed == LoadConversion.WaterDemand && !PipeSizingClassification.IsDomesticWater(PipeSizingShared.Classification(systemType)))
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): {"the Water Demand Calculator is for domestic cold and hot water system types only."}");
                var category = new LoadCategory { Name = name, Conversion = parsed };
                // A renamedFrom that names the same category (ConnectorLoadNames.SameName) is
                // ignored. Otherwise it must name a category the type has in the stored data, and
                // it becomes a planned rename.
                string renamedFrom = entry.Value<string>("renamedFrom")?.Trim();
                if (!string.IsNullOrEmpty(renamedFrom) && !ConnectorLoadNames.SameName(renamedFrom, name))
                {
                    List<LoadCategory> had = data.CategoriesFor(systemType.UniqueId)?.Categories ?? new List<LoadCategory>();
                    if (!had.Any(c => ConnectorLoadNames.SameName(c.Name, renamedFrom)))
                        throw new McpException(McpErrorCodes.InvalidParams,
                            $"categories[{i}].renamedFrom: \"{systemType.Name}\" has no load category \"{renamedFrom}\" (list_pipe_sizing_tables).");
                    renames.Add(new LoadCategoryRename
                    {
                        SystemTypeKey = systemType.UniqueId,
                        SystemTypeName = systemType.Name,
                        Classification = PipeSizingShared.Classification(systemType),
                        From = renamedFrom,
                        To = name
                    });
                }
                if (parsed == LoadConversion.Multiplier)
                {
                    // A missing multiplier reads as 0, so it is refused like any value of 0 or
                    // less.
                    double multiplier = entry.Value<double?>("multiplier") ?? 0;
                    if (multiplier <= 0)
                        throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}) has conversion 'multiplier' and needs a multiplier greater than 0.");
                    category.Multiplier = multiplier;
                }
                if (parsed == LoadConversion.Lookup)
                {
                    // Each lookup row needs a count above 0, a count no other row has, and a load.
                    // minNominal and minNominalVertical are optional sizes read in feet.
                    var rows = entry["lookup"] as JArray;
                    if (rows == null || rows.Count == 0)
                        throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}) has conversion 'lookup' and needs lookup rows [{{count, load, minNominalInches?}}].");
                    for (int r = 0; r < rows.Count; r++)
                    {
                        if (!(rows[r] is JObject row))
                            throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}].lookup[{r}] must be an object.");
                        double count = row.Value<double?>("count") ?? 0;
                        if (count <= 0)
                            throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}].lookup[{r}].count must be greater than 0 (use eachAdditional for the amount per count above the last row).");
                        // Repeated counts are compared exactly as doubles.
                        if (category.Lookup.Any(x => x.Count == count))
                            throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}].lookup has two rows for count {count}.");
                        double? amount = row.Value<double?>("load");
                        if (amount == null)
                            throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}].lookup[{r}] needs load.");
                        category.Lookup.Add(new LookupRow { Count = count, Load = amount.Value, MinNominalFt = MepCurveShared.ReadLengthFeet(row, "minNominal", 200, SpecTypeId.PipeSize), MinNominalVerticalFt = MepCurveShared.ReadLengthFeet(row, "minNominalVertical", 200, SpecTypeId.PipeSize) });
                    }
                    // Rows are sorted by count. eachAdditional, if given, is appended afterwards
                    // as a row with Count -1, so it stays last. Example: counts 3, 1, 2 plus
                    // eachAdditional 5 give 1, 2, 3 and then (-1, 5).
                    category.Lookup = category.Lookup.OrderBy(x => x.Count).ToList();
                    double? each = entry.Value<double?>("eachAdditional");
                    if (each.HasValue)
                        category.Lookup.Add(new LookupRow { Count = -1, Load = each.Value });
                }
                else if (entry["lookup"] != null || entry["eachAdditional"] != null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): lookup and eachAdditional need conversion 'lookup'.");
                if (parsed == LoadConversion.Hunter)
                {
                    // Without a curve name the project's default curve is used; EnsureDefaultCurve
                    // returns its name.
                    string curveName = entry.Value<string>("curve")?.Trim();
                    if (string.IsNullOrEmpty(curveName))
                        curveName = data.EnsureDefaultCurve();
                    else if (data.Curve(curveName) == null)
                    {
                        // A missing curve named "Hunter" is made from the built-in Hunter curve.
                        if (string.Equals(curveName, "Hunter", StringComparison.OrdinalIgnoreCase))
                            data.DemandCurves.Add(DemandCurve.Hunter());
                        else
                            throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): the project has no demand curve \"{curveName}\" (list_pipe_sizing_tables demandCurves; op set_demand_curve makes one).");
                    }
                    // The curve's own Name is stored, not the caller's spelling.
                    category.Curve = data.Curve(curveName).Name;
                }
                else if (entry["curve"] != null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): curve needs conversion 'hunter'.");
                if (parsed == LoadConversion.WaterDemand)
                {
                    // flow and probability are required for waterDemand; multiplier is optional
                    // here and defaults to 0.
                    category.Flow = entry.Value<double?>("flow") ?? throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}) has conversion 'waterDemand' and needs flow (in the sizing unit, per fixture).");
                    category.Probability = entry.Value<double?>("probability") ?? throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}) has conversion 'waterDemand' and needs probability (of use, 0 to 1).");
                    category.Multiplier = entry.Value<double?>("multiplier") ?? 0;
                }
                else if (entry["flow"] != null || entry["probability"] != null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): flow and probability need conversion 'waterDemand'.");
                // multiplier is accepted only with the multiplier or waterDemand conversions.
                if (parsed != LoadConversion.Multiplier && parsed != LoadConversion.WaterDemand && entry["multiplier"] != null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): multiplier needs conversion 'multiplier' (or 'waterDemand', its fixture units each).");
                // into is accepted only for multiplier, lookup and waterDemand; a hunter category
                // with into is refused.
                string into = entry.Value<string>("into")?.Trim();
                if (!string.IsNullOrEmpty(into))
                {
                    if (parsed != LoadConversion.Multiplier && parsed != LoadConversion.Lookup && parsed != LoadConversion.WaterDemand)
                        throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({name}): into needs conversion 'multiplier', 'lookup' or 'waterDemand'; Hunter adds to the base.");
                    category.Into = into;
                }
                list.Add(category);
            }
            // Rules across categories are checked by LoadCategoryRules.Invalid for every category
            // after the first, with a callback telling whether a curve name exists in data.
            for (int i = 1; i < list.Count; i++)
            {
                string problem = LoadCategoryRules.Invalid(list, i, curveName => data.Curve(curveName) != null);
                if (problem != null)
                    throw new McpException(McpErrorCodes.InvalidParams, $"categories[{i}] ({list[i].Name}): {problem}");
            }

            // The categories belong to the system type: this replaces them all.
            JObject before = PipeSizingShared.SystemTypeJson(doc, systemType, data);
            // Every stored set whose system type resolves to this one is removed, then one new set
            // is added unless it is empty. Sets whose type no longer resolves compare as null and
            // stay, for delete_orphaned_categories.
            data.Categories.RemoveAll(c => PipeSizingShared.Find<PipingSystemType>(doc, c.SystemType, out _)?.Id == systemType.Id);
            var set = new SystemCategoriesData { SystemType = PipeSizingShared.ToRef(systemType), Categories = list };
            if (!set.IsEmpty)
                data.Categories.Add(set);
            var result = new JObject
            {
                ["before"] = before,
                ["after"] = PipeSizingShared.SystemTypeJson(doc, systemType, data)
            };
            if (renames.Count > 0)
            {
                // The plan is built after the new categories are in data.
                LoadCategoryRenamePlan renaming = LoadCategoryRenames.Plan(doc, data, renames);
                if (!renaming.IsEmpty)
                {
                    bool? renameValuesInFamilies = args.Value<bool?>("renameValuesInFamilies");
                    // When family values would need renaming and the caller gave no answer, the
                    // call throws with the plan attached. The throw comes before WritePipeSizing,
                    // so the category change above isn't saved either.
                    if (!renameValuesInFamilies.HasValue)
                        throw new McpException(McpErrorCodes.InvalidParams,
                            "Renaming a load category leaves the families' values under the old name, where they stop counting. Ask the user whether to rename them too, then call again with renameValuesInFamilies true or false. Nothing was changed.",
                            new JObject { ["kind"] = "RenameValuesInFamiliesNeeded", ["renameInFamilies"] = RenamePlanJson(renaming) });
                    if (renameValuesInFamilies == true)
                    {
                        // Apply renames the families' values within the same write, after their
                        // elements were borrowed in ExecuteAsync.
                        LoadCategoryRenames.Apply(doc, renaming);
                        result["renamedInFamilies"] = RenamePlanJson(renaming);
                    }
                    else
                    {
                        // With false, the plan is returned as valuesUnderOldName and a warning
                        // says those values stop counting.
                        result["valuesUnderOldName"] = RenamePlanJson(renaming);
                        warnings.Add("The families' values were left under the old name, so they add nothing until the names match again (size_pipes lists them in unmatchedValues).");
                    }
                }
            }
            // Each trimmed category name is looked up among the value names the project's fixture
            // families carry; a name none carries gets a warning, not a refusal.
            HashSet<string> valueNames = PipeSizingShared.ValueNames(doc);
            foreach (LoadCategory missing in list.Where(c => !valueNames.Contains(c.Name.Trim())))
                warnings.Add("No fixture family in the project carries a value named \"" + missing.Name + "\" yet, so it adds nothing until one does (edit_connector_loads, Family Edit).");
            if (warnings.Count > 0)
                result["warnings"] = warnings;
            return result;
        }

        /// <summary>The elements set_categories would rename values in, read before the write so they can be borrowed first.
        /// Nothing when the system type can't be resolved or no category carries a renamedFrom.</summary>
        private static List<ElementId> RenameElements(Document doc, JObject args)
        {
            // An McpException from resolving the system type yields an empty list here.
            // SetCategories resolves the type again inside the write and raises the error there.
            PipingSystemType systemType;
            try
            {
                systemType = PipeSizingShared.RequireSystemType(doc, args);
            }
            catch (McpException)
            {
                return new List<ElementId>();
            }
            var renames = new List<LoadCategoryRename>();
            // Entries that aren't objects or lack renamedFrom or name are skipped; the full checks
            // are left to SetCategories.
            foreach (var entry in (args["categories"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string from = entry.Value<string>("renamedFrom")?.Trim();
                string to = entry.Value<string>("name")?.Trim();
                if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
                    continue;
                renames.Add(new LoadCategoryRename
                {
                    SystemTypeKey = systemType.UniqueId,
                    SystemTypeName = systemType.Name,
                    Classification = PipeSizingShared.Classification(systemType),
                    From = from,
                    To = to
                });
            }
            if (renames.Count == 0)
                return new List<ElementId>();
            // The plan is built on freshly read stored data, and only its element ids are
            // returned, for borrowing.
            return LoadCategoryRenames.Plan(doc, PipeSizingShared.Read(doc), renames).Elements.ToList();
        }

        /// <summary>
        /// Turns a rename plan into JSON, both for the refusal that asks the caller and for the
        /// applied or left-as-is result. Optional keys appear only when the plan has collisions,
        /// families from a newer version, or other system types still using the old name.
        /// </summary>
        private static JObject RenamePlanJson(LoadCategoryRenamePlan plan)
        {
            var json = new JObject
            {
                ["renames"] = new JArray(plan.Renames.Select(r => (JToken)new JObject { ["systemType"] = r.SystemTypeName, ["from"] = r.From, ["to"] = r.To }).ToArray()),
                ["valueCount"] = plan.Values,
                ["familyIds"] = new JArray(plan.Families.Select(id => (object)id.GetIdValue()).ToArray()),
                ["families"] = new JArray(plan.FamilyNames.Cast<object>().ToArray()),
                ["fixtureIds"] = new JArray(plan.Fixtures.Select(id => (object)id.GetIdValue()).ToArray())
            };
            if (plan.Collisions > 0)
                json["bothNamesCount"] = plan.Collisions;
            if (plan.NewerVersion.Count > 0)
                json["newerVersionFamilies"] = new JArray(plan.NewerVersion.Cast<object>().ToArray());
            if (plan.StillUsedBy.Count > 0)
                json["stillUsedBy"] = new JArray(plan.StillUsedBy.Select(p => (JToken)new JObject
                {
                    // StillUsedBy is keyed by index into plan.Renames, so the old name is read
                    // from that rename.
                    ["from"] = plan.Renames[p.Key].From,
                    ["systemTypes"] = new JArray(p.Value.Cast<object>().ToArray()),
                    ["note"] = "These system types of the same classification still have a category of the old name: renaming the families' values makes them stop counting there. Rename it there too (another set_categories call), or pass renameValuesInFamilies false."
                }).ToArray());
            json["note"] = "Only the project's copies of the families change; a family reloaded from its library file comes back with the old names.";
            return json;
        }

        /// <summary>Deletes the categories kept for system types that are no longer in this project, optionally only for a given
        /// systemTypeName, and lists what was deleted.</summary>
        private static JObject DeleteOrphanedCategories(Document doc, PipeSizingProjectData data, JObject args)
        {
            // A blank systemTypeName means no filter.
            string onlyType = args.Value<string>("systemTypeName")?.Trim();
            if (onlyType != null && onlyType.Length == 0)
                onlyType = null;
            // A set is orphaned when its stored system type reference no longer resolves. With a
            // filter, the stored name is trimmed and compared ignoring case.
            List<SystemCategoriesData> orphaned = data.Categories
                .Where(c => PipeSizingShared.Find<PipingSystemType>(doc, c.SystemType, out _) == null)
                .Where(c => onlyType == null || string.Equals(c.SystemType?.Name?.Trim(), onlyType, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The report is built before removal so it lists the categories that are deleted.
            var deleted = new JArray(orphaned.Select(c => (JToken)new JObject
            {
                ["systemTypeName"] = c.SystemType?.Name,
                ["categories"] = new JArray(c.Categories.Select(x => (JToken)PipeSizingShared.CategoryJson(x)).ToArray())
            }).ToArray());
            // A name asked for may be a system type still in the project, whose categories aren't orphaned: say so.
            bool stillInProject = onlyType != null && new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType))
                .Any(t => string.Equals(t.Name, onlyType, StringComparison.OrdinalIgnoreCase));
            var result = new JObject
            {
                ["deleted"] = deleted,
                ["deletedCount"] = orphaned.Count
            };
            // The note tells three empty cases apart: the named type is still in the project, a
            // named type has no orphaned set, or nothing at all is orphaned.
            if (orphaned.Count == 0)
                result["note"] = stillInProject
                    ? "\"" + onlyType + "\" is a piping system type in this project, so its categories aren't orphaned: change them with op set_categories."
                    : onlyType != null
                        ? "No categories are kept for a system type \"" + onlyType + "\" that is gone."
                        : "No categories are kept for a system type that is gone.";
            // Removal happens last, after the result is built.
            foreach (SystemCategoriesData c in orphaned)
                data.Categories.Remove(c);
            return result;
        }

        /// <summary>
        /// set_demand_curve creates a curve or replaces the one found by name, optionally renaming
        /// it with newName. Point lists not passed come from the existing curve, so a rename alone
        /// keeps both lists. On rename, Hunter categories naming the old curve are repointed, and
        /// the replacement keeps the old curve's place in the list.
        /// </summary>
        private static JObject SetDemandCurve(Document doc, PipeSizingProjectData data, JObject args)
        {
            string name = args.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name))
                throw new McpException(McpErrorCodes.InvalidParams, "name is required: the curve to make or replace.");
            DemandCurve existing = data.Curve(name);
            // Without newName the curve keeps the existing curve's stored name or, for a new
            // curve, the name given.
            string newName = args.Value<string>("newName")?.Trim();
            if (string.IsNullOrEmpty(newName))
                newName = existing?.Name ?? name;
            // Renaming to a name another curve has is refused. Renaming to a different case of the
            // same name passes, because the comparison ignores case.
            if (!string.Equals(newName, existing?.Name ?? name, StringComparison.OrdinalIgnoreCase) && data.Curve(newName) != null)
                throw new McpException(McpErrorCodes.InvalidParams, "The project already has a demand curve \"" + newName + "\".");
            JObject before = existing != null ? PipeSizingShared.CurveJson(doc, data, existing) : null;
            // ReadPoints is a local function that reads args and existing, so both must be set
            // before it runs.
            var curve = new DemandCurve
            {
                Name = newName,
                FlushTank = ReadPoints("flushTank", required: true),
                FlushValve = ReadPoints("flushValve", required: false)
            };
            // The check applies to the final list, so an existing curve with an empty flushTank is
            // refused too.
            if (curve.FlushTank.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams, "flushTank needs at least one point.");
            // Only a replacement repoints categories; a new curve has no users yet.
            if (existing != null)
            {
                // Categories that use the curve follow it across a rename.
                foreach (LoadCategory c in data.Categories.SelectMany(s => s.Categories))
                    if (c.Conversion == LoadConversion.Hunter && string.Equals(c.Curve?.Trim(), existing.Name?.Trim(), StringComparison.OrdinalIgnoreCase))
                        c.Curve = newName;
                // The slot is kept, so the list keeps its order.
                data.DemandCurves[data.DemandCurves.IndexOf(existing)] = curve;
            }
            else
                data.DemandCurves.Add(curve);
            // before appears only for a replacement, created only for a new curve.
            var result = new JObject { ["after"] = PipeSizingShared.CurveJson(doc, data, curve) };
            if (before != null)
                result["before"] = before;
            else
                result["created"] = true;
            return result;

            // An absent or null key returns the existing curve's list for it, an empty list for
            // the optional key on a new curve, or throws for flushTank on a new curve. Points need
            // fixtureUnits above 0, flow of 0 or more and no repeated fixtureUnits, and are
            // returned sorted. Example: points at 10 and 5 come back as 5, 10.
            List<CurvePoint> ReadPoints(string key, bool required)
            {
                JToken raw = args[key];
                if (raw == null || raw.Type == JTokenType.Null)
                {
                    if (existing != null)
                        return key == "flushTank" ? existing.FlushTank : existing.FlushValve;
                    if (required)
                        throw new McpException(McpErrorCodes.InvalidParams, key + " is required for a new curve: [{fixtureUnits, flow}].");
                    return new List<CurvePoint>();
                }
                if (!(raw is JArray points))
                    throw new McpException(McpErrorCodes.InvalidParams, key + " must be an array of {fixtureUnits, flow}.");
                var list = new List<CurvePoint>();
                for (int i = 0; i < points.Count; i++)
                {
                    if (!(points[i] is JObject p))
                        throw new McpException(McpErrorCodes.InvalidParams, $"{key}[{i}] must be an object.");
                    double fu = p.Value<double?>("fixtureUnits") ?? throw new McpException(McpErrorCodes.InvalidParams, $"{key}[{i}] needs fixtureUnits.");
                    double flow = p.Value<double?>("flow") ?? throw new McpException(McpErrorCodes.InvalidParams, $"{key}[{i}] needs flow.");
                    if (fu <= 0)
                        throw new McpException(McpErrorCodes.InvalidParams, $"{key}[{i}].fixtureUnits must be greater than 0.");
                    if (flow < 0)
                        throw new McpException(McpErrorCodes.InvalidParams, $"{key}[{i}].flow can't be negative.");
                    // Repeated fixtureUnits are compared exactly as doubles.
                    if (list.Any(x => x.FixtureUnits == fu))
                        throw new McpException(McpErrorCodes.InvalidParams, $"{key} has two points at {fu} fixture units.");
                    list.Add(new CurvePoint { FixtureUnits = fu, Flow = flow });
                }
                return list.OrderBy(x => x.FixtureUnits).ToList();
            }
        }

        /// <summary>
        /// delete_demand_curve reports a missing curve with deleted null instead of an error, so
        /// deleting twice doesn't fail. A curve still used by categories is refused with the list
        /// of users.
        /// </summary>
        private static JObject DeleteDemandCurve(Document doc, PipeSizingProjectData data, JObject args)
        {
            string name = args.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name))
                throw new McpException(McpErrorCodes.InvalidParams, "name is required.");
            DemandCurve curve = data.Curve(name);
            if (curve == null)
                return new JObject
                {
                    ["deleted"] = null,
                    ["notFound"] = name,
                    ["note"] = "The project has no demand curve \"" + name + "\", so nothing was deleted. list_pipe_sizing_tables demandCurves lists them."
                };
            List<string> usedBy = PipeSizingShared.CurveUsers(data, curve.Name);
            if (usedBy.Count > 0)
                throw new McpException(RefusedError, $"\"{curve.Name}\" is used by {string.Join(", ", usedBy)}. Give those categories another curve first (op set_categories).",
                    new JObject { ["kind"] = "CurveInUse", ["usedBy"] = new JArray(usedBy.Cast<object>().ToArray()) });
            JObject before = PipeSizingShared.CurveJson(doc, data, curve);
            data.DemandCurves.Remove(curve);
            return new JObject { ["deleted"] = before };
        }

        // ---- Settings file ----

        /// <summary>The settings file the op reads or writes: an absolute path. Export writes ".json" on a path with no extension, so the name in the result is a file that opens.</summary>
        private static string SettingsPath(JObject args, bool forWrite)
        {
            // The path is trimmed, must be rooted and is normalised by GetFullPath. For reads the
            // file must exist; for writes only a missing extension is added. Example: a path
            // ending in \sizing is written as \sizing.json, while one ending in .txt is kept.
            string path = args.Value<string>("path")?.Trim();
            if (string.IsNullOrEmpty(path))
                throw new McpException(McpErrorCodes.InvalidParams, "path is required: the settings file's absolute path on the machine running Revit.");
            if (!Path.IsPathRooted(path))
                throw new McpException(McpErrorCodes.InvalidParams, "path must be absolute.");
            path = Path.GetFullPath(path);
            if (forWrite && string.IsNullOrEmpty(Path.GetExtension(path)))
                path += ".json";
            if (!forWrite && !File.Exists(path))
                throw new McpException(RefusedError, "No file at " + path + ".",
                    new JObject { ["kind"] = "FileNotFound" });
            return path;
        }

        /// <summary>systemTypeIds -> the system types' unique ids, or null for every system type.</summary>
        private static HashSet<string> SystemTypeKeys(Document doc, JObject args)
        {
            // An absent or empty array gives null, meaning every system type. Each id must be a
            // piping system type in this document, and repeated ids collapse in the set.
            var ids = args["systemTypeIds"] as JArray;
            if (ids == null || ids.Count == 0)
                return null;
            var keys = new HashSet<string>();
            foreach (JToken token in ids)
            {
                long id = token.Value<long>();
                PipingSystemType type = MepSettingsShared.Require<PipingSystemType>(doc, id, "systemTypeIds", "list_piping_types");
                keys.Add(type.UniqueId);
            }
            return keys;
        }

        /// <summary>Save Settings: the project's sizing tables, categories and curves to a file, for Load Settings into another project.</summary>
        private static JObject ExportSettings(Document doc, JObject args)
        {
            // The path is checked before any data is read, so a bad path fails first.
            string path = SettingsPath(args, forWrite: true);
            PipeSizingProjectData data = PipeSizingShared.Read(doc);
            // Export filters by the keys when they are given. The emptiness check is on the
            // exported result, so a filter matching nothing is refused as nothing to save.
            var file = PipeSizingShared.Export(doc, data, SystemTypeKeys(doc, args));
            if (file.Data.Tables.Count == 0 && file.Data.Categories.Count == 0 && file.Data.DemandCurves.Count == 0 && file.Data.FixtureMappings.Count == 0)
                throw new McpException(RefusedError, "The project has no pipe sizing settings to save: no sizing tables, load categories, demand curves or fixture mappings" + (args["systemTypeIds"] != null ? " for those system types." : "."),
                    new JObject { ["kind"] = "NothingToSave" });
            try
            {
                // Only IO and access errors become FileNotWritten refusals; other exceptions pass
                // through.
                File.WriteAllText(path, file.ToJson());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new McpException(RefusedError, "The file can't be written: " + ex.Message, new JObject { ["kind"] = "FileNotWritten" });
            }
            var result = new JObject { ["file"] = path };
            // Per exported system type, tables are counted by name match, and categories come from
            // the first set with that name.
            result["systemTypes"] = new JArray(file.SystemTypes.Select(s => (JToken)new JObject
            {
                ["name"] = s.Name,
                ["classification"] = s.Classification,
                ["tableCount"] = file.Data.Tables.Count(t => PipeSizingTransfer.SameName(t.SystemType?.Name, s.Name)),
                ["categoryCount"] = file.Data.Categories.FirstOrDefault(c => PipeSizingTransfer.SameName(c.SystemType?.Name, s.Name))?.Categories.Count ?? 0
            }).ToArray());
            result["tableCount"] = file.Data.Tables.Count;
            result["demandCurveCount"] = file.Data.DemandCurves.Count;
            result["fixtureMappingCount"] = file.Data.FixtureMappings.Count;
            result["note"] = "Import it into another project with edit_pipe_sizing_tables op import_settings (dryRun true first shows what it would do), or with Import in the Settings command. System types and segments are matched by name there.";
            return result;
        }

        /// <summary>Load Settings: file content into this project, the same as the command's Import.</summary>
        private static JObject ImportSettings(Document doc, PipeSizingProjectData data, JObject args, bool dryRun)
        {
            // Shared by the dry run and the real import. data is freshly read in both, but only
            // the real import runs inside the write, where ExecuteAsync saves the changed data.
            string path = SettingsPath(args, forWrite: false);
            PipeSizingSettingsFile file;
            try
            {
                // IO errors, access errors and InvalidOperationException from reading or parsing
                // become FileUnreadable refusals.
                file = PipeSizingSettingsFile.FromJson(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                throw new McpException(RefusedError, ex.Message, new JObject { ["kind"] = "FileUnreadable" });
            }
            // Tables, demand curves and fixture mappings each default to true; SystemTypeKeys
            // limits the import to the chosen system types.
            var options = new PipeSizingImportOptions
            {
                SystemTypeKeys = SystemTypeKeys(doc, args),
                Tables = args.Value<bool?>("tables") ?? true,
                DemandCurves = args.Value<bool?>("demandCurves") ?? true,
                FixtureMappings = args.Value<bool?>("fixtureMappings") ?? true
            };
            // Dry run runs the real import on a copy, so the counts and warnings are the import's, not a guess.
            PipeSizingProjectData target = dryRun ? data.Clone() : data;
            // The result lists the names added, replaced, set or cleared, plus skipped items with
            // reasons.
            PipeSizingImportResult result = PipeSizingShared.Import(doc, target, file, options);

            var output = new JObject
            {
                ["dryRun"] = dryRun,
                ["file"] = path,
                ["tablesAdded"] = Strings(result.TablesAdded),
                ["tablesReplaced"] = Strings(result.TablesReplaced),
                ["categoriesSet"] = Strings(result.CategoriesSet)
            };
            // categoriesCleared appears only when it isn't empty; the other lists are always
            // present.
            if (result.CategoriesCleared.Count > 0)
                output["categoriesCleared"] = Strings(result.CategoriesCleared);
            output["demandCurvesAdded"] = Strings(result.CurvesAdded);
            output["demandCurvesReplaced"] = Strings(result.CurvesReplaced);
            output["fixtureMappingsAdded"] = result.MappingsAdded;
            output["fixtureMappingsReplaced"] = result.MappingsReplaced;
            if (result.SkippedItems.Count > 0)
                output["skipped"] = new JArray(result.SkippedItems.Select(s => (JToken)new JObject { ["what"] = s.What, ["reason"] = s.Reason }).ToArray());
            if (result.Notes.Count > 0)
                output["notes"] = Strings(result.Notes);
            var warnings = new List<string>();
            // Stand-in types the imported mappings name but this project doesn't have: their fixtures are skipped until they're loaded.
            if (options.FixtureMappings && file.Data.FixtureMappings.Count > 0)
            {
                // Checked against the file's mappings, not the changed data, so the warning
                // appears in a dry run too.
                List<string> placeless = PipeSizingShared.StandInsNotLoaded(doc, file.Data.FixtureMappings);
                if (placeless.Count > 0)
                    warnings.Add("Stand-in types the imported fixture mappings name aren't loaded in this project, so edit_linked_fixtures op place skips their fixtures until they are: " + string.Join(", ", placeless) + ".");
            }
            if (result.SkippedItems.Count > 0)
                warnings.Add("Some of the file wasn't imported (skipped): tell the user which, and why. A system type or segment is matched by name, so one named differently here can be imported by renaming it, or its tables made with create_table / copy_table.");
            // The import doesn't resize pipes; this warning appears whenever tables were replaced
            // or categories set or cleared.
            if (result.TablesReplaced.Count > 0 || result.CategoriesSet.Count > 0 || result.CategoriesCleared.Count > 0)
                warnings.Add("Pipes already sized keep their sizes until size_pipes runs again with the imported tables and categories.");
            if (warnings.Count > 0)
                output["warnings"] = Strings(warnings);
            // The note depends on dryRun and on whether the import reported a change.
            output["note"] = dryRun
                ? (result.Changed ? "Nothing was changed: call again without dryRun to import." : "The file has nothing this project can import.")
                : (result.Changed ? "Imported in one undo entry." : "Nothing was imported.");
            return output;
        }

        /// <summary>The fixture mapping table, replaced wholesale: rows are {linkedFamily, linkedType?, standInFamily?+standInType? (or ignore true),
        /// offset? feet XYZ, rotation? degrees}.</summary>
        private static JObject SetFixtureMappings(Document doc, PipeSizingProjectData data, JObject args)
        {
            // The whole table is rebuilt from rows and replaces the stored one, so rows not passed
            // are removed; an empty array clears it.
            if (!(args["rows"] is JArray rows))
                throw new McpException(McpErrorCodes.InvalidParams, "rows is required: the whole fixture mapping table ([] empties it).");
            var built = new List<FixtureMappingRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (!(rows[i] is JObject entry))
                    throw new McpException(McpErrorCodes.InvalidParams, $"rows[{i}] must be an object.");
                string family = entry.Value<string>("linkedFamily")?.Trim();
                if (string.IsNullOrEmpty(family))
                    throw new McpException(McpErrorCodes.InvalidParams, $"rows[{i}] needs linkedFamily, the architect's fixture family name.");
                // A blank linkedType becomes null, meaning the row covers every type of the
                // family.
                string type = entry.Value<string>("linkedType")?.Trim();
                if (string.IsNullOrEmpty(type))
                    type = null;
                // Two rows clash when family and type names match, with a null type compared as
                // empty. So two family-wide rows for one family clash, while a family-wide row and
                // a typed row don't.
                if (built.Any(r => LinkedFixtureCheck.SameName(r.LinkedFamily, family)
                    && LinkedFixtureCheck.SameName(r.LinkedType ?? "", type ?? "")))
                    throw new McpException(McpErrorCodes.InvalidParams, $"Two rows for linked family \"{family}\"{(type != null ? ", type \"" + type + "\"" : " (every type)")}.",
                        new JObject { ["kind"] = "DuplicateRow" });
                var row = new FixtureMappingRow
                {
                    LinkedFamily = family,
                    LinkedType = type,
                    Ignore = entry.Value<bool?>("ignore") == true
                };
                string standInFamily = entry.Value<string>("standInFamily")?.Trim();
                string standInType = entry.Value<string>("standInType")?.Trim();
                if (row.Ignore)
                {
                    if ((!string.IsNullOrEmpty(standInFamily) || entry["offset"] != null) || entry["rotation"] != null)
                        throw new McpException(McpErrorCodes.InvalidParams, $"rows[{i}] ({family}) has ignore true, so it takes no stand-in, offset or rotation.");
                }
                else
                {
                    if (string.IsNullOrEmpty(standInFamily) || string.IsNullOrEmpty(standInType))
                        throw new McpException(McpErrorCodes.InvalidParams, $"rows[{i}] ({family}) needs standInFamily and standInType (the stand-in family type in this project), or ignore true.");
                    row.StandIn = new FamilyTypeName { Family = standInFamily, Type = standInType };
                    // offset is optional and read as a vector in feet; rotation defaults to 0
                    // degrees.
                    if (entry["offset"] != null && entry["offset"].Type != JTokenType.Null)
                    {
                        XYZ offset = ArgParse.ReadVector(entry["offset"] as JObject, $"rows[{i}].offset", true, true);
                        row.Offset = new Point3(offset.X, offset.Y, offset.Z);
                    }
                    row.Rotation = entry.Value<double?>("rotation") ?? 0;
                }
                built.Add(row);
            }

            // The old mappings' JSON is captured before the assignment replaces them.
            JArray before = new JArray(data.FixtureMappings.Select(r => (JToken)PipeSizingShared.FixtureMappingJson(doc, r)).ToArray());
            data.FixtureMappings = built;
            var output = new JObject
            {
                ["before"] = before,
                ["after"] = new JArray(built.Select(r => (JToken)PipeSizingShared.FixtureMappingJson(doc, r)).ToArray())
            };
            List<string> placeless = PipeSizingShared.StandInsNotLoaded(doc, built);
            if (placeless.Count > 0)
                output["warnings"] = new JArray("Stand-in types not loaded in this project, so edit_linked_fixtures op place skips their fixtures until they are: " + string.Join(", ", placeless) + ".");
            return output;
        }

        /// <summary>
        /// Wraps strings as a JArray for the import result's name lists.
        /// </summary>
        internal static JArray Strings(IEnumerable<string> items) => new JArray(items.Cast<object>().ToArray());
    }
}
