using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing
{
    // Edits the load overrides of one or more fixtures. Rows follow one fixture
    // family's connectors, or, when the fixtures come from more than one family,
    // the connectors' systems. Every change goes into each fixture's
    // ConnectorLoadsInstanceData.
    public class FixtureLoadsEdit
    {
        // What a box shows when a picked set's fixtures don't share the value.
        public const string Varies = "<Varies>";

        public List<FixtureLoadsInput> Fixtures { get; private set; }
        // Whether the rows are systems rather than individual connectors.
        public bool BySystem { get; private set; }
        // Project names, by system.
        public IDictionary<string, List<string>> ProjectNames { get; private set; }

        // Sorts the fixtures into usable and refused ones and builds the rows.
        public static FixtureLoadsEdit Build(IList<FixtureLoadsInput> fixtures, IDictionary<string, List<string>> projectNames = null)
        {
            // Positions in Fixtures are the keys of Refusals, Usable, NotSetUp, types, initial,
            // matched and coldAndHot.
            var edit = new FixtureLoadsEdit
            {
                Fixtures = fixtures.ToList(),
                ProjectNames = projectNames
            };
            // Each usable fixture's connectors, matched to its family's records.
            var matched = new Dictionary<int, ConnectorRecord[]>();
            for (int i = 0; i < edit.Fixtures.Count; i++)
            {
                var fixture = edit.Fixtures[i];
                TypeRecord type;
                bool notSetUp;
                // notSetUp is true for an unset family or an unmatched type, but not for a
                // newer-version refusal.
                string refusal = Refusal(fixture, out type, out notSetUp);
                if (refusal != null)
                {
                    edit.Refusals[i] = refusal;
                    edit.Notes.Add(fixture.Label + ": " + refusal);
                    if (notSetUp) edit.NotSetUp.Add(i);
                    continue;
                }
                // Overrides always exists; an empty set writes nothing until a
                // value is changed.
                fixture.Overrides = fixture.Overrides ?? new ConnectorLoadsInstanceData();
                edit.Usable.Add(i);
                edit.types[i] = type;
                matched[i] = ConnectorLoadsMatch.MatchConnectors(fixture.FamilyData, fixture.Connectors);
                // A separate copy made through JSON, so edits to Overrides leave it alone. Restore
                // and the "initially varies" checks read it.
                edit.initial[i] = ConnectorLoadsInstanceData.FromJson(fixture.Overrides.ToJson());
                // Whether the fixture's family has both a cold and a hot water connector.
                edit.coldAndHot[i] = fixture.FamilyData.LiveConnectors.Any(c => c.System == "DomesticColdWater")
                                  && fixture.FamilyData.LiveConnectors.Any(c => c.System == "DomesticHotWater");
            }

            // No usable fixtures, or all from one family key, gives per-connector rows.
            edit.BySystem = edit.Usable.Select(i => edit.Fixtures[i].FamilyKey).Distinct().Count() > 1;
            if (!edit.BySystem)
            {
                // One family: a row per connector of the first usable fixture's
                // family; a fixture without a matching connector is left out of
                // that row.
                var data = edit.Usable.Count == 0 ? null : edit.Fixtures[edit.Usable[0]].FamilyData;
                // Vents get no row. Rows come from the first usable fixture's family only;
                // connectors only other fixtures have get none.
                var live = data == null ? null : data.LiveConnectors.Where(c => !c.IsVent).OrderBy(c => c.Description, System.StringComparer.CurrentCultureIgnoreCase);
                foreach (var record in live ?? Enumerable.Empty<ConnectorRecord>())
                {
                    var row = new FixtureLoadsRow { Label = record.Description, System = record.System };
                    foreach (int fixture in edit.Usable)
                    {
                        // matched holds null for connectors without a family record.
                        if (!matched[fixture].Any(r => r != null && r.Id == record.Id))
                        {
                            edit.Notes.Add(edit.Fixtures[fixture].Label + ": no connector matches \"" + record.Description + "\"; left out of that row.");
                            continue;
                        }
                        row.Targets.Add(new FixtureLoadsTarget { Fixture = fixture, Record = record, Type = edit.types[fixture] });
                    }
                    edit.Rows.Add(row);
                }
            }
            else
            {
                // Example order: DomesticColdWater, DomesticHotWater, Sanitary, then the rest
                // ordinally.
                var systems = edit.Usable.SelectMany(i => matched[i].Where(r => r != null && !r.IsVent).Select(r => r.System))
                    .Distinct().OrderBy(SystemOrder, Comparer<int>.Default).ThenBy(s => s, System.StringComparer.Ordinal).ToList();
                foreach (var system in systems)
                {
                    var row = new FixtureLoadsRow { Label = ConnectorLoadsReconcile.SystemName(system), System = system };
                    foreach (int fixture in edit.Usable)
                    {
                        var matches = matched[fixture].Where(r => (r == null ? null : r.System) == system).ToList();
                        // A fixture joins a system row only with exactly one connector of that
                        // system. Two hot-water connectors would make the target ambiguous.
                        if (matches.Count == 1)
                            row.Targets.Add(new FixtureLoadsTarget { Fixture = fixture, Record = matches[0], Type = edit.types[fixture] });
                        else
                            edit.Notes.Add(edit.Fixtures[fixture].Label + ": " + (matches.Count == 0 ? "no" : matches.Count.ToString()) +
                                " " + row.Label + " connector" + (matches.Count == 1 ? "" : "s") +
                                " with " + "AeroAquaBIM" + " values; left out of that row.");
                    }
                    edit.Rows.Add(row);
                }
            }
            return edit;
        }

        // Why a fixture cannot be edited, or null when it can.
        private static string Refusal(FixtureLoadsInput f, out TypeRecord type, out bool notSetUp)
        {
            type = null;
            notSetUp = false;
            if (f.FamilyData == null || !f.FamilyData.IsSetUp)
            {
                notSetUp = true;
                return "its family isn't set up in " + "AeroAquaBIM" + ", so Calculate adds nothing for it. " +
                       "Set its loads up with Family Edit.";
            }
            if (f.FamilyData.IsNewerVersion || (f.Overrides != null && f.Overrides.IsNewerVersion))
                return "its values were saved by a newer version of " + "AeroAquaBIM" + " and can't be changed here.";
            type = ConnectorLoadsMatch.MatchType(f.FamilyData, f.TypeNames, f.Type);
            notSetUp = type == null;
            return type == null
                ? "its type \"" + f.Type + "\" matches none of the family's in " + "AeroAquaBIM" + ", " +
                  "so Calculate adds nothing for it. Family Edit matches it up."
                : null;
        }

        // Sort order of the systems: cold water, hot water, sanitary, then the rest.
        private static int SystemOrder(string system)
        {
            if (system == "DomesticColdWater") return 0;
            if (system == "DomesticHotWater") return 1;
            if (system == "Sanitary") return 2;
            return 3;
        }

        // The names offered for a row: its types' own, the fixtures' overrides',
        // then any this row added.
        public List<OfferedName> Names(FixtureLoadsRow row)
        {
            var names = new List<OfferedName>();
            foreach (var target in row.Targets)
                foreach (string name in target.Type.Names(target.Record.Id))
                    Add(names, name, NoCategory(row.System, name));
            foreach (var target in row.Targets)
                foreach (string name in Fixtures[target.Fixture].Overrides.Names(target.Record.Id))
                    Add(names, name, NoCategory(row.System, name));
            foreach (string name in row.Added) Add(names, name, NoCategory(row.System, name));
            return names;
        }

        // What the menus offer for one row: the names offered for the row's
        // system by each family, then the fixtures' overrides' names, then any
        // this row added.
        public List<OfferedName> Offered(FixtureLoadsRow row)
        {
            var names = new List<OfferedName>();
            foreach (var data in row.Targets.Select(t => Fixtures[t.Fixture].FamilyData).Distinct())
                foreach (var option in ConnectorLoadsOffered.For(row.System, ProjectNames, data))
                    Add(names, option.Name, option.NoCategory);
            foreach (var target in row.Targets)
                foreach (string name in Fixtures[target.Fixture].Overrides.Names(target.Record.Id))
                    Add(names, name, NoCategory(row.System, name));
            foreach (string name in row.Added) Add(names, name, NoCategory(row.System, name));
            return names;
        }

        // Adds a name to the row's list unless it is already there.
        public void AddName(FixtureLoadsRow row, string name)
        {
            name = ConnectorLoadNames.Clean(name);
            if (name != null && !row.Added.Any(n => ConnectorLoadNames.SameName(n, name)))
                row.Added.Add(name);
        }

        // Every name for the fixture total: the family types' and overrides'
        // own names, then the names this dialog added.
        public List<OfferedName> TotalNames()
        {
            var names = new List<OfferedName>();
            foreach (int fixture in TotalFixtures)
            {
                // A null connector id addresses the fixture total rather than a connector.
                foreach (string name in types[fixture].Names(null).Concat(Fixtures[fixture].Overrides.Names(null)))
                    Add(names, name, NoCategory("DomesticColdWater", name));
            }
            foreach (string name in addedTotals)
                Add(names, name, NoCategory("DomesticColdWater", name));
            return names;
        }

        // True when a fixture's family type carries a source for the name.
        public bool IsFamilyName(FixtureLoadsRow row, string name)
        {
            return Slots(row).Any(x => !x.TypeData.Source(x.ConnectorId, name).IsNone);
        }

        // Renames an override on the fixtures behind a row (or the fixture
        // total). A name the family type carries is not renamed; then, or when
        // the new name is empty, the result is null.
        public List<int> RenameOverride(FixtureLoadsRow row, string from, string to)
        {
            to = ConnectorLoadNames.Clean(to);
            // A name the family carries on any fixture of the row blocks the rename for all of
            // them.
            if (to == null || IsFamilyName(row, from)) return null;
            foreach (var x in Slots(row))
            {
                // The source moves whole to the new name.
                var source = Fixtures[x.Fixture].Overrides.Source(x.ConnectorId, from);
                if (source.IsNone) continue;
                // Clearing first matters when from and to differ only in a way SameName ignores.
                Fixtures[x.Fixture].Overrides.Set(x.ConnectorId, from, null);
                Fixtures[x.Fixture].Overrides.SetSource(x.ConnectorId, to, source);
            }
            var added = row == null ? addedTotals : row.Added;
            added.RemoveAll(n => ConnectorLoadNames.SameName(n, from));
            // The new name stays listed even if no fixture held the old one.
            if (!added.Any(n => ConnectorLoadNames.SameName(n, to))) added.Add(to);
            return FixturesOf(row);
        }

        // The default Name for New Name: the first option still not listed.
        public string NewName(FixtureLoadsRow row)
        {
            var listed = row == null ? TotalNames() : Names(row);
            string name = (row == null ? OfferedTotals() : Offered(row)).Select(o => o.Name)
                .FirstOrDefault(n => !listed.Any(l => ConnectorLoadNames.SameName(l.Name, n)));
            if (name != null) return name;
            // Tries "New Load Category", then "New Load Category 2", "3", and so on, until one is
            // unlisted.
            for (int i = 1; ; i++)
            {
                string candidate = i == 1 ? "New Load Category" : "New Load Category " + i;
                if (!listed.Any(l => ConnectorLoadNames.SameName(l.Name, candidate))) return candidate;
            }
        }

        // What the fixture total's menu offers: each fixture family's totals,
        // each override's own names, then the added.
        public List<OfferedName> OfferedTotals()
        {
            var names = new List<OfferedName>();
            foreach (int fixture in TotalFixtures)
            {
                foreach (var option in ConnectorLoadsOffered.Totals(Fixtures[fixture].FamilyData.LiveConnectors, ProjectNames, Fixtures[fixture].FamilyData))
                    Add(names, option.Name, option.NoCategory);
                foreach (string name in Fixtures[fixture].Overrides.Names(null))
                    Add(names, name, NoCategory("DomesticColdWater", name));
            }
            foreach (string name in addedTotals)
                Add(names, name, NoCategory("DomesticColdWater", name));
            return names;
        }

        public void AddTotalName(string name)
        {
            name = ConnectorLoadNames.Clean(name);
            if (name != null && !addedTotals.Any(n => ConnectorLoadNames.SameName(n, name)))
                addedTotals.Add(name);
        }

        // True when project names are known and none offered for the system
        // matches the name.
        private bool NoCategory(string system, string name)
        {
            // Without project names, nothing is ever flagged as lacking a category.
            return ProjectNames != null && !ConnectorLoadsOffered.For(system, ProjectNames, null)
                .Any(n => ConnectorLoadNames.SameName(n.Name, name));
        }

        private static void Add(List<OfferedName> names, string name, bool noCategory)
        {
            if (!names.Any(n => ConnectorLoadNames.SameName(n.Name, name)))
                names.Add(new OfferedName { Name = name, NoCategory = noCategory });
        }

        // Each fixture, connector and type a row (or the fixture total) covers.
        private IEnumerable<(int Fixture, int? ConnectorId, TypeRecord TypeData)> Slots(FixtureLoadsRow row)
        {
            // A null row means the fixture total. It covers only TotalFixtures, with no connector
            // id.
            return row != null
                 ? row.Targets.Select(t => (t.Fixture, (int?)t.Record.Id, t.Type))
                 : TotalFixtures.Select(i => (i, (int?)null, types[i]));
        }

        // The usable fixtures a row (or the fixture total) drives.
        public List<int> FixturesOf(FixtureLoadsRow row)
        {
            return Slots(row).Select(x => x.Fixture).Distinct().ToList();
        }

        // What each fixture's type holds for a name.
        public IEnumerable<LoadSource> FamilySources(FixtureLoadsRow row, string name)
        {
            return Slots(row).Select(x => x.TypeData.Source(x.ConnectorId, name));
        }

        // What each fixture's overrides hold for a name.
        public IEnumerable<LoadSource> OverrideSources(FixtureLoadsRow row, string name)
        {
            return Slots(row).Select(x => Fixtures[x.Fixture].Overrides.Source(x.ConnectorId, name));
        }

        // Each fixture's family value for a name.
        public IEnumerable<double?> FamilyNumbers(FixtureLoadsRow row, string name)
        {
            return Slots(row).Select(x => Number(x.Fixture, x.TypeData.Source(x.ConnectorId, name)));
        }

        // Each fixture's override for a name, else its family's, as a number.
        public IEnumerable<double?> ResolvedNumbers(FixtureLoadsRow row, string name)
        {
            return Slots(row).Select(x => {
                var source = Fixtures[x.Fixture].Overrides.Source(x.ConnectorId, name);
                return Number(x.Fixture, source.IsNone ? x.TypeData.Source(x.ConnectorId, name) : source);
            });
        }

        // The number a source names on one fixture, or null.
        public double? Number(int fixture, LoadSource source)
        {
            if (source == null) return null;
            // A parameter source is read through the fixture's ReadParameter. Without a reader it
            // gives null.
            return source.Parameter == null
                ? source.Value
                : Fixtures[fixture].ReadParameter == null ? null : Fixtures[fixture].ReadParameter(source.Parameter);
        }

        // Whether the initial overrides for a name differ across a row's or the
        // total's fixtures.
        public bool SourceInitiallyVaries(FixtureLoadsRow row, string name)
        {
            return SourcesDiffer(Slots(row).Select(x => initial[x.Fixture].Source(x.ConnectorId, name)));
        }

        // Whether any source differs from the first.
        public static bool SourcesDiffer(IEnumerable<LoadSource> sources)
        {
            var list = sources.ToList();
            // An empty list never differs; list[0] is only reached when there is an element.
            return list.Any(x => !x.Same(list[0]));
        }

        // Each fixture's family value for a name.
        public IEnumerable<double?> FamilyValues(FixtureLoadsRow row, string name)
        {
            return FamilyNumbers(row, name);
        }

        // One fixture's own override for a name, or null.
        public double? Override(FixtureLoadsTarget target, string name)
        {
            return Fixtures[target.Fixture].Overrides.Get(target.Record.Id, name);
        }

        // Each fixture's override value for a name.
        public IEnumerable<double?> OverrideValues(FixtureLoadsRow row, string name)
        {
            return OverrideSources(row, name).Select(o => o.Value);
        }

        public bool InitiallyVaries(FixtureLoadsRow row, string name)
        {
            return SourceInitiallyVaries(row, name);
        }

        // The usable fixtures the fixture total drives: those with both a cold
        // and a hot water connector.
        public IEnumerable<int> TotalFixtures { get { return Usable.Where(i => coldAndHot[i]); } }

        public IEnumerable<double?> FamilyTotals(string name)
        {
            return FamilyNumbers(null, name);
        }

        public IEnumerable<double?> OverrideTotals(string name)
        {
            return OverrideValues(null, name);
        }

        public bool TotalInitiallyVaries(string name)
        {
            return SourceInitiallyVaries(null, name);
        }

        // The text a box shows; empty when nothing holds a value.
        public static string Show(IEnumerable<double?> values, System.Func<double, string> format)
        {
            var list = values.ToList();
            // An empty list shows an empty box, not Varies.
            if (list.Count == 0) return "";
            if (Differ(list)) return Varies;
            return list[0].HasValue ? format(list[0].Value) : "";
        }

        private static bool Differ(IEnumerable<double?> values)
        {
            var list = values.ToList();
            // A value and a missing value differ. Two missing values compare as 0 and 0, so they
            // are the same.
            return list.Any(v => v.HasValue != list[0].HasValue || !SameValue(v, list[0]));
        }

        // Equal within a relative tolerance.
        public static bool SameValue(double? a, double? b)
        {
            double x = a.GetValueOrDefault(), y = b.GetValueOrDefault();
            // Example: 1000 and 1000.0000005 differ by 5e-7, within 1e-9 × 1000 = 1e-6, so they
            // count as equal. Below magnitude 1 the tolerance is an absolute 1e-9.
            return System.Math.Abs(x - y) <= 1e-9 * System.Math.Max(1.0, System.Math.Max(System.Math.Abs(x), System.Math.Abs(y)));
        }

        // Sets a source as the override on the fixtures behind a row; a value
        // without a parameter is cleaned first.
        public List<int> SetOverrideSource(FixtureLoadsRow row, string name, LoadSource source)
        {
            foreach (var x in Slots(row))
                Fixtures[x.Fixture].Overrides.SetSource(x.ConnectorId, name,
                    source.Parameter == null ? new LoadSource { Value = ConnectorLoadsData.Clean(source.Value) } : source);
            return FixturesOf(row);
        }

        // Writes each fixture's resolved value (its override, else its
        // family's) as its override.
        public List<int> PinResolved(FixtureLoadsRow row, string name)
        {
            // Each fixture with no resolvable number keeps its override unchanged.
            foreach (var x in Slots(row).ToList())
            {
                LoadSource resolved = Fixtures[x.Fixture].Overrides.Source(x.ConnectorId, name);
                LoadSource effective = resolved.IsNone ? x.TypeData.Source(x.ConnectorId, name) : resolved;
                double? value = Number(x.Fixture, effective);
                if (value.HasValue) Fixtures[x.Fixture].Overrides.Set(x.ConnectorId, name, ConnectorLoadsData.Clean(value));
            }
            return FixturesOf(row);
        }

        public List<int> RestoreSource(FixtureLoadsRow row, string name)
        {
            foreach (var x in Slots(row))
                Fixtures[x.Fixture].Overrides.SetSource(x.ConnectorId, name, initial[x.Fixture].Source(x.ConnectorId, name));
            return FixturesOf(row);
        }

        public List<int> SetOverride(FixtureLoadsRow row, string name, double? value)
        {
            return SetOverrideSource(row, name, new LoadSource { Value = value });
        }

        public List<int> Restore(FixtureLoadsRow row, string name)
        {
            return RestoreSource(row, name);
        }

        public List<int> SetTotal(string name, double? value)
        {
            return SetOverrideSource(null, name, new LoadSource { Value = value });
        }

        public List<int> RestoreTotal(string name)
        {
            return RestoreSource(null, name);
        }

        // --- flush valve -------------------------------------------------------

        // Per usable fixture, in Usable order.
        public List<bool?> FlushValveOverrides()
        {
            // Index k of each flush-valve list is fixture Usable[k].
            return Usable.Select(i => Fixtures[i].Overrides.FlushValve).ToList();
        }

        public List<bool> FlushValveFamily()
        {
            return Usable.Select(i => types[i].FlushValve).ToList();
        }

        public List<bool> FlushValveResolved()
        {
            return Usable.Select(i => Fixtures[i].Overrides.FlushValve ?? types[i].FlushValve).ToList();
        }

        public bool FlushValveInitiallyVaries
        {
            get
            {
                // Null, true and false are three distinct values, so one unset override among set
                // ones counts as varying.
                var v = Usable.Select(i => initial[i].FlushValve).Distinct().ToList();
                return v.Count > 1;
            }
        }

        // Sets the flush valve override on every usable fixture.
        public List<int> SetFlushValve(bool? value)
        {
            // Flush valve is per fixture, not per row, so every usable fixture changes.
            foreach (int fixture in Usable) Fixtures[fixture].Overrides.FlushValve = value;
            return Usable.ToList();
        }

        public List<int> RestoreFlushValve()
        {
            foreach (int fixture in Usable) Fixtures[fixture].Overrides.FlushValve = initial[fixture].FlushValve;
            return Usable.ToList();
        }

        // The row a key names: by label, then by system, then — per connector —
        // by connector id.
        public FixtureLoadsRow FindRow(string key)
        {
            key = key?.Trim();
            if (string.IsNullOrEmpty(key)) return null;
            // Tried in turn: label through SameConnector, then system name ignoring case. A
            // numeric connector id is tried only with per-connector rows, since system rows span
            // several connectors.
            var row = Rows.FirstOrDefault(r => ConnectorLoadNames.SameConnector(r.Label, key))
                   ?? Rows.FirstOrDefault(r => string.Equals(r.System, key, System.StringComparison.OrdinalIgnoreCase));
            if (row == null && !BySystem && int.TryParse(key, out int id))
                row = Rows.FirstOrDefault(r => r.Targets.Any(t => t.Record.Id == id));
            return row;
        }

        public List<FixtureLoadsRow> Rows { get; } = new List<FixtureLoadsRow>();
        public List<int> Usable { get; } = new List<int>();
        public List<string> Notes { get; } = new List<string>();
        public Dictionary<int, string> Refusals { get; } = new Dictionary<int, string>();
        public List<int> NotSetUp { get; } = new List<int>();

        private readonly Dictionary<int, ConnectorLoadsInstanceData> initial = new Dictionary<int, ConnectorLoadsInstanceData>();
        private readonly Dictionary<int, TypeRecord> types = new Dictionary<int, TypeRecord>();
        private readonly Dictionary<int, bool> coldAndHot = new Dictionary<int, bool>();
        private readonly List<string> addedTotals = new List<string>();
    }
}
