/*
 * Sizes every pipe of a drain network and its vent trees from the fixture loads that flow through
 * each pipe. Size first records pipes that are reached more than once, and returns early when the
 * result reports a loop. When there are rings, a first throwaway Run walks the drains to measure
 * each ring's incoming load; a second Run then walks each drain start depth-first, and each Visit
 * sums the loads below, converts them per load category into one base load and picks a table size
 * in PickSize. Vent trees are sized last by the same Run, because they read the drain sizes and
 * the drain-to-upstream links recorded during the drain walk. All pipes, counts and flagged ids
 * end up in one shared PipeSizingRunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    /// The size calculation, end to end.
    ///
    /// Every fixture in a system is converted with that system's own load conversion,
    /// the flows are added together, and each pipe is given the smallest size of the
    /// table's rows that holds the load falling through it.
    public static class PipeSizingEngine
    {
        /// Two sizes closer than this are the same size.
        private const double SizeTolerance = 0.000001;

        /// The angle between a pipe and the horizontal, in degrees (0 to 90):
        /// 45 from a 12 inch run that drops 12 inches.
        public static double AngleFromHorizontal(double planLengthFt, double riseFt)
        {
            // Rise and drop are treated alike, and a negative plan length counts as zero, so a
            // pipe with rise but no plan length comes out at 90 degrees; for example, plan 1 ft
            // with rise -1 ft gives Atan2(1, 1) = 45.
            riseFt = Math.Abs(riseFt);
            // A pipe with no length in either direction is taken as horizontal, so the result does
            // not rest on Atan2(0, 0).
            if (planLengthFt <= 0.0 && riseFt <= 0.0) return 0.0;
            return Math.Atan2(riseFt, Math.Max(planLengthFt, 0.0)) * 180.0 / Math.PI;
        }

        /// A pipe's angle is vertical on a given table when it is within tolerance of
        /// the table's threshold (45 degrees without a table).
        public static bool IsVertical(double angleDeg, SizingTable table)
        {
            double threshold = table != null ? table.VerticalAngle : 45.0;
            // The 0.1 degree slack means that on a 45 degree threshold an angle of 44.95 counts as
            // vertical and 44.85 does not.
            return angleDeg >= threshold - 0.1;
        }

        /// The foot of a riser: from the top pipe, every pipe below it that is still
        /// vertical is taken as the same riser, and the lowest of them is returned.
        /// A pipe is never visited twice.
        public static PipeSection StackBase(PipeSection top, Func<PipeSection, PipeSection> below, Func<PipeSection, bool> vertical)
        {
            var section = top;
            // The top pipe is marked as seen first, so a chain of links that leads back to it
            // stops there.
            var seen = new HashSet<PipeSection> { section };
            // The walk stops at the first pipe that has nothing below it, is not vertical, or has
            // already been seen (HashSet.Add returns false); for a chain A, B, C where C is not
            // vertical, the result is B.
            for (var lower = below(section); lower != null && vertical(lower) && seen.Add(lower); lower = below(lower))
            {
                section = lower;
            }
            return section;
        }

        /// <summary>
        /// Entry point; its steps run in this order: loop check, table index, both-sides fixtures,
        /// ring measuring, drain walk, then vents.
        /// </summary>
        public static PipeSizingRunResult Size(PipeSizingInput input)
        {
            var result = new PipeSizingRunResult();
            // The drain network's repeated pipes come first, and each vent tree's repeated pipes
            // are appended after them without duplicates.
            result.LoopPipeIds.AddRange(FindRepeated(input.Starts));
            foreach (var ventTree in input.VentTrees)
            {
                result.LoopPipeIds.AddRange(FindRepeated(ventTree.Starts).Where(id => !result.LoopPipeIds.Contains(id)).ToList());
            }
            // When the result reports a loop, it is returned before any table is read or any pipe
            // is sized, so a loop produces loop ids and no sizes.
            if (result.HasLoop) return result;

            // A table with no Id can't be looked up by a pipe's SizingTableId, and a later table
            // with the same Id replaces an earlier one.
            var tables = new Dictionary<string, SizingTable>();
            foreach (var table in input.Tables)
            {
                if (table.Id != null)
                {
                    tables[table.Id] = table;
                }
            }

            // A fixture can have both a first and a second side: where the two sides
            // meet, the pair is counted once.
            var bothSidesFixtures = FindBothSides(input.Starts);

            // A single Run holds the drain results, the drain links and the ring map that the vent
            // pass reads later, so the drains and the vents have to share this instance.
            var run = new Run(input, tables, result, bothSidesFixtures);
            if (input.Rings.Count > 0)
            {
                // Rings must be set before any Visit, because a ring pipe is sized from its ring's
                // totals rather than from the pipes below it.
                run.SetRings(MeasureRings(input, tables, bothSidesFixtures), result);
            }
            foreach (var start in input.Starts)
            {
                // Each start is visited with no upstream pipe, no inherited table and a distance
                // of zero, and the recursion covers everything below it.
                run.Visit(start, null, null, 0.0);
            }
            // The vent trees are sized after the drains, so a vent can be sized from
            // the proposed size of each drain it reaches.
            if (input.VentTrees.Count > 0)
            {
                run.SizeVents();
            }
            return result;
        }

        /// <summary>
        /// A ring's combined figures: Totals holds the load per category position, BothSides holds
        /// the per-fixture side loads, and EntryDistanceFt is written during the sizing walk when
        /// the walk first enters the ring.
        /// </summary>
        private class RingLoad
        {
            public int Index;
            public HashSet<PipeSection> Sections;
            public double[] Totals;
            public Dictionary<string, BothSidesLoad> BothSides;
            public bool FlushValve;
            public double MaxElevationFt;
            public double LengthFt;
            public double DistanceFt;
            public double EntryDistanceFt;
        }

        /// Everything a ring's pipes carry in from the rest of the network, counted
        /// once: the loads, flush valves and elevations of the ring's top pipes, and
        /// the ring's length plus the farthest distance leaving it.
        private static List<RingLoad> MeasureRings(
            PipeSizingInput input,
            Dictionary<string, SizingTable> tables,
            HashSet<string> bothSidesFixtures)
        {
            // The measuring pass writes to a result that is thrown away, so its notes and counts
            // never reach the real result; its Run never has SetRings called, so ring pipes are
            // measured here as ordinary pipes.
            var measure = new Run(input, tables, new PipeSizingRunResult(), bothSidesFixtures);
            foreach (var start in input.Starts)
            {
                measure.Visit(start, null, null, 0.0);
            }

            // parentOf keeps the first pipe each pipe is reached from in a depth-first walk; the
            // starts have no entry.
            var parentOf = new Dictionary<PipeSection, PipeSection>();
            var walk = new Stack<PipeSection>(input.Starts);
            while (walk.Count > 0)
            {
                var section = walk.Pop();
                foreach (var downstream in section.Downstream)
                {
                    // Keeping the first parent also stops a pipe from being pushed again.
                    if (parentOf.ContainsKey(downstream)) continue;
                    parentOf[downstream] = section;
                    walk.Push(downstream);
                }
            }

            var rings = new List<RingLoad>();
            foreach (var ring in input.Rings)
            {
                // Only ring sections that the measuring pass actually reached are counted; null
                // sections and sections it never reached are dropped.
                var sections = new HashSet<PipeSection>(ring.Sections.Where(s => s != null && measure.Measured.ContainsKey(s)));
                // Totals start empty and are widened to the longest root's totals as roots are
                // added.
                var load = new RingLoad
                {
                    Index = rings.Count,
                    Sections = sections,
                    Totals = new double[0],
                    BothSides = new Dictionary<string, BothSidesLoad>(),
                    LengthFt = sections.Sum(s => s.LengthFt),
                    MaxElevationFt = double.NegativeInfinity,
                };
                rings.Add(load);
                // A ring with no measured sections keeps empty totals, zero length and zero
                // distance, and its elevation is set to zero.
                if (sections.Count == 0)
                {
                    load.MaxElevationFt = 0.0;
                    continue;
                }

                // Roots are ring pipes that have no parent or whose parent lies outside the ring;
                // a root's measured figures already include everything below it. For a ring A, B,
                // C where B's parent is A and C's parent is B, only A is a root, so B and C are
                // not counted twice.
                var roots = sections.Where(s => !parentOf.TryGetValue(s, out var parent) || !sections.Contains(parent));
                foreach (var root in roots)
                {
                    var m = measure.Measured[root];
                    // For example, when the held totals have 2 positions and the root's have 3,
                    // the held values are copied into a 3-long array before the root's totals are
                    // added.
                    if (m.Totals.Length > load.Totals.Length)
                    {
                        var widened = new double[m.Totals.Length];
                        AddByPosition(widened, load.Totals);
                        load.Totals = widened;
                    }
                    AddByPosition(load.Totals, m.Totals);
                    foreach (var entry in m.BothSides)
                    {
                        // Side loads of the same fixture that arrive through different roots are
                        // merged, not replaced.
                        load.BothSides[entry.Key] = load.BothSides.TryGetValue(entry.Key, out var held)
                            ? BothSidesLoad.Merge(held, entry.Value)
                            : entry.Value;
                    }
                    load.FlushValve |= m.FlushValve;
                    load.MaxElevationFt = Math.Max(load.MaxElevationFt, m.MaxElevationFt);
                }

                // Every connection a ring pipe has out of the ring carries the load,
                // so the farthest of them is how far the flow reaches past the ring.
                double entryFt = 0.0;
                foreach (var section in sections)
                {
                    foreach (var downstream in section.Downstream)
                    {
                        if (!sections.Contains(downstream))
                        {
                            // Every pipe below a measured pipe was itself visited by the measuring
                            // pass, so the lookup in Measured finds it.
                            entryFt = Math.Max(entryFt, measure.Measured[downstream].DistanceFt);
                        }
                    }
                }
                // For example, a ring of 40 ft whose farthest exit reaches 25 ft gives a distance
                // of 65 ft.
                load.DistanceFt = load.LengthFt + entryFt;
                // When no root was found, because every section's parent lies inside the ring, the
                // elevation would stay at negative infinity, so it is reset to zero.
                if (double.IsNegativeInfinity(load.MaxElevationFt))
                {
                    load.MaxElevationFt = 0.0;
                }
            }
            return rings;
        }

        /// The pipes that are reached more than once, so walking them again would
        /// count their fixtures and lengths again and might never end.
        private static List<string> FindRepeated(List<PipeSection> starts)
        {
            // A pipe popped a second time is recorded once by its Id, and its downstream pipes are
            // not pushed again, so the walk ends even on a cycle.
            var done = new HashSet<PipeSection>();
            var repeated = new List<string>();
            var pending = new Stack<PipeSection>(starts);
            while (pending.Count > 0)
            {
                var section = pending.Pop();
                if (!done.Add(section))
                {
                    if (!repeated.Contains(section.Id))
                    {
                        repeated.Add(section.Id);
                    }
                    continue;
                }
                foreach (var downstream in section.Downstream)
                {
                    pending.Push(downstream);
                }
            }
            return repeated;
        }

        /// Cold and waste are a fixture's first side; hot and vent are its second.
        private static bool IsFirstSide(FixtureSide side) => side == FixtureSide.Cold || side == FixtureSide.Waste;

        private static bool IsSecondSide(FixtureSide side) => side == FixtureSide.Hot || side == FixtureSide.Vent;

        /// <summary>
        /// Returns the fixture ids that appear on a first side somewhere and on a second side
        /// somewhere in the network; fixtures with a null id, and sides that are neither first nor
        /// second, count toward neither set.
        /// </summary>
        private static HashSet<string> FindBothSides(List<PipeSection> starts)
        {
            var firstSides = new HashSet<string>();
            var secondSides = new HashSet<string>();
            var done = new HashSet<PipeSection>();
            var pending = new Stack<PipeSection>(starts);
            while (pending.Count > 0)
            {
                var section = pending.Pop();
                if (!done.Add(section)) continue;
                foreach (var fixture in section.Fixtures)
                {
                    if (fixture.FixtureId == null) continue;
                    if (IsFirstSide(fixture.Side))
                    {
                        firstSides.Add(fixture.FixtureId);
                    }
                    else if (IsSecondSide(fixture.Side))
                    {
                        secondSides.Add(fixture.FixtureId);
                    }
                }
                foreach (var downstream in section.Downstream)
                {
                    pending.Push(downstream);
                }
            }
            // For example, a fixture with a Cold connection on one pipe and a Hot connection on
            // another remains in the set after the intersection.
            firstSides.IntersectWith(secondSides);
            return firstSides;
        }

        /// The converted load of the totals, with the non-vertical minimum size the
        /// lookup categories ask for.
        public static double ConvertLoads(List<LoadCategory> categories, IList<double> totals, out double? minNominalFt)
        {
            // Without a context, Hunter categories use the shipped curve and add no notes, water
            // demand categories use their multiplier, and only the non-vertical minimum is
            // returned.
            return ConvertLoads(categories, totals, null, out minNominalFt);
        }

        /// The minimum sizes the lookup rows reached ask for, one for a pipe that is
        /// not vertical and one for a vertical pipe: the larger of each is kept.
        public class LookupMinimum
        {
            /// The largest minimum for a pipe that is not vertical, or null.
            public double? HorizontalFt;
            /// The same for a vertical pipe.
            public double? VerticalFt;

            public double? For(bool vertical) => vertical ? VerticalFt : HorizontalFt;

            /// <summary>
            /// Each lookup row that is reached can raise the minimum for both columns; a row with
            /// no minimum for a column leaves that column unchanged.
            /// </summary>
            internal void Raise(LookupRow row)
            {
                HorizontalFt = Larger(HorizontalFt, row.MinFor(false));
                VerticalFt = Larger(VerticalFt, row.MinFor(true));
            }

            /// <summary>
            /// For example, Larger(null, 2) is 2, Larger(3, 2) is 3 and Larger(3, null) is 3.
            /// </summary>
            private static double? Larger(double? a, double? b) => !b.HasValue ? a : (!a.HasValue || b.Value > a.Value ? b : a);
        }

        /// <summary>
        /// One fixture's loads split by side: the ordinary loads of its first and second side, and
        /// the fixture's own figure for both sides flowing together, as recorded from either side.
        /// </summary>
        private sealed class BothSidesLoad
        {
            public double[] First;
            public double[] Second;
            public double[] BothFromFirst;
            public double[] BothFromSecond;

            public double[] Load()
            {
                if (First != null && Second != null)
                {
                    // When both sides have reached this pipe, the fixture's own combined figure
                    // replaces the plain sum, with the first side's copy preferred; for example,
                    // First {4} and Second {3} with no combined figure give {7}.
                    return BothFromFirst ?? BothFromSecond ?? Sum(First, Second);
                }
                // When only one side has reached the pipe, only that side's load counts.
                return First ?? Second;
            }

            /// <summary>
            /// Side loads are summed position by position, while the combined figures are taken
            /// rather than summed, with a's copy preferred.
            /// </summary>
            public static BothSidesLoad Merge(BothSidesLoad a, BothSidesLoad b)
            {
                return new BothSidesLoad
                {
                    First = a.First == null ? b.First : (b.First == null ? a.First : Sum(a.First, b.First)),
                    Second = a.Second == null ? b.Second : (b.Second == null ? a.Second : Sum(a.Second, b.Second)),
                    BothFromFirst = a.BothFromFirst ?? b.BothFromFirst,
                    BothFromSecond = a.BothFromSecond ?? b.BothFromSecond,
                };
            }

            private static double[] Sum(double[] a, double[] b)
            {
                // Cloning leaves both inputs unchanged; the sum has a's length, so positions
                // beyond it in b are dropped.
                var sum = (double[])a.Clone();
                AddByPosition(sum, b);
                return sum;
            }
        }

        /// <summary>
        /// What a visited pipe reports to its parent. Totals exclude fixtures that have both sides,
        /// whose loads travel separately in BothSides until the parent resolves them.
        /// </summary>
        private sealed class Downstream
        {
            public PipeSection Section;
            public double[] Totals;
            public Dictionary<string, BothSidesLoad> BothSides;
            public double DistanceFt;
            public double MaxElevationFt;
            /// The proposed size of the pipe itself, what its parent counts toward its
            /// minimum.
            public double SizeFt;
            public bool FlushValve;
            public bool Reached;
        }

        /// Everything a whole system's conversion can need: the demand curves, the
        /// flush valve a drain carries, whether the system is sized from a Water
        /// Demand Calculator table, and - filled by the conversion - whether the
        /// calculator was used (it isn't built yet), which curve answered past its
        /// last point, the converted amounts and anything that happened along the way.
        public class ConversionContext
        {
            public List<DemandCurve> Curves;
            public bool FlushValve;
            public bool WaterDemandTable;
            public bool UsedWaterDemand;
            public string BeyondCurve;
            public double[] Amounts;
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Same conversion as ConvertLoadsByColumn, but only the non-vertical minimum is passed
        /// out.
        /// </summary>
        public static double ConvertLoads(List<LoadCategory> categories, IList<double> totals, ConversionContext context, out double? minNominalFt)
        {
            double size = ConvertLoadsByColumn(categories, totals, context, out var minimum);
            minNominalFt = minimum.HorizontalFt;
            return size;
        }

        /// <summary>
        /// Converts in two passes: first, categories that have a target category are converted and
        /// folded into that target; then every category left is converted from its grouped amount
        /// and added to category 0's raw amount.
        /// </summary>
        public static double ConvertLoadsByColumn(List<LoadCategory> categories, IList<double> totals, ConversionContext context, out LookupMinimum minimum)
        {
            minimum = new LookupMinimum();
            // Positions beyond the shorter of the categories and the totals are ignored, and with
            // none at all the load is 0 and no minimum is set.
            int count = Math.Min(categories.Count, totals.Count);
            if (count == 0) return 0.0;

            bool waterDemandTable = context != null && context.WaterDemandTable;
            var grouped = new double[count];
            for (int i = 0; i < count; i++) grouped[i] = totals[i];
            var targets = new int[count];
            // The loop starts at 1, so category 0 is never folded; targets[0] stays 0.
            for (int i = 1; i < count; i++)
            {
                targets[i] = TargetOf(categories, i, count);
                var category = categories[i];
                // A target of 0 or -1 is skipped here, so the category is converted in the second
                // pass and added to the sum, which starts from category 0 anyway.
                if (targets[i] <= 0) continue;
                if (category.Conversion == LoadConversion.WaterDemand && waterDemandTable) continue;
                // Folding converts the category's own raw total; for example, category 2 with a
                // multiplier of 2, a total of 3 and target 1 adds 6 to grouped[1].
                grouped[targets[i]] += ConvertOne(category, totals[i], context, minimum);
            }
            // The snapshot is taken after folding and before the second pass, and Converted later
            // reads it for the pipe's report.
            if (context != null) context.Amounts = (double[])grouped.Clone();
            // Category 0 enters the load raw, without any conversion.
            double size = grouped[0];
            var demandFixtures = new List<WaterDemandFixture>();
            bool waterDemandUsed = false;
            for (int i = 1; i < count; i++)
            {
                var category = categories[i];
                // On a table that uses the Water Demand Calculator, water demand categories are
                // not converted; their non-zero totals are gathered as calculator fixtures.
                if (category.Conversion == LoadConversion.WaterDemand && waterDemandTable)
                {
                    waterDemandUsed = true;
                    if (totals[i] > 0)
                    {
                        demandFixtures.Add(new WaterDemandFixture(totals[i], category.Flow ?? 0.0, category.Probability ?? 0.0));
                    }
                    continue;
                }
                // Categories that were folded are already counted inside their target.
                if (targets[i] > 0) continue;
                // Converting the grouped amount means a target category is converted with what was
                // folded into it; continuing the example, category 1 converts its own total plus
                // 6.
                size += ConvertOne(category, grouped[i], context, minimum);
            }
            if (waterDemandUsed)
            {
                // The calculator is called once for all gathered fixtures, and only when a water
                // demand category was met on a calculator table.
                size += WaterDemandCalculator.Demand(demandFixtures);
                if (context != null) context.UsedWaterDemand = true;
            }
            return size;
        }

        /// <summary>
        /// Pairs each category name with its snapshot amount, using 0 for positions the snapshot
        /// does not cover.
        /// </summary>
        private static List<System.Collections.Generic.KeyValuePair<string, double>> Converted(
            List<LoadCategory> categories, ConversionContext context)
        {
            var result = new List<System.Collections.Generic.KeyValuePair<string, double>>();
            var amounts = context.Amounts ?? new double[0];
            for (int i = 0; i < categories.Count; i++)
            {
                result.Add(new System.Collections.Generic.KeyValuePair<string, double>(
                    categories[i].Name, i < amounts.Length ? amounts[i] : 0.0));
            }
            return result;
        }

        /// <summary>
        /// A target at or beyond count is out of range and becomes -1, which means not folded.
        /// </summary>
        private static int TargetOf(List<LoadCategory> categories, int index, int count)
        {
            var target = LoadCategoryRules.TargetOf(categories, index);
            return target < count ? target : -1;
        }

        /// <summary>
        /// A zero or negative value converts to 0 for lookup and Hunter categories; a water demand
        /// multiplier is held at 0 or above, while a plain multiplier is used as it is; any other
        /// conversion gives 0.
        /// </summary>
        private static double ConvertOne(LoadCategory category, double value, ConversionContext context, LookupMinimum minimum)
        {
            switch (category.Conversion)
            {
                case LoadConversion.Multiplier:
                    return value * category.Multiplier;
                case LoadConversion.Lookup:
                    return value <= 0.0 ? 0.0 : LookupLoad(category, value, minimum);
                case LoadConversion.Hunter:
                    return value <= 0.0 ? 0.0 : HunterLoad(category, value, context);
                case LoadConversion.WaterDemand:
                    return value * Math.Max(0.0, category.Multiplier);
                default:
                    return 0.0;
            }
        }

        private static double HunterLoad(LoadCategory category, double fixtureUnits, ConversionContext context)
        {
            // A blank curve name means "Hunter", and names are trimmed and compared ignoring case.
            string name = string.IsNullOrWhiteSpace(category.Curve) ? "Hunter" : category.Curve.Trim();
            var curve = context?.Curves?.FirstOrDefault(c => string.Equals(c.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (curve == null)
            {
                // The note is added only when the project supplies a curve list; without a context
                // or curve list the fallback adds no note.
                curve = DemandCurve.Hunter();
                if (context?.Curves != null)
                {
                    context.Notes.Add($"The demand curve \"{name}\" is not in the project, so \"{category.Name}\" was converted on the shipped Hunter points.");
                }
            }

            bool flushValve = context != null && context.FlushValve;
            // beyond reports that fixtureUnits lies past the curve's last point.
            double flow = curve.FlowAt(fixtureUnits, flushValve, out bool beyond);
            if (beyond && context != null)
            {
                // When several categories go past their curve, the last one converted names the
                // curve.
                context.BeyondCurve = curve.Name;
                context.Notes.Add($"{PipeFlow.Number(fixtureUnits)} {category.Name} is beyond the last point of the demand curve \"{curve.Name}\" ({(flushValve && curve.FlushValve.Count > 0 ? "flush valve" : "flush tank")}), so the flow carries on along its last two points.");
            }
            return flow;
        }

        /// <summary>
        /// Rows with a negative Count are not size rows; the first of them supplies a load per
        /// extra unit for counts past the last row. For example, with rows 2 to 5 and 6 to 9 and a
        /// slope row of 1.5, a count of 4 gives 9, and a count of 10 gives 9 + 1.5 * (10 - 6) = 15.
        /// </summary>
        private static double LookupLoad(LoadCategory category, double count, LookupMinimum minimum)
        {
            var rows = category.Lookup
                .Where(r => r.Count >= 0.0)
                .OrderBy(r => r.Count)
                .ToList();
            if (rows.Count == 0) return 0.0;

            // Each row's Count is an upper bound: a count of 2 takes row 2, and a count of 2.1
            // takes row 6.
            var exact = rows.FirstOrDefault(r => r.Count >= count);
            if (exact != null)
            {
                minimum.Raise(exact);
                return exact.Load;
            }

            var last = rows[rows.Count - 1];
            var slopeRow = category.Lookup.FirstOrDefault(r => r.Count < 0.0);
            minimum.Raise(last);
            return last.Load + (slopeRow != null ? slopeRow.Load : 0.0) * (count - last.Count);
        }

        /// The categories a pipe's system type's loads are converted with: the ones
        /// stored against the system type, else the implicit rules.
        public static List<LoadCategory> CategoriesFor(PipeSizingInput input, string systemTypeKey)
        {
            // Stored categories are used only when the list is not empty; otherwise the implicit
            // rules apply.
            if (systemTypeKey != null && input.Categories.TryGetValue(systemTypeKey, out var categories) && categories.Count > 0)
            {
                return categories;
            }
            string classification = null;
            string name = null;
            if (systemTypeKey != null)
            {
                input.Classifications.TryGetValue(systemTypeKey, out classification);
                input.SystemTypeNames.TryGetValue(systemTypeKey, out name);
            }
            // Either argument may be null when the system type has no classification or no name.
            return PipeSizingClassification.ImplicitCategories(
                classification,
                name);
        }

        /// <summary>
        /// Adds only over the shorter of the two arrays; extra values are dropped.
        /// </summary>
        private static void AddByPosition(double[] totals, double[] values)
        {
            for (int i = 0; i < totals.Length && i < values.Length; i++)
            {
                totals[i] += values[i];
            }
        }

        /// <summary>
        /// State for one sizing pass: the drain walk fills drainResults, drainBelow and Measured,
        /// and SizeVents then reads them, so the vents have to run on the same instance after the
        /// drains.
        /// </summary>
        private sealed class Run
        {
            private readonly PipeSizingInput input;
            private readonly Dictionary<string, SizingTable> tables;
            private readonly PipeSizingRunResult result;
            private readonly HashSet<string> bothSidesFixtures;

            /// <summary>
            /// Each ring's section ids are recorded in the result, and a pipe listed in several
            /// rings belongs to the first one.
            /// </summary>
            public void SetRings(List<RingLoad> rings, PipeSizingRunResult runResult)
            {
                foreach (var ring in rings)
                {
                    runResult.Rings.Add(ring.Sections.Select(s => s.Id).ToList());
                    foreach (var section in ring.Sections)
                    {
                        if (!ringOf.ContainsKey(section)) ringOf[section] = ring;
                    }
                }
            }

            private RingLoad RingOf(PipeSection section)
            {
                return section != null && ringOf.TryGetValue(section, out var ring) ? ring : null;
            }

            /// <summary>
            /// ventResults holds only the current vent tree's pipes, because SizeVents clears it
            /// before each tree.
            /// </summary>
            private readonly Dictionary<PipeSection, PipeSizingResult> drainResults = new Dictionary<PipeSection, PipeSizingResult>();
            private readonly Dictionary<PipeSection, PipeSizingResult> ventResults = new Dictionary<PipeSection, PipeSizingResult>();
            /// The pipe each drain pipe was reached from.
            private readonly Dictionary<PipeSection, PipeSection> drainBelow = new Dictionary<PipeSection, PipeSection>();
            /// A drain pipe's own measurements, filled as the run visits it.
            public readonly Dictionary<PipeSection, Downstream> Measured = new Dictionary<PipeSection, Downstream>();
            /// The ring each ring pipe belongs to.
            private readonly Dictionary<PipeSection, RingLoad> ringOf = new Dictionary<PipeSection, RingLoad>();
            /// The largest proposed drain size each fixture is attached to.
            private readonly Dictionary<string, double> wasteSizes = new Dictionary<string, double>();
            /// The fixtures each drain a vent ties into reaches, measured once.
            private readonly Dictionary<PipeSection, Dictionary<string, double[]>> tieIns = new Dictionary<PipeSection, Dictionary<string, double[]>>();

            public Run(PipeSizingInput input, Dictionary<string, SizingTable> tables, PipeSizingRunResult result, HashSet<string> bothSidesFixtures)
            {
                this.input = input;
                this.tables = tables;
                this.result = result;
                this.bothSidesFixtures = bothSidesFixtures;
            }

            private List<LoadCategory> CategoriesFor(string systemTypeKey) => PipeSizingEngine.CategoriesFor(input, systemTypeKey);

            /// Pipes only take on a neighbour's table when they are the same system
            /// type and segment.
            private static bool SameSystem(PipeSection a, PipeSection b)
            {
                // Null keys compare equal, so two pipes that both have no system type and no
                // segment count as the same system.
                return a != null && b != null
                       && a.SystemTypeKey == b.SystemTypeKey
                       && a.SegmentKey == b.SegmentKey;
            }

            private SizingTable DefaultTable(PipeSection section, PipeSizingResult pipe)
            {
                // Without both keys no table can match, so nothing is defaulted.
                if (section.SystemTypeKey == null || section.SegmentKey == null) return null;
                // Only active tables for exactly this system type and segment are candidates,
                // ordered by SortOrder for the note.
                var options = input.Tables
                    .Where(t => t.Active && t.SystemTypeKey == section.SystemTypeKey && t.SegmentKey == section.SegmentKey)
                    .OrderBy(t => t.SortOrder)
                    .ToList();
                if (options.Count == 1)
                {
                    // The only table it could pick: the pipe is marked as defaulted.
                    pipe.TableDefaulted = true;
                    return options[0];
                }
                // With several candidates none is chosen; the pipe gets no table and a note
                // listing their names.
                if (options.Count > 1)
                {
                    pipe.Notes.Add($"Its system type and segment have {options.Count} sizing tables ({string.Join(", ", options.Select(t => "\"" + t.Name + "\""))}): set one on this pipe.");
                }
                return null;
            }

            /// The table a pipe is sized with: its own, else its connection's table
            /// when it is the same system, else its system type and segment's.
            private SizingTable TableFor(PipeSection section, PipeSection upstream, SizingTable upstreamTable, PipeSizingResult pipe)
            {
                // A pipe's own table id takes priority even when it is missing or does not fit; in
                // that case the pipe gets no table and there is no fallback to its connection or
                // default.
                SizingTable table = null;
                if (section.SizingTableId != null)
                {
                    if (!tables.TryGetValue(section.SizingTableId, out table))
                    {
                        pipe.Notes.Add($"Sizing table {section.SizingTableId} does not exist: it was deleted, perhaps by another user in a workshared model. It and the pipes that take their table from it keep their sizes until it is given another table with Element Edit (set_pipes sizingTableId)."
                            );
                    }
                    else if (table.SystemTypeKey != null && table.SystemTypeKey != section.SystemTypeKey
                          || table.SegmentKey != null && table.SegmentKey != section.SegmentKey)
                    {
                        // A table with a null system type or segment fits any pipe on that key.
                        pipe.Notes.Add($"Sizing table \"{table.Name}\" is for another system type or segment.");
                        table = null;
                    }
                }
                else if (SameSystem(section, upstream))
                {
                    // The upstream table is taken even when it is null, so a same-system pipe
                    // below a pipe with no table gets no default either.
                    table = upstreamTable;
                }
                else
                {
                    table = DefaultTable(section, pipe);
                }
                return table;
            }

            /// <summary>
            /// Depth-first and recursive: every child is visited and sized before this pipe, so the
            /// child sizes, totals and distances are known when this pipe is sized.
            /// </summary>
            public Downstream Visit(PipeSection section, PipeSection upstream, SizingTable upstreamTable, double distanceFromSourceFt)
            {
                var ring = RingOf(section);
                // RingOf(null) is null, so a start that lies on a ring also sets the entry
                // distance.
                if (ring != null && RingOf(upstream) != ring)
                {
                    // The first pipe into the ring: the place the load reaching the
                    // ring enters it.
                    ring.EntryDistanceFt = distanceFromSourceFt;
                }

                // Every ring pipe reports the ring's entry distance as its own distance from the
                // source.
                var pipe = new PipeSizingResult
                {
                    PipeId = section.Id,
                    SizeBeforeFt = section.CurrentNominalFt,
                    DistanceFromSourceFt = ring != null ? ring.EntryDistanceFt : distanceFromSourceFt,
                };
                var table = TableFor(section, upstream, upstreamTable, pipe);
                var categories = CategoriesFor(section.SystemTypeKey);

                var totals = new double[categories.Count];
                var bothSides = new Dictionary<string, BothSidesLoad>();
                double maxDistanceFt = 0.0;
                double maxElevationFt = section.MaxElevationFt;
                double? downstreamMinFt = null;
                // The flush valve flag rises from any fixture on this pipe or below it.
                bool flushValve = section.Fixtures.Any(f => f.FlushValve);
                // reached becomes true when this pipe or anything below it carries a load with
                // values.
                bool reached = ServesSomething(section);
                var missed = new List<PipeSection>();
                foreach (var downstream in section.Downstream)
                {
                    // Outside a ring, a child starts at this pipe's distance plus its length;
                    // inside a ring, ring pipes all sit at the entry distance and pipes that leave
                    // the ring start past the whole ring. For example, an entry at 100 ft and a 40
                    // ft ring put exiting pipes at 140 ft.
                    var connectionDistanceFt = ring == null
                        ? distanceFromSourceFt + section.LengthFt
                        : RingOf(downstream) == ring
                            ? ring.EntryDistanceFt
                            : ring.EntryDistanceFt + ring.LengthFt;
                    // The child is offered this pipe's table, which TableFor uses when the two are
                    // the same system.
                    var child = Visit(downstream, section, table, connectionDistanceFt);
                    flushValve |= child.FlushValve;
                    reached |= child.Reached;
                    if (!child.Reached) missed.Add(downstream);
                    AddByPosition(totals, child.Totals);
                    foreach (var entry in child.BothSides)
                    {
                        bothSides[entry.Key] = bothSides.TryGetValue(entry.Key, out var held)
                            ? BothSidesLoad.Merge(held, entry.Value)
                            : entry.Value;
                    }
                    maxDistanceFt = Math.Max(maxDistanceFt, child.DistanceFt);
                    maxElevationFt = Math.Max(maxElevationFt, child.MaxElevationFt);
                    // Only children of the same system set a floor for this pipe's size: the
                    // largest of their proposed sizes.
                    if (SameSystem(section, downstream) && (downstreamMinFt == null || child.SizeFt > downstreamMinFt.Value))
                    {
                        downstreamMinFt = child.SizeFt;
                    }
                }
                // Load names that are not categories of this system type are noted and dropped.
                AddLoads(section.FixtureLoads, categories, totals, pipe, "Fixture load");
                foreach (var fixture in section.Fixtures)
                {
                    // Fixtures that do not appear on both sides anywhere add straight into the
                    // totals.
                    if (fixture.Side == FixtureSide.None || fixture.FixtureId == null || !bothSidesFixtures.Contains(fixture.FixtureId))
                    {
                        AddLoads(fixture.Loads, categories, totals, pipe, "Fixture load");
                        continue;
                    }
                    // first holds this side's ordinary loads, and second holds the fixture's
                    // figure for both sides flowing together.
                    var first = new double[categories.Count];
                    AddLoads(fixture.Loads, categories, first, pipe, "Fixture load");
                    var second = new double[categories.Count];
                    AddLoads(fixture.BothLoads, categories, second, pipe, "Fixture load");
                    bool hasBoth = fixture.BothLoads.Count > 0;
                    bool isFirst = IsFirstSide(fixture.Side);
                    // A second-side fixture stores its ordinary loads in Second; the combined
                    // figure is kept only when the fixture has one, under the side it came from.
                    var sides = new BothSidesLoad
                    {
                        First = isFirst ? first : null,
                        Second = isFirst ? null : first,
                        BothFromFirst = hasBoth && isFirst ? second : null,
                        BothFromSecond = hasBoth && !isFirst ? second : null,
                    };
                    bothSides[fixture.FixtureId] = bothSides.TryGetValue(fixture.FixtureId, out var held)
                        ? BothSidesLoad.Merge(held, sides)
                        : sides;
                }
                if (section.FixtureElevationFt != null)
                {
                    maxElevationFt = Math.Max(maxElevationFt, section.FixtureElevationFt.Value);
                }
                // The distance becomes the farthest child's plus this pipe's own length, so a leaf
                // pipe reports just its length.
                maxDistanceFt += section.LengthFt;

                // The pipe's own figures are kept for what it reports to its parent, while the
                // figures used to size it may be replaced by the ring's.
                var total = totals;
                var bothLoads = bothSides;
                var inRingFlushValve = flushValve;
                var inRingMaxDistanceFt = maxDistanceFt;
                var inRingMaxElevationFt = maxElevationFt;
                if (ring != null)
                {
                    // A ring pipe is sized for everything the ring serves, as if it
                    // were fed from one side only.
                    total = new double[categories.Count];
                    AddByPosition(total, ring.Totals);
                    bothLoads = ring.BothSides;
                    inRingFlushValve = ring.FlushValve;
                    inRingMaxDistanceFt = ring.DistanceFt;
                    inRingMaxElevationFt = Math.Max(section.MaxElevationFt, ring.MaxElevationFt);
                    pipe.Ring = ring.Index;
                    pipe.Notes.Add("On a ring: sized for everything the ring serves, as if it were fed from one side only.");
                }

                // Side loads are resolved here only for this pipe's own load; the parent still
                // receives them unresolved in BothSides, so when both sides of a fixture meet
                // higher up, Load() can use the fixture's combined figure.
                var combined = (double[])total.Clone();
                foreach (var both in bothLoads.Values)
                {
                    AddByPosition(combined, both.Load());
                }
                for (int i = 0; i < categories.Count; i++)
                {
                    pipe.Loads.Add(new System.Collections.Generic.KeyValuePair<string, double>(categories[i].Name, combined[i]));
                }
                LookupMinimum minimum;
                // A new context per pipe, so curve notes and the beyond-curve name belong to this
                // pipe alone.
                var context = new ConversionContext
                {
                    Curves = input.DemandCurves,
                    FlushValve = inRingFlushValve,
                    WaterDemandTable = table != null && table.WaterDemandCalculator,
                };
                // The conversion runs on this pipe's combined load, which is the ring's load when
                // the pipe lies on a ring.
                pipe.BaseLoad = ConvertLoadsByColumn(categories, combined, context, out minimum);
                pipe.ConvertedLoads = Converted(categories, context);
                pipe.FlushValve = inRingFlushValve;
                pipe.WaterDemand = context.UsedWaterDemand;
                pipe.Notes.AddRange(context.Notes);
                pipe.BeyondCurve = context.BeyondCurve;
                // Pipes sized this way are listed in the result so that they can be reported
                // together.
                if (context.UsedWaterDemand)
                {
                    pipe.Notes.Add("The Water Demand Calculator isn't built yet: this pipe is sized for every fixture flowing at once.");
                    result.WaterDemandEstimatedPipeIds.Add(section.Id);
                }
                pipe.DistanceToFarthestFixtureFt = inRingMaxDistanceFt;
                pipe.MaxFixtureElevationFt = inRingMaxElevationFt;
                pipe.TableId = table?.Id;
                pipe.TableName = table?.Name;
                // No drain-served size is passed, so the drain-fraction step in PickSize never
                // applies to drains.
                PickSize(section, upstream, upstreamTable, table, downstreamMinFt, minimum, null, pipe, result);

                result.Pipes.Add(pipe);
                // Vent sizing reads this map for the tie-in drain sizes and the drains' tables.
                drainResults[section] = pipe;
                // Empty branches are matched only when this pipe reaches something and lies
                // outside a ring; a pipe whose whole subtree is empty is left to its own parent.
                if (reached && ring == null)
                {
                    foreach (var branch in missed)
                    {
                        MatchEmptyBranch(section, branch, pipe.SizeProposedFt, drainResults, result);
                    }
                }
                // Maps each pipe to the pipe it was reached from; StackBase follows these links,
                // and starts have none, so the riser walk ends there.
                if (upstream != null) drainBelow[section] = upstream;

                // The report holds this pipe's own totals, side loads and flush valve flag, but
                // the ring's distance and elevation when the pipe is on a ring.
                var measured = new Downstream
                {
                    Section = section,
                    Totals = totals,
                    BothSides = bothSides,
                    DistanceFt = inRingMaxDistanceFt,
                    MaxElevationFt = inRingMaxElevationFt,
                    SizeFt = pipe.SizeProposedFt,
                    FlushValve = flushValve,
                    Reached = reached,
                };
                Measured[section] = measured;
                return measured;
            }

            /// <summary>
            /// Each load goes to the first category with exactly the same name; pipe may be null,
            /// in which case nothing is noted.
            /// </summary>
            private static void AddLoads(Dictionary<string, double> loads, List<LoadCategory> categories, double[] totals, PipeSizingResult pipe, string what)
            {
                foreach (var load in loads)
                {
                    var index = categories.FindIndex(c => c.Name == load.Key);
                    if (index < 0)
                    {
                        pipe?.Notes.Add($"{what} \"{load.Key}\" is not a load category of this system type and was not added.");
                        continue;
                    }
                    totals[index] += load.Value;
                }
            }

            /// <summary>
            /// A fixture with no id is keyed by its section and position, so it still counts as one
            /// fixture.
            /// </summary>
            private static string FixtureKey(FixtureLoad fixture, PipeSection section, int index)
            {
                return fixture.FixtureId ?? $"{section.Id}#{index}";
            }

            /// <summary>
            /// The first value stored is a clone; later values for the same key are either summed
            /// or kept at their larger value per position. For example, {2,0} and {1,3} give {3,3}
            /// when summed and {2,3} when kept at their larger value.
            /// </summary>
            private static void Add(Dictionary<string, double[]> fixtures, string key, double[] values, bool sum)
            {
                if (!fixtures.TryGetValue(key, out var held))
                {
                    fixtures[key] = (double[])values.Clone();
                    return;
                }
                if (held.Length < values.Length)
                {
                    // A shorter held array is widened with zeros; when values is the shorter, only
                    // its positions are touched.
                    Array.Resize(ref held, values.Length);
                    fixtures[key] = held;
                }
                for (int i = 0; i < values.Length; i++)
                {
                    held[i] = sum ? held[i] + values[i] : Math.Max(held[i], values[i]);
                }
            }

            /// The fixtures a drain reaches through the pipes below it, each fixture's
            /// loads summed, measured once per drain.
            private Dictionary<string, double[]> TieIn(PipeSection drain)
            {
                // The cache entry is stored before the walk, so each drain's fixtures are measured
                // once per Run.
                if (tieIns.TryGetValue(drain, out var cached))
                {
                    return cached;
                }
                cached = new Dictionary<string, double[]>();
                tieIns[drain] = cached;
                var stack = new Stack<PipeSection>();
                stack.Push(drain);
                while (stack.Count > 0)
                {
                    var section = stack.Pop();
                    // Loads found under the same key on several pipes below the drain are summed.
                    AddFixtures(section, CategoriesFor(section.SystemTypeKey), cached, null, true);
                    // Nothing is marked as visited here; the walk relies on the loop check that
                    // ran before sizing.
                    foreach (var downstream in section.Downstream) stack.Push(downstream);
                }
                return cached;
            }

            private static void AddFixtures(PipeSection section, List<LoadCategory> categories, Dictionary<string, double[]> fixtures, PipeSizingResult pipe, bool sum)
            {
                for (int i = 0; i < section.Fixtures.Count; i++)
                {
                    var values = new double[categories.Count];
                    AddLoads(section.Fixtures[i].Loads, categories, values, pipe, "Fixture load");
                    Add(fixtures, FixtureKey(section.Fixtures[i], section, i), values, sum);
                }
                if (section.FixtureLoads.Count > 0)
                {
                    var values = new double[categories.Count];
                    AddLoads(section.FixtureLoads, categories, values, pipe, "Fixture load");
                    Add(fixtures, section.Id + "#loads", values, sum);
                }
            }

            /// <summary>
            /// The table a drain was sized with, found through its recorded TableId; null when the
            /// drain has no result or its table had no id.
            /// </summary>
            private SizingTable DrainTable(PipeSection drain)
            {
                return drainResults.TryGetValue(drain, out var result)
                       && result.TableId != null
                       && tables.TryGetValue(result.TableId, out var table)
                    ? table
                    : null;
            }

            /// The drain pipes a vent's fittings tie into: where both the vent and the
            /// fitting's parent are vertical, the foot of the parent's riser; else
            /// the fitting's branches, or its parent when it has none.
            private IEnumerable<PipeSection> FittingJunctions(PipeSection vent, SizingTable ventTable)
            {
                // Junctions are yielded lazily, one fitting at a time, while the caller is
                // iterating.
                foreach (var tieIn in vent.FittingTieIns)
                {
                    var parent = tieIn.Parent;
                    if (parent != null
                        && IsVertical(vent.AngleDeg, ventTable)
                        && IsVertical(parent.AngleDeg, DrainTable(parent)))
                    {
                        // The riser is walked down through the drainBelow links for as long as
                        // each drain is vertical on its own table.
                        yield return StackBase(
                            parent,
                            s => drainBelow.TryGetValue(s, out var below) ? below : null,
                            s => IsVertical(s.AngleDeg, DrainTable(s)));
                    }
                    else if (tieIn.Children.Count > 0)
                    {
                        foreach (var child in tieIn.Children)
                        {
                            yield return child;
                        }
                    }
                    else if (parent != null)
                    {
                        yield return parent;
                    }
                }
            }

            /// Measures and sizes every vent tree, after every drain has its size: a
            /// vent connected into a drain pipe is held at a share of that pipe's
            /// proposed size. A pipe in two trees keeps the larger size.
            public void SizeVents()
            {
                // For each fixture on a drain pipe, the largest proposed size of any drain pipe
                // that carries that fixture directly.
                foreach (var drain in drainResults)
                {
                    foreach (var fixture in drain.Key.Fixtures)
                    {
                        if (fixture.FixtureId != null && (!wasteSizes.TryGetValue(fixture.FixtureId, out var sizeFt) || drain.Value.SizeProposedFt > sizeFt))
                        {
                            wasteSizes[fixture.FixtureId] = drain.Value.SizeProposedFt;
                        }
                    }
                }

                // best keeps one result per pipe id, and order keeps the order in which ids first
                // appear so the output is stable.
                var best = new Dictionary<string, PipeSizingResult>();
                var order = new List<string>();
                var noTable = new List<string>();
                foreach (var tree in input.VentTrees)
                {
                    var local = new PipeSizingRunResult();
                    // Clearing between trees makes empty-branch matching see only the current
                    // tree's pipes.
                    ventResults.Clear();
                    foreach (var start in tree.Starts)
                    {
                        // Each tree writes to its own local result, so the counts and flags of
                        // results that are not kept never reach the main result.
                        VisitVent(start, null, null, 0.0, local);
                    }
                    foreach (var pipe in local.Pipes)
                    {
                        if (!best.TryGetValue(pipe.PipeId, out var earlier))
                        {
                            best[pipe.PipeId] = pipe;
                            order.Add(pipe.PipeId);
                        }
                        else if (pipe.SizeProposedFt > earlier.SizeProposedFt + SizeTolerance || Math.Abs(pipe.SizeProposedFt - earlier.SizeProposedFt) <= SizeTolerance && pipe.BaseLoad > earlier.BaseLoad)
                        {
                            // The larger size wins; two sizes within tolerance of each other count
                            // as equal, and then the larger base load wins.
                            best[pipe.PipeId] = pipe;
                        }
                    }
                    noTable.AddRange(local.NoTablePipeIds.Where(id => !noTable.Contains(id)));
                }
                foreach (var id in order)
                {
                    var pipe = best[id];
                    result.Pipes.Add(pipe);
                    // Overflow and not-in-segment flags are counted only for the kept pipe of each
                    // id.
                    if (pipe.Overflow) result.OverflowCount++;
                    if (pipe.NotInSegment) result.NotInSegmentPipeIds.Add(id);
                }
                // A pipe listed without a table stays listed only when its kept result is still
                // governed by NoTable.
                result.NoTablePipeIds.AddRange(noTable.Where(id => best[id].GovernedBy == SizeGovernedBy.NoTable && !result.NoTablePipeIds.Contains(id)));
            }

            /// <summary>
            /// Works like Visit, but fixtures are gathered by key so that each fixture counts once
            /// however many routes the vent reaches it by, and the result is written to the tree's
            /// local result.
            /// </summary>
            private VentDown VisitVent(PipeSection section, PipeSection upstream, SizingTable upstreamTable, double fromRootFt, PipeSizingRunResult target)
            {
                var pipe = new PipeSizingResult
                {
                    PipeId = section.Id,
                    SizeBeforeFt = section.CurrentNominalFt,
                    DistanceFromSourceFt = fromRootFt,
                    IsVent = true,
                };
                var table = TableFor(section, upstream, upstreamTable, pipe);
                var categories = CategoriesFor(section.SystemTypeKey);

                // Each fixture counts once wherever the vent reaches it: through its
                // own branches, through the drains it ties into and through the pipe's
                // own fixtures. The drain sizes it meets set the largest drain served.
                var fixtures = new Dictionary<string, double[]>();
                double maxDistanceFt = 0.0;
                double maxElevationFt = section.MaxElevationFt;
                double? downstreamMinFt = null;
                double? servedFt = null;
                void Serve(double sizeFt)
                {
                    if (servedFt == null || sizeFt > servedFt.Value) servedFt = sizeFt;
                }
                // A vent that ties into drains or fittings counts as reaching something, even when
                // it carries no load of its own.
                bool reached = ServesSomething(section) || section.DrainJunctions.Count > 0 || section.FittingTieIns.Count > 0;
                var missed = new List<PipeSection>();
                foreach (var downstream in section.Downstream)
                {
                    var child = VisitVent(downstream, section, table, fromRootFt + section.LengthFt, target);
                    reached |= child.Reached;
                    if (!child.Reached) missed.Add(downstream);
                    foreach (var entry in child.Fixtures)
                    {
                        // Merging children by taking the larger value means a fixture reached
                        // through two branches counts once, at its larger figure.
                        Add(fixtures, entry.Key, entry.Value, false);
                    }
                    maxDistanceFt = Math.Max(maxDistanceFt, child.DistanceFt);
                    maxElevationFt = Math.Max(maxElevationFt, child.MaxElevationFt);
                    if (child.DrainServedFt != null) Serve(child.DrainServedFt.Value);
                    if (SameSystem(section, downstream) && (downstreamMinFt == null || child.SizeFt > downstreamMinFt.Value))
                    {
                        downstreamMinFt = child.SizeFt;
                    }
                }
                // The drain junctions recorded on the pipe and those found through its fittings
                // are treated alike.
                foreach (var junction in section.DrainJunctions.Concat(FittingJunctions(section, table)))
                {
                    foreach (var entry in TieIn(junction))
                    {
                        Add(fixtures, entry.Key, entry.Value, false);
                    }
                    // Only junctions that the drain walk sized raise the drain-served size.
                    if (drainResults.TryGetValue(junction, out var drain)) Serve(drain.SizeProposedFt);
                }
                // The pipe's own fixtures are merged with the same larger-value rule, so a fixture
                // already reached below is not added again.
                AddFixtures(section, categories, fixtures, pipe, false);
                foreach (var fixture in section.Fixtures)
                {
                    // A fixture on the vent raises the served size to the largest drain that
                    // fixture sits on.
                    if (fixture.FixtureId != null && wasteSizes.TryGetValue(fixture.FixtureId, out var sizeFt))
                    {
                        Serve(sizeFt);
                    }
                }
                if (section.FixtureElevationFt != null)
                {
                    maxElevationFt = Math.Max(maxElevationFt, section.FixtureElevationFt.Value);
                }
                maxDistanceFt += section.LengthFt;

                // Only here are the distinct fixtures' loads added together, position by position.
                var totals = new double[categories.Count];
                foreach (var load in fixtures.Values)
                {
                    AddByPosition(totals, load);
                }
                for (int i = 0; i < categories.Count; i++)
                {
                    pipe.Loads.Add(new System.Collections.Generic.KeyValuePair<string, double>(categories[i].Name, totals[i]));
                }

                // No flush valve is set for vents, so Hunter conversions use the curve's flush
                // tank points.
                var ventContext = new ConversionContext
                {
                    Curves = input.DemandCurves,
                    WaterDemandTable = table != null && table.WaterDemandCalculator,
                };
                pipe.BaseLoad = ConvertLoadsByColumn(categories, totals, ventContext, out var ventMinimum);
                pipe.ConvertedLoads = Converted(categories, ventContext);
                pipe.Notes.AddRange(ventContext.Notes);
                pipe.BeyondCurve = ventContext.BeyondCurve;
                pipe.DistanceToFarthestFixtureFt = maxDistanceFt;
                pipe.MaxFixtureElevationFt = maxElevationFt;
                pipe.TableId = table?.Id;
                pipe.TableName = table?.Name;
                pipe.DrainServedFt = servedFt;

                // A vent passes the largest drain it serves, so its table's drain fraction can
                // raise its size.
                PickSize(section, upstream, upstreamTable, table, downstreamMinFt, ventMinimum, servedFt, pipe, target);
                target.Pipes.Add(pipe);
                ventResults[section] = pipe;
                // MatchEmptyBranch still skips ring pipes, though vents never set a ring
                // themselves.
                if (reached)
                {
                    foreach (var branch in missed)
                    {
                        MatchEmptyBranch(section, branch, pipe.SizeProposedFt, ventResults, target);
                    }
                }
                return new VentDown { Fixtures = fixtures, DistanceFt = maxDistanceFt, MaxElevationFt = maxElevationFt, SizeFt = pipe.SizeProposedFt, DrainServedFt = servedFt, Reached = reached };
            }

            /// Picks the smallest enabled standard size whose load limit for the pipe's
            /// column covers the pipe's load (a vertical pipe only from the rows that
            /// allow a vertical run). When nothing fits, the largest size is used and
            /// the pipe flagged an overflow. The size is then raised to the largest
            /// same-system size below it, the lookup minimum, a vent's share of the
            /// drain it serves and a connector's size.
            private void PickSize(PipeSection section, PipeSection upstream, SizingTable upstreamTable, SizingTable table, double? downstreamMinFt, LookupMinimum lookupMinimum, double? drainServedFt, PipeSizingResult pipe, PipeSizingRunResult target)
            {
                // Without a table, or on a horizontal-only table, a pipe is sized from the
                // non-vertical column.
                pipe.Column = table != null && !table.HorizontalOnly && IsVertical(section.AngleDeg, table)
                    ? SizingColumn.Vertical
                    : SizingColumn.NonVertical;
                // The lookup minimum is read for the column that was chosen.
                double? lookupMin = lookupMinimum?.For(pipe.Column == SizingColumn.Vertical);

                // A locked pipe keeps its current size before any table is checked, so it is never
                // listed as having no table.
                if (section.SizeLocked)
                {
                    pipe.GovernedBy = SizeGovernedBy.Locked;
                    pipe.SizeAfterFt = pipe.SizeProposedFt = section.CurrentNominalFt;
                    return;
                }

                // Only enabled rows, smallest first, so the first row that fits is the smallest
                // size.
                var rows = table?.Rows.Where(r => r.Enabled).OrderBy(r => r.NominalFt).ToList();
                if (rows == null || rows.Count == 0)
                {
                    if (table != null)
                    {
                        pipe.Notes.Add($"Sizing table \"{table.Name}\" has no Standard Size rows.");
                    }
                    pipe.GovernedBy = SizeGovernedBy.NoTable;
                    pipe.SizeAfterFt = pipe.SizeProposedFt = section.CurrentNominalFt;
                    // A pipe with no table is listed unless it took an empty table from a
                    // same-system pipe upstream, which is listed instead; a table that exists but
                    // has no rows is always listed.
                    if (!(SameSystem(section, upstream) && upstreamTable == null) || table != null)
                    {
                        target.NoTablePipeIds.Add(section.Id);
                    }
                    return;
                }

                // A vertical pipe only sizes from the rows the table allows vertically.
                bool vertical = pipe.Column == SizingColumn.Vertical;
                if (vertical)
                {
                    rows = rows.Where(r => !r.NoVertical).ToList();
                    if (rows.Count == 0)
                    {
                        pipe.Notes.Add($"Sizing table \"{table.Name}\" allows no Standard Size vertically, so this vertical pipe keeps its size.");
                        pipe.GovernedBy = SizeGovernedBy.NoTable;
                        pipe.SizeAfterFt = pipe.SizeProposedFt = section.CurrentNominalFt;
                        return;
                    }
                }

                // A limit of 0 or less means the row is not offered in this column. For example,
                // with rows of 2 in (limit 6) and 3 in (limit 20) and a load of 10, the 3 in row
                // is picked.
                var row = rows.FirstOrDefault(r =>
                {
                    double max = vertical ? r.MaxVertical : r.MaxHorizontal;
                    return max > 0.0 && max >= pipe.BaseLoad;
                });
                double size;
                if (row != null)
                {
                    size = row.NominalFt;
                    pipe.GovernedBy = SizeGovernedBy.Table;
                }
                else
                {
                    // Nothing fits, so the largest enabled row is used and the overflow is counted
                    // in the target result.
                    size = rows[rows.Count - 1].NominalFt;
                    pipe.GovernedBy = SizeGovernedBy.Overflow;
                    pipe.Overflow = true;
                    target.OverflowCount++;
                }
                // The size can't be smaller than the largest same-system pipe below it.
                if (downstreamMinFt != null && downstreamMinFt.Value > size + SizeTolerance)
                {
                    // A size raised this way need not be one of the table's rows; SetSize then
                    // checks it against the segment.
                    size = downstreamMinFt.Value;
                    pipe.GovernedBy = SizeGovernedBy.Downstream;
                }
                // A lookup category asks for a minimum size of its own for the pipe's
                // column.
                if (lookupMin != null && lookupMin.Value > size + SizeTolerance)
                {
                    size = lookupMin.Value;
                    pipe.GovernedBy = SizeGovernedBy.LookupMinimum;
                }
                // A minimum share of the drain the vent serves, rounded up to a row.
                if (table.MinDrainFraction > 0.0 && drainServedFt != null)
                {
                    // For example, a fraction of 0.5 and a 4 in drain (0.333 ft) give 0.167 ft,
                    // which is then rounded up to the first row at least that large.
                    double wantFt = table.MinDrainFraction * drainServedFt.Value;
                    var share = rows.FirstOrDefault(r => r.NominalFt >= wantFt - SizeTolerance);
                    if (share == null)
                    {
                        pipe.Notes.Add($"The table's largest size is less than {table.MinDrainFraction:0.##} of the drain it serves.");
                    }
                    // When no row is large enough, the largest row is the share.
                    double needFt = share != null ? share.NominalFt : rows[rows.Count - 1].NominalFt;
                    if (needFt > size + SizeTolerance)
                    {
                        size = needFt;
                        pipe.GovernedBy = SizeGovernedBy.DrainFraction;
                    }
                }
                // A connector is never sized below its own size.
                if (section.ConnectorNominalFt != null && section.ConnectorNominalFt.Value > size + SizeTolerance)
                {
                    size = section.ConnectorNominalFt.Value;
                    pipe.GovernedBy = SizeGovernedBy.Connector;
                }
                // Each raise replaced GovernedBy, so the last step that raised the size is the one
                // reported.
                SetSize(section, size, pipe, target);
            }

            /// Whether the pipe itself carries any fixture load with values.
            private static bool ServesSomething(PipeSection section)
            {
                // Fixtures flagged NoValues do not count as serving anything.
                return section.FixtureLoads.Count > 0 || section.Fixtures.Any(f => !f.NoValues);
            }

            private const string NotInSegmentNote = "The size picked is not in the pipe's segment.";

            /// The size a pipe ends up at, flagged when it isn't any of its segment's
            /// sizes (the pipe then keeps its current size).
            private void SetSize(PipeSection section, double sizeFt, PipeSizingResult pipe, PipeSizingRunResult target)
            {
                // SizeProposedFt always keeps the picked size; only SizeAfterFt falls back to the
                // current size.
                pipe.SizeProposedFt = sizeFt;
                pipe.SizeAfterFt = sizeFt;
                // Segments with no listed sizes are not checked.
                if (section.SegmentKey != null
                    && input.SegmentSizesFt.TryGetValue(section.SegmentKey, out var sizes)
                    && !sizes.Any(s => Math.Abs(s - sizeFt) < SizeTolerance))
                {
                    pipe.NotInSegment = true;
                    pipe.SizeAfterFt = section.CurrentNominalFt;
                    pipe.Notes.Add(NotInSegmentNote);
                    target.NotInSegmentPipeIds.Add(section.Id);
                }
            }

            /// <summary>
            /// Called for a branch whose whole subtree serves nothing; it carries the parent's size
            /// down through that subtree and stops at a pipe of another system, a ring pipe or a
            /// pipe with no result. A locked pipe keeps its size and passes that size on.
            /// </summary>
            private void MatchEmptyBranch(PipeSection from, PipeSection section, double sizeFt, Dictionary<PipeSection, PipeSizingResult> results, PipeSizingRunResult target)
            {
                // An empty branch serves a cleanout, a cap or an open end: nothing
                // flows in it, so it is the size of the pipe it branches from.
                if (SameSystem(from, section) && RingOf(section) == null && results.TryGetValue(section, out var pipe))
                {
                    if (section.SizeLocked)
                    {
                        sizeFt = section.CurrentNominalFt;
                    }
                    else if (pipe.GovernedBy != SizeGovernedBy.NoTable)
                    {
                        // The flags that PickSize set on this pipe are undone so that the counts
                        // stay right before it is resized.
                        if (pipe.Overflow)
                        {
                            pipe.Overflow = false;
                            target.OverflowCount--;
                        }
                        if (pipe.NotInSegment)
                        {
                            pipe.NotInSegment = false;
                            pipe.Notes.Remove(NotInSegmentNote);
                            target.NotInSegmentPipeIds.Remove(section.Id);
                        }
                        pipe.GovernedBy = SizeGovernedBy.EmptyBranch;
                        pipe.Notes.Add("Nothing is connected past this pipe (a cleanout, cap or open end), so it is the size of the pipe it branches from.");
                        // SetSize may flag the pipe as not in its segment again for the inherited
                        // size.
                        SetSize(section, sizeFt, pipe, target);
                    }
                    foreach (var downstream in section.Downstream)
                    {
                        MatchEmptyBranch(section, downstream, sizeFt, results, target);
                    }
                }
            }

            /// <summary>
            /// What a visited vent reports to its parent: its fixtures by key, the farthest
            /// distance, the highest elevation, its proposed size, the largest drain it serves and
            /// whether it reaches anything.
            /// </summary>
            private class VentDown
            {
                public Dictionary<string, double[]> Fixtures;
                public double DistanceFt;
                public double MaxElevationFt;
                public double SizeFt;
                public double? DrainServedFt;
                public bool Reached;
            }
        }
    }
}
