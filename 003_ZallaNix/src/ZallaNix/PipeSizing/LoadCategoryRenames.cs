using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ZallaNix.PipeSizing;

/// <summary>
/// One category rename: a load name kept its classification and moved. The From
/// and To ride along so the families' copies can be repointed after the project's
/// own have been.
/// </summary>
public class LoadCategoryRename
{
    public string SystemTypeKey;
    public string SystemTypeName;
    public string Classification;
    public string From;
    public string To;
}

/// <summary>
/// What renaming those categories would do to the project's load data.
/// </summary>
public class LoadCategoryRenamePlan
{
    public int Values;
    public int Collisions;

    /// <summary>
    /// Collisions and newer-version entries alone don't make the plan worth asking about.
    /// </summary>
    public bool IsEmpty => Families.Count == 0 && Fixtures.Count == 0;

    public IEnumerable<ElementId> Elements => Families.Concat(Fixtures);

    public string Question()
    {
        string renames = string.Join(", ", Renames.Select(
            r => $"\"{r.From}\" to \"{r.To}\" ({r.SystemTypeName})"));
        string place = Count(Families.Count, "family", "families")
            + (Fixtures.Count > 0 ? " and "
                + Count(Fixtures.Count, "placed fixture's overrides", "placed fixtures' overrides") : "");

        string message =
            $"You renamed {renames}. {Count(Values, "value", "values")}"
            + $" in {place} still use the old name. Rename them too? If you don't,"
            + " they stop counting until the names match again."
            + $"\n\nFamilies: {string.Join(", ", FamilyNames.Take(12))}"
            + (FamilyNames.Count > 12 ? ", ..." : "");

        foreach ((int i, List<string> names) in StillUsedBy)
        {
            var r = Renames[i];
            message += $"\n\n{string.Join(", ", names.Select(n => "\"" + n + "\""))}"
                + $" still {(names.Count == 1 ? "has" : "have")} a \"{r.From}\" category,"
                + " so renaming the families' values makes them stop counting there."
                + " Rename it there too, or answer No.";
        }

        if (Collisions > 0)
            message += $"\n\n{Count(Collisions, "place already has", "places already have")}"
                + $" a value of both names; {(Collisions == 1 ? "it is" : "they are")} left as"
                + $" {(Collisions == 1 ? "it is" : "they are")}.";

        if (NewerVersion.Count > 0)
            message += "\n\nSaved by a newer version of ZentaNo,"
                + " so left as they are: " + string.Join(", ", NewerVersion) + ".";

        message += "\n\nOnly the project's copies of the families change; a family"
            + " reloaded from its library file comes back with the old names.";
        return message;
    }

    private static string Count(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";
    public List<LoadCategoryRename> Renames = new List<LoadCategoryRename>();
    public List<ElementId> Families = new List<ElementId>();
    public List<string> FamilyNames = new List<string>();
    public List<ElementId> Fixtures = new List<ElementId>();
    public List<string> NewerVersion = new List<string>();

    /// <summary>
    /// The renames this config still takes away, per place -- rename the loads of
    /// that name on that system type and they stop counting. Keyed by the rename's
    /// index, then a readable name for each affected system type.
    /// </summary>
    public Dictionary<int, List<string>> StillUsedBy = new Dictionary<int, List<string>>();
}

/// <summary>
/// Finds -- and rewrites on the caller's behalf -- the connector load data those
/// renames would leave behind, so a rename in Setup can be followed through into
/// the model and the families.
///
/// Which category a load is measured against is stored by name on the families'
/// loads and on the placed fixtures' overrides.
/// </summary>
public static class LoadCategoryRenames
{
    /// <summary>
    /// What renaming those categories on the project's system types would do to
    /// the project's loads and the families behind the fixtures.
    ///
    /// `after` is the config as it stands once the rename is saved. Other system
    /// types of the same classification that still name the old category are
    /// listed in `StillUsedBy`, so the question can say so.
    /// </summary>
    public static LoadCategoryRenamePlan Plan(
        Document doc, PipeSizingProjectData after, IList<LoadCategoryRename> renames)
    {
        // Renames whose old and new names count as the same name are dropped, so every index into
        // Renames and StillUsedBy refers to this filtered list, not to the list passed in.
        var plan = new LoadCategoryRenamePlan
        {
            Renames = renames.Where(r => !ConnectorLoadNames.SameName(r.From, r.To)).ToList(),
        };
        // Nothing left to rename returns an empty plan, and the system types are not searched.
        if (plan.Renames.Count == 0) return plan;

        // What each family carries, before the renames -- a fixture override is
        // applied over it, so resolving it needs both halves as they stand.
        var familyLoads = new Dictionary<ElementId, ConnectorLoadsData>();

        foreach (var family in InfoStorage.ElementsWithInfo<Family>(doc))
        {
            ConnectorLoadsData stored;
            try { stored = FamilyInfo.ReadConnectorLoads(family); }
            catch (InvalidOperationException) { continue; }
            if (stored == null) continue;

            familyLoads[family.Id] = stored;
            // The rename runs on a clone so that planning never changes the stored data.
            var copy = stored.Clone();
            int collisions = 0;
            int values = plan.Renames.Sum(r => copy.RenameValues(
                r.Classification, r.From, r.To, ref collisions));

            // A family only gets counted, or listed as newer, when the rename would actually touch
            // it.
            if (values == 0 && collisions == 0) continue;
            if (stored.IsNewerVersion) { plan.NewerVersion.Add(family.Name); continue; }

            // A family with only collisions adds to Collisions but is not in Families, so Apply
            // leaves it alone.
            if (values > 0) { plan.Families.Add(family.Id); plan.FamilyNames.Add(family.Name); }
            plan.Values += values;
            plan.Collisions += collisions;
        }

        foreach (var fixture in InfoStorage.ElementsWithInfo<FamilyInstance>(doc))
        {
            ConnectorLoadsInstanceData overrides;
            try { overrides = FixtureInfo.ReadConnectorLoads(fixture); }
            catch (InvalidOperationException) { continue; }
            // Fixture overrides saved by a newer version are skipped here without being listed in
            // NewerVersion.
            if (overrides == null || overrides.IsNewerVersion) continue;

            var family = fixture.Symbol?.Family;
            // An override can't be resolved without its family's readable data, so such a fixture
            // is left out of the plan.
            if (family == null || !familyLoads.TryGetValue(family.Id, out ConnectorLoadsData data))
                continue;

            // A JSON round trip gives a copy, so the stored overrides stay as they are.
            var copy = ConnectorLoadsInstanceData.FromJson(overrides.ToJson());
            int collisions = 0;
            int values = plan.Renames.Sum(r => copy.RenameValues(
                data, r.Classification, r.From, r.To, ref collisions));

            if (values > 0) plan.Fixtures.Add(fixture.Id);
            plan.Values += values;
            plan.Collisions += collisions;
        }

        // Other system types of the same classification that still name the old
        // category: their configured categories, or the ones their classification
        // implies when none are configured.
        var systemTypes = new List<PipingSystemType>(
            new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>());

        for (int i = 0; i < plan.Renames.Count; i++)
        {
            var r = plan.Renames[i];
            var names = new List<string>();

            foreach (var type in systemTypes)
            {
                // The system type being renamed is not reported against itself.
                if (type.UniqueId == r.SystemTypeKey) continue;

                string classification;
                // A type whose classification can't be read is left out rather than failing the
                // plan.
                try { classification = type.SystemClassification.ToString(); }
                catch { continue; }
                if (classification != r.Classification) continue;

                var categories = after.CategoriesFor(type.UniqueId)?.Categories;
                // With no configured categories, the ones the classification implies are checked,
                // since those are the ones that count.
                if (categories == null || categories.Count == 0)
                    categories = PipeSizingClassification.ImplicitCategories(classification, type.Name);

                if (categories.Any(c => ConnectorLoadNames.SameName(c.Name, r.From)))
                    names.Add(type.Name);
            }

            if (names.Count > 0) plan.StillUsedBy[i] = names;
        }

        return plan;
    }

    /// <summary>
    /// Renames the planned categories everywhere the plan reaches. Returns the
    /// number of loads changed.
    ///
    /// Families first. A placed fixture's override is resolved against its
    /// family's loads as they were before the rename, so each family's data is
    /// kept aside before it is renamed.
    /// </summary>
    public static int Apply(Document doc, LoadCategoryRenamePlan plan)
    {
        int values = 0;
        int collisions = 0;

        var familyLoadsBefore = new Dictionary<ElementId, ConnectorLoadsData>();

        foreach (var id in plan.Families)
        {
            // Elements deleted or replaced since planning are skipped.
            if (!(doc.GetElement(id) is Family family)) continue;

            var data = FamilyInfo.ReadConnectorLoads(family);
            // Checked again because the data is read afresh and may differ from what was planned.
            if (data == null || data.IsNewerVersion) continue;
            // The clone has to be taken before the in-place rename below, because fixtures must
            // resolve against the old names.
            familyLoadsBefore[id] = data.Clone();

            int renamed = plan.Renames.Sum(
                r => data.RenameValues(r.Classification, r.From, r.To, ref collisions));
            // Nothing is written for a family that no longer has anything to rename.
            if (renamed == 0) continue;

            FamilyInfo.WriteConnectorLoads(family, data);
            values += renamed;
        }

        foreach (var id in plan.Fixtures)
        {
            if (!(doc.GetElement(id) is FamilyInstance fixture)) continue;

            var overrides = FixtureInfo.ReadConnectorLoads(fixture);
            var family = fixture.Symbol?.Family;
            if (overrides == null || overrides.IsNewerVersion || family == null) continue;

            // A fixture whose family was not renamed resolves against that family's current data.
            if (!familyLoadsBefore.TryGetValue(family.Id, out ConnectorLoadsData data))
                data = FamilyInfo.ReadConnectorLoads(family);
            if (data == null) continue;

            int changed = plan.Renames.Sum(
                r => overrides.RenameValues(data, r.Classification, r.From, r.To, ref collisions));
            if (changed == 0) continue;

            FixtureInfo.WriteConnectorLoads(fixture, overrides);
            values += changed;
        }

        return values;
    }
}
