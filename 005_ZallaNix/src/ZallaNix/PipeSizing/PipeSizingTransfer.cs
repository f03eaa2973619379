/*
 * Copies pipe-sizing load settings between a project's data and a settings file. Export works on a
 * clone of the project data. It keeps the tables and non-empty load categories of the selected
 * system types, points their references at the project's current id and name, and records the
 * classification of each system type they refer to. Import runs in a fixed order: demand curves,
 * then each system type's categories and tables, then fixture mappings, with each table rebuilt
 * against the segment's sizes by TableFor. References are resolved with Match and RefersTo, and
 * skipped items, added or replaced names and notes all collect in one result object.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>Exports and imports pipe-sizing load settings: demand curves, sizing tables and the
    /// project's fixture mappings.</summary>
    public static class PipeSizingTransfer
    {
        // Two sizes within this are taken to be the same size.
        private const double SizeTolFt = 1e-06;

        /// <summary>Whether two names are the same name: trimmed and case-insensitive.</summary>
        public static bool SameName(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Finds the item a reference refers to: by unique id, else by its exact name, else by
        /// its name trimmed and case-insensitive.</summary>
        private static T Match<T>(ElementRef r, IEnumerable<T> items, Func<T, ElementRef> refOf) where T : class
        {
            // A null reference resolves to nothing, so callers can pass a missing SystemType or
            // Segment directly.
            if (r == null) return null;
            // The items are listed once because up to three searches run over them below.
            IList<T> all = items as IList<T> ?? items.ToList();

            // A reference with no id skips the id search, so it never matches an item whose id is
            // also null.
            T found = r.UniqueId == null ? null : all.FirstOrDefault(i => refOf(i).UniqueId == r.UniqueId);
            if (found == null)
            {
                // The exact, case-sensitive name is tried before the loose one. For example, a
                // reference named "Vent " with no id finds an item named "vent" only at the third
                // step.
                found = r.Name == null ? null : all.FirstOrDefault(i => refOf(i).Name == r.Name);
                if (found == null)
                {
                    // With a null name this still matches an item whose name is null, because
                    // SameName treats two nulls as equal.
                    found = all.FirstOrDefault(i => SameName(refOf(i).Name, r.Name));
                }
            }
            return found;
        }

        /// <summary>Whether a reference may be used as its element: by unique id, then by name, where a
        /// name is enough only if no present element has the reference's id.</summary>
        private static bool RefersTo<T>(ElementRef r, ElementRef element, IEnumerable<T> present, Func<T, ElementRef> refOf)
        {
            // A null reference refers to nothing, so a table or category without a system type or
            // segment is never counted as the element's.
            if (r == null) return false;
            // A matching id settles the question, whatever the names are.
            if (r.UniqueId != null && r.UniqueId == element.UniqueId) return true;
            // A name match is refused when some present element carries the reference's id,
            // because the reference then belongs to that element. A null id refuses the name match
            // if any present element has a null id.
            return SameName(r.Name, element.Name) && !present.Any(p => refOf(p).UniqueId == r.UniqueId);
        }

        /// <summary>
        /// Builds a label for notes, for example "Sanitary / PVC / Main". A null part becomes empty
        /// text.
        /// </summary>
        private static string TableTitle(string systemType, string segment, string name) =>
            systemType + " / " + segment + " / " + name;

        /// <summary>The load settings of the selected system types and their segments, as a
        /// settings file. Demand curves are exported whole.</summary>
        public static PipeSizingSettingsFile Export(PipeSizingProjectData data,
            List<PipeSizingSystemTypeInfo> systemTypes,
            List<PipeSizingSegmentInfo> segments,
            HashSet<string> onlySystemTypeKeys,
            string writtenBy)
        {
            // The filtering below replaces the clone's lists, and the loops after it assign new
            // references on the clone's tables and categories.
            PipeSizingProjectData exported = data.Clone();
            PipeSizingSettingsFile file = new PipeSizingSettingsFile
            {
                WrittenBy = writtenBy,
                Data = exported,
            };

            // Only the selected system types' load settings.
            bool selected(ElementRef r)
            {
                PipeSizingSystemTypeInfo systemType = Match(r, systemTypes, s => s.Ref);
                // A null key set selects everything, since || binds looser than &&. Otherwise the
                // reference must resolve to a project system type whose id is in the set, so
                // references that don't resolve are left out.
                return onlySystemTypeKeys == null || systemType != null && onlySystemTypeKeys.Contains(systemType.Ref.UniqueId);
            }
            exported.Tables = exported.Tables.Where(t => selected(t.SystemType)).ToList();
            // Empty category sets are dropped even for selected system types.
            exported.Categories = exported.Categories.Where(c => selected(c.SystemType) && !c.IsEmpty).ToList();

            // Refer to each system type and segment by the project's id and name.
            foreach (SizingTableData table in exported.Tables)
            {
                PipeSizingSystemTypeInfo systemType = Match(table.SystemType, systemTypes, s => s.Ref);
                // A reference that matched only by name is rewritten to the project's id and
                // spelling. A reference that doesn't resolve is kept as stored.
                if (systemType != null) table.SystemType = new ElementRef(systemType.Ref.UniqueId, systemType.Ref.Name);

                PipeSizingSegmentInfo segment = Match(table.Segment, segments, s => s.Ref);
                if (segment != null) table.Segment = new ElementRef(segment.Ref.UniqueId, segment.Ref.Name);
            }
            foreach (SystemCategoriesData categories in exported.Categories)
            {
                PipeSizingSystemTypeInfo systemType = Match(categories.SystemType, systemTypes, s => s.Ref);
                if (systemType != null) categories.SystemType = new ElementRef(systemType.Ref.UniqueId, systemType.Ref.Name);
            }

            // Every system type the tables and categories refer to is recorded with its
            // classification, so an import can check it.
            foreach (ElementRef r in exported.Tables.Select(t => t.SystemType).Concat(exported.Categories.Select(c => c.SystemType)))
            {
                // Each system type is listed once by loose name, so "Vent" and "vent " give one
                // entry. References without a name are not listed.
                if (r?.Name == null || file.SystemTypes.Any(s => SameName(s.Name, r.Name))) continue;
                file.SystemTypes.Add(new PipeSizingSettingsFile.SystemTypeEntry
                {
                    Name = r.Name,
                    Classification = Match(r, systemTypes, s => s.Ref)?.Classification,
                });
            }
            // Sorted by name case-insensitively, so the list order doesn't depend on the order of
            // tables and categories.
            file.SystemTypes = file.SystemTypes.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return file;
        }

        /// <summary>Adds or replaces the chosen things of the file's data. Every item is checked
        /// before anything is changed; an item that can't be imported is skipped with a note.</summary>
        public static PipeSizingImportResult Import(PipeSizingProjectData target, PipeSizingSettingsFile file,
            List<PipeSizingSystemTypeInfo> systemTypes, List<PipeSizingSegmentInfo> segments,
            PipeSizingImportOptions options)
        {
            // A null options object means the defaults of PipeSizingImportOptions.
            options = options ?? new PipeSizingImportOptions();
            PipeSizingImportResult result = new PipeSizingImportResult();
            PipeSizingProjectData data = file.Data;

            // Demand curves.
            if (options.DemandCurves)
            {
                // Curves without a name are skipped, since they can't be matched or referred to.
                foreach (DemandCurve curve in data.DemandCurves.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
                {
                    // Curves are matched by loose name.
                    int existing = target.DemandCurves.FindIndex(c => SameName(c.Name, curve.Name));
                    // New CurvePoint objects are built, so the target holds its own point objects
                    // rather than the file's.
                    DemandCurve imported = new DemandCurve
                    {
                        Name = curve.Name.Trim(),
                        FlushTank = curve.FlushTank.Select(p => new CurvePoint { FixtureUnits = p.FixtureUnits, Flow = p.Flow }).ToList(),
                        FlushValve = curve.FlushValve.Select(p => new CurvePoint { FixtureUnits = p.FixtureUnits, Flow = p.Flow }).ToList(),
                    };
                    if (existing >= 0)
                    {
                        // A replaced curve keeps the target's spelling and list position. For
                        // example, a file curve " Hunter" replacing a target curve "hunter" is
                        // stored as "hunter".
                        imported.Name = target.DemandCurves[existing].Name;
                        target.DemandCurves[existing] = imported;
                        result.CurvesReplaced.Add(imported.Name);
                    }
                    else
                    {
                        target.DemandCurves.Add(imported);
                        result.CurvesAdded.Add(imported.Name);
                    }
                }
            }

            // Demand curves are imported before this step, so load categories that name a curve
            // from the same file pass the curve check in InvalidCategories when curves are
            // imported too.
            if (options.Tables)
            {
                ImportSystemTypes(target, file, systemTypes, segments, options, result);
            }

            // Fixture mappings: added or replaced, never removed.
            if (options.FixtureMappings)
            {
                // Rows without a linked family are skipped, since they can't be matched.
                foreach (FixtureMappingRow row in data.FixtureMappings.Where(r => !string.IsNullOrWhiteSpace(r.LinkedFamily)))
                {
                    // A null linked type counts as empty, so null, "" and whitespace-only types
                    // all match each other.
                    int existing = target.FixtureMappings.FindIndex(r =>
                        SameName(r.LinkedFamily, row.LinkedFamily) && SameName(r.LinkedType ?? "", row.LinkedType ?? ""));
                    FixtureMappingRow mapping = new FixtureMappingRow
                    {
                        LinkedFamily = row.LinkedFamily,
                        LinkedType = row.LinkedType,
                        StandIn = row.StandIn == null ? null : new FamilyTypeName { Family = row.StandIn.Family, Type = row.StandIn.Type },
                        Ignore = row.Ignore,
                        Offset = row.Offset == null ? null : new Point3(row.Offset.X, row.Offset.Y, row.Offset.Z),
                        Rotation = row.Rotation,
                    };
                    if (existing >= 0)
                    {
                        target.FixtureMappings[existing] = mapping;
                        result.MappingsReplaced++;
                    }
                    else
                    {
                        target.FixtureMappings.Add(mapping);
                        result.MappingsAdded++;
                    }
                }
            }

            return result;
        }

        /// <summary>Imports the load categories and sizing tables of each piping system type the file sizes.</summary>
        private static void ImportSystemTypes(PipeSizingProjectData target, PipeSizingSettingsFile file,
            List<PipeSizingSystemTypeInfo> systemTypes, List<PipeSizingSegmentInfo> segments,
            PipeSizingImportOptions options, PipeSizingImportResult result)
        {
            // Every system type is handled on its own: a system type that fails a check is skipped
            // with a note, and the loop goes on to the next one.
            PipeSizingProjectData data = file.Data;

            // The piping system types the file's tables and categories size, by name.
            List<string> names = data.Tables.Select(t => t.SystemType?.Name)
                .Concat(data.Categories.Select(c => c.SystemType?.Name))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .GroupBy(n => n.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // The names were grouped case-insensitively on their trimmed form, but each group
            // keeps its first spelling untrimmed, so "Vent" and " vent" give the single entry
            // "Vent".
            foreach (string name in names)
            {
                // The file tables for this name come in their sort order, which fixes the order in
                // which they are added below.
                List<SizingTableData> fileTables = data.Tables
                    .Where(t => SameName(t.SystemType?.Name, name))
                    .OrderBy(t => t.SortOrder)
                    .ToList();
                // Only the first category entry with this name is used.
                SystemCategoriesData fileCategories = data.Categories.FirstOrDefault(c => SameName(c.SystemType?.Name, name));
                // Labels skip notes, for example "\"Vent\" (2 tables)", or "Load categories of
                // \"Vent\"" when the file has categories but no tables.
                string what = fileTables.Count == 0
                    ? "Load categories of \"" + name + "\""
                    : $"\"{name}\" ({fileTables.Count} {DMUtil.MakePlural(fileTables.Count, "table", "tables")})";
                // The project system type is found through the first table's reference, or through
                // the categories' reference when there are no tables.
                ElementRef reference = fileTables.FirstOrDefault()?.SystemType ?? fileCategories?.SystemType;
                PipeSizingSystemTypeInfo system = Match(reference, systemTypes, s => s.Ref);
                if (system == null)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = what, Reason = "the project has no piping system type of that name." });
                    continue;
                }
                // System types left out of SystemTypeKeys are passed over silently, with no skip
                // note.
                if (options.SystemTypeKeys != null && !options.SystemTypeKeys.Contains(system.Ref.UniqueId)) continue;

                // The classification the file records for it must be the project's.
                string classification = file.ClassificationOf(name);
                // The classification check runs only when both the file and the project give one.
                if (classification != null && system.Classification != null && classification != system.Classification)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped
                    {
                        What = what,
                        Reason = "it is " + PipeSizingClassification.Describe(classification) + " in the file and "
                            + PipeSizingClassification.Describe(system.Classification) + " here.",
                    });
                    continue;
                }

                List<LoadCategory> categories = fileCategories == null
                    ? new List<LoadCategory>()
                    : fileCategories.Categories.Select(PipeSizingJson.Copy).ToList();

                // The system type is checked first, with the file's tables and the project's, and
                // skipped without changing anything when it can't be imported.
                List<SizingTableData> candidate = fileTables
                    .Concat(target.Tables.Where(t => RefersTo(t.SystemType, system.Ref, systemTypes, s => s.Ref)))
                    .ToList();
                string reason = options.Refuse?.Invoke(system.Classification, categories, candidate);
                if (reason != null)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = what, Reason = reason });
                    continue;
                }
                // Categories are checked against the target, including curves added above, before
                // any category or table of this system type is changed.
                string invalidCategory = InvalidCategories(categories, target);
                if (invalidCategory != null)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = what, Reason = invalidCategory });
                    continue;
                }

                // Load categories: the file's replace the target's; with none in the file, the
                // target's are removed.
                List<PipeSizingSystemTypeInfo> present = systemTypes;
                // The index of the project's existing category entry for this system type, or -1.
                int at = target.Categories.FindIndex(c => RefersTo(c.SystemType, system.Ref, present, s => s.Ref));
                // The "removed" note is given only when the old entry actually had categories.
                bool hadCategories = at >= 0 && !target.Categories[at].IsEmpty;
                // The old entry is removed first and the new one is inserted at the same index, so
                // the entry keeps its place in the list.
                if (at >= 0) target.Categories.RemoveAt(at);
                if (categories.Count > 0)
                {
                    SystemCategoriesData entry = new SystemCategoriesData
                    {
                        SystemType = new ElementRef(system.Ref.UniqueId, system.Ref.Name),
                        Categories = categories,
                    };
                    if (at >= 0) target.Categories.Insert(at, entry);
                    else target.Categories.Add(entry);
                    result.CategoriesSet.Add(system.Ref.Name);
                }
                else if (hadCategories)
                {
                    result.CategoriesCleared.Add(system.Ref.Name);
                    // The note names the first implicit category that PipeSizingClassification
                    // gives for this classification.
                    result.Notes.Add("\"" + system.Ref.Name + "\": the file has no load categories for it, so its categories were removed and it is sized on "
                        + PipeSizingClassification.ImplicitCategories(system.Classification, system.Ref.Name)[0].Name + ", as the file's tables are.");
                }

                // Sizing tables, placed by system type and segment.
                HashSet<string> sized = new HashSet<string>();
                // Each file table is placed separately. A table whose segment doesn't resolve or
                // whose rows break a rule is skipped alone, and the others still import.
                foreach (SizingTableData fileTable in fileTables)
                {
                    string title = TableTitle(system.Ref.Name, fileTable.Segment?.Name, fileTable.Name);
                    // Segments are resolved by id, then by exact name, then by loose name, as for
                    // system types.
                    PipeSizingSegmentInfo segment = Match(fileTable.Segment, segments, s => s.Ref);
                    if (segment == null)
                    {
                        result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = "Sizing table \"" + title + "\"", Reason = "the project has no pipe segment named \"" + fileTable.Segment?.Name + "\"." });
                        continue;
                    }
                    // The title is rebuilt with the project's spelling of the segment name.
                    title = TableTitle(system.Ref.Name, segment.Ref.Name, fileTable.Name);

                    // The table: one row per size of the segment.
                    SizingTableData table = TableFor(fileTable, system, segment, options, result, title);
                    // The rebuilt table is checked before anything is changed, so an invalid table
                    // leaves the project's tables as they were.
                    string rule = SizingTableRules.Invalid(table, options.FormatSize);
                    if (rule != null)
                    {
                        result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = "Sizing table \"" + title + "\"", Reason = rule });
                        continue;
                    }

                    // A table of the same system type, segment and name is replaced.
                    List<SizingTableData> existingTables = target.Tables
                        .Where(t => RefersTo(t.SystemType, system.Ref, present, s => s.Ref)
                            && RefersTo(t.Segment, segment.Ref, segments, s => s.Ref))
                        .ToList();
                    // Replacement is by loose table name within the same system type and segment.
                    SizingTableData existing = existingTables.FirstOrDefault(t => SameName(t.Name, fileTable.Name));
                    if (existing != null)
                    {
                        // The replacement keeps the old table's id, sort order, name spelling and
                        // list position.
                        table.Id = existing.Id;
                        table.SortOrder = existing.SortOrder;
                        table.Name = existing.Name;
                        target.Tables[target.Tables.IndexOf(existing)] = table;
                        result.TablesReplaced.Add(title);
                    }
                    else
                    {
                        table.Id = Guid.NewGuid().ToString();
                        // A new table is sorted after every table of the same system type and
                        // segment. For example, existing sort orders 1 and 3 give 4, and no
                        // existing tables give 1.
                        table.SortOrder = existingTables.Count == 0 ? 1 : existingTables.Max(s => s.SortOrder) + 1;
                        target.Tables.Add(table);
                        result.TablesAdded.Add(title);
                    }

                    // Segments are recorded by id for the active-table check below.
                    sized.Add(segment.Ref.UniqueId);
                }

                // Each segment sized must have an active table.
                foreach (string segmentKey in sized)
                {
                    // All project tables of this system type and segment, in sort order, including
                    // ones the file didn't touch.
                    List<SizingTableData> forSegment = target.Tables
                        .Where(t => RefersTo(t.SystemType, system.Ref, present, s => s.Ref) && t.Segment?.UniqueId == segmentKey)
                        .OrderBy(t => t.SortOrder)
                        .ToList();
                    // Nothing changes when a table is already active.
                    if (forSegment.Count == 0 || forSegment.Any(t => t.Active))
                        continue;
                    // The table with the lowest sort order is made active.
                    forSegment[0].Active = true;
                    result.Notes.Add("\"" + TableTitle(system.Ref.Name, forSegment[0].Segment?.Name, forSegment[0].Name)
                        + "\" was made active: every table of the file for that system type and segment is inactive, and one must be active.");
                }
            }
        }

        /// <summary>The table the file records for one segment, in the order of the segment's sizes:
        /// a size the segment has but the file doesn't is left at 0 and disabled, and a size the file
        /// has but the segment doesn't is left out.</summary>
        private static SizingTableData TableFor(SizingTableData fileTable, PipeSizingSystemTypeInfo system,
            PipeSizingSegmentInfo segment, PipeSizingImportOptions options, PipeSizingImportResult result, string title)
        {
            // The rows follow the project segment's sizes in ascending order, not the file's rows.
            List<double> sizeList = segment.SizesFt.OrderBy(s => s).ToList();
            SizingTableData table = new SizingTableData
            {
                Name = fileTable.Name?.Trim(),
                SystemType = new ElementRef(system.Ref.UniqueId, system.Ref.Name),
                Segment = new ElementRef(segment.Ref.UniqueId, segment.Ref.Name),
                Active = fileTable.Active,
                HorizontalOnly = fileTable.HorizontalOnly,
                VerticalAngle = fileTable.VerticalAngle,
                MinDrainFraction = system.Classification == "Vent" ? fileTable.MinDrainFraction : null,
                WaterDemandCalculator = fileTable.WaterDemandCalculator && PipeSizingClassification.IsDomesticWater(system.Classification),
            };
            table.Rows = sizeList.Select(s =>
            {
                // File rows are paired with sizes within SizeTolFt, and the first row within the
                // tolerance is used.
                SizingRow row = fileTable.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - s) < SizeTolFt);
                return new SizingRow
                {
                    NominalFt = s,
                    MaxHorizontal = row != null ? row.MaxHorizontal : 0d,
                    MaxVertical = row != null ? row.MaxVertical : 0d,
                    Enabled = row != null ? row.Enabled : false,
                    NoVertical = row != null ? row.NoVertical : false,
                };
            }).ToList();
            // A schedule is carried over only when the file's is set and not the default one.
            if (fileTable.Schedule != null && !fileTable.Schedule.IsDefault)
            {
                table.Schedule = fileTable.Schedule.Copy();
            }
            // Example: segment sizes 1/12 ft and 1/6 ft, with file rows for 1/12 ft and 1/4 ft
            // (the latter enabled). The table gets 1/12 ft from the file and 1/6 ft at 0, 1/6 ft
            // is reported as missing, and 1/4 ft is reported as dropped.
            List<double> missingFromFile = sizeList.Where(s => !fileTable.Rows.Any(r => Math.Abs(r.NominalFt - s) < SizeTolFt)).ToList();
            // Only enabled rows count as dropped, so disabled file rows for sizes the segment
            // lacks are left out without a note.
            List<double> dropped = fileTable.Rows
                .Where(r => r.Enabled && !sizeList.Any(s => Math.Abs(r.NominalFt - s) < SizeTolFt)).Select(r => r.NominalFt).OrderBy(s => s).ToList();
            if (dropped.Count > 0)
                result.Notes.Add("\"" + title + "\": segment \"" + segment.Ref.Name + "\" here has no " + string.Join(", ", dropped.Select(options.FormatSize))
                    + ", so the file's " + DMUtil.MakePlural(dropped.Count, "row", "rows") + " for " + DMUtil.MakePlural(dropped.Count, "it", "them") + " " + DMUtil.MakePlural(dropped.Count, "was", "were") + " left out.");
            // With no file rows at all, the missing-size note is not given, even though every row
            // is left at 0.
            if (missingFromFile.Count > 0 && fileTable.Rows.Count > 0)
                result.Notes.Add("\"" + title + "\": the file has no row for " + string.Join(", ", missingFromFile.Select(options.FormatSize))
                    + ", so " + DMUtil.MakePlural(missingFromFile.Count, "that size is", "those sizes are") + " left at 0 and not Standard Sizes.");
            // This note is given only when the file had a drain fraction and the Vent rule cleared
            // it.
            if (fileTable.MinDrainFraction.HasValue && table.MinDrainFraction == null)
                result.Notes.Add("\"" + title + "\": the vent fraction of the drain wasn't imported: \"" + system.Ref.Name + "\" is not a Vent system type.");
            return table;
        }

        /// <summary>Why a set of load categories can't be used in the project, or null when it can.</summary>
        private static string InvalidCategories(List<LoadCategory> categories, PipeSizingProjectData target)
        {
            // Returns the first problem found, checking the categories in order.
            for (int i = 0; i < categories.Count; i++)
            {
                string name = categories[i].Name?.Trim();
                // The message numbers categories from 1.
                if (string.IsNullOrEmpty(name)) return $"load category {i + 1} has no name.";
                // Each name is compared loosely with the names before it, so "Fixtures" and
                // "fixtures " count as duplicates.
                if (categories.Take(i).Any(o => SameName(o.Name, name))) return "two load categories are named \"" + name + "\".";
                // Each category after the first must follow the load category rules, with the
                // project's demand curves.
                string rule = i == 0 ? null : LoadCategoryRules.Invalid(categories, i, curve => target.Curve(curve) != null);
                if (rule != null) return "load category \"" + name + "\": " + rule;
            }
            return null;
        }

    }
}
