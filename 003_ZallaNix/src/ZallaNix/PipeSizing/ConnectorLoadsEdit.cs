/*
 * Opens a selection of family instances for editing their pipe connector loads and writes each
 * edit back to the model. Open keeps one instance per element id, asks PipeSizingBorrow which are
 * held elsewhere, drops those with a note each, then Read builds one FixtureLoadsInput per
 * remaining instance and passes them all to FixtureLoadsEdit.Build. Each edit method hands its
 * change to Edit, which returns the positions of the fixtures it changed, and Save writes those
 * fixtures' overrides back. Fixtures and Edit.Fixtures are read by the same position, so both
 * lists must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.PipeSizing;

/// <summary>
/// The page's fixtures: the selected family instances, minus any currently borrowed by another
/// feature and with duplicates removed, with what was read off them as editable values. Every
/// edit saves the fixtures it changed.
/// </summary>
public class ConnectorLoadsFixtures
{
    public readonly Document Doc;
    public readonly List<FamilyInstance> Fixtures;
    public readonly FixtureLoadsEdit Edit;
    public readonly List<string> Skipped;

    ConnectorLoadsFixtures(Document doc, List<FamilyInstance> fixtures, FixtureLoadsEdit edit, List<string> skipped)
    {
        Doc = doc; Fixtures = fixtures; Edit = edit; Skipped = skipped;
    }

    public static ConnectorLoadsFixtures Open(Document doc, IEnumerable<FamilyInstance> selected)
    {
        // Grouping by id keeps the first occurrence in selection order, so a selection of A, B, A
        // becomes A, B.
        var chosen = selected.GroupBy(f => f.Id.GetIdValue()).Select(g => g.First()).ToList();
        var skipped = new List<string>();
        var locked = PipeSizingBorrow.Borrow(doc, chosen.Select(f => f.Id));
        // Loops over a copy because removing from the list being enumerated would throw.
        foreach (var f in chosen.ToList())
        {
            if (!locked.TryGetValue(f.Id, out var info)) continue;
            skipped.Add($"{f.Symbol?.FamilyName}: {f.Symbol?.Name} ({f.Id.GetIdValue()}) {info.Reason}.");
            chosen.Remove(f);
        }
        // A single guidance line is added after the per-fixture lines, and only when at least one
        // fixture was held.
        if (locked.Count > 0) skipped.Add(PipeSizingBorrow.WhatToDo(locked.Values));
        return Read(doc, chosen, skipped);
    }

    /// <summary>Reads the same fixtures again.</summary>
    public ConnectorLoadsFixtures Reopen() => Read(Doc, Fixtures, Skipped);

    /// <summary>
    /// Builds the editable values in the same order as fixtures. That order is what lets Save pair
    /// Fixtures[i] with Edit.Fixtures[i].
    /// </summary>
    static ConnectorLoadsFixtures Read(Document doc, List<FamilyInstance> fixtures, List<string> skipped)
    {
        var familyData = new Dictionary<long, ConnectorLoadsData>();
        var category = ConnectorLoadsProject.CategoryNames(doc);
        var inputs = new List<FixtureLoadsInput>();
        foreach (var f in fixtures)
        {
            var family = f.Symbol.Family;
            var key = family.Id.GetIdValue();
            // Family data is read once per family id and shared by every instance of that family.
            // For example, three sinks of one family cause one read.
            if (!familyData.TryGetValue(key, out var data))
                familyData[key] = data = FamilyInfo.ReadConnectorLoads(family);
            // TypeNames lists every type of the instance's family, not just its own type, and
            // leaves out ids that resolve to no element. ReadParameter is a deferred lambda, so
            // parameters are read only when asked for.
            inputs.Add(new FixtureLoadsInput
            {
                ElementId = f.Id.GetIdValue(), FamilyKey = key.ToString(),
                Family = family.Name, Type = f.Symbol.Name,
                TypeNames = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)?.Name)
                                  .Where(n => n != null).ToList()!,
                Overrides = FixtureInfo.ReadConnectorLoads(f),
                Connectors = PipeConnectors(f).Select(ConnectorLoadsReader.Read).ToList(),
                ReadParameter = p => ConnectorLoadsParameters.Read(f, p),
                FamilyData = data,
            });
        }
        return new ConnectorLoadsFixtures(doc, fixtures,
            FixtureLoadsEdit.Build(inputs, category), skipped);
    }

    /// <summary>
    /// Returns an empty list when the instance has no MEP model or connector manager. Sorting by
    /// connector Id keeps the order the same on every read.
    /// </summary>
    public static List<Connector> PipeConnectors(FamilyInstance fi)
    {
        var connectors = fi.MEPModel?.ConnectorManager?.Connectors;
        return connectors == null ? new List<Connector>()
            : connectors.Cast<Connector>().Where(c => c.Domain == Domain.DomainPiping).OrderBy(c => c.Id).ToList();
    }

    /// <summary>
    /// Skipped-fixture lines come first, followed by the edit's own notes.
    /// </summary>
    public IEnumerable<string> Notes => Skipped.Concat(Edit.Notes);

    /// <summary>
    /// Reuses the already-built entries at the given positions instead of reading the model again,
    /// and keeps no skipped notes. A repeated index includes that fixture twice, and an index out
    /// of range throws.
    /// </summary>
    public ConnectorLoadsFixtures Subset(IEnumerable<int> indexes)
    {
        var keep = indexes.ToList();
        return new(Doc, keep.Select(i => Fixtures[i]).ToList(),
            FixtureLoadsEdit.Build(keep.Select(i => Edit.Fixtures[i]).ToList(), Edit.ProjectNames),
            new List<string>());
    }

    // --- Edits. Each saves the fixtures it changed. ---

    public void SetOverrideSource(FixtureLoadsRow row, string name, LoadSource source)
        => Save(Edit.SetOverrideSource(row, name, source));

    public void RestoreSource(FixtureLoadsRow row, string name) => Save(Edit.RestoreSource(row, name));

    public void PinResolved(FixtureLoadsRow row, string name) => Save(Edit.PinResolved(row, name));

    /// <summary>False, having saved nothing, when the rename is rejected.</summary>
    public bool RenameOverride(FixtureLoadsRow row, string from, string to)
    {
        // A null result means the rename was rejected.
        var fixtures = Edit.RenameOverride(row, from, to);
        if (fixtures == null) return false;
        Save(fixtures);
        return true;
    }

    public void SetOverride(FixtureLoadsRow row, string name, double? value)
        => Save(Edit.SetOverride(row, name, value));

    public void Restore(FixtureLoadsRow row, string name) => Save(Edit.Restore(row, name));

    public void SetTotal(string name, double? value) => Save(Edit.SetTotal(name, value));

    public void RestoreTotal(string name) => Save(Edit.RestoreTotal(name));

    public void SetFlushValve(bool? value)
    { Save(Edit.SetFlushValve(value)); }

    public void RestoreFlushValve() => Save(Edit.RestoreFlushValve());

    /// <summary>
    /// Only the positions the edit reported are written. Each write sends the whole override set of
    /// that fixture.
    /// </summary>
    void Save(IEnumerable<int> fixtures)
    {
        foreach (var i in fixtures)
            FixtureInfo.WriteConnectorLoads(Fixtures[i], Edit.Fixtures[i].Overrides);
    }
}
