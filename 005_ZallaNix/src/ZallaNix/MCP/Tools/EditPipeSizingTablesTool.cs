/*
 * Applies one named change to the pipe sizing settings kept in a Revit model: sizing tables, load
 * categories, demand curves and fixture mappings, plus saving them to and importing them from a
 * JSON file. ExecuteAsync runs on Revit's thread through RevitDispatcher and resolves the target
 * document. A few ops take their own path: insert_schedule, save_settings and a dry-run import.
 * Every other op borrows the settings, reads them into one PipeSizingProjectData and lets a single
 * op method change that object. The object is written back only once the op returns without
 * throwing, and the placed table drawings are then redrawn from what was written.
 */
using System;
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
using static ZallaNix.MCP.Tools.PipeSizingShared;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Edit_pipe_sizing_tables: the pipe sizing settings stored in the model: the sizing tables, the load categories behind
    /// the fixture units, the demand curves and the fixture mapping table. Change a table, then run size_pipes to re-size the pipes.
    ///
    /// Ops: create_table, copy_table, edit_table, delete_table, insert_schedule; set_categories, delete_orphaned_categories;
    /// set_demand_curve, delete_demand_curve; set_fixture_mappings; save_settings, import_settings (dryRun true shows what an
    /// import would do, changing nothing).
    ///
    /// Every write borrows the settings first, so a refusal comes back in the tool's result instead of a Revit dialog.
    /// </summary>
    internal static class EditPipeSizingTablesTool
    {
        /// <summary>
        /// Order matters here. Ops that write nothing return before the borrow. The borrow comes
        /// before the write scope, so a refusal is a tool error rather than a failed transaction.
        /// The op runs inside the scope, and the drawings are updated after it.
        /// </summary>
        public static Task<JToken> ExecuteAsync(string op, JObject args)
        {
            // Every op reads its arguments from args, so a missing object is refused before Revit
            // is touched.
            if (args is null) throw new McpException(-32602, "request is required.");
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // The document comes from the call's arguments, so every op can target a document
                // other than the active one.
                UIDocument uidoc = DocumentTarget.Resolve(uiapp, args);
                Document doc = uidoc.Document;
                // insert_schedule manages its own borrow, transaction group and rollback, so it
                // bypasses the shared write path below.
                if (op == "insert_schedule")
                    return InsertSchedule(uiapp, uidoc, args);
                if (op == "save_settings")
                    // Export writes a file and changes nothing in the model, so it borrows nothing.
                    return ExportSettings(doc, args);
                // A dry run reads the settings outside any write scope and needs no borrow. Only
                // an import with dryRun true takes this branch; an import without it falls through
                // to the shared write below.
                if (op == "import_settings" && (args.Value<bool?>("dryRun") ?? false))
                    // Writes nothing: the import runs on a copy of the settings.
                    return ImportSettings(doc, Read(doc), args, true);
                // The borrow comes before any write. A non-empty result lists what couldn't be
                // borrowed, and the whole op is refused with it.
                var @lock = ProjectData.BorrowPipeSizing(doc);
                if (@lock.Count > 0) throw PipeSizingBorrow.ToolRefusal("Edit pipe sizing tables", @lock);
                // Renaming a load category renames every family value that uses it, so the families it touches are borrowed
                // before anything is written.
                if (op == "set_categories" && (args.Value<bool?>("renameValuesInFamilies") ?? false))
                {
                    // The renames are planned against the settings as stored, before
                    // set_categories rewrites them. That way the affected families are borrowed up
                    // front, and a family that can't be borrowed stops the call before anything is
                    // written.
                    List<ElementId> renamed = RenameElements(doc, args);
                    IReadOnlyCollection<PipeSizingBorrow.Locked> blocked = PipeSizingBorrow.Borrow(doc, renamed).Values.ToList();
                    if (blocked.Count > 0) throw PipeSizingBorrow.ToolRefusal("Rename the families' values", blocked);
                }
                // All op methods share this one write scope, so each op lands as a single entry
                // named "Edit pipe sizing tables".
                var result = McpWriteScope.Write(uiapp, doc, "Edit pipe sizing tables", () =>
                {
                    // The settings are read inside the scope, after the borrow, so the op works on
                    // what the model holds at this moment.
                    PipeSizingProjectData data = PipeSizingShared.Read(doc);
                    JObject opResult = op switch
                    {
                        "import_settings" => ImportSettings(doc, data, args, false), // dryRun was returned above
                        "create_table" => CreateTable(doc, data, args),
                        "copy_table" => CopyTable(doc, data, args),
                        "edit_table" => EditTable(doc, data, args),
                        "delete_table" => DeleteTable(doc, data, args),
                        "set_categories" => SetCategories(doc, data, args),
                        "delete_orphaned_categories" => DeleteOrphanedCategories(doc, data, args),
                        "set_fixture_mappings" => SetFixtureMappings(doc, data, args),
                        "set_demand_curve" => SetDemandCurve(doc, data, args),
                        "delete_demand_curve" => DeleteDemandCurve(doc, data, args),
                        _ => throw new McpException(-32602, $"Unknown op '{op}'.")
                    };
                    // The settings are written only after the op returns. An op that throws part
                    // way leaves its in-memory changes unwritten here.
                    ProjectData.WritePipeSizing(doc, data);
                    return opResult;
                });
                // Drawn last, after the settings are written: the drawings read the settings this op wrote.
                DrawnTablesJson(result, SizingTableDrawings.Update(doc));
                // The op's own result, with a drawnTables entry added when the redraw did anything
                // or reported a problem.
                return result;
            });
        }

        /// <summary>
        /// Drawn_tables: what redrawing the placed tables did, so every settings op reports the drawings it changed.
        /// </summary>
        internal static void DrawnTablesJson(JObject result, SizingTableDrawings.UpdateResult? update)
        {
            // Nothing is added when the update did nothing and reported no problem. A null update,
            // from there being no drawings, also adds nothing.
            if (update is null || (!update.Any && update.Problem is null)) return;
            // The redrawn and deleted values are copied as the update reports them.
            var drawn = new JObject { ["redrawn"] = update.Redrawn, ["deleted"] = update.Deleted };
            if (update.NotUpdated.Count > 0)
            {
                // Each drawing left stale gets its own entry: the table, the view and the borrow
                // detail of the element that stopped it.
                drawn["notUpdated"] = new JArray(update.NotUpdated.Select(n => new JObject
                {
                    ["table"] = n.Table,
                    ["view"] = n.View,
                    ["notModifiable"] = PipeSizingBorrow.Json(new[] { n.Locked })[0]
                }));
                // The advice that follows the fixed text is built from every lock that blocked a
                // drawing, so one note covers them all.
                drawn["note"] = "These drawings couldn't be borrowed, so they are crossed out with a red X. They are redrawn the next time the project is opened or synchronized, pipes are sized, or the settings change. " +
                    PipeSizingBorrow.WhatToDo(update.NotUpdated.Select(n => n.Locked));
            }
            // A problem can be reported even when nothing was redrawn. That is why the early
            // return also checks Problem.
            if (update.Problem is not null) drawn["problem"] = update.Problem;
            // Added under one key, so every settings op reports drawings the same way.
            result["drawnTables"] = drawn;
        }

        /// <summary>
        /// Create_table: the segment fixes the sizes the table has. A new table with no Standard Size sizes no pipe until the
        /// engineer fills it in: AeroAquaBIM has no code table of its own.
        /// </summary>
        private static JObject CreateTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            // The system type and segment are both resolved before anything is built, so a bad id
            // fails with nothing added.
            PipingSystemType systemType = RequireSystemType(doc, args);
            // segmentId is required here, unlike copy_table, because a new table has no source
            // segment to fall back on.
            long segmentId = args.Value<long?>("segmentId") ?? throw new McpException(-32602, "segmentId is required (list_pipe_segments).");
            PipeSegment segment = MepSettingsShared.Require<PipeSegment>(doc, segmentId, "segmentId", "list_pipe_segments");
            // Checked before the table is built, so a system type that can't be sized here is
            // refused with nothing added.
            RequireSizeableHere(systemType, data);

            // Rows start as one per size of the segment, ascending by nominal diameter, all with
            // Enabled false. With no arguments, VerticalAngle is 45, Active is true and
            // HorizontalOnly is the opposite of the classification's separate-vertical default.
            var table = new SizingTableData
            {
                Id = Guid.NewGuid().ToString(),
                SystemType = ToRef(systemType),
                Segment = ToRef(segment),
                Active = args.Value<bool?>("active") ?? true,
                HorizontalOnly = args.Value<bool?>("horizontalOnly") ?? !PipeSizingClassification.SeparateVerticalByDefault(Classification(systemType)),
                VerticalAngle = ReadVerticalAngle(args) ?? 45,
                Rows = segment.GetSizes().OrderBy(s => s.NominalDiameter).Select(s => new SizingRow { NominalFt = s.NominalDiameter, Enabled = false }).ToList()
            };
            // HorizontalOnly is checked after its default is worked out, so both a passed value
            // and the default must pass.
            RequireHorizontalOnlyHere(table.HorizontalOnly);
            // minDrainFraction is set only when ReadMinDrainFraction reports it was given.
            // Otherwise the table keeps its initial value.
            if (ReadMinDrainFraction(args, systemType, out double? minDrain)) table.MinDrainFraction = minDrain;
            bool? calculatorWanted = ReadWaterDemandCalculator(args);
            // An omitted waterDemandCalculator leaves the table's default. A passed one is
            // accepted only while the feature flag is on, which ReadWaterDemandCalculator
            // enforces.
            if (calculatorWanted is { } wantedCalc) table.WaterDemandCalculator = wantedCalc;

            // The siblings drive both the unique name and the next sort order. The new table isn't
            // in data yet, so it isn't among them.
            var siblings = Siblings(data, table);
            table.Name = UniqueName(siblings, args.Value<string>("name"), null);
            // The new table sorts after its siblings. Siblings at 1 and 3 give 4; with no siblings
            // it gets 1.
            table.SortOrder = siblings.Count == 0 ? 1 : siblings.Max(s => s.SortOrder) + 1;

            // Each row the call gives is applied to the table's row of the same nominal size.
            // ApplyRow decides the capacities and the Enabled flag.
            foreach ((double nominal, JObject row) in ReadRows(args["rows"], segment)) ApplyRow(table.Rows.First(r => r.NominalFt == nominal), row);
            ApplySchedule(args, table);
            // Validation runs on the finished table, before it is added, so a table that fails
            // validation is never stored.
            RequireValid(table);
            data.Tables.Add(table);
            // The reply's table JSON is built after the add, so it reflects the table as stored
            // alongside its siblings.
            var result = new JObject { ["created"] = true, ["table"] = TableJson(doc, table, true, data) };
            // A table with no enabled row is kept but sizes nothing, so the reply says how to fill
            // it in.
            if (!table.Rows.Any(r => r.Enabled))
                result["note"] = "No size is a Standard Size yet, so the table sizes no pipe. Give sizes capacities with op edit_table rows: a size given a maxHorizontal becomes a Standard Size. " +
                    "Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities. Fill them from the code table the user gives, never from memory.";
            return result;
        }

        /// <summary>
        /// Copy_table: a table copied onto a system type and segment (by default the source's own). The source's capacities
        /// carry over by size; a size the target segment doesn't have is dropped and reported, and a size the source has no
        /// row for starts at 0.
        /// </summary>
        private static JObject CopyTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            // The source may belong to any system type. The target defaults to the source's own
            // system type and segment.
            SizingTableData source = RequireTable(data, args);
            // With no systemTypeId, the copy goes to the source's system type. If that type is
            // gone, the call is refused, and the message asks for an explicit id.
            PipingSystemType systemType = args["systemTypeId"] is null
                ? (Find(doc, source.SystemType, out _) ?? throw new McpException(-32003, $"The system type of \"{source.Name}\" ({source.SystemType?.Name}) is not in this project. Pass systemTypeId for the copy.", new JObject { ["kind"] = "SystemTypeMissing" }))
                : RequireSystemType(doc, args);
            // The segment falls back to the source's segment the same way, refused with
            // SegmentMissing when it is gone from the project.
            PipeSegment segment = args.Value<long?>("segmentId") is { } segmentId
                ? MepSettingsShared.Require<PipeSegment>(doc, segmentId, "segmentId", "list_pipe_segments")
                : (Find(doc, source.Segment, out _) ?? throw new McpException(-32003, $"The segment of \"{source.Name}\" ({source.Segment?.Name}) is not in this project. Pass segmentId for the copy.", new JObject { ["kind"] = "SegmentMissing" }));
            // Only the target system type is checked for sizing here. The source's system type may
            // be gone.
            RequireSizeableHere(systemType, data);

            string classification = Classification(systemType);
            // Read once here, so the table's flag and the note further down agree.
            bool calculatorAvailable = FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator);
            // The target segment's sizes, ascending. These decide which rows the copy has,
            // whatever rows the source held.
            List<double> sizes = segment.GetSizes().Select(s => s.NominalDiameter).OrderBy(s => s).ToList();
            // Settings that depend on the target's kind are filtered. MinDrainFraction survives
            // only onto a Vent system type. WaterDemandCalculator survives only when the feature
            // is on, the source had it and the target is domestic water.
            var table = new SizingTableData
            {
                Id = Guid.NewGuid().ToString(),
                SystemType = ToRef(systemType),
                Segment = ToRef(segment),
                Active = source.Active,
                HorizontalOnly = source.HorizontalOnly,
                VerticalAngle = source.VerticalAngle,
                MinDrainFraction = classification == "Vent" ? source.MinDrainFraction : null,
                WaterDemandCalculator = calculatorAvailable && source.WaterDemandCalculator && PipeSizingClassification.IsDomesticWater(classification),
                Rows = sizes.Select(s =>
                {
                    // Sizes are matched within 0.0005 ft (about 0.006 in), so a nominal stored
                    // with rounding noise still finds its row.
                    SizingRow? r = source.Rows.FirstOrDefault(x => Math.Abs(x.NominalFt - s) < 0.0005);
                    // A size the source lacks starts at 0 capacity and not enabled, so it is never
                    // picked until it is filled in.
                    return new SizingRow { NominalFt = s, MaxHorizontal = r?.MaxHorizontal ?? 0, MaxVertical = r?.MaxVertical ?? 0, Enabled = r?.Enabled ?? false, NoVertical = r?.NoVertical ?? false };
                }).ToList()
            };
            // The schedule is copied, not shared, so later edits to either table's labels don't
            // reach the other.
            if (source.Schedule is not null)
            {
                // Copy() gives the new table its own schedule object, so clearing its title here
                // leaves the source's intact.
                table.Schedule = source.Schedule.Copy();
                table.Schedule.Title = null; // a copy of a table is the engineer's own work: no code reference until asked for
                // Once the title is cleared, a schedule left at defaults is dropped, so the copy
                // stores no empty schedule.
                if (table.Schedule.IsDefault) table.Schedule = null;
            }

            var siblings = Siblings(data, table);
            // A caller's name is used as given, and UniqueName still applies to it below.
            string wanted = args.Value<string>("name") ?? source.Name + " - Copy";
            // With no name passed, a free default is sought in the target group. If "Supply -
            // Copy" and "Supply - Copy 2" are taken, the loop tries n=2, then n=3, and settles on
            // "Supply - Copy 3".
            if (args.Value<string>("name") is null)
            {
                for (int n = 2; siblings.Any(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)); n++) wanted = $"{source.Name} - Copy {n}";
            }
            // UniqueName has the final say, including on a caller's name that clashes with a
            // sibling.
            table.Name = UniqueName(siblings, wanted, null);
            // Same rule as create_table: after the highest sibling, or 1 when the group is empty.
            table.SortOrder = siblings.Count == 0 ? 1 : siblings.Max(s => s.SortOrder) + 1;
            // Validation runs before the add, so a copy that fails is never stored.
            RequireValid(table);
            data.Tables.Add(table);

            // The reply names the source by id and name, since the copy's own id is new.
            var result = new JObject { ["created"] = true, ["copiedFrom"] = new JObject { ["tableId"] = source.Id, ["name"] = source.Name }, ["table"] = TableJson(doc, table, true, data) };
            var notes = new JArray();
            // Target sizes with no source row, found with the same tolerance used to build the
            // rows.
            var addedSizes = sizes.Where(s => !source.Rows.Any(r => Math.Abs(r.NominalFt - s) < 0.0005)).ToList();
            if (addedSizes.Count > 0) notes.Add("Sizes the source has no row for, left at 0 and not Standard Sizes (never picked until filled in with op edit_table rows): " + string.Join(", ", addedSizes.Select(FormatSize)) + ".");
            // Source rows whose size the target segment lacks, ascending. These weren't carried
            // over.
            var droppedSizes = source.Rows.Where(r => !sizes.Any(s => Math.Abs(r.NominalFt - s) < 0.0005)).Select(r => r.NominalFt).OrderBy(s => s).ToList();
            if (droppedSizes.Count > 0) notes.Add($"Source rows for sizes segment \"{segment.Name}\" doesn't have, not copied: " + string.Join(", ", droppedSizes.Select(FormatSize)) + ".");
            // A note is added only when the source had a minDrainFraction and the filter on the
            // kind removed it.
            if (source.MinDrainFraction.HasValue && !table.MinDrainFraction.HasValue) notes.Add($"minDrainFraction not copied: \"{systemType.Name}\" is not a Vent system type.");
            // Reported only while the feature is on. While it is off, the field is absent rather
            // than dropped.
            if (calculatorAvailable && source.WaterDemandCalculator && !table.WaterDemandCalculator)
                notes.Add($"waterDemandCalculator not copied: \"{systemType.Name}\" is not domestic water.");

            // The capacities carry over as numbers: a copy into a different base load unit gets a warning, never a conversion
            // the engineer didn't ask for.
            PipingSystemType? from = Find(doc, source.SystemType, out _);
            // The base unit of the target system type: what the copied numbers will now be read
            // as.
            string unitNow = BaseUnit(doc, data, systemType);
            // When the source's system type is gone, its unit can't be worked out, and a different
            // note follows.
            string? unitThen = from is not null ? BaseUnit(doc, data, from) : null;
            // Units are compared trimmed and ignoring case, so "WSFU" and " wsfu " count as the
            // same unit and add no note.
            if (unitThen is null)
                notes.Add($"The source's system type is gone, so its base load unit isn't known: the capacities are copied as numbers, read as {unitNow}.");
            else if (!string.Equals(unitThen.Trim(), unitNow.Trim(), StringComparison.OrdinalIgnoreCase))
                notes.Add($"The capacities are copied as numbers: in the source they are {unitThen}, and \"{systemType.Name}\" is sized in {unitNow}. Convert them with op edit_table rows, or change its categories (op set_categories).");
            // The notes array is attached only when something was reported.
            if (notes.Count > 0) result["notes"] = notes;
            return result;
        }

        /// <summary>The name of a system type's base load unit: its categories if it has any, otherwise the category its kind implies.</summary>
        private static string BaseUnit(Document doc, PipeSizingProjectData data, PipingSystemType t)
        {
            // The system type's stored categories; the first is the base.
            List<LoadCategory> categories = CategoriesOf(doc, data, t);
            // With no stored categories, the implicit categories for the system type's
            // classification and name stand in, and their first entry's name is used. This assumes
            // that list is non-empty.
            return (categories.Count > 0 ? categories : PipeSizingClassification.ImplicitCategories(Classification(t), t.Name))[0].Name;
        }

        /// <summary>
        /// Edit_table: change one table's fields and/or rows; rows stay ordered by size.
        /// </summary>
        private static JObject EditTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            // The table is found by the call's table reference. Its system type may be gone from
            // the project.
            SizingTableData table = RequireTable(data, args);
            PipingSystemType? systemType = Find(doc, table.SystemType, out _);
            // The sizing check runs only when the system type still exists, so a table whose type
            // is gone can still be edited.
            if (systemType is not null) RequireSizeableHere(systemType, data);
            var siblings = Siblings(data, table);
            // The before snapshot is taken ahead of any change, so the reply shows the table as it
            // was.
            var before = TableJson(doc, table, true, data);
            // Tracks whether any field was given. A call that changes nothing is refused further
            // down.
            bool changed = false;

            // Renaming passes the table itself to UniqueName, so keeping the table's own name
            // doesn't count as a clash.
            if (args["name"] is not null) { table.Name = UniqueName(siblings, args.Value<string>("name"), table); changed = true; }
            if (args.Value<bool?>("active") is { } active)
            {
                // Deactivating is refused when no other sibling is active. Siblings include the
                // table itself, so ReferenceEquals leaves it out of the search.
                if (!active && !siblings.Any(s => !ReferenceEquals(s, table) && s.Active))
                    throw new McpException(-32003, $"\"{table.Name}\" is the only active table for its system type and segment; at least one stays active.", new JObject { ["kind"] = "LastActiveTable" });
                table.Active = active;
                changed = true;
            }
            // horizontalOnly is checked before it is stored, same as in create_table.
            if (args.Value<bool?>("horizontalOnly") is { } horizontalOnly) { RequireHorizontalOnlyHere(horizontalOnly); table.HorizontalOnly = horizontalOnly; changed = true; }
            if (ReadVerticalAngle(args) is double angle) { table.VerticalAngle = angle; changed = true; }
            // minDrainFraction depends on the system type's kind, so it can't be checked when that
            // type is gone.
            if (args["minDrainFraction"] is not null)
            {
                if (systemType is null)
                    throw new McpException(-32003, $"The system type of \"{table.Name}\" ({table.SystemType?.Name}) is not in this project, so it can't be checked for minDrainFraction.", new JObject { ["kind"] = "SystemTypeMissing" });
                ReadMinDrainFraction(args, systemType, out double? minDrain);
                table.MinDrainFraction = minDrain;
                changed = true;
            }
            if (ReadWaterDemandCalculator(args) is { } calc) { table.WaterDemandCalculator = calc; changed = true; }
            // sortOrder is taken as given. Two siblings may end up with the same value.
            if (args.Value<int?>("sortOrder") is int sortOrder) { table.SortOrder = sortOrder; changed = true; }

            // A rows value of JSON null counts as not given.
            if (args["rows"] is { Type: not JTokenType.Null })
            {
                // Rows are matched against the table's segment, so the segment must still exist.
                PipeSegment? segment = Find(doc, table.Segment, out _)
                    ?? throw new McpException(-32003, $"The segment of \"{table.Name}\" ({table.Segment?.Name}) is not in this project, so its rows can't be matched to sizes.", new JObject { ["kind"] = "SegmentMissing" });
                foreach ((double nominal, JObject row) in ReadRows(args["rows"], segment))
                {
                    // Matched within 0.0005 ft, the same tolerance as copy_table.
                    SizingRow? existing = table.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - nominal) < 0.0005);
                    // A size the table has no row for gets a new row that starts disabled.
                    // ApplyRow then fills it.
                    if (existing is null) { existing = new SizingRow { NominalFt = nominal, Enabled = false }; table.Rows.Add(existing); }
                    ApplyRow(existing, row);
                }
                // New rows go at the end, so the list is re-sorted by nominal size to keep rows
                // ordered.
                table.Rows = table.Rows.OrderBy(r => r.NominalFt).ToList();
                changed = true;
            }
            JArray? notFound = null;
            // Removal runs after the row edits. A size edited and removed in one call ends up
            // removed.
            if (args["removeRows"] is { Type: not JTokenType.Null })
            {
                // RemoveRows may throw. If it does, nothing is removed, but the edits above are
                // already applied to the in-memory table.
                notFound = RemoveRows(doc, table, args["removeRows"]);
                changed = true;
            }
            // ApplySchedule reports whether a schedule was given and applied.
            if (ApplySchedule(args, table)) changed = true;

            // Refused when no field was given at all. A field set to its current value still
            // counts as a change.
            if (!changed) throw new McpException(-32602, "Nothing to change: pass name, active, horizontalOnly, verticalAngle, minDrainFraction, waterDemandCalculator, sortOrder, rows, removeRows and/or schedule.");
            // Validation runs on the table after every edit, so a combination of edits that is
            // invalid as a whole is caught.
            RequireValid(table);
            var result = new JObject
            {
                ["before"] = before,
                ["after"] = TableJson(doc, table, true, data)
            };
            // Sizes asked for but with no row in the table are reported, not refused.
            if (notFound is not null && notFound.Count > 0) result["removeRowsNotFound"] = notFound;
            return result;
        }

        /// <summary>
        /// Remove_rows: rows whose size has left the segment, by nominal size. A size the segment still has is refused; a size
        /// with no row is reported back as not found.
        /// </summary>
        private static JArray? RemoveRows(Document doc, SizingTableData table, JToken tok)
        {
            // removeRows must be an array of objects, each naming one nominal size.
            if (tok is not JArray rows)
                throw new McpException(-32602, "removeRows must be an array of {nominalInches|nominalMm|nominal}.");
            // The segment is needed to tell which sizes it still has. A gone segment refuses the
            // call.
            PipeSegment? segment = Find(doc, table.Segment, out _)
                ?? throw new McpException(-32003, $"The segment of \"{table.Name}\" ({table.Segment?.Name}) is not in this project, so its sizes can't be checked.", new JObject { ["kind"] = "SegmentMissing" });
            // The segment's current sizes. A row is removable only when its size isn't among them.
            List<double> segmentSizes = segment.GetSizes().Select(s => s.NominalDiameter).ToList();
            var toRemove = new List<SizingRow>();
            var held = new List<string>();
            var notFound = new JArray();
            // Every item is checked first and the removal comes after, so one refused size removes
            // nothing.
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i] is not JObject item) throw new McpException(-32602, $"removeRows[{i}] must be an object.");
                // The nominal is read as nominalInches, nominalMm or nominal in the document's
                // pipe size unit, then converted to feet.
                double? maybeNominal = MepCurveShared.ReadLengthFeet(item, "nominal", 200, SpecTypeId.PipeSize);
                if (maybeNominal is null) throw new McpException(-32602, $"removeRows[{i}] needs nominalInches, nominalMm or nominal (the document's pipe size unit).");
                double nominal = (double)maybeNominal;
                // A size still in the segment is collected rather than thrown at once, so the
                // refusal lists every such size together.
                if (segmentSizes.Any(s => Math.Abs(s - nominal) < 0.0005))
                {
                    held.Add(FormatSize(nominal));
                    continue;
                }
                // The row is found within 0.0005 ft. Listing the same size twice removes its row
                // once.
                SizingRow? row = table.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - nominal) < 0.0005);
                // A size with no row goes to the not-found list, which is returned instead of
                // refused.
                if (row is null) notFound.Add(Size(nominal)); else if (!toRemove.Contains(row)) toRemove.Add(row);
            }
            // The refusal happens before any row is removed, so the table is left whole.
            if (held.Count > 0)
                throw new McpException(-32602, $"Still sizes of segment \"{segment.Name}\": {string.Join(", ", held)}. Only a row whose size has left the segment (inSegment false) is removed; a segment size's row stays, and standardSize false stops it being picked.", new JObject { ["kind"] = "SizeInSegment" });
            // Rows are removed only after every item has passed.
            foreach (SizingRow row in toRemove) table.Rows.Remove(row);
            // Always an array, possibly empty. The caller adds it to the reply only when it has
            // entries.
            return notFound;
        }

        /// <summary>
        /// Insert_schedule: the table's schedule drawn with detail lines and text on a view, kept linked to the sizing table:
        /// redrawn when the table, its settings or the project options change, deleted with the table.
        ///
        /// When schedule settings are sent, they are written first and the drawing follows, both in one transaction group; a
        /// failure rolls back both.
        /// </summary>
        private static JObject InsertSchedule(UIApplication uiapp, UIDocument uidoc, JObject args)
        {
            // Reads the settings directly, since this op runs outside the shared write scope.
            Document doc = uidoc.Document;
            PipeSizingProjectData data = PipeSizingShared.Read(doc);
            SizingTableData table = RequireTable(data, args);
            // The view is resolved from viewId, or from the document when viewId is omitted.
            View view = AnnotationShared.ResolveView(uidoc, args.Value<long?>("viewId"));
            // The drawing is built from detail lines and text, so a view that can't hold them is
            // refused before anything is written.
            if (!PipeSizingCommandShared.CanDrawIn(view))
                throw new McpException(-32003,
                    $"View '{RoomToolsShared.SafeName(view)}' can't hold a drawn table: it is drawn with detail lines and text. " +
                    "Pass the viewId of a drafting view, plan, section or sheet (list_views).",
                    new JObject { ["kind"] = "ViewCantHoldSchedule", ["viewId"] = view.Id.GetIdValue() });
            // location is required. Z defaults to 0 and the coordinates are range-checked.
            XYZ? insertionFt = ArgParse.ReadPoint(args["location"], "location", required: true, defaultZ: 0, checkRange: true);
            // Either coordinate beyond 50000 ft from the origin is refused before anything is
            // written.
            if (Math.Abs(insertionFt.X) > 50000 || Math.Abs(insertionFt.Y) > 50000)
                throw new McpException(-32602, "location is too far from the project origin to draw at. Insert the table closer to the origin.",
                    new JObject { ["kind"] = "TooFarFromOrigin" });
            // Schedule settings in the call mean the settings must be written too, not just drawn.
            bool wroteSettings = args["schedule"] is not null;

            // The schedule is applied to the in-memory table first, so the drawing below uses the
            // new labels.
            if (wroteSettings)
            {
                PipingSystemType? systemType = Find(doc, table.SystemType, out _);
                // The sizing check applies only when schedule settings are written and the system
                // type still exists.
                if (systemType is not null) RequireSizeableHere(systemType, data);
                ApplySchedule(args, table);
            }
            // The options are parsed before any write, so options written by a newer version are a clean refusal.
            PipeSizingProjectOptions options;
            // The project options are read before any transaction. Options the code can't parse,
            // raised as InvalidOperationException, become a NewerVersionData refusal.
            try { options = ProjectData.ReadProjectOptions(doc); }
            catch (InvalidOperationException ex) { throw new McpException(-32003, ex.Message, new JObject { ["kind"] = "NewerVersionData" }); }

            // The labels, unit and undo name are worked out once and used by both the drawing and
            // the reply.
            ScheduleLabels labels = table.ScheduleOrDefault();
            string unit = SizingUnit(doc, data, table);
            string undoName = cmd_PipeSizing_4_PlaceSizingTable.name;
            // The settings are borrowed only when they will be written. A drawing alone borrows
            // nothing here.
            if (wroteSettings)
            {
                var scheduleBlocked = ProjectData.BorrowPipeSizing(doc);
                if (scheduleBlocked.Count > 0) throw PipeSizingBorrow.ToolRefusal($"{undoName} with schedule labels to keep", scheduleBlocked);
            }
            List<Element> drawn;
            McpWriteScope? scope = null;
            // The write scope and the transaction group wrap both writes, so settings and drawing
            // succeed or roll back together.
            using (scope = new McpWriteScope(uiapp, 1))
            using (var group = new TransactionGroup(doc, undoName))
            {
                group.Start();
                try
                {
                    // The settings are written in their own transaction inside the group, before
                    // the drawing, which reads them.
                    if (wroteSettings)
                    {
                        using Transaction settings = new(doc, undoName);
                        settings.Start();
                        ProjectData.WritePipeSizing(doc, data);
                        scope.Commit(settings, undoName);
                    }
                    // Draw returns the elements it created. Their ids and count go into the reply.
                    drawn = SizingTableDrawings.Draw(doc, view, insertionFt, table, data, options);
                    // Assimilate merges the group's transactions into one undo entry under
                    // undoName.
                    group.Assimilate();
                }
                catch (McpException) { try { group.RollBack(); } catch { } throw; }
                catch (Exception ex) { try { group.RollBack(); } catch { } throw new McpException(-32000, $"{undoName} failed; nothing was changed (rolled back): {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" }); }
            }

            // The column headings and widths come from the same labels and options the drawing
            // used. Widths are in printed-sheet inches.
            var columns = new JArray(
                new JObject { ["heading"] = labels.SizeHeading, ["width"] = options.SizeWidthFor(labels) },
                new JObject { ["heading"] = labels.HorizontalHeadingFor(unit, table.HorizontalOnly), ["width"] = options.HorizontalWidthFor(labels) });
            // A vertical column is reported only for a table that sizes vertical pipes separately.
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
                ["insertion"] = McpGeom.Point(insertionFt),
                ["title"] = labels.Title ?? table.ScheduleTitle,
                ["columns"] = columns,
                ["rowCount"] = rowCount,
                ["elementCount"] = drawn.Count,
                ["elementIds"] = new JArray(drawn.Select(e => (object)e.Id.GetIdValue()).ToArray())
            };
            // The schedule is echoed back only when this call changed it.
            if (wroteSettings) result["schedule"] = ScheduleJson(table, unit);
            var notes = new JArray("The table is linked: it is redrawn in place whenever its sizing table, its schedule labels and widths, or the project options (describe_project_options) change, and deleted with the table. Column widths are inches on the printed sheet.");
            // Zero enabled rows means only the title and headings were drawn. Enabled rows that
            // are all 0 mean the capacities were never filled in.
            if (rowCount == 0)
                notes.Add("The table has no Standard Size rows, so only its title and headings were drawn.");
            else if (!table.Rows.Any(r => r.Enabled && (r.MaxHorizontal > 0 || r.MaxVertical > 0)))
                notes.Add("Every capacity is 0: the table hasn't been filled in. Sizing tables are the engineer's: AeroAquaBIM ships no code-correct capacities. Fill them from the code table the user gives, never from memory.");
            // An inactive table can still be drawn. The note only warns that the command lists
            // active tables.
            if (!table.Active) notes.Add("The table is inactive (Place Sizing Table offers only active tables).");
            result["notes"] = notes;
            // Warnings the write scope collected while writing are added to the reply.
            scope.AttachWarnings(result);
            // Writing the settings can change other placed drawings of this table, so those are
            // redrawn too.
            if (wroteSettings) DrawnTablesJson(result, SizingTableDrawings.Update(doc));
            return result;
        }

        /// <summary>
        /// The call's waterDemandCalculator, refused as an unknown field while the feature is off.
        /// </summary>
        private static bool? ReadWaterDemandCalculator(JObject args)
        {
            // null means not given, and is returned as is whatever the flag.
            bool? wanted = args.Value<bool?>("waterDemandCalculator");
            // While the feature is off, the field is refused as unknown, so the call gets the same
            // error as for any other unrecognised field.
            if (wanted is not null && !FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator))
                throw new McpException(-32602, "Unknown field 'waterDemandCalculator'.", new JObject { ["kind"] = "UnknownField" });
            return wanted;
        }

        /// <summary>Delete_table: refused when a pipe is set to it (set those pipes to another table first) or when it is the last (active) table of its group.</summary>
        private static JObject DeleteTable(Document doc, PipeSizingProjectData data, JObject args)
        {
            // The table may belong to a system type or segment that is gone from the project.
            SizingTableData table = RequireTable(data, args);
            PipingSystemType? systemType = Find(doc, table.SystemType, out _);
            if (systemType is not null) RequireSizeableHere(systemType, data);

            // The siblings include the table itself. A count of 1 means it is alone in its group.
            var siblings = Siblings(data, table);
            // True when either the system type or the segment is gone. Then the last-table rules
            // are skipped, so the table of a removed pipe type can always be deleted.
            bool pairGoneOrHere = systemType is null || Find(doc, table.Segment, out _) is null;
            // One table per existing system type and segment pair must remain.
            if (!pairGoneOrHere && siblings.Count == 1)
                throw new McpException(-32003, $"\"{table.Name}\" is the only sizing table for its system type and segment, so it can't be deleted.", new JObject { ["kind"] = "LastTable" });
            // Deleting an active table needs another active sibling, the same rule edit_table
            // applies when deactivating.
            if (!pairGoneOrHere && table.Active && !siblings.Any(s => !ReferenceEquals(s, table) && s.Active))
                throw new McpException(-32003, $"\"{table.Name}\" is the only active table for its system type and segment. Make another active first (op edit_table active true).", new JObject { ["kind"] = "LastActiveTable" });

            // Pipes set to this table block deletion whatever the group rules say.
            var using_ = PipeInfo.UsingTable(doc, table.Id);
            if (using_.Count > 0)
                throw new McpException(-32003, $"\"{table.Name}\" is set on {using_.Count} pipe(s), so it can't be deleted. Set those pipes to another table first.",
                    new JObject { ["kind"] = "TableInUse", ["pipeIds"] = new JArray(using_.Take(100).Select(p => (JToken)p.Id.GetIdValue()).ToArray()), ["pipeCount"] = using_.Count });

            // The snapshot is taken before removal, and the reply reports it as the deleted table.
            var before = TableJson(doc, table, false, data);
            data.Tables.Remove(table);
            return new JObject { ["deleted"] = before };
        }

        /// <summary>
        /// Set_categories: rewrites a system type's whole list of load categories (base category first; [] removes them all).
        /// Every category after the first needs a conversion: multiplier, lookup, hunter (a demand curve) or, when the feature
        /// is on, waterDemand. A category renamed with renamedFrom can have the families' values renamed with it
        /// (renameValuesInFamilies true or false; asked for when the rename touches any family). Categories no fixture family
        /// carries a value for are warned about.
        /// </summary>
        private static JObject SetCategories(Document doc, PipeSizingProjectData data, JObject args)
        {
            // Categories are stored per system type. This call replaces that system type's whole
            // list.
            PipingSystemType systemType = RequireSystemType(doc, args);
            // An empty array is valid and removes every category the system type has.
            if (args["categories"] is not JArray categories)
                throw new McpException(-32602, "categories is required: an array, base category first ([] removes them all).");
            bool calculatorAvailable = FeatureFlags.IsOn(FeatureFlag.ABIM_WaterDemandCalculator);
            var cats = new List<LoadCategory>();
            var renames = new List<LoadCategoryRename>(); // the columns renamed here
            var warnings = new JArray();
            // Each category is parsed and checked in order, and the index decides the rules. Index
            // 0 is the base sizing unit; every later index needs a real conversion.
            for (int i = 0; i < categories.Count; i++)
            {
                if (categories[i] is not JObject c) throw new McpException(-32602, $"categories[{i}] must be an object.");
                // Names are trimmed, so "  WSFU " and "WSFU" are the same name.
                string name = (c.Value<string>("name") ?? "").Trim();
                if (name.Length == 0) throw new McpException(-32602, $"categories[{i}] needs a name.");
                // Duplicate names are refused ignoring case.
                if (cats.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new McpException(-32602, $"Two categories are named \"{name}\".");
                // The conversion defaults to "none" for the first category and to "" for the rest,
                // so a later category that omits it is refused below. Input is lowered, so
                // "WaterDemand" becomes "waterdemand".
                string conv = (c.Value<string>("conversion") ?? (i == 0 ? "none" : "")).Trim().ToLowerInvariant();
                if (i > 0 && (conv == "none" || conv == ""))
                    throw new McpException(-32602, $"categories[{i}] ({name}) needs a conversion: multiplier, lookup, hunter{(calculatorAvailable ? " or waterDemand" : "")}. Only the first category, the sizing unit, has none.");
                // waterdemand is refused as unknown while the feature is off, and the message
                // leaves it out of the list.
                if (!Conversions.Contains(conv) || (conv == "waterdemand" && !calculatorAvailable))
                    throw new McpException(-32602, $"categories[{i}].conversion must be one of {(i == 0 ? "none" : $"multiplier, lookup, hunter{(calculatorAvailable ? ", waterDemand" : "")}")}.");
                // Any value that passed the checks above maps here. Only "none" reaches the
                // default branch.
                var conversion = conv switch
                { "multiplier" => LoadConversion.Multiplier, "lookup" => LoadConversion.Lookup, "hunter" => LoadConversion.Hunter, "waterdemand" => LoadConversion.WaterDemand, _ => LoadConversion.None };
                // The base category counts as is, so it can't carry a conversion.
                if (i == 0 && conversion != LoadConversion.None)
                    throw new McpException(-32602, "categories[0] is the sizing unit: it counts as is, so its conversion is 'none'.");
                // The Water Demand Calculator conversion applies only to domestic water system
                // types.
                if (conversion == LoadConversion.WaterDemand && !PipeSizingClassification.IsDomesticWater(Classification(systemType)))
                    throw new McpException(-32602, $"categories[{i}] ({name}): the Water Demand Calculator is for domestic cold and hot water system types only.");
                var cat = new LoadCategory { Name = name, Conversion = conversion };

                // Renaming this column: the old name must be one of the system type's stored categories.
                string? renamed = (c.Value<string>("renamedFrom") ?? "").Trim();
                // A renamedFrom that matches the new name under SameName isn't a rename, and adds
                // nothing.
                if (renamed.Length > 0 && !ConnectorLoadNames.SameName(renamed, name))
                {
                    // The old name must be one of the system type's stored categories. With none
                    // stored, any rename is refused.
                    List<LoadCategory> columns = data.CategoriesFor(systemType.UniqueId)?.Categories ?? new List<LoadCategory>();
                    if (!columns.Any(x => ConnectorLoadNames.SameName(x.Name, renamed)))
                        throw new McpException(-32602, $"categories[{i}].renamedFrom: \"{systemType.Name}\" has no load category \"{renamed}\" (list_pipe_sizing_tables).");
                    // Renames are collected for now and applied to the families only after the
                    // list is stored and the caller has chosen.
                    renames.Add(new LoadCategoryRename { SystemTypeKey = systemType.UniqueId, SystemTypeName = systemType.Name,
                        Classification = Classification(systemType), From = renamed, To = name });
                }

                if (conversion == LoadConversion.Multiplier)
                {
                    // A missing multiplier and a multiplier of 0 or less give the same refusal
                    // message.
                    double multiplier = c.Value<double?>("multiplier") ?? throw new McpException(-32602, $"categories[{i}] ({name}) has conversion 'multiplier' and needs a multiplier greater than 0.");
                    if (multiplier <= 0) throw new McpException(-32602, $"categories[{i}] ({name}) has conversion 'multiplier' and needs a multiplier greater than 0.");
                    cat.Multiplier = multiplier;
                }
                if (conversion == LoadConversion.Lookup)
                {
                    // A lookup conversion needs at least one row.
                    if (c["lookup"] is not JArray lookup || lookup.Count == 0)
                        throw new McpException(-32602, $"categories[{i}] ({name}) has conversion 'lookup' and needs lookup rows [{{count, load, minNominalInches?}}].");
                    for (int j = 0; j < lookup.Count; j++)
                    {
                        if (lookup[j] is not JObject r) throw new McpException(-32602, $"categories[{i}].lookup[{j}] must be an object.");
                        // A missing count reads as 0 and is refused by the check that follows.
                        double count = r.Value<double?>("count").GetValueOrDefault();
                        if (count <= 0) throw new McpException(-32602, $"categories[{i}].lookup[{j}].count must be greater than 0 (use eachAdditional for the amount per count above the last row).");
                        // Counts must be unique, matched exactly.
                        if (cat.Lookup.Any(x => x.Count == count)) throw new McpException(-32602, $"categories[{i}].lookup has two rows for count {count}.");
                        double load = r.Value<double?>("load") ?? throw new McpException(-32602, $"categories[{i}].lookup[{j}] needs load.");
                        cat.Lookup.Add(new LookupRow
                        {
                            Count = count,
                            Load = load,
                            MinNominalFt = MepCurveShared.ReadLengthFeet(r, "minNominal", 200, SpecTypeId.PipeSize), // the document's unit, like the table's sizes
                            MinNominalVerticalFt = MepCurveShared.ReadLengthFeet(r, "minNominalVertical", 200, SpecTypeId.PipeSize)
                        });
                    }
                    // The rows are sorted by count. The eachAdditional row is appended after
                    // sorting with Count -1, so it always comes last. Counts 3 and 1 with
                    // eachAdditional 2 give 1, 3, then (-1, 2).
                    cat.Lookup = cat.Lookup.OrderBy(x => x.Count).ToList();
                    if (c.Value<double?>("eachAdditional") is double each)
                        cat.Lookup.Add(new LookupRow { Count = -1, Load = each });
                }
                else
                {
                    // Lookup fields on a category of any other conversion are refused rather than
                    // ignored.
                    if (c["lookup"] is not null || c["eachAdditional"] is not null)
                        throw new McpException(-32602, $"categories[{i}] ({name}): lookup and eachAdditional need conversion 'lookup'.");
                }
                if (conversion == LoadConversion.Hunter)
                {
                    // A blank curve name picks the project's default curve, which
                    // EnsureDefaultCurve makes if needed.
                    string curveName = (c.Value<string>("curve") ?? "").Trim();
                    if (curveName.Length == 0)
                        curveName = data.EnsureDefaultCurve(); // a Hunter column with no curve gets the project's default curve
                    else if (data.Curve(curveName) is null)
                    {
                        // The name "Hunter", in any case, adds the built-in Hunter curve when the
                        // project lacks one. Any other unknown name is refused.
                        if (string.Equals(curveName, "Hunter", StringComparison.OrdinalIgnoreCase))
                            data.DemandCurves.Add(DemandCurve.Hunter());
                        else throw new McpException(-32602, $"categories[{i}] ({name}): the project has no demand curve \"{curveName}\" (list_pipe_sizing_tables demandCurves; op set_demand_curve makes one).");
                    }
                    // The curve exists at this point, and its stored spelling is kept. "hunter" is
                    // saved as the curve's own name.
                    cat.Curve = data.Curve(curveName)!.Name; // the project's own spelling of the curve's name
                }
                else if (c["curve"] is not null)
                    throw new McpException(-32602, $"categories[{i}] ({name}): curve needs conversion 'hunter'.");
                if (conversion == LoadConversion.WaterDemand)
                {
                    // flow and probability are both required for waterDemand. multiplier is
                    // optional, and 0 when omitted.
                    cat.Flow = c.Value<double?>("flow") ?? throw new McpException(-32602, $"categories[{i}] ({name}) has conversion 'waterDemand' and needs flow (in the sizing unit, per fixture).");
                    cat.Probability = c.Value<double?>("probability") ?? throw new McpException(-32602, $"categories[{i}] ({name}) has conversion 'waterDemand' and needs probability (of use, 0 to 1).");
                    cat.Multiplier = c.Value<double?>("multiplier") ?? 0;
                }
                else if (c["flow"] is not null || c["probability"] is not null)
                    throw new McpException(-32602, $"categories[{i}] ({name}): flow and probability need conversion 'waterDemand'.");
                // multiplier is accepted only on multiplier and waterDemand categories.
                if ((conversion is not (LoadConversion.Multiplier or LoadConversion.WaterDemand)) && c["multiplier"] is not null)
                    throw new McpException(-32602, $"categories[{i}] ({name}): multiplier needs conversion 'multiplier' (or 'waterDemand', its fixture units each).");
                // A blank or whitespace into is treated as not given.
                if (c.Value<string>("into") is { } into && into.Trim() is { Length: > 0 } into2)
                {
                    // into is allowed only on conversions that compute a separate load. Hunter
                    // adds to the base.
                    if (conversion is not (LoadConversion.Multiplier or LoadConversion.Lookup or LoadConversion.WaterDemand))
                        throw new McpException(-32602, $"categories[{i}] ({name}): into needs conversion 'multiplier', 'lookup' or 'waterDemand'; Hunter adds to the base.");
                    cat.Into = into2;
                }
                // The category is added only after every check on it has passed.
                cats.Add(cat);
            }
            // The rules that span the whole list, checked before anything is written.
            for (int i = 1; i < cats.Count; i++)
            {
                // These rules need the whole list, so they run after every category is parsed. The
                // base at index 0 is skipped.
                string? bad = LoadCategoryRules.Invalid(cats, i, curve => data.Curve(curve) is not null);
                if (bad is not null) throw new McpException(-32602, $"categories[{i}] ({cats[i].Name}): {bad}");
            }
            // The before snapshot is taken before the old rows are removed.
            var before = SystemTypeJson(doc, systemType, data);
            // Every stored row whose system type resolves to this one is removed, so duplicate
            // rows for the type don't survive.
            data.Categories.RemoveAll(c => Find(doc, c.SystemType, out _)?.Id == systemType.Id);

            var row = new SystemCategoriesData { SystemType = ToRef(systemType), Categories = cats };
            // An empty list stores no row at all, which is what [] asks for.
            if (!row.IsEmpty) data.Categories.Add(row);

            // The renamed columns, into the families: renaming them there too is the caller's choice (renameValuesInFamilies).
            var result = new JObject { ["before"] = before, ["after"] = SystemTypeJson(doc, systemType, data) };
            // Family values are considered only when this call renamed a column.
            if (renames.Count > 0)
            {
                LoadCategoryRenamePlan plan = LoadCategoryRenames.Plan(doc, data, renames);
                // A plan that touches nothing needs no choice from the caller.
                if (!plan.IsEmpty)
                {
                    bool? renameValues = args.Value<bool?>("renameValuesInFamilies");
                    // A rename that touches families needs an explicit true or false. Without one,
                    // the call is refused and the reply shows what would change.
                    if (renameValues is null)
                        throw new McpException(-32602,
                            "Renaming a load category leaves the families' values under the old name, where they stop counting. Ask the user whether to rename them too, then call again with renameValuesInFamilies true or false. Nothing was changed.",
                            new JObject { ["kind"] = "RenameValuesInFamiliesNeeded", ["renameInFamilies"] = RenamePlanJson(plan) });
                    if (renameValues is true)
                    {
                        // The families' values are renamed in the same write, after the
                        // categories.
                        LoadCategoryRenames.Apply(doc, plan);
                        result["renamedInFamilies"] = RenamePlanJson(plan);
                    }
                    else
                    {
                        // With false, the reply lists the values left under the old name.
                        result["valuesUnderOldName"] = RenamePlanJson(plan);
                        warnings.Add("The families' values were left under the old name, so they add nothing until the names match again (size_pipes lists them in unmatchedValues).");
                    }
                }
            }
            // A value supplied by no family yet is not a failure: it is warned about, since it adds nothing until a family carries it.
            HashSet<string> valueNames = PipeSizingShared.ValueNames(doc);
            // A category no family carries is kept and only warned about. Names are compared
            // trimmed.
            foreach (LoadCategory category in cats.Where(c => !valueNames.Contains(c.Name.Trim())))
                warnings.Add($"No fixture family in the project carries a value named \"{category.Name}\" yet, so it adds nothing until one does (edit_connector_loads, Family Edit).");
            // Warnings are attached only when there are any.
            if (warnings.Count > 0) result["warnings"] = warnings;
            return result;
        }

        /// <summary>
        /// The elements a set_categories call's renames would change, planned against the settings as they are, so they can be
        /// borrowed before anything is written. None when the system type can't be resolved or nothing is renamed.
        /// </summary>
        private static List<ElementId> RenameElements(Document doc, JObject args)
        {
            // This runs before the borrow, so a bad system type returns no elements here.
            // set_categories reports the error itself afterwards.
            PipingSystemType systemType;
            try { systemType = RequireSystemType(doc, args); }
            catch (McpException) { return new List<ElementId>(); }
            var renames = new List<LoadCategoryRename>();
            // A missing categories array, or items that aren't objects, are skipped.
            // set_categories refuses those itself.
            foreach (JObject c in (args["categories"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string? from = c.Value<string>("renamedFrom")?.Trim();
                string? to = c.Value<string>("name")?.Trim();
                // Only entries giving both an old and a new name are planned. A from equal to the
                // name is left to Plan.
                if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) continue;
                renames.Add(new LoadCategoryRename { SystemTypeKey = systemType.UniqueId, SystemTypeName = systemType.Name,
                    Classification = Classification(systemType), From = from, To = to });
            }
            if (renames.Count == 0) return new List<ElementId>();
            // The plan runs against the settings as stored, not yet changed by this call.
            return LoadCategoryRenames.Plan(doc, PipeSizingShared.Read(doc), renames).Elements.ToList();
        }

        /// <summary>
        /// Delete_orphaned_categories: removes the categories kept for system types that are gone from the project, optionally
        /// only those of the named system type.
        /// </summary>
        private static JObject DeleteOrphanedCategories(Document doc, PipeSizingProjectData data, JObject args)
        {
            // A blank systemTypeName is treated as no filter, so every orphan is deleted.
            string? name = args.Value<string>("systemTypeName")?.Trim();
            if (name?.Length == 0) name = null;
            // An orphan is a row whose system type no longer resolves. The name filter matches the
            // stored name trimmed, ignoring case.
            var orphans = data.Categories
                .Where(c => Find(doc, c.SystemType, out _) is null)
                .Where(c => name is null || string.Equals(c.SystemType?.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The reply is built before removal, so it lists what was deleted.
            var deleted = new JArray(orphans.Select(c => (JToken)new JObject
            {
                ["systemTypeName"] = c.SystemType?.Name,
                ["categories"] = new JArray(c.Categories.Select(x => (JToken)CategoryJson(x)).ToArray())
            }).ToArray());
            foreach (SystemCategoriesData row in orphans) data.Categories.Remove(row);
            var result = new JObject { ["deleted"] = deleted, ["deletedCount"] = orphans.Count };
            // When nothing is deleted, the note separates two cases: a name that is still a live
            // piping system type, and no orphan at all.
            if (orphans.Count == 0)
            {
                bool inUse = name is not null && new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType))
                    .Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                result["note"] = inUse
                    ? $"\"{name}\" is a piping system type in this project, so its categories aren't orphaned: change them with op set_categories."
                    : name is not null ? $"No categories are kept for a system type \"{name}\" that is gone." : "No categories are kept for a system type that is gone.";
            }
            return result;
        }

        /// <summary>A rename plan as JSON: the renames, the families and fixtures they change, and what stops them carrying over.</summary>
        private static JObject RenamePlanJson(LoadCategoryRenamePlan plan)
        {
            // The ids and family names are listed together, so the caller can show the families
            // and select them.
            var result = new JObject
            {
                ["renames"] = new JArray(plan.Renames.Select(r => (JToken)new JObject { ["systemType"] = r.SystemTypeName, ["from"] = r.From, ["to"] = r.To }).ToArray()),
                ["valueCount"] = plan.Values,
                ["familyIds"] = new JArray(plan.Families.Select(id => (object)id.GetIdValue()).ToArray()),
                ["families"] = new JArray(plan.FamilyNames.Cast<object>().ToArray()),
                ["fixtureIds"] = new JArray(plan.Fixtures.Select(id => (object)id.GetIdValue()).ToArray())
            };
            // The number of places where both the old and the new name already carry a value.
            if (plan.Collisions > 0) result["bothNamesCount"] = plan.Collisions;
            // Families the plan marks as written by a newer version are listed.
            if (plan.NewerVersion.Count > 0) result["newerVersionFamilies"] = new JArray(plan.NewerVersion.Cast<object>().ToArray());
            // An old name still used as a category by other system types is reported, since
            // renaming the values would stop them counting there.
            if (plan.StillUsedBy.Count > 0)
                result["stillUsedBy"] = new JArray(plan.StillUsedBy.Select(p => (JToken)new JObject
                {
                    // The key indexes into plan.Renames, giving the old name the entry refers to.
                    ["from"] = plan.Renames[p.Key].From,
                    ["systemTypes"] = new JArray(p.Value.Cast<object>().ToArray()),
                    ["note"] = "These system types of the same classification still have a category of the old name: renaming the families' values makes them stop counting there. Rename it there too (another set_categories call), or pass renameValuesInFamilies false."
                }).ToArray());
            // The rename changes only the families loaded in the project.
            result["note"] = "Only the project's copies of the families change; a family reloaded from its library file comes back with the old names.";
            return result;
        }

        /// <summary>Set_demand_curve: adds a curve, or replaces one (an omitted column keeps the existing points; newName renames it and the Hunter columns that use it).</summary>
        private static JObject SetDemandCurve(Document doc, PipeSizingProjectData data, JObject args)
        {
            // The curve is found by name. data.Curve decides how names are matched.
            string? name = args.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name)) throw new McpException(-32602, "name is required: the curve to make or replace.");
            DemandCurve? existing = data.Curve(name);
            string? newName = args.Value<string>("newName")?.Trim();
            // With no newName, the curve keeps the existing curve's name, or the given name for a
            // new curve.
            if (string.IsNullOrEmpty(newName)) newName = existing?.Name ?? name;
            // A clash is checked only when the name actually changes, ignoring case. Renaming "A"
            // to "a" is allowed.
            if (!string.Equals(newName, existing?.Name ?? name, StringComparison.OrdinalIgnoreCase) && data.Curve(newName) is not null)
                throw new McpException(-32602, $"The project already has a demand curve \"{newName}\".");
            // The before snapshot exists only when a curve is being replaced.
            JObject? before = existing is null ? null : CurveJson(doc, data, existing);

            // A new object replaces the old. Each omitted column keeps the existing curve's points
            // through ReadCurvePoints.
            var curve = new DemandCurve
            {
                Name = newName,
                FlushTank = ReadCurvePoints("flushTank", required: true),
                FlushValve = ReadCurvePoints("flushValve", required: false)
            };
            // flushTank must end up with at least one point, given or kept.
            if (curve.FlushTank.Count == 0) throw new McpException(-32602, "flushTank needs at least one point.");
            // Each Hunter category in the project whose curve matches the old name, trimmed and
            // ignoring case, follows the rename.
            if (existing is not null)
            {
                // Hunter columns naming the old curve follow it to the new name.
                foreach (LoadCategory c in data.Categories.SelectMany(s => s.Categories))
                    if (c.Conversion == LoadConversion.Hunter && string.Equals(c.Curve?.Trim(), existing.Name?.Trim(), StringComparison.OrdinalIgnoreCase)) c.Curve = newName;
                // The replacement keeps the curve's position in the list.
                data.DemandCurves[data.DemandCurves.IndexOf(existing)] = curve;
            }
            else data.DemandCurves.Add(curve);

            var result = new JObject { ["after"] = CurveJson(doc, data, curve) };
            // A replace reports before and after. A new curve reports created true.
            if (before is not null) result["before"] = before; else result["created"] = true;
            return result;

            // One column of curve points from the call; an omitted column of an existing curve keeps its points.
            List<CurvePoint> ReadCurvePoints(string key, bool required)
            {
                // An omitted column, or null, keeps the existing curve's points. For a new curve
                // flushTank is required and flushValve starts empty.
                if (args[key] is null || args[key]!.Type == JTokenType.Null)
                {
                    // The existing list is returned as is, and the new curve holds the same list.
                    if (existing is not null) return key == "flushTank" ? existing.FlushTank : existing.FlushValve;
                    if (required) throw new McpException(-32602, key + " is required for a new curve: [{fixtureUnits, flow}].");
                    return new List<CurvePoint>();
                }
                if (args[key] is not JArray rows) throw new McpException(-32602, key + " must be an array of {fixtureUnits, flow}.");
                var points = new List<CurvePoint>();
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i] is not JObject r) throw new McpException(-32602, $"{key}[{i}] must be an object.");
                    double fixtureUnits = r.Value<double?>("fixtureUnits") ?? throw new McpException(-32602, $"{key}[{i}] needs fixtureUnits.");
                    double flow = r.Value<double?>("flow") ?? throw new McpException(-32602, $"{key}[{i}] needs flow.");
                    // Points need fixtureUnits above 0 and flow of 0 or more, with no two points
                    // at the same fixtureUnits.
                    if (fixtureUnits <= 0) throw new McpException(-32602, $"{key}[{i}].fixtureUnits must be greater than 0.");
                    if (flow < 0) throw new McpException(-32602, $"{key}[{i}].flow can't be negative.");
                    if (points.Any(x => x.FixtureUnits == fixtureUnits)) throw new McpException(-32602, $"{key} has two points at {fixtureUnits} fixture units.");
                    points.Add(new CurvePoint { FixtureUnits = fixtureUnits, Flow = flow });
                }
                // Points are sorted ascending by fixture units. Points at 10 and 2 become 2, then
                // 10.
                return points.OrderBy(x => x.FixtureUnits).ToList();
            }
        }

        /// <summary>Delete_demand_curve: refused while a category in the project uses it.</summary>
        private static JObject DeleteDemandCurve(Document doc, PipeSizingProjectData data, JObject args)
        {
            string? name = args.Value<string>("name")?.Trim();
            if (string.IsNullOrEmpty(name)) throw new McpException(-32602, "name is required.");
            // The lookup uses the trimmed name.
            DemandCurve? existing = data.Curve(name);
            // An unknown curve isn't an error: the reply reports notFound, and nothing is deleted.
            if (existing is null) return new JObject { ["deleted"] = null, ["notFound"] = name, ["note"] = $"The project has no demand curve \"{name}\", so nothing was deleted. list_pipe_sizing_tables demandCurves lists them." };
            // The users are looked up by the stored name, so categories that spell it differently
            // are still found.
            List<string> users = CurveUsers(data, existing.Name);
            if (users.Count > 0)
                throw new McpException(-32003, $"\"{existing.Name}\" is used by {string.Join(", ", users)}. Give those categories another curve first (op set_categories).",
                    new JObject { ["kind"] = "CurveInUse", ["usedBy"] = new JArray(users.Cast<object>().ToArray()) });
            // The snapshot is taken before removal and returned as deleted.
            JObject json = CurveJson(doc, data, existing);
            data.DemandCurves.Remove(existing);
            return new JObject { ["deleted"] = json };
        }

        /// <summary>
        /// The settings file's absolute path on the machine running Revit. A path to write without an extension gets .json;
        /// a path to read must exist.
        /// </summary>
        private static string SettingsPath(JObject args, bool forWrite)
        {
            // The path is resolved on the machine running Revit, so it must be absolute there.
            string? path = args.Value<string>("path")?.Trim();
            if (string.IsNullOrEmpty(path)) throw new McpException(-32602, "path is required: the settings file's absolute path on the machine running Revit.");
            if (!Path.IsPathRooted(path)) throw new McpException(-32602, "path must be absolute.");
            // GetFullPath turns ".." and similar parts into a single absolute path.
            path = Path.GetFullPath(path);
            // Only writes get .json appended. "C:\\x\\settings" becomes "C:\\x\\settings.json",
            // while a path that already has any extension is kept.
            if (forWrite && string.IsNullOrEmpty(Path.GetExtension(path))) path += ".json";
            // A read needs an existing file. Write errors are handled by the caller.
            if (!forWrite && !File.Exists(path))
                throw new McpException(-32003, $"No file at {path}.", new JObject { ["kind"] = "FileNotFound" });
            return path;
        }

        /// <summary>
        /// Export/import scope: the system types named by id in the call, or null for all. An id that isn't in the project is refused.
        /// </summary>
        private static HashSet<string>? SystemTypeKeys(Document doc, JObject args)
        {
            // A missing or empty systemTypeIds means every system type, and null is returned.
            if (args["systemTypeIds"] is not JArray ids || ids.Count == 0) return null;
            var keys = new HashSet<string>();
            foreach (JToken token in ids)
            {
                // Each id must be a piping system type in the project, or the call is refused.
                PipingSystemType t = MepSettingsShared.Require<PipingSystemType>(doc, token.Value<long>(), "systemTypeIds", "list_piping_types");
                // Keys are unique ids, so an id repeated in the call counts once.
                keys.Add(t.UniqueId);
            }
            return keys;
        }

        /// <summary>Save_settings: writes the project's settings to a file, optionally narrowed to some system types.</summary>
        private static JObject ExportSettings(Document doc, JObject args)
        {
            // The path is worked out first, so a bad path fails before the settings are read.
            string path = SettingsPath(args, forWrite: true);
            PipeSizingProjectData data = PipeSizingShared.Read(doc);
            // The export is narrowed to the named system types when any are given.
            PipeSizingSettingsFile file = PipeSizingShared.Export(doc, data, SystemTypeKeys(doc, args));
            // An export with no tables, categories, curves or mappings is refused rather than
            // written as an empty file.
            if (file.Data.Tables.Count == 0 && file.Data.Categories.Count == 0 && file.Data.DemandCurves.Count == 0 && file.Data.FixtureMappings.Count == 0)
                throw new McpException(-32003, "The project has no pipe sizing settings to save: no sizing tables, load categories, demand curves or fixture mappings" + (args["systemTypeIds"] is null ? "." : " for those system types."), new JObject { ["kind"] = "NothingToSave" });
            // Only IO and access errors become FileNotWritten. Any other exception passes through
            // unchanged.
            try { File.WriteAllText(path, file.ToJson()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new McpException(-32003, $"The file can't be written: {ex.Message}", new JObject { ["kind"] = "FileNotWritten" }); }
            return new JObject
            {
                ["file"] = path,
                ["systemTypes"] = new JArray(file.SystemTypes.Select(s => (JToken)new JObject
                {
                    ["name"] = s.Name,
                    ["classification"] = s.Classification,
                    ["tableCount"] = file.Data.Tables.Count(t => PipeSizingTransfer.SameName(t.SystemType?.Name, s.Name)),
                    ["categoryCount"] = file.Data.Categories.FirstOrDefault(c => PipeSizingTransfer.SameName(c.SystemType?.Name, s.Name))?.Categories.Count ?? 0
                }).ToArray()),
                ["tableCount"] = file.Data.Tables.Count,
                ["demandCurveCount"] = file.Data.DemandCurves.Count,
                ["fixtureMappingCount"] = file.Data.FixtureMappings.Count,
                ["note"] = "Import it into another project with edit_pipe_sizing_tables op import_settings (dryRun true first shows what it would do), or with Import in the Settings command. System types and segments are matched by name there."
            };
        }

        /// <summary>
        /// Import_settings: the file's sizing tables, categories, demand curves and fixture mapping table (narrowed to the named
        /// system types when the call names any). Reports what was added, replaced and skipped, and warns what the import
        /// implies for pipes already sized. dryRun runs the import on a copy and changes nothing.
        /// </summary>
        private static JObject ImportSettings(Document doc, PipeSizingProjectData data, JObject args, bool dryRun)
        {
            // The file must exist before it is parsed.
            string path = SettingsPath(args, forWrite: false);
            PipeSizingSettingsFile file;
            // Unreadable, inaccessible or unparsable files all map to FileUnreadable.
            try { file = PipeSizingSettingsFile.FromJson(File.ReadAllText(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { throw new McpException(-32003, ex.Message, new JObject { ["kind"] = "FileUnreadable" }); }
            // Each part of the file is imported unless its flag is false. The system type filter
            // works as in save_settings.
            var options = new PipeSizingImportOptions
            {
                SystemTypeKeys = SystemTypeKeys(doc, args),
                Tables = args.Value<bool?>("tables") ?? true,
                DemandCurves = args.Value<bool?>("demandCurves") ?? true,
                FixtureMappings = args.Value<bool?>("fixtureMappings") ?? true
            };
            // The dry run imports into a copy of the settings instead of the project's own.
            PipeSizingProjectData target = dryRun ? data.Clone() : data;
            // Import changes the target and reports what was added, replaced, cleared and skipped.
            PipeSizingImportResult result = PipeSizingShared.Import(doc, target, file, options);
            var reply = new JObject
            {
                ["dryRun"] = dryRun,
                ["file"] = path,
                ["tablesAdded"] = Names(result.TablesAdded),
                ["tablesReplaced"] = Names(result.TablesReplaced),
                ["categoriesSet"] = Names(result.CategoriesSet)
            };
            // categoriesCleared appears only when non-empty. The other lists are always present.
            if (result.CategoriesCleared.Count > 0) reply["categoriesCleared"] = Names(result.CategoriesCleared);
            reply["demandCurvesAdded"] = Names(result.CurvesAdded);
            reply["demandCurvesReplaced"] = Names(result.CurvesReplaced);
            reply["fixtureMappingsAdded"] = result.MappingsAdded;
            reply["fixtureMappingsReplaced"] = result.MappingsReplaced;
            if (result.SkippedItems.Count > 0)
                reply["skipped"] = new JArray(result.SkippedItems.Select(s => (JToken)new JObject { ["what"] = s.What, ["reason"] = s.Reason }).ToArray());
            if (result.Notes.Count > 0) reply["notes"] = Names(result.Notes);

            // The warnings: what the file carries that this project can't use, and what the import implies for pipes already sized.
            var warnings = new List<string>();
            if (options.FixtureMappings && file.Data.FixtureMappings.Count > 0)
            {
                List<string> stuck = PipeSizingShared.StandInsNotLoaded(doc, file.Data.FixtureMappings);
                if (stuck.Count > 0)
                    warnings.Add($"Stand-in types the imported fixture mappings name aren't loaded in this project, so edit_linked_fixtures op place skips their fixtures until they are: {string.Join(", ", stuck)}.");
            }
            if (result.SkippedItems.Count > 0)
                warnings.Add("Some of the file wasn't imported (skipped): tell the user which, and why. A system type or segment is matched by name, so one named differently here can be imported by renaming it, or its tables made with create_table / copy_table.");
            // Any replaced table or changed category means sized pipes no longer match the
            // settings until size_pipes runs again.
            if (result.TablesReplaced.Count > 0 || result.CategoriesSet.Count > 0 || result.CategoriesCleared.Count > 0)
                warnings.Add("Pipes already sized keep their sizes until size_pipes runs again with the imported tables and categories.");
            if (warnings.Count > 0) reply["warnings"] = Names(warnings);
            // The note depends on whether the import changed anything, told apart for a dry run
            // and a real run.
            reply["note"] = dryRun
                ? (result.Changed ? "Nothing was changed: call again without dryRun to import." : "The file has nothing this project can import.")
                : (result.Changed ? "Imported in one undo entry." : "Nothing was imported.");
            return reply;
        }

        /// <summary>
        /// Set_fixture_mappings: replaces the linked fixture mapping table as a whole. Stand-in types that aren't loaded are
        /// warned about, since their fixtures are skipped at placement.
        /// </summary>
        private static JObject SetFixtureMappings(Document doc, PipeSizingProjectData data, JObject args)
        {
            // rows is the whole table. [] empties it, and a missing rows value is refused.
            if (args["rows"] is not JArray rows) throw new McpException(-32602, "rows is required: the whole fixture mapping table ([] empties it).");
            var parsed = new List<FixtureMappingRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i] is not JObject r) throw new McpException(-32602, $"rows[{i}] must be an object.");
                string? family = r.Value<string>("linkedFamily")?.Trim();
                // linkedFamily is required, and trimmed.
                if (string.IsNullOrEmpty(family)) throw new McpException(-32602, $"rows[{i}] needs linkedFamily, the architect's fixture family name.");
                string? type = r.Value<string>("linkedType")?.Trim();
                // A blank linkedType becomes null, meaning every type of the family.
                if (type?.Length == 0) type = null;
                // Rows are duplicates when family and type match under SameName, with no type
                // compared as "". A row for every type and a row for a named type of the same
                // family are both allowed.
                if (parsed.Any(x => LinkedFixtureCheck.SameName(x.LinkedFamily, family) && LinkedFixtureCheck.SameName(x.LinkedType ?? "", type ?? "") ))
                    throw new McpException(-32602, $"Two rows for linked family \"{family}\"" + (type is null ? " (every type)" : $", type \"{type}\"") + ".", new JObject { ["kind"] = "DuplicateRow" });
                var row = new FixtureMappingRow
                {
                    LinkedFamily = family,
                    LinkedType = type,
                    Ignore = r.Value<bool?>("ignore") ?? false
                };
                string? stand = r.Value<string>("standInFamily")?.Trim();
                string? standType = r.Value<string>("standInType")?.Trim();
                // An ignored row takes no placement fields, so any of them is refused.
                if (row.Ignore)
                {
                    if ((stand?.Length > 0 || r["offset"] is not null) || r["rotation"] is not null)
                        throw new McpException(-32602, $"rows[{i}] ({family}) has ignore true, so it takes no stand-in, offset or rotation.");
                }
                else
                {
                    if (string.IsNullOrEmpty(stand) || string.IsNullOrEmpty(standType))
                        throw new McpException(-32602, $"rows[{i}] ({family}) needs standInFamily and standInType (the stand-in family type in this project), or ignore true.");
                    row.StandIn = new FamilyTypeName { Family = stand, Type = standType };
                    // offset is optional. A null offset is treated as absent.
                    if (r["offset"] is { Type: not JTokenType.Null } offset)
                    {
                        XYZ v = ArgParse.ReadVector(offset as JObject, $"rows[{i}].offset", signed: true, defaultZ: true);
                        row.Offset = new Point3(v.X, v.Y, v.Z);
                    }
                    // rotation defaults to 0.
                    row.Rotation = r.Value<double?>("rotation") ?? 0;
                }
                parsed.Add(row);
            }
            // The before snapshot of the mappings is taken ahead of the replacement.
            var before = new JArray(data.FixtureMappings.Select(r => (JToken)PipeSizingShared.FixtureMappingJson(doc, r)).ToArray());
            // The parsed list replaces the old mappings whole. No rows are merged.
            data.FixtureMappings = parsed;
            var result = new JObject { ["before"] = before };
            result["after"] = new JArray(parsed.Select(r => (JToken)PipeSizingShared.FixtureMappingJson(doc, r)).ToArray());
            List<string> missing = PipeSizingShared.StandInsNotLoaded(doc, parsed);
            if (missing.Count > 0)
                result["warnings"] = new JArray($"Stand-in types not loaded in this project, so edit_linked_fixtures op place skips their fixtures until they are: {string.Join(", ", missing)}.");
            return result;
        }

        /// <summary>
        /// Held lowercase because set_categories lowers the conversion before it looks it up here.
        /// </summary>
        private static readonly string[] Conversions = ["none", "multiplier", "lookup", "hunter", "waterdemand"];

        /// <summary>A list of names as a JSON array.</summary>
        internal static JArray Names(IEnumerable<string> items) => new(items.Cast<object>().ToArray());
    }
}
