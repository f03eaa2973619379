using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    // Moving pipe sizing tables, load categories, demand curves and fixture mappings between
    // projects as a file.
    //
    // Import is best effort: each reference from the file has to resolve in the target
    // project, by UniqueId or by name, or that part is skipped and said so.
    public static class PipeSizingTransfer
    {
        // Size rows are matched within this tolerance, in feet.
        private const double SizeTolFt = 1e-6;

        // Names compare trimmed and case-insensitively.
        public static bool SameName(string a, string b) =>
            string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        // A reference from the file, resolved against the target project: by UniqueId first,
        // then by exact name, then by name ignoring case and surrounding spaces.
        private static T Match<T>(ElementRef r, IEnumerable<T> items, Func<T, ElementRef> refOf) where T : class
        {
            if (r == null) return null;
            // Materialized once, since the list can be walked up to three times below.
            var list = items as IList<T> ?? items.ToList();
            var hit = r.UniqueId is null ? null
                : list.FirstOrDefault(i => refOf(i).UniqueId == r.UniqueId);
            // The exact-name pass runs first, so an exact match wins over one that differs only in
            // case or surrounding spaces.
            if (hit == null && r.Name is not null)
                hit = list.FirstOrDefault(i => refOf(i).Name == r.Name);
            if (hit == null)
                hit = list.FirstOrDefault(i => SameName(refOf(i).Name, r.Name));
            return hit;
        }

        // Whether a sizing row's reference means this element: a matching UniqueId decides it;
        // otherwise the names must match and the referenced element must not be present.
        private static bool RefersTo<T>(ElementRef r, ElementRef element, IEnumerable<T> present, Func<T, ElementRef> refOf)
        {
            if (r == null) return false;
            if (r.UniqueId != null && r.UniqueId == element.UniqueId) return true;
            // A name match counts only when the reference's UniqueId is not one of the present
            // elements, so a stale id can fall back to the name, but a reference to a different
            // element with the same name never does.
            return SameName(r.Name, element.Name)
                && !present.Any(p => refOf(p).UniqueId == r.UniqueId);
        }

        // "{pipe system} / {segment} / {name}", so a message reads the same wherever it lands.
        private static string TableTitle(string systemType, string segment, string name) =>
            $"{systemType} / {segment} / {name}";

        // ---- Export ----
        // Only the tables and non-empty load categories of the selected system types go into
        // the file (all of them when `onlySystemTypeKeys` is null).
        public static PipeSizingSettingsFile Export(
            PipeSizingProjectData data, List<PipeSizingSystemTypeInfo> systemTypes,
            List<PipeSizingSegmentInfo> segments, HashSet<string> onlySystemTypeKeys, string writtenBy)
        {
            PipeSizingSystemTypeInfo SystemOf(ElementRef r) =>
                Match(r, systemTypes, s => s.Ref);
            bool SystemSelected(ElementRef r)
            {
                var sys = SystemOf(r);
                // When a filter is given, a reference that resolves to no system type is left out.
                return onlySystemTypeKeys == null || (sys != null && onlySystemTypeKeys.Contains(sys.Ref.UniqueId));
            }

            var project = data.Clone();
            var file = new PipeSizingSettingsFile { WrittenBy = writtenBy, Data = project };

            // Tables and categories are filtered on the clone, then their references are rewritten
            // to the resolved elements below.
            project.Tables = project.Tables.Where(t => SystemSelected(t.SystemType)).ToList();
            project.Categories = project.Categories.Where(c => SystemSelected(c.SystemType) && !c.IsEmpty).ToList();

            // References that resolve are stored with the resolved element's id and name.
            foreach (var t in project.Tables)
            {
                var sys = SystemOf(t.SystemType);
                if (sys != null) t.SystemType = new ElementRef(sys.Ref.UniqueId, sys.Ref.Name);
                var seg = Match(t.Segment, segments, s => s.Ref);
                if (seg != null) t.Segment = new ElementRef(seg.Ref.UniqueId, seg.Ref.Name);
            }
            foreach (var c in project.Categories)
            {
                var sys = SystemOf(c.SystemType);
                if (sys != null) c.SystemType = new ElementRef(sys.Ref.UniqueId, sys.Ref.Name);
            }

            // The classification of each system type the file refers to, once per name.
            foreach (var r in project.Tables.Select(t => t.SystemType)
                .Concat(project.Categories.Select(c => c.SystemType)))
            {
                if (r?.Name == null) continue;
                // Once per name, case-insensitively; the first spelling met is the one stored.
                if (file.SystemTypes.Any(s => SameName(s.Name, r.Name))) continue;
                file.SystemTypes.Add(new PipeSizingSettingsFile.SystemTypeEntry
                    { Name = r.Name, Classification = SystemOf(r)?.Classification });
            }
            // Sorted case-insensitively so the file lists system types in a stable order.
            file.SystemTypes = file.SystemTypes.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return file;
        }

        // ---- Import ----
        // Tables are validated one by one, so one bad table doesn't keep back the others.
        public static PipeSizingImportResult Import(
            PipeSizingProjectData target, PipeSizingSettingsFile file,
            List<PipeSizingSystemTypeInfo> systemTypes, List<PipeSizingSegmentInfo> segments,
            PipeSizingImportOptions options)
        {
            options ??= new PipeSizingImportOptions();
            var result = new PipeSizingImportResult();
            var data = file.Data;

            if (options.DemandCurves)
            {
                // Curves without a name are skipped.
                foreach (var c in data.DemandCurves.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
                {
                    // Only the first target curve with a matching name is replaced.
                    var existing = target.DemandCurves.FindIndex(t => SameName(t.Name, c.Name));
                    // The target's name wins when they match.
                    var incoming = new DemandCurve
                    {
                        Name = c.Name.Trim(),
                        FlushTank = c.FlushTank.Select(p => new CurvePoint { FixtureUnits = p.FixtureUnits, Flow = p.Flow }).ToList(),
                        FlushValve = c.FlushValve.Select(p => new CurvePoint { FixtureUnits = p.FixtureUnits, Flow = p.Flow }).ToList(),
                    };
                    if (existing >= 0)
                    {
                        // Copying the target's spelling of the name keeps it as it was in the
                        // target.
                        incoming.Name = target.DemandCurves[existing].Name;
                        target.DemandCurves[existing] = incoming;
                        result.CurvesReplaced.Add(incoming.Name);
                    }
                    else
                    {
                        target.DemandCurves.Add(incoming);
                        result.CurvesAdded.Add(incoming.Name);
                    }
                }
            }

            // Tables go after demand curves, so a load category naming a curve from this same file
            // finds it when InvalidCategories looks it up in the target.
            if (options.Tables) ImportSystemTypes(target, file, systemTypes, segments, options, result);

            if (options.FixtureMappings)
            {
                // Every mapping the file carries, replacing one with the same family and type.
                foreach (var r in data.FixtureMappings.Where(r => !string.IsNullOrWhiteSpace(r.LinkedFamily)))
                {
                    // LinkedType falls back to "" on both sides because SameName treats null and
                    // "" as different.
                    var existing = target.FixtureMappings.FindIndex(t =>
                        SameName(t.LinkedFamily, r.LinkedFamily) && SameName(t.LinkedType ?? "", r.LinkedType ?? ""));
                    var incoming = new FixtureMappingRow
                    {
                        LinkedFamily = r.LinkedFamily,
                        LinkedType = r.LinkedType,
                        StandIn = r.StandIn == null ? null : new FamilyTypeName { Family = r.StandIn.Family, Type = r.StandIn.Type },
                        Ignore = r.Ignore,
                        Offset = r.Offset == null ? null : new Point3(r.Offset.X, r.Offset.Y, r.Offset.Z),
                        Rotation = r.Rotation,
                    };
                    if (existing >= 0)
                    {
                        target.FixtureMappings[existing] = incoming;
                        result.MappingsReplaced++;
                    }
                    else
                    {
                        target.FixtureMappings.Add(incoming);
                        result.MappingsAdded++;
                    }
                }
            }
            return result;
        }

        // Import's table and category leg, whole per system type: pulled out so its early
        // exits can't take an import's other legs (fixture mappings, demand curves) with them.
        private static void ImportSystemTypes(
            PipeSizingProjectData target, PipeSizingSettingsFile file,
            List<PipeSizingSystemTypeInfo> systemTypes, List<PipeSizingSegmentInfo> segments,
            PipeSizingImportOptions options, PipeSizingImportResult result)
        {
            var data = file.Data;
            // Distinct system type names, case-insensitive, with the first spelling kept
            // (trimmed); table names come before category names.
            var fileSystemTypes = data.Tables.Select(t => t.SystemType?.Name)
                .Concat(data.Categories.Select(c => c.SystemType?.Name))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            foreach (var name in fileSystemTypes)
            {
                var tables = data.Tables.Where(t => SameName(t.SystemType?.Name, name))
                    .OrderBy(t => t.SortOrder).ToList();
                // Only the first categories entry per system type name is used.
                var std = data.Categories.FirstOrDefault(c => SameName(c.SystemType?.Name, name));
                var skippedWhat = tables.Count == 0
                    ? $"Load categories of \"{name}\""
                    : $"\"{name}\" ({tables.Count} {DMUtil.MakePlural(tables.Count, "table", "tables")})";
                // The system is resolved from the first table's reference, or from the categories'
                // reference when the file has no tables for it.
                var system = Match(tables.FirstOrDefault()?.SystemType ?? std?.SystemType, systemTypes, s => s.Ref);
                if (system == null)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped
                        { What = skippedWhat, Reason = "the project has no piping system type of that name." });
                    continue;
                }
                // Filtered-out system types are passed over without a skipped item, but a name
                // that doesn't resolve is reported above even when the caller would have filtered
                // it out.
                if (options.SystemTypeKeys != null && !options.SystemTypeKeys.Contains(system.Ref.UniqueId)) continue;

                // The classification the file saw; when either side has none, it isn't checked.
                var incomingClassification = file.ClassificationOf(name);
                // Classifications are compared with plain string equality.
                if (incomingClassification != null && system.Classification != null
                    && incomingClassification != system.Classification)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped
                    {
                        What = skippedWhat,
                        Reason = $"it is {PipeSizingClassification.Describe(incomingClassification)} in the file and " +
                            $"{PipeSizingClassification.Describe(system.Classification)} here.",
                    });
                    continue;
                }

                // The caller may refuse the system's incoming categories, given the file's
                // tables and the project's own tables for it.
                var incomingCategories = std?.Categories.Select(PipeSizingJson.Copy<LoadCategory>).ToList() ?? new List<LoadCategory>();
                // The refusal callback sees the file's tables for the system together with the
                // target's current ones.
                var systemTables = tables
                    .Concat(target.Tables.Where(t => RefersTo(t.SystemType, system.Ref, systemTypes, s => s.Ref)))
                    .ToList();
                var refusal = options.Refuse?.Invoke(system.Classification, incomingCategories, systemTables);
                // A non-null string from the callback is the reason shown for the skip.
                if (refusal != null)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = skippedWhat, Reason = refusal });
                    continue;
                }

                // Validated whole before anything is applied.
                var invalidLoad = InvalidCategories(incomingCategories, target);
                if (invalidLoad != null)
                {
                    result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = skippedWhat, Reason = invalidLoad });
                    continue;
                }

                // The target's categories for this system are replaced in place.
                var present = systemTypes;
                var existingStd = target.Categories.FindIndex(
                    c => RefersTo(c.SystemType, system.Ref, present, s => s.Ref));
                // Clearing only loses something when the categories held something.
                var clearedSomething = existingStd >= 0 && !target.Categories[existingStd].IsEmpty;
                if (existingStd >= 0) target.Categories.RemoveAt(existingStd);
                // An empty incoming list removes the target's entry and adds nothing.
                if (incomingCategories.Count > 0)
                {
                    var incomingStd = new SystemCategoriesData
                    {
                        SystemType = new ElementRef(system.Ref.UniqueId, system.Ref.Name),
                        Categories = incomingCategories,
                    };
                    // Reinserting at the removed index keeps the entry's place in the list; only
                    // the first entry FindIndex found is replaced.
                    if (existingStd >= 0) target.Categories.Insert(existingStd, incomingStd);
                    else target.Categories.Add(incomingStd);
                    result.CategoriesSet.Add(system.Ref.Name);
                }
                else if (clearedSomething)
                {
                    result.CategoriesCleared.Add(system.Ref.Name);
                    result.Notes.Add($"\"{system.Ref.Name}\": the file has no load categories for it, " +
                        $"so its categories were removed and it is sized on " +
                        $"{PipeSizingClassification.ImplicitCategories(system.Classification, system.Ref.Name)[0].Name}, " +
                        $"as the file's tables are.");
                }

                var resized = new HashSet<string>();
                foreach (var fileTable in tables)
                {
                    // This first title uses the file's segment name, since the segment may not
                    // resolve.
                    var title = TableTitle(system.Ref.Name, fileTable.Segment?.Name, fileTable.Name);
                    var segment = Match(fileTable.Segment, segments, s => s.Ref);
                    if (segment == null)
                    {
                        result.SkippedItems.Add(new PipeSizingImportResult.Skipped
                            { What = "Sizing table \"" + title + "\"", Reason = $"the project has no pipe segment named \"{fileTable.Segment?.Name}\"." });
                        continue;
                    }
                    // The table's own title from here on: the system type and segment are
                    // the target's, and a skip or a note should say where.
                    title = TableTitle(system.Ref.Name, segment.Ref.Name, fileTable.Name);

                    // Validated whole before anything is applied.
                    var incoming = TableFor(fileTable, system, segment, options, result, title);
                    // Validation runs on the rebuilt table, so the rules see one row per size of
                    // the target's segment.
                    var invalid = SizingTableRules.Invalid(incoming, options.FormatSize);
                    if (invalid != null)
                    {
                        result.SkippedItems.Add(new PipeSizingImportResult.Skipped { What = "Sizing table \"" + title + "\"", Reason = invalid });
                        continue;
                    }

                    // Everything pointing at the target's own element, whatever it is called
                    // there: the sharer's name when it happens to match.
                    var tablesForPair = target.Tables.Where(t =>
                        RefersTo(t.SystemType, system.Ref, present, s => s.Ref)
                        && RefersTo(t.Segment, segment.Ref, segments, s => s.Ref)).ToList();
                    // Within the pair, the first table whose name matches case-insensitively is
                    // the one replaced.
                    var existing = tablesForPair.FirstOrDefault(t => SameName(t.Name, fileTable.Name));

                    if (existing != null)
                    {
                        // The replaced table's Id carries over; a new table gets a fresh Guid.
                        incoming.Id = existing.Id;
                        // Keeps the replaced table's place and name.
                        incoming.SortOrder = existing.SortOrder;
                        incoming.Name = existing.Name;
                        target.Tables[target.Tables.IndexOf(existing)] = incoming;
                        result.TablesReplaced.Add(title);
                    }
                    else
                    {
                        incoming.Id = Guid.NewGuid().ToString();
                        // A new table goes after the last one for this system type and segment;
                        // with existing orders 1 and 3 it gets 4, and with none it gets 1.
                        incoming.SortOrder = tablesForPair.Count == 0 ? 1 : tablesForPair.Max(s => s.SortOrder) + 1;
                        target.Tables.Add(incoming);
                        result.TablesAdded.Add(title);
                    }
                    // Only segments where a table was added or replaced are checked for an active
                    // table below.
                    resized.Add(segment.Ref.UniqueId);
                }

                // A target system type left with tables in a segment an import just resized,
                // and none of them active, gets its first table made active.
                foreach (var segmentKey in resized)
                {
                    // Tables are matched to the resized segment by UniqueId only; the system type
                    // can still match by name.
                    var left = target.Tables.Where(t =>
                        RefersTo(t.SystemType, system.Ref, present, s => s.Ref)
                        && t.Segment?.UniqueId == segmentKey).OrderBy(t => t.SortOrder).ToList();
                    // Nothing changes when the pair has no tables left or already has an active
                    // one.
                    if (left.Count == 0 || left.Any(t => t.Active)) continue;
                    left[0].Active = true;
                    result.Notes.Add($"\"{TableTitle(system.Ref.Name, left[0].Segment?.Name, left[0].Name)}\" " +
                        "was made active: every table of the file for that system type and segment is inactive, " +
                        "and one must be active.");
                }
            }
        }

        // A table as it stands in the target project: the file's rows and settings, on the
        // target's system type and segment, with one row per size the segment offers.
        private static SizingTableData TableFor(SizingTableData fileTable, PipeSizingSystemTypeInfo system,
            PipeSizingSegmentInfo segment, PipeSizingImportOptions options, PipeSizingImportResult result, string title)
        {
            // Rows come out in ascending size order, whatever order the file had.
            var sizes = segment.SizesFt.OrderBy(s => s).ToList();
            var incoming = new SizingTableData
            {
                Name = fileTable.Name?.Trim(),
                SystemType = new ElementRef(system.Ref.UniqueId, system.Ref.Name),
                Segment = new ElementRef(segment.Ref.UniqueId, segment.Ref.Name),
                Active = fileTable.Active,
                HorizontalOnly = fileTable.HorizontalOnly,
                VerticalAngle = fileTable.VerticalAngle,
                // The drain fraction is kept only for a Vent system type, the water demand
                // calculator only for domestic water.
                MinDrainFraction = system.Classification == "Vent" ? fileTable.MinDrainFraction : null,
                WaterDemandCalculator = fileTable.WaterDemandCalculator
                    && PipeSizingClassification.IsDomesticWater(system.Classification),
            };
            incoming.Rows = sizes.Select(s =>
            {
                // A file row fills the size within 1e-6 ft of it; the first such row wins.
                var existing = fileTable.Rows.FirstOrDefault(r => Math.Abs(r.NominalFt - s) < SizeTolFt);
                return new SizingRow
                {
                    NominalFt = s,
                    MaxHorizontal = existing?.MaxHorizontal ?? 0,
                    MaxVertical = existing?.MaxVertical ?? 0,
                    Enabled = existing?.Enabled ?? false,
                    NoVertical = existing?.NoVertical ?? false,
                };
            }).ToList();
            // A default schedule is not copied, so the table keeps whatever default the new
            // SizingTableData has.
            if (fileTable.Schedule != null && !fileTable.Schedule.IsDefault)
                incoming.Schedule = fileTable.Schedule.Copy();

            var missing = sizes.Where(s => !fileTable.Rows.Any(r => Math.Abs(r.NominalFt - s) < SizeTolFt)).ToList();
            // Only enabled rows count as extra: a disabled file row for a size the segment lacks
            // is dropped without a note.
            var extra = fileTable.Rows.Where(r => r.Enabled && !sizes.Any(s => Math.Abs(r.NominalFt - s) < SizeTolFt))
                .Select(r => r.NominalFt).OrderBy(s => s).ToList();
            if (extra.Count > 0)
                result.Notes.Add($"\"{title}\": segment \"{segment.Ref.Name}\" here has no {string.Join(", ", extra.Select(options.FormatSize))}, " +
                    $"so the file's {DMUtil.MakePlural(extra.Count, "row", "rows")} for {DMUtil.MakePlural(extra.Count, "it", "them")} {DMUtil.MakePlural(extra.Count, "was", "were")} left out.");
            // A file table with no rows at all gets every size at 0 and disabled, with no note.
            if (missing.Count > 0 && fileTable.Rows.Count > 0)
                result.Notes.Add($"\"{title}\": the file has no row for {string.Join(", ", missing.Select(options.FormatSize))}, " +
                    $"so {DMUtil.MakePlural(missing.Count, "that size is", "those sizes are")} left at 0 and not Standard Sizes.");
            if (fileTable.MinDrainFraction.HasValue && !incoming.MinDrainFraction.HasValue)
                result.Notes.Add($"\"{title}\": the vent fraction of the drain wasn't imported: " +
                    $"\"{system.Ref.Name}\" is not a Vent system type.");
            return incoming;
        }

        // Why a list of load categories can't be imported, or null when it can.
        private static string InvalidCategories(List<LoadCategory> categories, PipeSizingProjectData target)
        {
            for (int i = 0; i < categories.Count; i++)
            {
                var name = categories[i].Name?.Trim();
                // Positions in the message count from 1.
                if (string.IsNullOrEmpty(name)) return $"load category {i + 1} has no name.";
                // Duplicates compare trimmed and case-insensitively against earlier categories, so
                // the message names the second of the two.
                if (categories.Take(i).Any(o => SameName(o.Name, name)))
                    return $"two load categories are named \"{name}\".";
                // The first category is only checked for a name; the rules run from the second on,
                // given the whole list and the index, with curves looked up in the target.
                var issue = i > 0 ? LoadCategoryRules.Invalid(categories, i, curve => target.Curve(curve) != null) : null;
                if (issue != null) return $"load category \"{name}\": {issue}";
            }
            return null;
        }
    }
}
